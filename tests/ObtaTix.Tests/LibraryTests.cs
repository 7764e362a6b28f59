using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using ObtaTixLib;
using Xunit;

namespace ObtaTix.Tests
{
	public class LibraryTests
	{
		static XmlTextReader at(string xml, string element)
		{
			XmlTextReader r = new XmlTextReader(new StringReader(xml));
			// Reads until the reader sits on the first node with that name, ready for parseModule.
			// With no such node it ends at the end of the text.
			while (r.Read() && r.Name != element) { }
			return r;
		}

		[Fact]
		public void ParsedModulesGetTheDisplayTypeTheModuleViewReads()
		{
			Module page = Program.parseModule(at("<module name='n' displaytype='page' server='h' port='81' about='a'>Title</module>", "module"));
			// Display types map as page to ACTIVE, searchlist to SEARCH and list to PUSHSTATIC.
			Assert.Equal(Module.DISPLAY_TYPE.ACTIVE, page.DisplayType);
			Assert.Equal("Title", page.DisplayName);
			Assert.Equal(81, page.Port);
			Assert.Equal(Module.DISPLAY_TYPE.SEARCH, Program.parseModule(at("<module displaytype='searchlist'/>", "module")).DisplayType);
			Assert.Equal(Module.DISPLAY_TYPE.PUSHSTATIC, Program.parseModule(at("<module displaytype='list'/>", "module")).DisplayType);
			// The match is case-sensitive, so "List" throws.
			Assert.Throws<Exception>(() => Program.parseModule(at("<module displaytype='List'/>", "module")));
		}

		[Fact]
		public void ModuleAddressesEscapeTheirValuesAndAddTheKeyOnlyWhenGiven()
		{
			Module m = new Module() { Name = "a b", Server = "localhost", Port = 8091 };
			// The name's space becomes %20, the & and = of the query become %26 and %3D, and no
			// key part is added when the key is null.
			Assert.Equal("http://localhost:8091/module/a%20b?q=x%26y%3D1", m.GetRequestUrl("x&y=1", null));
			// A given key is added as &key=, with its slash escaped to %2F.
			Assert.Equal("http://localhost:8091/module/a%20b?q=item&key=k%2F1", m.GetRequestUrl("item", "k/1"));
			Assert.Equal("http://localhost:8091/icon/a%20b.gif", m.GetIconUrl("gif"));
		}

		[Fact]
		public void EmailSyntaxNeedsANameAnAtAndADottedDomain()
		{
			Assert.True(Program.IsEmailSyntax("me@example.com"));
			Assert.False(Program.IsEmailSyntax("@example.com"));
			Assert.False(Program.IsEmailSyntax("me.you@example"));
			Assert.False(Program.IsEmailSyntax("me@example."));
			// A one-letter name and a one-letter label on each side of the dot also fail.
			Assert.False(Program.IsEmailSyntax("a@b.c"));
		}

		[Fact]
		public void TextWrapsIntoLinesThatFitTheWidth()
		{
			using (Bitmap b = new Bitmap(10, 10))
			using (Graphics g = Graphics.FromImage(b))
			using (Font f = new Font(FontFamily.GenericSansSerif, 10))
			{
				// The width fits "alpha beta" plus 2 pixels, so gamma wraps to its own line, and
				// the blank line from \n\n is kept as an empty string.
				int width = (int) g.MeasureString("alpha beta", f).Width + 2;
				Assert.Equal(new[] { "alpha beta", "gamma", "", "delta" }, DrawUtil.GetLinesForRendering(g, "alpha beta gamma\n\ndelta", f, width));
				// A word wider than the line is cut into pieces that each fit and join back to the
				// whole word.
				string[] cut = DrawUtil.GetLinesForRendering(g, "supercalifragilistic", f, width / 2);
				Assert.True(cut.Length > 1);
				Assert.Equal("supercalifragilistic", string.Concat(cut));
				foreach (string line in cut)
				{
					Assert.True(g.MeasureString(line, f).Width <= width / 2);
				}
				// The four lines above give a height of four times the font's line height.
				Assert.Equal(4 * DrawUtil.GetFontLineHeight(f), DrawUtil.GetMultilineRenderHeight("alpha beta gamma\n\ndelta", g, f, width));
			}
		}

		[Fact]
		public void StorageFolderExistsAndHoldsTheNamedFile()
		{
			// A unique application name gives a new folder, which the constructor creates and
			// which is deleted again at the end.
			string app = "obtatix-test-" + Guid.NewGuid().ToString("N");
			LocalStorage s = new LocalStorage("icon", app);
			Assert.True(Directory.Exists(LocalStorage.GetApplicationFolderPath(app)));
			Assert.Equal(Path.Combine(LocalStorage.GetApplicationFolderPath(app), "icon"), s.FileName);
			Assert.False(s.Exists());
			File.WriteAllText(s.FileName, "x");
			Assert.True(s.Exists());
			Directory.Delete(LocalStorage.GetApplicationFolderPath(app), true);
		}

