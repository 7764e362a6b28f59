using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using ObtaTix;

namespace ObtaTix.Tests
{
	/// <summary>
	/// Runs test bodies on one long-lived UI thread, pumps its messages while waiting, and
	/// answers the modal windows that the program opens.
	/// </summary>
	static class Ui
	{
		static BlockingCollection<Action> queue;
		static HashSet<Form> seen = new HashSet<Form>();
		static bool busy;
		static List<Exception> errors = new List<Exception>();

		/// <summary>The text of each message box shown, in order; every one is answered with OK or Yes.</summary>
		public static List<string> Messages = new List<string>();
		/// <summary>Called for a modal window on each tick until it returns true.</summary>
		public static Func<Form, bool> OnDialog;

		public static void Run(Action body)
		{
			if (queue == null)
			{
				queue = new BlockingCollection<Action>();
				Thread t = new Thread(delegate()
				{
					Application.ThreadException += (s, e) => errors.Add(e.Exception);
					System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
					timer.Interval = 50;
					timer.Tick += delegate { answerDialogs(); };
					timer.Start();
					foreach (Action a in queue.GetConsumingEnumerable())
					{
						a();
					}
				});
				t.IsBackground = true;
				t.Start();
			}
			Exception error = null;
			ManualResetEventSlim done = new ManualResetEventSlim();
			queue.Add(delegate
			{
				Messages.Clear();
				OnDialog = null;
				errors.Clear();
				try
				{
					body();
					if (errors.Count > 0)
					{
						throw new AggregateException("the UI thread met exceptions", errors);
					}
				}
				catch (Exception e)
				{
					error = errors.Count > 0 ? new AggregateException("the UI thread met exceptions", errors.Concat(new[] { e })) : e;
				}
				finally
				{
					foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
					{
						f.Dispose();
					}
				}
				done.Set();
			});
			if (!done.Wait(180000))
			{
				throw new TimeoutException("the UI thread did not finish the test");
			}
			if (error != null)
			{
				ExceptionDispatchInfo.Capture(error).Throw();
			}
		}

		static void answerDialogs()
		{
			if (busy)
			{
				return;
			}
			busy = true;
			try
			{
				foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
				{
					FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if (text != null && f.Visible && seen.Add(f))
					{
						Messages.Add((string) text.GetValue(f));
						f.DialogResult = ((MessageBoxButtons) f.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)) == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
					}
					else if (text == null && f.Modal && f.Visible && OnDialog != null)
					{
						try
						{
							if (OnDialog(f))
							{
								OnDialog = null;
							}
						}
						catch (Exception e)
						{
							// A failed check closes the window, so the test ends instead of waiting on it.
							errors.Add(e);
							OnDialog = null;
							f.Close();
						}
					}
				}
			}
			finally
			{
				busy = false;
			}
		}

		/// <summary>Pumps messages until the condition holds; fails after ten seconds.</summary>
		public static void WaitFor(Func<bool> condition, string what)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!condition())
			{
				if (sw.ElapsedMilliseconds > 10000)
				{
					throw new TimeoutException("waiting for " + what);
				}
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public static void Pump(int ms)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (sw.ElapsedMilliseconds < ms)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public static T Open<T>() where T : Form
		{
			T found = null;
			WaitFor(() => (found = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && !f.IsDisposed)) != null, typeof(T).Name);
			return found;
		}

		/// <summary>Starts the program's first form, as Main does.</summary>
		public static LoginForm Start()
		{
			Program.Server.User = null;
			Program.MainForm = new LoginForm();
			Program.MainForm.Show();
			return Program.MainForm;
		}

		public static T Field<T>(object o, string name)
		{
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				if (f != null)
				{
					return (T) f.GetValue(o);
				}
			}
			throw new MissingFieldException(o.GetType().Name, name);
		}

		public static MenuItem Item(Menu menu, string text)
		{
			foreach (MenuItem m in menu.MenuItems)
			{
				if (m.Text == text)
				{
					return m;
				}
				if (m.MenuItems.Count > 0)
				{
					MenuItem inner = Item(m, text);
					if (inner != null)
					{
						return inner;
					}
				}
			}
			return null;
		}

		/// <summary>Clicks the form's menu item with this text, opening its parent menu first.</summary>
		public static void Click(Form f, string text)
		{
			MethodInfo popup = typeof(MenuItem).GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance);
			foreach (MenuItem top in f.Menu.MenuItems)
			{
				if (top.MenuItems.Count > 0)
				{
					popup.Invoke(top, new object[] { EventArgs.Empty });
				}
			}
			MenuItem m = Item(f.Menu, text);
			if (m == null || !m.Enabled)
			{
				throw new InvalidOperationException("no enabled menu item " + text);
			}
			m.PerformClick();
		}

		/// <summary>Clicks a control, as a tap on it does.</summary>
		public static void Press(Control c)
		{
			typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
		}

		/// <summary>
		/// Presses and releases a key on the form's focused control as the framework delivers it:
		/// key preprocessing first, then the control's window procedure.
		/// </summary>
		public static void Key(Form f, Keys k)
		{
			Control c = focused(f);
			if (c == null)
			{
				throw new InvalidOperationException("nothing on " + f.Text + " has the focus");
			}
			foreach (int msg in new[] { 0x100, 0x101 })
			{
				Message m = Message.Create(c.Handle, msg, (IntPtr) k, IntPtr.Zero);
				if (c.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed)
				{
					send(c, m);
				}
			}
		}

		/// <summary>Taps a control at a point: the pen's press and lift, as the framework delivers them.</summary>
		public static void Tap(Control c, int x, int y)
		{
			send(c, Message.Create(c.Handle, 0x201, (IntPtr) 1, (IntPtr) (y << 16 | x)));
			send(c, Message.Create(c.Handle, 0x202, IntPtr.Zero, (IntPtr) (y << 16 | x)));
		}

		static void send(Control c, Message m)
		{
			typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { m });
		}

		static Control focused(Control c)
		{
			if (c.Focused)
			{
				return c;
			}
			return c.Controls.Cast<Control>().Select(focused).FirstOrDefault(f => f != null);
		}
	}

	/// <summary>
	/// The stand-in server, run in the test process on the port of the Host setting.
	/// </summary>
	static class Stand
	{
		static StubServer.Server server;
		public static string Outbox = Path.Combine(Path.GetTempPath(), "obtatix-outbox-" + Guid.NewGuid().ToString("N"));

		public static StubServer.Server Up()
		{
			if (server == null)
			{
				server = new StubServer.Server(8091, Path.GetDirectoryName(typeof(Stand).Assembly.Location), Outbox);
				server.Start();
			}
			return server;
		}

		public static void Down()
		{
			if (server != null)
			{
				server.Stop();
				server = null;
			}
		}

		public static string NewId()
		{
			return "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
		}

		/// <summary>Makes an account straight through the server's API.</summary>
		public static string Account(string password)
		{
			Up();
			string id = NewId();
			using (WebClient w = new WebClient())
			{
				w.UploadString("http://localhost:8091/users?user=" + id + "&password=" + password, "");
			}
			return id;
		}
	}
}
