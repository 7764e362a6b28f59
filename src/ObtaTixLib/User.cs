using System;

namespace ObtaTixLib
{
	/// <summary>
	/// The account whose credentials the server requests carry.
	/// </summary>
	public class User
	{
		public string UserId;
		public string Password;
		/// <summary>
		/// A guest was made by Test Drive; it may be upgraded to a named account.
		/// </summary>
		public bool IsGuest;
	}
}
