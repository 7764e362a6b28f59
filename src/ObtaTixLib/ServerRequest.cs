using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;

namespace ObtaTixLib
{
	/// <summary>
	/// Builds the requests to the product's server at host, each with the given timeout in
	/// milliseconds. While User is set, requests to the server carry it as Basic authorization.
	/// </summary>
	public class ServerRequest
	{
		public delegate void WithImageRequestDelegate(Bitmap b);

		private string host;
		private int timeout;
		public User User;

		public ServerRequest(string host, int timeout)
		{
			this.host = host;
			this.timeout = timeout;
		}

		private HttpWebRequest create(string url, string method, User auth)
		{
			HttpWebRequest r = (HttpWebRequest) WebRequest.Create(url);
			r.Method = method;
			r.Timeout = timeout;
			r.ReadWriteTimeout = timeout;
			if (auth != null)
			{
				string pair = auth.UserId + ":" + auth.Password;
				r.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair));
			}
			return r;
		}

		private XMLRequester serverRequest(string method, string path, User auth, string body, WithXmlRequestDelegate cb)
		{
			HttpWebRequest r = create("http://" + host + "/" + path, method, auth);
			return new XMLRequester(r, method == "POST" && body == null ? "" : body, cb);
		}

		private static string esc(string value)
		{
			return Uri.EscapeDataString(value == null ? "" : value);
		}

		public XMLRequester getGuestUserRequester(WithXmlRequestDelegate cb)
		{
			return serverRequest("POST", "guest", null, null, cb);
		}

		/// <summary>
		/// A guest that signs up sends its own credentials, so that it keeps its tabs.
		/// </summary>
		public XMLRequester getCreateUserRequest(WithXmlRequestDelegate cb, User current, string userId, string password)
		{
			User auth = (current != null && current.IsGuest) ? current : null;
			return serverRequest("POST", "users?user=" + esc(userId) + "&password=" + esc(password), auth, null, cb);
		}

		public XMLRequester getUserModulesRequest(WithXmlRequestDelegate cb)
		{
			return serverRequest("GET", "tabs", User, null, cb);
		}

		public XMLRequester GetAddTabRequest(string name, WithXmlRequestDelegate cb)
		{
			return serverRequest("POST", "tabs/add?name=" + esc(name), User, null, cb);
		}

		public XMLRequester GetRemoveTabRequest(Tab tab, WithXmlRequestDelegate cb)
		{
			return serverRequest("POST", "tabs/remove?tab=" + esc(tab.Id), User, null, cb);
		}

		public XMLRequester GetAddModuleRequest(Tab tab, Module m, WithXmlRequestDelegate cb)
		{
			return serverRequest("POST", "modules/add?tab=" + esc(tab.Id) + "&module=" + esc(m.Name), User, null, cb);
		}

		public XMLRequester GetRemoveModuleRequest(Tab tab, Module m, WithXmlRequestDelegate cb)
		{
			return serverRequest("POST", "modules/remove?tab=" + esc(tab.Id) + "&module=" + esc(m.Name), User, null, cb);
		}

		/// <summary>
		/// by is "name" or "description".
		/// </summary>
		public XMLRequester GetSearchModuleRequest(Tab tab, string by, string text, WithXmlRequestDelegate cb)
		{
			return serverRequest("GET", "directory?tab=" + esc(tab.Id) + "&by=" + esc(by) + "&text=" + esc(text), User, null, cb);
		}

		public XMLRequester getSendEmailrequest(string to, string body, WithXmlRequestDelegate cb)
		{
			return serverRequest("POST", "email?to=" + esc(to), User, body, cb);
		}

		/// <summary>
		/// Asks a module's host; url comes from Module.GetRequestUrl.
		/// </summary>
		public XMLRequester GetModuleRequest(string url, WithXmlRequestDelegate cb)
		{
			return new XMLRequester(create(url, "GET", null), null, cb);
		}

		/// <summary>
		/// Fetches an image at once, on the calling thread, and hands it to cb.
		/// </summary>
		public void makeImageRequest(string url, WithImageRequestDelegate cb)
		{
			MemoryStream ms = new MemoryStream();
			using (WebResponse response = create(url, "GET", null).GetResponse())
			using (Stream s = response.GetResponseStream())
			{
				s.CopyTo(ms);
			}
			ms.Position = 0;
			cb(new Bitmap(ms));
		}

		/// <summary>
		/// Fetches an image that the server scales to fit w x h.
		/// </summary>
		public void makeImageRequest(Module m, int w, int h, string url, WithImageRequestDelegate cb)
		{
			makeImageRequest(url + (url.IndexOf('?') >= 0 ? "&" : "?") + "w=" + w + "&h=" + h, cb);
		}
	}
}
