using System;
using System.Drawing;

namespace ObtaTixLib
{
	/// <summary>
	/// A search service, answered by its own host at Server:Port.
	/// </summary>
	public class Module
	{
		/// <summary>
		/// How a module is shown. Each value has two names: the one the module list uses and the
		/// one the module view uses.
		/// </summary>
		public enum DISPLAY_TYPE
		{
			PAGE, ACTIVE = PAGE,
			LIST_WITH_SUBMIT, SEARCH = LIST_WITH_SUBMIT,
			DIRECTORY, PUSHSTATIC = DIRECTORY
		}

		public string Name;
		public string DisplayName;
		public DISPLAY_TYPE DisplayType;
		public string Server;
		public int Port;
		public string Description;
		public string About;
		public Image Icon;

		private string getBaseUrl()
		{
			return "http://" + Server + ":" + Port + "/";
		}

		/// <summary>
		/// The address of the module's icon; format is "png" or "gif".
		/// </summary>
		public string GetIconUrl(string format)
		{
			return getBaseUrl() + "icon/" + Uri.EscapeDataString(Name) + "." + format;
		}

		/// <summary>
		/// The address that asks the module for target, and for key when it is not null.
		/// </summary>
		public string GetRequestUrl(string target, string key)
		{
			string url = getBaseUrl() + "module/" + Uri.EscapeDataString(Name) + "?q=" + Uri.EscapeDataString(target == null ? "" : target);
			if (key != null)
			{
				url += "&key=" + Uri.EscapeDataString(key);
			}
			return url;
		}
	}
}
