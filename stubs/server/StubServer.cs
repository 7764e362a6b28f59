// Stand-in for the product's server and for the hosts of its modules, which can't be had here.
// It answers the client library's requests (accounts, tabs, the module directory, e-mail, icons,
// module pages, lists and searches, images) on http://localhost:PORT/ only, loopback. Accounts
// and tabs live in memory while it runs; the directory and module contents come from data.xml;
// each e-mail is written as a file to an outbox folder and never leaves the machine.
// Usage: StubServer.exe [port, 8091] [outbox folder, ./outbox]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace StubServer
{
	public class Server
	{
		private class Account
		{
			public string Password;
			public bool IsGuest;
			public List<TabData> Tabs = new List<TabData>();
		}

		private class TabData
		{
			public string Id;
			public string DisplayName;
			public List<string> Modules = new List<string>();
		}

		private class Reply
		{
			public int Status = 200;
			public string Type = "text/xml; charset=utf-8";
			public byte[] Body = new byte[0];
		}

		private class HttpError : Exception
		{
			public int Status;
			public HttpError(int status) { Status = status; }
		}

		/// <summary>
		/// Held while a request is answered; the state below changes only under it.
		/// </summary>
		public readonly object Sync = new object();
		private Dictionary<string, Account> accounts = new Dictionary<string, Account>();
		private List<XmlElement> directory = new List<XmlElement>();
		private XmlElement start;
		private string dataFolder;
		private string outbox;
		private int port;
		private int counter;
		private HttpListener listener;

		public Server(int port, string dataFolder, string outbox)
		{
			this.port = port;
			this.dataFolder = dataFolder;
			this.outbox = outbox;
			XmlDocument data = new XmlDocument();
			data.Load(Path.Combine(dataFolder, "data.xml"));
			foreach (XmlElement m in data.DocumentElement.GetElementsByTagName("module"))
			{
				if (m.ParentNode == data.DocumentElement)
				{
					directory.Add(m);
				}
			}
			start = data.DocumentElement["start"];
		}

		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 8091;
			string outbox = Path.GetFullPath(args.Length > 1 ? args[1] : "outbox");
			new Server(port, AppDomain.CurrentDomain.BaseDirectory, outbox).Start();
			Console.WriteLine("Stand-in server on http://localhost:" + port + "/, outbox " + outbox);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener = new HttpListener();
			listener.Prefixes.Add("http://localhost:" + port + "/");
			listener.Start();
			Thread t = new Thread(loop);
			t.IsBackground = true;
			t.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		private void loop()
		{
			while (true)
			{
				HttpListenerContext c;
				try
				{
					c = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(delegate { handle(c); });
			}
		}

		private void handle(HttpListenerContext c)
		{
			Reply reply;
			try
			{
				lock (Sync)
				{
					reply = answer(c.Request);
				}
			}
			catch (HttpError e)
			{
				reply = new Reply();
				reply.Status = e.Status;
			}
			catch (Exception e)
			{
				Console.WriteLine(c.Request.Url + ": " + e);
				reply = new Reply();
				reply.Status = 500;
			}
			try
			{
				c.Response.StatusCode = reply.Status;
				c.Response.ContentType = reply.Type;
				c.Response.ContentLength64 = reply.Body.Length;
				c.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
				c.Response.Close();
			}
			catch (Exception)
			{
				// the client went away
			}
		}

		private Reply answer(HttpListenerRequest r)
		{
			string path = r.Url.AbsolutePath.Trim('/');
			string method = r.HttpMethod;
			if (method == "POST" && path == "guest")
			{
				string id;
				do
				{
					id = "guest" + (++counter);
				}
				while (accounts.ContainsKey(id));
				Account guest = newAccount(Guid.NewGuid().ToString("N").Substring(0, 8), true);
				accounts[id] = guest;
				return xml(delegate(XmlWriter w)
				{
					w.WriteStartElement("user");
					w.WriteAttributeString("user", id);
					w.WriteAttributeString("password", guest.Password);
					w.WriteEndElement();
				});
			}
			if (method == "POST" && path == "users")
			{
				return createUser(r);
			}
			if (method == "GET" && path.StartsWith("module/"))
			{
				return module(Uri.UnescapeDataString(path.Substring(7)), r.QueryString["q"] ?? "", r.QueryString["key"]);
			}
			if (method == "GET" && path.StartsWith("icon/"))
			{
				return icon(Uri.UnescapeDataString(path.Substring(5)));
			}
			if (method == "GET" && path.StartsWith("image/"))
			{
				return image(Uri.UnescapeDataString(path.Substring(6)), r.QueryString["w"], r.QueryString["h"]);
			}

			string userId;
			Account a = authenticate(r, out userId);
			if (a == null)
			{
				throw new HttpError(401);
			}
			switch (method + " " + path)
			{
				case "GET tabs":
					break;
				case "POST tabs/add":
					TabData added = new TabData();
					added.Id = "tab" + (++counter);
					added.DisplayName = r.QueryString["name"] ?? "";
					a.Tabs.Add(added);
					break;
				case "POST tabs/remove":
					a.Tabs.Remove(findTab(a, r.QueryString["tab"]));
					break;
				case "POST modules/add":
					TabData to = findTab(a, r.QueryString["tab"]);
					string name = findModule(r.QueryString["module"]).GetAttribute("name");
					if (!to.Modules.Contains(name))
					{
						to.Modules.Add(name);
					}
					break;
				case "POST modules/remove":
					TabData from = findTab(a, r.QueryString["tab"]);
					if (!from.Modules.Remove(r.QueryString["module"] ?? ""))
					{
						throw new HttpError(404);
					}
					break;
				case "GET directory":
					return searchDirectory(r.QueryString["by"], r.QueryString["text"] ?? "");
				case "POST email":
					return email(userId, r);
				default:
					throw new HttpError(404);
			}
			return tabList(a);
		}

		/// <summary>
		/// A guest that signs up, authorised as itself, keeps its tabs under the new ID.
		/// </summary>
		private Reply createUser(HttpListenerRequest r)
		{
			string id = r.QueryString["user"] ?? "";
			if (id.Trim().Length == 0)
			{
				throw new HttpError(400);
			}
			if (accounts.ContainsKey(id))
			{
				throw new HttpError(409);
			}
			string guestId;
			Account guest = authenticate(r, out guestId);
			Account a = newAccount(r.QueryString["password"] ?? "", false);
			if (guest != null && guest.IsGuest)
			{
				a.Tabs = guest.Tabs;
				accounts.Remove(guestId);
			}
			accounts[id] = a;
			return xml(delegate(XmlWriter w)
			{
				w.WriteStartElement("user");
				w.WriteAttributeString("user", id);
				w.WriteEndElement();
			});
		}

		private Account newAccount(string password, bool isGuest)
		{
			Account a = new Account();
			a.Password = password;
			a.IsGuest = isGuest;
			foreach (XmlElement t in start.GetElementsByTagName("tab"))
			{
				TabData tab = new TabData();
				tab.Id = t.GetAttribute("name");
				tab.DisplayName = t.GetAttribute("displayname");
				foreach (XmlElement m in t.GetElementsByTagName("module"))
				{
					tab.Modules.Add(m.InnerText);
				}
				a.Tabs.Add(tab);
			}
			return a;
		}

		private Account authenticate(HttpListenerRequest r, out string userId)
		{
			userId = null;
			string header = r.Headers["Authorization"];
			if (header == null || !header.StartsWith("Basic "))
			{
				return null;
			}
			string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
			int colon = pair.IndexOf(':');
			if (colon < 0)
			{
				return null;
			}
			userId = pair.Substring(0, colon);
			Account a;
			if (accounts.TryGetValue(userId, out a) && a.Password == pair.Substring(colon + 1))
			{
				return a;
			}
			return null;
		}

		private TabData findTab(Account a, string id)
		{
			foreach (TabData t in a.Tabs)
			{
				if (t.Id == id)
				{
					return t;
				}
			}
			throw new HttpError(404);
		}

		private XmlElement findModule(string name)
		{
			foreach (XmlElement m in directory)
			{
				if (m.GetAttribute("name") == name)
				{
					return m;
				}
			}
			throw new HttpError(404);
		}

		private void writeModule(XmlWriter w, XmlElement m)
		{
			w.WriteStartElement("module");
			w.WriteAttributeString("name", m.GetAttribute("name"));
			w.WriteAttributeString("displaytype", m.GetAttribute("displaytype"));
			w.WriteAttributeString("server", "localhost");
			w.WriteAttributeString("port", port.ToString());
			w.WriteAttributeString("description", m.GetAttribute("description"));
			w.WriteAttributeString("about", m.GetAttribute("about"));
			w.WriteString(m.GetAttribute("title"));
			w.WriteEndElement();
		}

		private Reply tabList(Account a)
		{
			return xml(delegate(XmlWriter w)
			{
				w.WriteStartElement("tabs");
				foreach (TabData t in a.Tabs)
				{
					w.WriteStartElement("tab");
					w.WriteAttributeString("name", t.Id);
					w.WriteAttributeString("displayname", t.DisplayName);
					foreach (string name in t.Modules)
					{
						writeModule(w, findModule(name));
					}
					w.WriteEndElement();
				}
				w.WriteEndElement();
			});
		}

		private static bool holds(string field, string text)
		{
			return field.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// by=name looks in the module's name and title, by=description in its description.
		/// </summary>
		private Reply searchDirectory(string by, string text)
		{
			if (by != "name" && by != "description")
			{
				throw new HttpError(400);
			}
			return xml(delegate(XmlWriter w)
			{
				w.WriteStartElement("modules");
				foreach (XmlElement m in directory)
				{
					bool found = by == "name"
						? holds(m.GetAttribute("name"), text) || holds(m.GetAttribute("title"), text)
						: holds(m.GetAttribute("description"), text);
					if (found)
					{
						writeModule(w, m);
					}
				}
				w.WriteEndElement();
			});
		}

		private Reply email(string from, HttpListenerRequest r)
		{
			string to = r.QueryString["to"] ?? "";
			string body;
			using (StreamReader sr = new StreamReader(r.InputStream, Encoding.UTF8))
			{
				body = sr.ReadToEnd();
			}
			Directory.CreateDirectory(outbox);
			string file = Path.Combine(outbox, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + (++counter) + ".txt");
			File.WriteAllText(file, "From: " + from + "\nTo: " + to + "\n\n" + body);
			return xml(delegate(XmlWriter w)
			{
				w.WriteElementString("sent", "");
			});
		}

		/// <summary>
		/// With a key, the page of that item; else a page module's page, a list module's list, or
		/// the items of a search module whose title or text holds q.
		/// </summary>
		private Reply module(string name, string q, string key)
		{
			XmlElement m = findModule(name);
			string type = m.GetAttribute("displaytype");
			if (key != null)
			{
				foreach (XmlElement item in m.GetElementsByTagName("item"))
				{
					if (item.GetAttribute("key") == key)
					{
						return page(item);
					}
				}
				throw new HttpError(404);
			}
			if (type == "page")
			{
				return page(m["page"]);
			}
			return xml(delegate(XmlWriter w)
			{
				List<XmlElement> found = new List<XmlElement>();
				foreach (XmlElement e in m.SelectNodes("cat|item"))
				{
					if (type == "list" || (e.Name == "item" && (holds(e.GetAttribute("title"), q) || holds(e.InnerText, q))))
					{
						found.Add(e);
					}
				}
				if (found.Count == 0)
				{
					w.WriteElementString("results", "");
					return;
				}
				w.WriteStartElement("list");
				foreach (XmlElement e in found)
				{
					w.WriteStartElement(e.Name);
					if (e.Name == "item")
					{
						w.WriteAttributeString("url", "item");
						w.WriteAttributeString("key", e.GetAttribute("key"));
						w.WriteString(e.GetAttribute("title"));
					}
					else
					{
						w.WriteString(e.InnerText);
					}
					w.WriteEndElement();
				}
				w.WriteEndElement();
			});
		}

		private Reply page(XmlElement source)
		{
			return xml(delegate(XmlWriter w)
			{
				w.WriteStartElement("page");
				foreach (XmlNode n in source.ChildNodes)
				{
					if (n.Name == "image")
					{
						w.WriteStartElement("image");
						w.WriteAttributeString("url", "http://localhost:" + port + "/" + ((XmlElement) n).GetAttribute("url"));
						w.WriteEndElement();
					}
					else if (n is XmlElement)
					{
						w.WriteElementString(n.Name, n.InnerText);
					}
				}
				w.WriteEndElement();
			});
		}

		/// <summary>
		/// A square in a colour of the module's own, with the first letter of its title.
		/// </summary>
		private Reply icon(string file)
		{
			string ext = Path.GetExtension(file);
			ImageFormat format = ext == ".png" ? ImageFormat.Png : ext == ".gif" ? ImageFormat.Gif : null;
			if (format == null)
			{
				throw new HttpError(404);
			}
			XmlElement m = findModule(Path.GetFileNameWithoutExtension(file));
			int hash = 0;
			foreach (char ch in m.GetAttribute("name"))
			{
				hash = hash * 31 + ch;
			}
			Bitmap b = new Bitmap(16, 16);
			using (Graphics g = Graphics.FromImage(b))
			using (Font f = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold, GraphicsUnit.Pixel))
			{
				g.Clear(Color.FromArgb((hash & 0x7F) + 64, ((hash >> 7) & 0x7F) + 64, ((hash >> 14) & 0x7F) + 64));
				g.DrawString(m.GetAttribute("title").Substring(0, 1), f, Brushes.White, 3, 2);
			}
			return imageReply(b, format);
		}

		/// <summary>
		/// An image of the data folder, scaled down to fit w x h when those are given.
		/// </summary>
		private Reply image(string file, string w, string h)
		{
			string full = Path.Combine(Path.Combine(dataFolder, "images"), Path.GetFileName(file));
			if (!File.Exists(full))
			{
				throw new HttpError(404);
			}
			Bitmap b = new Bitmap(full);
			if (w != null && h != null)
			{
				double scale = Math.Min(Math.Min(int.Parse(w) / (double) b.Width, int.Parse(h) / (double) b.Height), 1);
				Bitmap scaled = new Bitmap(Math.Max(1, (int) (b.Width * scale)), Math.Max(1, (int) (b.Height * scale)));
				using (Graphics g = Graphics.FromImage(scaled))
				{
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.DrawImage(b, 0, 0, scaled.Width, scaled.Height);
				}
				b = scaled;
			}
			return imageReply(b, ImageFormat.Png);
		}

		private static Reply imageReply(Bitmap b, ImageFormat format)
		{
			MemoryStream ms = new MemoryStream();
			b.Save(ms, format);
			Reply reply = new Reply();
			reply.Type = format.Equals(ImageFormat.Gif) ? "image/gif" : "image/png";
			reply.Body = ms.ToArray();
			return reply;
		}

		private delegate void Writing(XmlWriter w);

		private static Reply xml(Writing writing)
		{
			StringBuilder sb = new StringBuilder();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			using (XmlWriter w = XmlWriter.Create(sb, settings))
			{
				writing(w);
			}
			Reply reply = new Reply();
			reply.Body = Encoding.UTF8.GetBytes(sb.ToString());
			return reply;
		}
	}
}