		class Recorder : AsynchListenerAdapter
		{
			public List<string> Events = new List<string>();
			public ManualResetEventSlim End = new ManualResetEventSlim();
			/// <summary>
			/// Events are added under a lock because listener calls can come from other threads.
			/// </summary>
			void add(string e) { lock (Events) { Events.Add(e); } }
			public override void ProcessInitiated(AsynchProcess p) { add("initiated"); }
			/// <summary>
			/// Each of the three ending events sets End, so a test can wait for whichever one
			/// comes.
			/// </summary>
			public override void Complete(AsynchProcess p) { add("complete"); End.Set(); }
			public override void Exception(AsynchProcess p) { add("exception " + p.getException().GetType().Name); End.Set(); }
			public override void CancelInitiated(AsynchProcess p, bool s) { add("cancel"); }
			public override void Cancelled(AsynchProcess p, bool s) { add("cancelled"); End.Set(); }
		}

		/// <summary>A loopback port that takes connections and never answers.</summary>
		static TcpListener silent()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			return l;
		}

		static string root(TcpListener l)
		{
			return "localhost:" + ((IPEndPoint) l.LocalEndpoint).Port;
		}

		[Fact]
		public void RequestsReportSuccessFailureAndCancelInOrder()
		{
			Stand.Up();
			Recorder ok = new Recorder();
			XMLRequester r = new ServerRequest("localhost:8091", 5000).getGuestUserRequester(delegate(XmlTextReader x)
			{
				lock (ok.Events) { ok.Events.Add("delegate " + Program.parseGuestUser(x).UserId.StartsWith("guest")); }
			});
			r.assignListener(ok);
			r.InitiateProcess();
			Assert.True(SpinWait.SpinUntil(() => ok.Events.Count == 3, 10000));
			// The delegate runs after Complete, and the guest ID the server hands out starts with
			// "guest".
			Assert.Equal(new[] { "initiated", "complete", "delegate True" }, ok.Events);

			Recorder refused = new Recorder();
			ServerRequest server = new ServerRequest("localhost:8091", 5000);
			server.User = new User() { UserId = "nobody", Password = "x" };
			// The server has no account "nobody", so the request gets 401.
			XMLRequester denied = server.getUserModulesRequest(delegate { refused.Events.Add("delegate"); });
			denied.assignListener(refused);
			denied.DoInitiateProcess();
			Assert.True(refused.End.Wait(10000));
			// The listener sees the WebException, which carries the 401 response, and the delegate
			// never runs.
			Assert.Equal(new[] { "initiated", "exception WebException" }, refused.Events);
			Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse) ((WebException) denied.getException()).Response).StatusCode);

			TcpListener l = silent();
			Recorder cancelled = new Recorder();
			// The silent port never answers, and its 20-second timeout is far longer than the
			// test, so only the cancel can end the request.
			XMLRequester hanging = new ServerRequest(root(l), 20000).getUserModulesRequest(delegate { cancelled.Events.Add("delegate"); });
			hanging.assignListener(cancelled);
			hanging.InitiateProcess();
			Thread.Sleep(200);
			hanging.InitiateCancel();
			Assert.True(cancelled.End.Wait(10000));
			// The second pause lets any late event arrive before the check shows that nothing
			// follows cancelled.
			Thread.Sleep(200);
			Assert.Equal(new[] { "initiated", "cancel", "cancelled" }, cancelled.Events);
			Assert.True(hanging.IsCancelledProcess());
			l.Stop();
		}

		[Fact]
		public void EveryRequestTimesOut()
		{
			TcpListener l = silent();
			// A 300 ms timeout against the silent port makes the add-tab request end in Timeout
			// through its listener.
			ServerRequest server = new ServerRequest(root(l), 300);
			Recorder rec = new Recorder();
			XMLRequester r = server.GetAddTabRequest("t", delegate { });
			r.assignListener(rec);
			r.InitiateProcess();
			Assert.True(rec.End.Wait(5000));
			Assert.Equal(WebExceptionStatus.Timeout, ((WebException) r.getException()).Status);
			// The image request fails on the calling thread instead, throwing a WebException whose
			// status is also Timeout.
			WebException image = Assert.Throws<WebException>(() => server.makeImageRequest("http://" + root(l) + "/image/x.png", delegate { }));
			Assert.Equal(WebExceptionStatus.Timeout, image.Status);
			l.Stop();
		}
	}
}
