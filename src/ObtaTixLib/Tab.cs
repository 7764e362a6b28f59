using System;

namespace ObtaTixLib
{
	/// <summary>
	/// A tab of modules. Id is the name the server knows the tab by.
	/// </summary>
	public class Tab
	{
		private string id;
		private string displayName;

		public Tab(string name, string displayName)
		{
			this.id = name;
			this.displayName = displayName;
		}

		public string Id
		{
			get { return id; }
		}

		public string DisplayName
		{
			get { return displayName; }
		}
	}
}
