using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace ObtaTixLib
{
	public delegate void WithXmlRequestDelegate(XmlTextReader reader);

	/// <summary>
	/// Fetches a URL and hands the XML answer to a delegate.
	/// </summary>
	public class XMLRequester : AsynchProcess
	{
		private HttpWebRequest request;
		private string body;
		private WithXmlRequestDelegate callback;
		private string answer;

		/// <summary>
		/// body, when not null, is sent as the request body in UTF-8.
		/// </summary>
		public XMLRequester(HttpWebRequest request, string body, WithXmlRequestDelegate callback)
		{
			this.request = request;
			this.body = body;
			this.callback = callback;
		}

		protected override void Process()
		{
			if (body != null)
			{
				byte[] data = Encoding.UTF8.GetBytes(body);
				request.ContentType = "text/plain; charset=utf-8";
				request.ContentLength = data.Length;
				using (Stream s = request.GetRequestStream())
				{
					s.Write(data, 0, data.Length);
				}
			}
			using (WebResponse response = request.GetResponse())
			using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
			{
				answer = sr.ReadToEnd();
			}
		}

		protected override void Deliver()
		{
			callback(new XmlTextReader(new StringReader(answer)));
		}

		protected override void Abort()
		{
			request.Abort();
		}
	}
}
