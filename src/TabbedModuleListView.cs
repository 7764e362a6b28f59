/*
 * Shows modules grouped into tabs: a TabControl holds one page per tab, and each page holds a list
 * box of owner-drawn module items. The controller keeps its lists index-aligned with the
 * TabControl's pages, and each page's Tag holds its Tab. SetTabs makes the pages match a given tab
 * order: it reuses existing pages by tab Id, disposes pages for tabs that are gone, and refills
 * every list while carrying icons over from earlier modules with the same name. Activating an item
 * passes its module to the listener, and Left/Right in a list cycles through the tabs with
 * wrap-around.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using ObtaTixLib;
using System.Drawing;
using System.Collections;

namespace ObtaTix
{
    /// <summary>
    /// List item that draws the module icon at the left and the name to its right, both centred
    /// vertically; the base gets a font four size units larger than the list's font.
    /// </summary>
    class ModuleListItem : DrawingListItem
    {
        ObtaTixLib.Module module;
        public ObtaTixLib.Module Module
        {
            get { return module; }
            set { module = value; }
        }

        
        /// <summary>
        /// Height cache for CalculateItemHeight, keyed only on render width; the -1 start values
        /// make the first real call compute.
        /// </summary>
        int lastWidth = -1;
        int lastHeight = -1;

        public ModuleListItem(ObtaTixLib.Module m, System.Drawing.Font f):base(m.DisplayName, new Font(f.Name, f.Size+4, f.Style))
        {
            module = m;
        }

        protected override void DrawItemContent(System.Drawing.Graphics gOffScreen, int itemTop, System.Drawing.Font font, System.Drawing.Color fontColor, int paintWidth)
        {
            SolidBrush fontBrush = new SolidBrush(fontColor);
            int xOffset = GetDrawingOffset();
            int textTop = getTextTop(gOffScreen, paintWidth);
            gOffScreen.DrawString(Module.DisplayName, font, fontBrush, xOffset, itemTop + textTop);
            fontBrush.Dispose();

            if (Module.Icon != null)
            {
                // Centres the icon in the item, e.g. item height 48 and icon height 32 give
                // iconTop 8.
                int iconTop = (GetItemHeight(gOffScreen, paintWidth) - Module.Icon.Height) / 2;
                gOffScreen.DrawImage(Module.Icon, DRAW_OFFSET, itemTop + iconTop);
            }
        }

        /// <summary>
        /// Centres a single line of text: item height 40 and LineHeight 20 give 10.
        /// </summary>
        int getTextTop(System.Drawing.Graphics g, int w)
        {
            return (this.GetItemHeight(g, w) - this.LineHeight) / 2;
        }

        /// <summary>
        /// Left margin plus icon width plus the same gap again. With no icon, Program.GetIconSize
        /// stands in, so names without an icon line up with names beside an icon.
        /// </summary>
        private int GetDrawingOffset()
        {
            int iconSize = Program.GetIconSize();
            if (Module.Icon != null)
            {
                iconSize = Module.Icon.Width;
            }
            return DRAW_OFFSET + iconSize + DRAW_OFFSET;
        }

        /// <summary>
        /// Wraps the text to the width left after the icon column, raises the height to the icon's
        /// height if the text is shorter, then adds TOP_PAD and BOTTOM_PAD. For example, 20 of text
        /// height with a 32-high icon yields 32 plus the pads, and this is cached until the width
        /// changes.
        /// </summary>
        public override int CalculateItemHeight(System.Drawing.Graphics g, int RenderWidth)
        {
            if (RenderWidth == lastWidth)
            {
                return lastHeight;
            }

            int drawAreaWidth = RenderWidth - GetDrawingOffset();

            int height = DrawUtil.GetMultilineRenderHeight(this.Text, g, this.Font, drawAreaWidth);

            if (Module.Icon != null && (height < Module.Icon.Height))
            {
                height = Module.Icon.Height;
            }

            lastWidth = RenderWidth;
            lastHeight = height + TOP_PAD + BOTTOM_PAD;
            return lastHeight;
        }
    }

    class TabListItem : LinkDrawingListItem
    {
        ObtaTixLib.Tab tab;
        public ObtaTixLib.Tab Tab
        {
            get { return tab; }
            set { tab = value; }
        }

        public TabListItem(ObtaTixLib.Tab t, System.Drawing.Font f) : base(t.DisplayName, f)
        {
            this.Tab = t;
        }
    }

    public class TabbedModuleListController : IModuleListController
    {
        ModuleActivationListener listener;
        public void setListener(ModuleActivationListener l)
        {
            this.listener = l;
        }

        TabControl mainPanel = new TabControl();
        /// <summary>
        /// lists[i] is always the list on TabPages[i]; every index-based lookup below depends on
        /// this.
        /// </summary>
        List<OwnerDrawnListBox> lists = new List<OwnerDrawnListBox>();

        public TabbedModuleListController() {
            // Both events forward focus to the current page's list, so a tab change by tap still
            // leaves the arrow keys with a list.
            mainPanel.GotFocus += new System.EventHandler(mainPanel_GotFocus);
            mainPanel.SelectedIndexChanged += new System.EventHandler(mainPanel_GotFocus);
        }

        /// <summary>
        /// Returns the Tab stored in each page's Tag, in page order.
        /// </summary>
        public ObtaTixLib.Tab[] getTabs()
        {
            ObtaTixLib.Tab[] tabs = new ObtaTixLib.Tab[mainPanel.TabPages.Count];
            for (int i = 0; i < tabs.Length; ++i)
            {
                tabs[i] = (ObtaTixLib.Tab)this.mainPanel.TabPages[i].Tag;
            }
            return tabs;
        }

        /// <summary>
        /// Forwards focus to the list so it gets the arrow keys handled in list_KeyDown, also when a
        /// tap selects another tab. The Count check covers a page that has no list yet.
        /// </summary>
        void mainPanel_GotFocus(object sender, EventArgs e)
        {
            int selectedIndex = mainPanel.SelectedIndex;
            if (selectedIndex < lists.Count && selectedIndex != -1)
            {
                lists[selectedIndex].Focus();
            }
        }

        public Control getModulesContainer()
        {
            return mainPanel;
        }

        private void clearTabs()
        {
            // Clears both collections together so they stay aligned.
            mainPanel.Controls.Clear();
            lists.Clear();
        }

        /// <summary>
        /// modules[i] must hold the modules for tabs[i], with at least tabs.Count entries; modules
        /// is read by the same index.
        /// </summary>
        public void SetTabs(IList<ObtaTixLib.Tab> tabs, IList<IList<ObtaTixLib.Module>> modules)
        {
            // Gathered before any tab is removed, so icons from modules on dropped tabs can still
            // be reused. A module shown in two tabs is kept once.
            Hashtable modulesHash = GatherModules();

            // Walks backwards so RemoveAt does not shift pages that are still to be checked.
            for (int i = mainPanel.TabPages.Count - 1; i >= 0; i--)
            {
                ObtaTixLib.Tab tab = (ObtaTixLib.Tab)mainPanel.TabPages[i].Tag;
                bool found = false;
                for (int j = 0; j < tabs.Count; j++)
                {
                    ObtaTixLib.Tab t = tabs[j];
                    if (t.Id.Equals(tab.Id))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    TabPage tp = mainPanel.TabPages[i];
                    OwnerDrawnListBox list = lists[i];

                    // Page and list are removed at the same index to keep the two collections
                    // aligned.
                    mainPanel.TabPages.RemoveAt(i);
                    lists.RemoveAt(i);
                    tp.Dispose();
                    list.Dispose();
                    // The page that takes a removed selected page's place is not shown by itself, so
                    // the selection is made anew.
                    int selectedIndex = mainPanel.SelectedIndex;
                    mainPanel.SelectedIndex = -1;
                    mainPanel.SelectedIndex = selectedIndex;

                }
            }



            IList<TabPage> newTabs = new List<TabPage>();
            List<OwnerDrawnListBox> newLists = new List<OwnerDrawnListBox>();

            //ensure the order of the tabs reflects the order of the internal list
            for (int i = 0; i < tabs.Count; i++)
            {
                // An existing page is reused by Id with its list. For a new tab, the AddTab
                // overload only fills newTabs/newLists, and the page joins the container in the
                // loop below.
                int index = IndexOfTab(tabs[i].Id);
                if (index >= 0)
                {
                    newTabs.Add((TabPage)mainPanel.Controls[index]);
                    newLists.Add(lists[index]);
                }
                else
                {
                    this.AddTab(tabs[i], newTabs, newLists);
                }
            }

            // New pages are added, then every page is put at its index in tabs. lists takes the
            // same order, so the two collections stay index-aligned.
            for (int i = 0; i < newTabs.Count; ++i)
            {
                if (mainPanel.Controls.Contains(newTabs[i]) == false)
                {
                    mainPanel.Controls.Add(newTabs[i]);
                }
                if (mainPanel.Controls.GetChildIndex(newTabs[i]) != i)
                {
                    mainPanel.Controls.SetChildIndex(newTabs[i], i);
                    // A moved page keeps its old place on screen, so the selection is made anew.
                    int selectedIndex = mainPanel.SelectedIndex;
                    mainPanel.SelectedIndex = -1;
                    mainPanel.SelectedIndex = selectedIndex;
                }
            }
            // lists is replaced wholesale with the list order that matches tabs.
            lists.Clear();
            lists.AddRange(newLists);

            for (int i = 0; i < tabs.Count; i++)
            {
                // Every tab now has a page, so IndexOfTab finds it; the list is emptied before
                // being refilled.
                RemoveAllModules(tabs[i]);
                IList<ObtaTixLib.Module> ms = modules[i];

                foreach (ObtaTixLib.Module m in ms)
                {
                    // If a module with the same Name was shown before, its icon is copied. Its
                    // Icon is then non-null, so addModuleToDisplay neither sets the default icon
                    // nor calls LoadModuleImage for it.
                    ObtaTixLib.Module existingModule = (ObtaTixLib.Module)modulesHash[m.Name];
                    if (existingModule != null)
                    {
                        m.Icon = existingModule.Icon;
                    }
                }

                addModuleToDisplay(tabs[i], modules[i]);
            }

            // Passes focus on to the selected tab's list. Focusing the container is not enough: it
            // takes the focus itself when its first page is added, and then fires no GotFocus.
            mainPanel_GotFocus(mainPanel, EventArgs.Empty);
        }

        /// <summary>
        /// Maps module Name to module over every item in every list; for a duplicate name the last
        /// one met wins. Every item is cast to ModuleListItem.
        /// </summary>
        private Hashtable GatherModules()
        {
            Hashtable modulesHash = new Hashtable();
            for (int j = 0; j < lists.Count; j++)
            {
                for (int i = 0; i < lists[j].Items.Count; i++)
                {
                    ModuleListItem ml = (ModuleListItem)lists[j].Items[i];
                    modulesHash[ml.Module.Name] = ml.Module;
                }
            }
            return modulesHash;
        }

        /// <summary>
        /// Searches pages last to first for a matching tab Id, returning null if none matches.
        /// </summary>
        TabPage findTab(ObtaTixLib.Tab t)
        {
            for (int i = mainPanel.TabPages.Count - 1; i >= 0; --i)
            {
                ObtaTixLib.Tab pageTab = (ObtaTixLib.Tab)mainPanel.TabPages[i].Tag;
                if (t.Id.Equals(pageTab.Id))
                {
                    return mainPanel.TabPages[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Single-tab add: the new list goes straight into the lists field and the page is appended
        /// to the container, so both land at the end and stay aligned.
        /// </summary>
        public void AddTab(ObtaTixLib.Tab t)
        {
            IList<TabPage> pages = new List<TabPage>();

            AddTab(t, pages, lists);
            mainPanel.Controls.Add(pages[0]);
        }

        /// <summary>
        /// Builds the page and its filling list and appends them to the given collections only; the
        /// caller decides when the page enters the container.
        /// </summary>
        public void AddTab(ObtaTixLib.Tab t, IList<TabPage> pages, IList<OwnerDrawnListBox> lists)
        {
            TabPage tp = new TabPage();
            tp.Text = t.DisplayName;
            tp.Tag = t;
            OwnerDrawnListBox list = new CustomListBox();
            // On activation, the module is resolved from the list that raised the event. Items
            // that are not modules and a missing listener are ignored.
            list.Activated += delegate(Object sender, EventArgs e)
            {
                ObtaTixLib.Module m = this.getActiveModule((OwnerDrawnListBox)sender);
                if (m == null)
                {
                    return;
                }
                if (listener != null)
                {
                    listener(this, m);
                }
            };
            list.KeyDown += new KeyEventHandler(list_KeyDown);
            list.Dock = DockStyle.Fill;
            tp.Controls.Add(list);
            pages.Add(tp);
            lists.Add(list);
        }

        /// <summary>
        /// Right and Left move between tabs from inside a list; other keys are left to the list.
        /// </summary>
        void list_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Right)
            {
                this.selectNextTab();
            }
            else if (e.KeyCode == Keys.Left)
            {
                this.selectPreviousTab();
            }
        }


        public ObtaTixLib.Module getActiveModule()
        {
            // Goes through the selected page's list, which relies on the index alignment with
            // lists.
            int index = mainPanel.SelectedIndex;
            if (index == -1)
            {
                return null;
            }

            OwnerDrawnListBox list = lists[index];
            return getActiveModule(list);
        }

        public ObtaTixLib.Module getActiveModule(OwnerDrawnListBox list)
        {
            if (list == null)
            {
                return null;
            }
            int selectedIndex = list.SelectedIndex;
            // Guards against no selection and against an index past the items.
            if (selectedIndex < 0 || selectedIndex >= list.Items.Count)
            {
                return null;
            }
            IDrawingListItem dli = (IDrawingListItem)list.Items[selectedIndex];

            // Only ModuleListItem carries a module; any other item kind yields null.
            if (dli is ModuleListItem)
            {
                return ((ModuleListItem)dli).Module;
            }

            return null;
        }

        /// <summary>
        /// Removes the selected item from the list on the currently selected page, and does nothing
        /// when no module is selected there.
        /// </summary>
        public void RemoveSelectedModuleFromDisplay(ObtaTixLib.Tab tab)
        {
            ObtaTixLib.Module m = this.getActiveModule();
            if (m != null)
            {

                int selectedIndex = mainPanel.SelectedIndex;
                OwnerDrawnListBox list = lists[selectedIndex];
                list.Items.RemoveAt(list.SelectedIndex);
            }
        }

        private void RemoveAllModules(ObtaTixLib.Tab tab)
        {
            // The tab must be on a page; IndexOfTab returns -1 otherwise, and that index is not
            // accepted by lists.
            int tabIndex = this.IndexOfTab(tab.Id);

            OwnerDrawnListBox list = lists[tabIndex];
            list.Items.Clear();
        }


        public void addModuleToDisplay(ObtaTixLib.Tab tab, ICollection<ObtaTixLib.Module> modules)
        {
            // Returns quietly when the tab has no page.
            int tabIndex = this.IndexOfTab(tab.Id);
            if (tabIndex < 0 || tabIndex >= lists.Count)
            {
                return;
            }
            OwnerDrawnListBox list = lists[tabIndex];

            foreach (ObtaTixLib.Module m in modules)
            {
                // Modules without an icon show the default at once and are handed with their list
                // to Program.LoadModuleImage.
                if (m.Icon == null)
                {
                    m.Icon = Properties.Resources.DefaultModuleIcon;
                    Program.LoadModuleImage(m, list);
                }
            }

            ArrayList newItems = new ArrayList();
            foreach (ObtaTixLib.Module m in modules)
            {
                ModuleListItem i = new ModuleListItem(m, list.Font);

                newItems.Add(i);
            }

            // All items are added in a single AddRange call.
            list.Items.AddRange(newItems);

        }


        /// <summary>
        /// Index of the first page whose Tab Id matches, or -1.
        /// </summary>
        private int IndexOfTab(string tabId)
        {
            for (int i = 0; i < mainPanel.TabPages.Count; i++)
            {
                ObtaTixLib.Tab t = (ObtaTixLib.Tab)mainPanel.TabPages[i].Tag;
                if (t.Id.Equals(tabId))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns null when no page is selected.
        /// </summary>
        public ObtaTixLib.Tab getSelectedTab()
        {
            if (this.mainPanel.SelectedIndex == -1)
            {
                return null;
            }
            ObtaTixLib.Tab tab = (ObtaTixLib.Tab)this.mainPanel.TabPages[this.mainPanel.SelectedIndex].Tag;
            return tab;
        }

        public void selectNextTab()
        {
            this.selectTab(1);
        }

        public void selectPreviousTab()
        {
            this.selectTab(-1);
        }

        /// <summary>
        /// Moves the selection by direction with wrap-around past either end. For example, with 3
        /// pages and page 2 selected, +1 gives 3, which wraps to 0. With no selection (-1), -1
        /// gives -2, which wraps to the last page. A step larger than one past an end lands on the
        /// first or last page, not modulo.
        /// </summary>
        public void selectTab(int direction)
        {
            if (this.mainPanel.TabPages.Count == 0)
            {
                return;
            }

            int newIndex = mainPanel.SelectedIndex + direction;

            if (newIndex > (mainPanel.TabPages.Count - 1))
            {
                newIndex = 0;
            }
            else if (newIndex < 0)
            {
                newIndex = mainPanel.TabPages.Count - 1;
            }

            this.mainPanel.SelectedIndex = newIndex;
            // Focuses the new page's list so the arrow keys keep reaching list_KeyDown.
            lists[newIndex].Focus();
        }

    }
}
