/*
 * Checks the sign-in form started through Ui.Start. It covers the fields, links and menu, the
 * About dialog, and the new-account mode and its return. It also covers input-check messages and
 * login failure when the server is stopped. Private controls and flags are read by name through
 * Ui.Field. Messages shown are collected in Ui.Messages in order.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ObtaTix.Properties;
using Xunit;

namespace ObtaTix.Tests
{
	public class SignInTests
	{
		static TextBox box(LoginForm f, string name)
		{
			return Ui.Field<TextBox>(f, name);
		}

		[Fact]
		public void SignInScreenShowsFieldsLinksAndMenu()
		{
			Ui.Run(delegate
			{
				LoginForm f = Ui.Start();
				Panel panel = Ui.Field<Panel>(f, "panel1");
				string[] texts = panel.Controls.Cast<Control>().Select(c => c.Text).ToArray();
				Assert.Contains(Resources.UserID, texts);
				Assert.Contains(Resources.Password, texts);
				Assert.Contains(Resources.TestDriveButton, texts);
				Assert.Contains(Resources.NewAccountButton, texts);
				Assert.Equal(new[] { Resources.Login, Resources.About }, f.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray());
			});
		}

		[Fact]
		public void AboutOpensTheAboutWindow()
		{
			Ui.Run(delegate
			{
				LoginForm f = Ui.Start();
				string title = null;
				// The dialog hook keeps the dialog's title and closes it at once.
				Ui.OnDialog = d => { title = d.Text; d.Close(); return true; };
				Ui.Click(f, Resources.About);
				Assert.Equal(Resources.AboutTitle, title);
			});
		}

		[Fact]
		public void NewAccountShowsItsFieldsAndHintsAndBackReturns()
		{
			Ui.Run(delegate
			{
				LoginForm f = Ui.Start();
				Ui.Press(Ui.Field<LinkLabel>(f, "bnNewAccount"));
				string[] texts = Ui.Field<Panel>(f, "panel1").Controls.Cast<Control>().Select(c => c.Text).ToArray();
				foreach (string s in new[] { Resources.UserID, Resources.UserIDMessage, Resources.Password, Resources.PasswordMessage,
					Resources.ConfirmPassword, Resources.Password2Message, Resources.AccountEmail, Resources.EmailMessage })
				{
					Assert.Contains(s, texts);
				}
				Assert.Equal(new[] { Resources.Create, Resources.Back }, f.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray());
				Ui.Click(f, Resources.Back);
				// Back must return the form to login mode and restore the Login menu item.
				Assert.Equal(LoginForm.LOGIN, f.currentMode);
				Assert.Equal(Resources.Login, f.Menu.MenuItems[0].Text);
			});
		}

		[Fact]
		public void InputChecksShowTheirMessages()
		{
			Ui.Run(delegate
			{
				LoginForm f = Ui.Start();
				// Logging in with an empty user ID gives the first expected message.
				Ui.Click(f, Resources.Login);
				f.setMode(LoginForm.NEW_ACCOUNT, false);
				box(f, "txUser").Text = "someone";
				box(f, "txPassword").Text = "one";
				f.txPassword2.Text = "two";
				// Different passwords give the second message. The passwords are then matched so
				// the bad email gives the third.
				Ui.Click(f, Resources.Create);
				f.txPassword2.Text = "one";
				box(f, "txEmail").Text = "not-an-address";
				Ui.Click(f, Resources.Create);
				Ui.WaitFor(() => Ui.Messages.Count == 3, "three messages");
				Assert.Equal(new[] { Resources.UserIdRequired, Resources.PasswordsDoNotMatch, Resources.ValidOrNoEmailAddress }, Ui.Messages);
				// Failed input checks must not leave the form in its loading state.
				Assert.False(Ui.Field<bool>(f, "isLoading"));
			});
		}

		[Fact]
		public void LoginWithNoServerShowsConnectionFailureAndLeavesLoading()
		{
			// The server is stopped before the form starts, so login cannot connect.
			Stand.Down();
			Ui.Run(delegate
			{
				LoginForm f = Ui.Start();
				box(f, "txUser").Text = "nobody";
				Ui.Click(f, Resources.Login);
				// The form enters loading as soon as Login is clicked. It then leaves loading
				// after the failure, with one message and the user box enabled again.
				Assert.True(Ui.Field<bool>(f, "isLoading"));
				Ui.WaitFor(() => !Ui.Field<bool>(f, "isLoading"), "the form to leave loading");
				Assert.Equal(new[] { Resources.ConnectFailureMessage }, Ui.Messages);
				Assert.Equal(Resources.Login, f.Menu.MenuItems[0].Text);
				Assert.True(box(f, "txUser").Enabled);
			});
		}
	}
}
