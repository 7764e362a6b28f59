using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ObtaTix.Properties;
using ObtaTixLib;
using Xunit;

namespace ObtaTix.Tests
{
	public class BrowserTests
	{
		[Fact]
		public void SignInOpensTheTabsWithIconsThatAreCached()
		{
			string id = Stand.Account("pw");
			foreach (string m in new[] { "weather", "recipes", "dictionary", "trains" })
			{
				// Drops any cached icon of the four modules first, so the cache checks below pass
				// only once this run has written them.
				File.Delete(new LocalStorage(m, "CaldenorSearch").FileName);
			}
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				Assert.False(Program.MainForm.Visible);
				Assert.Equal(new[] { "Home", "Travel" }, b.Tabs());
				Assert.Equal(new[] { "Weather", "Recipes", "Dictionary" }, b.Modules("Home"));
				Assert.Equal(new[] { "Train Times" }, b.Modules("Travel"));
				Module weather = ((ModuleListItem) b.List("Home").Items[0]).Module;
				// The server clears its 16 x 16 icons to an opaque colour, so alpha 255 at (8, 8)
				// shows the downloaded icon has taken the module's Icon.
				Ui.WaitFor(() => ((Bitmap) weather.Icon).GetPixel(8, 8).A == 255, "the server's icon");
				Ui.WaitFor(() => new LocalStorage("weather", "CaldenorSearch").Exists(), "the cached icon");
				Assert.Equal(255, ((Bitmap) Program.GetImageFromCache(weather)).GetPixel(8, 8).A);
			});
		}

		[Fact]
		public void WrongPasswordShowsUnauthorizedAndCancelRestoresTheForm()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				LoginForm login = Ui.Start();
				Ui.Field<TextBox>(login, "txUser").Text = id;
				Ui.Field<TextBox>(login, "txPassword").Text = "wrong";
				Ui.Click(login, Resources.Login);
				// Both conditions are needed: the message can appear before the form has left its
				// loading state.
				Ui.WaitFor(() => Ui.Messages.Count > 0 && !Ui.Field<bool>(login, "isLoading"), "the refusal");
				Assert.Equal(new[] { Resources.UnauthorizedMessage }, Ui.Messages);

				// With Sync held, the second Login cannot be answered, so the menu shows Cancel
				// while the request is pending. The cancel has to finish before the lock is let
				// go.
				lock (Stand.Up().Sync)
				{
					Ui.Click(login, Resources.Login);
					Assert.Equal(Resources.Cancel, login.Menu.MenuItems[0].Text);
					Ui.Click(login, Resources.Cancel);
					Ui.WaitFor(() => !Ui.Field<bool>(login, "isLoading"), "the cancel");
				}
				Assert.Equal(new[] { Resources.Login, Resources.About }, login.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray());
				// After the lock is released the late 401 still arrives. The pump gives it time,
				// and the checks show it adds no second message and opens no browser.
				Ui.Pump(300);
				Assert.Single(Ui.Messages);
				Assert.Empty(Application.OpenForms.OfType<ModuleBrowserForm>());
			});
		}

		[Fact]
		public void TestDriveOpensAGuestAccount()
		{
			Ui.Run(delegate
			{
				Browser b = Browser.TestDrive();
				Assert.True(Program.Server.User.IsGuest);
				Assert.Equal(new[] { "Home", "Travel" }, b.Tabs());
			});
		}

		static void create(LoginForm login, string id)
		{
			// Puts the sign-in form in new-account mode and fills both password boxes alike before
			// clicking Create.
			login.setMode(LoginForm.NEW_ACCOUNT, false);
			Ui.Field<TextBox>(login, "txUser").Text = id;
			Ui.Field<TextBox>(login, "txPassword").Text = "secret";
			login.txPassword2.Text = "secret";
			Ui.Click(login, Resources.Create);
		}

		[Fact]
		public void NewAccountOpensTheBrowserAndATakenIdIsRefused()
		{
			string id = Stand.NewId();
			Stand.Up();
			Ui.Run(delegate
			{
				create(Ui.Start(), id);
				Browser b = new Browser(Ui.Open<ModuleBrowserForm>());
				b.WaitForTabs();
				Assert.Equal(id, Program.Server.User.UserId);
				Assert.Equal(new[] { "Home", "Travel" }, b.Tabs());

				LoginForm again = Ui.Start();
				// The same ID again is refused by the server with 409, which the form shows as
				// UserTakenMessage.
				create(again, id);
				Ui.WaitFor(() => Ui.Messages.Count > 0 && !Ui.Field<bool>(again, "isLoading"), "the refusal");
				Assert.Equal(new[] { Resources.UserTakenMessage }, Ui.Messages);
			});
		}

		static void browseWithKeys(Browser b)
		{
			TabControl tabs = (TabControl) b.Controller.getModulesContainer();
			Ui.Key(b.Form, Keys.Down);
			// Two Downs reach Recipes, the second module of Home, so the first Down selects
			// Weather.
			Ui.Key(b.Form, Keys.Down);
			Assert.Equal("Recipes", b.Form.getActiveModule().DisplayName);
			Ui.Key(b.Form, Keys.Up);
			Assert.Equal("Weather", b.Form.getActiveModule().DisplayName);
			Ui.Key(b.Form, Keys.Right);
			Assert.Equal(1, tabs.SelectedIndex);
			Ui.Key(b.Form, Keys.Left);
			Assert.Equal(0, tabs.SelectedIndex);
			// Left on the first of two tabs wraps round to the last, index 1.
			Ui.Key(b.Form, Keys.Left);
			Assert.Equal(1, tabs.SelectedIndex);
			Rectangle home = tabs.GetTabRect(0);
			// Taps the middle of the Home tab's rectangle to select it by touch rather than by
			// key.
			Ui.Tap(tabs, home.X + home.Width / 2, home.Y + home.Height / 2);
			Assert.Equal(0, tabs.SelectedIndex);
			// Weather is still selected in Home's list after the tab switches, so one Down gives
			// Recipes.
			Ui.Key(b.Form, Keys.Down);
			Assert.Equal("Recipes", b.Form.getActiveModule().DisplayName);
			Ui.Click(b.Form, Resources.NextTab);
			// With two tabs, two NextTab clicks come back to index 0.
			Ui.Click(b.Form, Resources.NextTab);
			Assert.Equal(0, tabs.SelectedIndex);
			Ui.Key(b.Form, Keys.Enter);
			// Enter opens the active module in an fmModuleDetail whose title is the module's
			// display name.
			Assert.Equal("Recipes", Ui.Open<fmModuleDetail>().Text);
		}

		[Fact]
		public void NextTabArrowKeysAndEnterBrowseAfterSignInAndTestDrive()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate { browseWithKeys(Browser.SignIn(id, "pw")); });
			// The same walk runs for a signed-in account and for a guest, since both start with
			// the same tabs.
			Ui.Run(delegate { browseWithKeys(Browser.TestDrive()); });
		}

		[Fact]
		public void TabsAreAddedAndRemovedAfterConfirmation()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				b.AddTab("Work");
				Assert.Equal(new[] { "Home", "Travel", "Work" }, b.Tabs());
				b.Select("Home", null);
				// Removing asks ConfirmRemoveTabQuestion first. The next tab, Travel, then becomes
				// selected and shows its list.
				b.Do(Resources.RemoveTab, () => !b.Tabs().Contains("Home"));
				Assert.Equal(new[] { Resources.ConfirmRemoveTabQuestion }, Ui.Messages);
				Assert.Equal(new[] { "Travel", "Work" }, b.Tabs());
				Assert.Equal("Travel", b.Controller.getSelectedTab().DisplayName);
				Assert.True(b.List("Travel").Visible);

				Ui.Key(b.Form, Keys.Right);
				// Right moves to the new, empty Work tab, where Down leaves nothing selected. A
				// further Right wraps back to Travel.
				Ui.Key(b.Form, Keys.Down);
				Assert.Equal(-1, b.List("Work").SelectedIndex);
				Ui.Key(b.Form, Keys.Right);
				Assert.Equal("Travel", b.Controller.getSelectedTab().DisplayName);

				string log = Path.Combine(LocalStorage.GetApplicationFolderPath(), "log.txt");
				Func<string> read = () =>
				{
					// The log is opened with FileShare.ReadWrite so it can be read while the
					// application may hold it open for writing.
					using (StreamReader r = new StreamReader(new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
					{
						return r.ReadToEnd();
					}
				};
				string logged = read();
				b.Do(Resources.RemoveTab, () => !b.Tabs().Contains("Travel"));
				b.Do(Resources.RemoveTab, () => b.Tabs().Length == 0);
				Ui.Pump(200);
				// An unchanged log shows that removing the last tabs, down to none, wrote nothing
				// to it.
				Assert.Equal(logged, read());
				// A tab can still be added once the account has no tabs at all.
				b.AddTab("Again");
				Assert.Equal(new[] { "Again" }, b.Tabs());
			});
		}

		[Fact]
		public void ModulesAreFoundInTheDirectoryAddedAndRemoved()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				b.Select("Travel", "Train Times");
				int step = 0;
				string[] byDescription = null;
				// The handler returns false until its last step, and step keeps how far it got
				// between calls: a search by description, a search by name, then the checks and
				// the add.
				Ui.OnDialog = d =>
				{
					CustomListBox results = Ui.Field<CustomListBox>(d, "clbResultList");
					ComboBox searchType = Ui.Field<ComboBox>(d, "cbSearchType");
					if (step == 0)
					{
						// Search type 1 searches by description, as the single harbour result
						// checked at 910 shows.
						searchType.SelectedIndex = 1;
						Ui.Field<TextBox>(d, "txModuleName").Text = "harbour";
						Ui.Click(d, Resources.Search);
						step = 1;
					}
					else if (step == 1 && results.Items.Count > 0 && Cursor.Current != Cursors.WaitCursor)
					{
						byDescription = results.Items.Cast<DrawingListItem>().Select(i => i.Text).ToArray();
						searchType.SelectedIndex = 0;
						Ui.Field<TextBox>(d, "txModuleName").Text = "e";
						Ui.Click(d, Resources.Search);
						step = 2;
					}
					else if (step == 2 && results.Items.Count > 1 && Cursor.Current != Cursors.WaitCursor)
					{
						// The results list fills the dialog below the search type and down to its
						// bottom edge, and it still does after the dialog shrinks by 20 pixels.
						Assert.True(results.Top >= searchType.Bottom && results.Width >= d.ClientSize.Width);
						Assert.Equal(d.ClientSize.Height, results.Bottom);
						d.Height -= 20;
						Assert.Equal(d.ClientSize.Height, results.Bottom);
						// Tapping near the top left of the list picks a row, after which the first
						// menu item offers to add the module.
						Ui.Tap(results, 20, 5);
						Assert.Equal(Resources.AddModuleMenuItem, d.Menu.MenuItems[0].Text);
						Ui.Key(d, Keys.Down);
						Ui.Key(d, Keys.Down);
						Ui.Key(d, Keys.Up);
						Assert.Equal(1, results.SelectedIndex);
						Ui.Key(d, Keys.Next);
						// Next (Page Down) from row 1 lands on row 4, and Prior (Page Up) goes
						// back to row 0.
						Assert.Equal(4, results.SelectedIndex);
						Ui.Key(d, Keys.Prior);
						Assert.Equal(0, results.SelectedIndex);
						Ui.Key(d, Keys.Down);
						// One Down selects row 1, which the check at 911 shows to be Local News.
						Ui.Click(d, Resources.AddModuleMenuItem);
						return true;
					}
					return false;
				};
				b.Do(Resources.AddModule, () => b.Modules("Travel").Length == 2);
				Assert.Equal(new[] { "Headlines from the town hall and the harbour" }, byDescription);
				Assert.Equal(new[] { "Train Times", "Local News" }, b.Modules("Travel"));

				// Train Times is selected again before removal, so the Travel tab keeps only Local
				// News.
				b.Select("Travel", "Train Times");
				b.Do(Resources.RemoveModule, () => b.Modules("Travel").Length == 1);
				Assert.Equal(new[] { "Local News" }, b.Modules("Travel"));
			});
		}

		[Fact]
		public void MoveTakesTheModuleToTheChosenTab()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				b.Select("Home", "Recipes");
				// The user turns to Travel before the answer comes; Recipes still leaves Home.
				Ui.Click(b.Form, "Travel");
				b.Select("Travel", "Train Times");
				Ui.WaitFor(() => b.Modules("Home").Length == 2 && Cursor.Current != Cursors.WaitCursor, "the move");
				Assert.Empty(Ui.Messages);
				Assert.Equal(new[] { "Weather", "Dictionary" }, b.Modules("Home"));
				Assert.Equal(new[] { "Train Times", "Recipes" }, b.Modules("Travel"));
				Ui.Pump(200);
				// Once the move is answered, every menu item is enabled again.
				Assert.True(b.Form.Menu.MenuItems.Cast<MenuItem>().All(m => m.Enabled));
			});
		}

		[Fact]
		public void SwitchUserReturnsToSignIn()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				// Switch User shows the sign-in form again in LOGIN mode and disposes of the
				// browser.
				Ui.Click(b.Form, Resources.SwitchUser);
				Assert.True(Program.MainForm.Visible);
				Assert.Equal(LoginForm.LOGIN, Program.MainForm.currentMode);
				Assert.True(b.Form.IsDisposed);
			});
		}

		[Fact]
		public void AGuestUpgradesAndKeepsItsTabs()
		{
			string id = Stand.NewId();
			Ui.Run(delegate
			{
				Browser guest = Browser.TestDrive();
				guest.AddTab("Mine");
				// Upgrading opens the sign-in form in new-account mode. The create request then
				// carries the guest's credentials, so the server moves the guest's tabs, Mine
				// included, to the new ID.
				Ui.Click(guest.Form, Resources.UpgradeAccount);
				Assert.Equal(LoginForm.NEW_ACCOUNT, Program.MainForm.currentMode);
				create(Program.MainForm, id);
				Browser b = new Browser(Ui.Open<ModuleBrowserForm>());
				b.WaitForTabs();
				Assert.Equal(id, Program.Server.User.UserId);
				Assert.Equal(new[] { "Home", "Travel", "Mine" }, b.Tabs());
			});
		}

		[Fact]
		public void TellAFriendSendsOnlyToAValidAddress()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				bool[] enabled = new bool[2];
				Ui.OnDialog = d =>
				{
					MenuItem send = Ui.Item(d.Menu, Resources.Send);
					// The address box is the first TextBox inside the dialog's first Panel. The
					// other TextBox, placed on the dialog itself, must end 5 pixels above the
					// client area's bottom.
					TextBox to = d.Controls.OfType<Panel>().First().Controls.OfType<TextBox>().First();
					Assert.Equal(d.ClientSize.Height - 5, d.Controls.OfType<TextBox>().Single().Bottom);
					to.Text = "friend@example";
					enabled[0] = send.Enabled;
					to.Text = "friend@example.com";
					// Send stays disabled for an address without a dotted domain and turns on for
					// a full one.
					enabled[1] = send.Enabled;
					send.PerformClick();
					return true;
				};
				Ui.Click(b.Form, Resources.TellAFriend);
				Assert.Equal(new[] { false, true }, enabled);
				Assert.Equal(new[] { Resources.EmailSentMessage }, Ui.Messages);
				// The server writes each mail to the outbox as From and To lines, a blank line and
				// the body. The file is picked by this account's ID, since other tests write there
				// too.
				string mail = Directory.GetFiles(Stand.Outbox).Select(File.ReadAllText).Single(t => t.Contains("From: " + id));
				Assert.Contains("To: friend@example.com", mail);
				Assert.EndsWith(Resources.TellAFriendEmailContent, mail);
			});
		}

		[Fact]
		public void CancelWhileTheModulesLoadReturnsToSignIn()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				LoginForm login = Ui.Start();
				login.Hide();
				// The user is set straight on Program.Server, so the browser can be opened without
				// going through sign-in.
				Program.Server.User = new User() { UserId = id, Password = "pw" };
				ModuleBrowserForm mb = new ModuleBrowserForm();
				lock (Stand.Up().Sync)
				{
					// With Sync held, the module load stays pending while Cancel is clicked.
					mb.loadUserModulesAsynch();
					mb.Show();
					Ui.Click(mb, Resources.Cancel);
				}
				// After the lock is released the late answer arrives. The pump gives it time, and
				// the checks show it leaves the sign-in form up, the browser disposed and no
				// message shown.
				Ui.Pump(300);
				Assert.True(login.Visible);
				Assert.True(mb.IsDisposed);
				Assert.Empty(Ui.Messages);
			});
		}

		[Fact]
		public void AboutOpensFromTheBrowserMenu()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				string title = null;
				// The handler records the dialog's title and closes it, so the browser must still
				// be visible after the dialog is gone.
				Ui.OnDialog = d => { title = d.Text; d.Close(); return true; };
				Ui.Click(b.Form, Resources.About);
				Assert.Equal(Resources.AboutTitle, title);
				Assert.True(b.Form.Visible);
			});
		}
	}
}
