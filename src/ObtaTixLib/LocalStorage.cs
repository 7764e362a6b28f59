using System;
using System.IO;

namespace ObtaTixLib
{
	/// <summary>
	/// A named file in the application's own folder of the user's application data.
	/// </summary>
	public class LocalStorage
	{
		private const string DEFAULT_APP_NAME = "ObtaTix";
		private string fileName;

		public LocalStorage(string name, string appName)
		{
			fileName = Path.Combine(GetApplicationFolderPath(appName), name);
		}

		public string FileName
		{
			get { return fileName; }
		}

		public bool Exists()
		{
			return File.Exists(fileName);
		}

		public static string GetApplicationFolderPath()
		{
			return GetApplicationFolderPath(DEFAULT_APP_NAME);
		}

		/// <summary>
		/// Returns the folder for appName, created when it is missing.
		/// </summary>
		public static string GetApplicationFolderPath(string appName)
		{
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
			Directory.CreateDirectory(folder);
			return folder;
		}
	}
}
