/*
 * Drives the module browser for the tests. A Browser is made either by typing an ID and password
 * into the sign-in screen and clicking Login, or by taking the test-drive link after Stand.Up.
 * Either way it wraps the ModuleBrowserForm that Ui.Open returns and waits for its tabs. Tabs and
 * modules are looked up by display name. Menu actions go through Do, which clicks an item and then
 * waits on a condition the caller gives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ObtaTix.Properties;
using ObtaTixLib;

namespace ObtaTix.Tests
{
	/// <summary>
	/// Signs in through the sign-in screen and reads the module browser that opens.
	/// </summary>
	class Browser
	{
		public ModuleBrowserForm Form;
		public IModuleListController Controller;

		public Browser(ModuleBrowserForm form)
		{
			Form = form;
			// The controller is fetched by its member name through Ui.Field, as Lists does for the
			// lists, so these helpers depend on those names in the form's code.
			Controller = Ui.Field<IModuleListController>(form, "moduleListController");
		}

		public static Browser SignIn(string id, string password)
		{
			LoginForm login = Ui.Start();
			Ui.Field<TextBox>(login, "txUser").Text = id;
			Ui.Field<TextBox>(login, "txPassword").Text = password;
			Ui.Click(login, Resources.Login);
			Browser b = new Browser(Ui.Open<ModuleBrowserForm>());
			b.WaitForTabs();
			return b;
		}

		public static Browser TestDrive()
		{
			Stand.Up();
			LoginForm login = Ui.Start();
			Ui.Press(Ui.Field<LinkLabel>(login, "bnTestDrive"));
			Browser b = new Browser(Ui.Open<ModuleBrowserForm>());
			b.WaitForTabs();
			return b;
		}

		public void WaitForTabs()
		{
			// Ready means at least one tab and no wait cursor, so an account whose tab list is
			// empty never meets it.
			Ui.WaitFor(() => Controller.getTabs().Length > 0 && Cursor.Current != Cursors.WaitCursor, "the tabs");
		}

		public string[] Tabs()
		{
			return Controller.getTabs().Select(t => t.DisplayName).ToArray();
		}

		public List<OwnerDrawnListBox> Lists()
		{
			return Ui.Field<List<OwnerDrawnListBox>>(Controller, "lists");
		}

		public OwnerDrawnListBox List(string tab)
		{
			// A tab's position in Tabs() also indexes the lists, so both must keep one order. An
			// unknown tab gives -1, which the List indexer rejects.
			return Lists()[Array.IndexOf(Tabs(), tab)];
		}

		public string[] Modules(string tab)
		{
			return List(tab).Items.Cast<ModuleListItem>().Select(i => i.Module.DisplayName).ToArray();
		}

		public void Select(string tab, string module)
		{
			((TabControl) Controller.getModulesContainer()).SelectedIndex = Array.IndexOf(Tabs(), tab);
			// A null or unknown module gives -1 here, which
			// TabsAreAddedAndRemovedAfterConfirmation uses to select a tab alone.
			List(tab).SelectedIndex = Array.IndexOf(Modules(tab), module);
		}

		/// <summary>Taps a module, which opens it.</summary>
		public fmModuleDetail Open(string tab, string module)
		{
			Select(tab, module);
			Ui.Press(List(tab));
			return Ui.Open<fmModuleDetail>();
		}

		/// <summary>Menu > Add Tab, naming the tab in its dialog.</summary>
		public void AddTab(string name)
		{
			// The handler is set before the menu click because the dialog opens during Do, and it
			// fills the name and presses OK itself.
			Ui.OnDialog = d =>
			{
				((fmAddTab) d).txName.Text = name;
				Ui.Click(d, Resources.OK);
				return true;
			};
			Do(Resources.AddTab, () => Tabs().Contains(name));
		}

		/// <summary>Clicks a menu item whose answer reloads the tabs, and waits for it.</summary>
		public void Do(string item, Func<bool> until)
		{
			Ui.Click(Form, item);
			Ui.WaitFor(() => until() && Cursor.Current != Cursors.WaitCursor, item);
		}
	}
}
