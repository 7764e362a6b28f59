/*
 * Drives the module detail form through the signed-in Browser against the Stand server and checks
 * what it shows. There are page, list, search, About and cancel/error cases. The helpers read
 * private controls by name: page text, list items, and a wait for a list to reach a given count.
 * pick selects a list row, presses it and waits for the opened page's first text to match. Each
 * test runs inside Ui.Run. Tests that stop the server start it again before they end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ObtaTix.Properties;
using ObtaTixLib;
using Xunit;

namespace ObtaTix.Tests
{
	public class ModuleDetailTests
	{
		static Panel page(fmModuleDetail d)
		{
			return Ui.Field<Panel>(d, "pnPageContent");
		}

		static string[] texts(fmModuleDetail d)
		{
			return page(d).Controls.OfType<ObtaTix.TextRenderer>().Select(t => t.Text).ToArray();
		}

		static CustomListBox list(fmModuleDetail d, int count)
		{
			CustomListBox l = null;
			// The field is read inside the wait because the list can be created after the form
			// opens. The wait ends only when the list exists, holds exactly count items and the
			// wait cursor is cleared.
			Ui.WaitFor(() => (l = Ui.Field<CustomListBox>(d, "lbOptions")) != null && l.Items.Count == count && Cursor.Current != Cursors.WaitCursor, count + " list items");
			return l;
		}

		static string[] items(CustomListBox l)
		{
			return l.Items.Cast<DrawingListItem>().Select(i => i.Text).ToArray();
		}

		static void pick(fmModuleDetail d, CustomListBox l, int index, string heading)
		{
			l.SelectedIndex = index;
			Ui.Press(l);
			// A detail page counts as loaded once its first text block equals the picked row's
			// heading.
			Ui.WaitFor(() => texts(d).FirstOrDefault() == heading, heading);
		}

		[Fact]
		public void APageModuleShowsHeadingsParagraphsAndServerScaledImages()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				fmModuleDetail d = b.Open("Home", "Weather");
				Dictionary<Control, Size> first = new Dictionary<Control, Size>();
				// Records the image each PictureBox had when it was first added. Later swaps of
				// the image do not overwrite that first entry.
				page(d).ControlAdded += (s, e) => { if (e.Control is PictureBox && !first.ContainsKey(e.Control)) first[e.Control] = ((PictureBox) e.Control).Image.Size; };
				Assert.False(b.Form.Visible);
				Assert.False(Ui.Field<Panel>(d, "pnSearch").Visible);
				Func<PictureBox[]> pictures = () => page(d).Controls.OfType<PictureBox>().ToArray();
				// Images count as loaded only when both exist and each is wider than 16 pixels.
				Ui.WaitFor(() => pictures().Length == 2 && pictures().All(p => p.Image.Width > 16), "the images");
				// Both pictures must first appear with the loading placeholder before the real
				// images replace it.
				Assert.Equal(new[] { Resources.ImageLoadingImage.Size, Resources.ImageLoadingImage.Size }, first.Values);
				Bitmap sunny = (Bitmap) pictures()[0].Image;
				// The server-scaled image must fit the page width, be under 320 and be within 40
				// pixels of the page width.
				Assert.True(sunny.Width < 320 && sunny.Width <= page(d).Width && sunny.Width > page(d).Width - 40);
				// Aspect ratio of 320 by 200, allowing one pixel of rounding. A width of 300 gives
				// 300*200/320 = 187, so the height must be 186 to 188.
				Assert.InRange(sunny.Height, sunny.Width * 200 / 320 - 1, sunny.Width * 200 / 320 + 1);

				ObtaTix.TextRenderer[] text = page(d).Controls.OfType<ObtaTix.TextRenderer>().ToArray();
				Assert.Equal(new[] { "Today", "Tonight" }, text.Where(t => t.Font.Bold).Select(t => t.Text));
				ObtaTix.TextRenderer para = text[1];
				Assert.False(para.Font.Bold);
				Assert.StartsWith("Sunny spells", para.Text);
				// The paragraph must wrap to more than three lines of its font.
				Assert.True(para.Height > 3 * DrawUtil.GetFontLineHeight(para.Font));

				VScrollBar scroll = Ui.Field<VScrollBar>(d, "scPageContent");
				for (int i = 0; i < 4; i++)
				{
					Ui.Key(d, Keys.Down);
				}
				Assert.True(scroll.Visible && scroll.Value > 0);
				// Maximum - LargeChange + 1 is the largest Value a WinForms scroll bar reaches by
				// user input, so four Down presses must reach the end.
				Assert.Equal(scroll.Maximum - scroll.LargeChange + 1, scroll.Value);
				Assert.True(page(d).Bottom > 0);
			});
		}

		[Fact]
		public void AListModuleDrillsDownAndBackGoesUp()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				fmModuleDetail d = b.Open("Home", "Recipes");
				CustomListBox l = list(d, 5);
				Assert.Equal(new[] { "Soups", "Tomato soup", "Pea soup", "Salads", "Greek salad" }, items(l));
				// Section headings are plain bold rows, while recipe entries are link rows.
				Assert.IsNotType<LinkDrawingListItem>(l.Items[0]);
				Assert.True(((DrawingListItem) l.Items[0]).Font.Bold);
				Assert.IsType<LinkDrawingListItem>(l.Items[2]);
				Ui.Key(d, Keys.Down);
				Ui.Key(d, Keys.Down);
				Ui.Key(d, Keys.Down);
				Ui.Key(d, Keys.Up);
				// The key presses are expected to leave row 1 selected.
				Assert.Equal(1, l.SelectedIndex);

				pick(d, l, 2, "Pea soup");
				Ui.Click(d, Resources.Back);
				// The first Back returns from the recipe to the list, which is waited for again
				// with five items.
				Assert.Equal(items(l).Length, items(list(d, 5)).Length);
				Ui.Click(d, Resources.Back);
				// A second Back closes the form and shows the browser again.
				Assert.True(d.IsDisposed);
				Assert.True(b.Form.Visible);
			});
		}

		[Fact]
		public void ASearchModuleListsMatchesOpensThemAndSaysWhenNoneMatch()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				fmModuleDetail d = b.Open("Home", "Dictionary");
				Assert.True(Ui.Field<Panel>(d, "pnSearch").Visible);
				Assert.Equal(Resources.SearchButtonText, Ui.Field<Button>(d, "bnGo").Text);
				TextBox query = Ui.Field<TextBox>(d, "txSearch");
				query.Text = "AP";
				Ui.Key(d, Keys.Return);
				CustomListBox l = list(d, 2);
				Assert.Equal(new[] { "Apple", "Apricot" }, items(l));
				pick(d, l, 1, "Apricot");
				Ui.Click(d, Resources.Back);
				Assert.Equal(new[] { "Apple", "Apricot" }, items(list(d, 2)));

				query.Text = "zebra";
				Ui.Press(Ui.Field<Button>(d, "bnGo"));
				Ui.WaitFor(() => texts(d).SequenceEqual(new[] { Resources.ModuleNoResults }), "the no-results page");
			});
		}

		[Fact]
		public void AboutShowsTheAboutTextElseTheDescriptionElseTheName()
		{
			Ui.Run(delegate
			{
				// About is only a space, so the first click is expected to fall back to the
				// display name.
				Module m = new Module() { Name = "m", DisplayName = "Only a name", About = " ", DisplayType = Module.DISPLAY_TYPE.SEARCH };
				fmModuleDetail d = new fmModuleDetail(m);
				Ui.Click(d, Resources.AboutModuleMenuText);
				// The module is changed between clicks to show the form reads it each time.
				m.Description = "A description";
				Ui.Click(d, Resources.AboutModuleMenuText);
				m.About = "About text";
				Ui.Click(d, Resources.AboutModuleMenuText);
				Ui.WaitFor(() => Ui.Messages.Count == 3, "three messages");
				Assert.Equal(new[] { "Only a name", "A description", "About text" }, Ui.Messages);
			});
		}

		[Fact]
		public void CancelGoesBackOrSaysCancelledAndAStoppedServerShowsTheError()
		{
			string id = Stand.Account("pw");
			Ui.Run(delegate
			{
				Browser b = Browser.SignIn(id, "pw");
				// Cancel is pressed while this lock is held. The form must close and the browser
				// must show again.
				lock (Stand.Up().Sync)
				{
					fmModuleDetail weather = b.Open("Home", "Weather");
					Ui.Click(weather, Resources.Cancel);
					Assert.True(weather.IsDisposed);
					Assert.True(b.Form.Visible);
				}

				fmModuleDetail d = b.Open("Home", "Dictionary");
				TextBox query = Ui.Field<TextBox>(d, "txSearch");
				Panel content = Ui.Field<Panel>(d, "pnContent");
				Func<string> label = () => content.Controls.OfType<Label>().Select(c => c.Text).LastOrDefault();
				lock (Stand.Up().Sync)
				{
					query.Text = "apple";
					Ui.Key(d, Keys.Return);
					Ui.Click(d, Resources.Cancel);
				}
				// Cancelling a running search shows a cancelled label and re-enables the query
				// box.
				Assert.Equal(Resources.SearchCancelledMessage, label());
				Assert.True(query.Enabled);

				// With the server stopped, the next search must show a remote-error label naming
				// the connection failure.
				Stand.Down();
				Ui.Key(d, Keys.Return);
				Ui.WaitFor(() => label() != null && label().StartsWith(Resources.RemoteError), "the error label");
				Assert.Contains("ConnectFailure", label());
				// Restarts the server so later tests can connect.
				Stand.Up();
			});
		}
	}
}
