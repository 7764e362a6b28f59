/*
 * Provides a search dialog that finds a module for one tab and returns it through SelectedModule,
 * along with the owner-drawn, scrollable list box that shows the results. The first menu item does
 * two jobs. With no row selected it runs a search, and the XML callback appends each parsed module
 * to resultModules and a matching item to the list. Once a row is selected, the same item returns
 * that module. OwnerDrawnListBox stores its items in an ItemArrayList that calls resized after
 * each change. resized sizes the off-screen bitmap, shows or hides the scrollbar and sets its
 * range, and CustomListBox then paints the items from that bitmap. resultModules and the list's
 * Items must stay index-aligned, because a selected row index is used directly as an index into
 * resultModules.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using ObtaTixLib;
using System.Xml;

namespace ObtaTix
{
    /// <summary>
    /// Modal dialog: the caller reads SelectedModule once DialogResult is set to OK or Cancel.
    /// </summary>
    public class AddModuleForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Holds the chosen module after OK and is set to null on Cancel; it is not assigned
        /// anywhere else.
        /// </summary>
        public Module SelectedModule;
        private CustomListBox clbResultList;
        /// <summary>
        /// Parallel to clbResultList.Items: entry i here is the module drawn as row i there,
        /// because both are appended in the same callback step and cleared together.
        /// </summary>
        private ArrayList resultModules;
        /// <summary>
        /// Passed to the server's search request so that the search is made for this tab.
        /// </summary>
        private Tab tab;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.TextBox txModuleName;
        private System.Windows.Forms.MenuItem mnOK;
        private System.Windows.Forms.MenuItem mnCancel;
        private System.Windows.Forms.ComboBox cbSearchType;

        /// <summary>
        /// InitializeComponent must run first because every later step touches the controls it
        /// creates.
        /// </summary>
        public AddModuleForm(Tab forTab)
        {
            this.resultModules = new ArrayList();

            InitializeComponent();

            // Overrides the designer's vertical placement so both search controls sit at y=2 with
            // the same height.
            this.txModuleName.Top = 2;
            this.cbSearchType.Top = 2;
            
            this.txModuleName.Height = 22;
            this.cbSearchType.Height = 22;
 
            this.clbResultList = new CustomListBox();
            // The result list starts 2 pixels below the combo box, so with top 2 and height 22 it
            // begins at y=26.
            this.clbResultList.Top = this.cbSearchType.Bottom + 2;
            this.clbResultList.Left = 0;
            Controls.Add(this.clbResultList);

            // Stretches the text box to one pixel short of the form's right edge, and makes the
            // list fill the full width and the rest of the client height. At form width 240 and
            // text box Left 142, the text box becomes 97 wide.
            this.Resize += new EventHandler(delegate(object sender, EventArgs e)
                {
                    this.txModuleName.Width = this.Width - this.txModuleName.Left-1;
                    this.clbResultList.Width = this.Width;
                    this.clbResultList.Height = this.ClientRectangle.Height - this.clbResultList.Top;
                    this.txModuleName.Height = this.cbSearchType.Height;
                }

            );
            // A form shown at its designed size gets no Resize, so the handler runs once here.
            this.OnResize(EventArgs.Empty);
            // Selection changes relabel the first menu item; see
            // lbResultList_SelectedIndexChanged.
            this.clbResultList.SelectedIndexChanged += new EventHandler(this.lbResultList_SelectedIndexChanged);

            this.tab = forTab;
            // Type.GetType returns null when the InputPanel type is not available, so the next
            // line throws and the empty catch lets the form open without it. Otherwise a new
            // InputPanel is created and its Enabled property is set to true.
            try
            {
                Type ipanel = Type.GetType("Microsoft.WindowsCE.Forms.InputPanel");

                System.Reflection.ConstructorInfo con = ipanel.GetConstructor(new Type[] { });
                System.Reflection.PropertyInfo p = ipanel.GetProperty("Enabled");

                Object panel = con.Invoke(null);
                p.SetValue(panel, true, null);
            }
            catch (Exception)
            {
            }

            // Item order matters: mnOK_Click maps index 0 to a name search and index 1 to a
            // description search.
            this.cbSearchType.Items.Add(ObtaTix.Properties.Resources.NameSearch);
            this.cbSearchType.Items.Add(ObtaTix.Properties.Resources.DescriptionSearch);
            this.cbSearchType.SelectedIndex = 0;

            this.mnCancel.Text = ObtaTix.Properties.Resources.Cancel;
            // The first menu item starts as Search and is relabelled when a row is selected.
            this.mnOK.Text = ObtaTix.Properties.Resources.Search;
        }
        /// <summary>
        /// Has two roles, chosen by the selection. With a row selected it returns that module and
        /// closes the dialog. With no row selected it starts a new search for the text box
        /// contents.
        /// </summary>
        private void mnOK_Click(object sender, System.EventArgs e)
        {
            if (this.clbResultList.SelectedIndex != -1)
            {
                // Works only because resultModules and the list's Items share indexes.
                this.SelectedModule = (Module)this.resultModules[this.clbResultList.SelectedIndex];
                // Setting DialogResult on a modal form closes it, so the return ends the handler
                // without searching.
                this.DialogResult = DialogResult.OK;
                return;
            }

            
            string searchText = this.txModuleName.Text;
            // Both collections are cleared together so that new results start at index 0 in each.
            // Clearing Items also triggers resized on the list, which hides the scrollbar for the
            // empty list.
            this.clbResultList.Items.Clear();
            this.resultModules.Clear();
        
            
            // Runs when the server's XML response is ready. Its body goes through
            // Program.WithControl with this form: it resets the cursor, then reads the whole
            // document and turns each element named Program.MODULE into one result.
            WithXmlRequestDelegate callback = new WithXmlRequestDelegate(
            delegate(XmlTextReader reader)
            {
                Program.WithControl(this, delegate()
                {
                    Cursor.Current = Cursors.Default;
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element &&
                            reader.Name.Equals(Program.MODULE))
                        {
                            //read module
                            Module m = Program.parseModule(reader);
                            // Each row shows the module's DisplayName as a title line, with its
                            // Description wrapped underneath.
                            IDrawingListItem i = new SearchResultDrawingListItem(m.DisplayName,
                                m.Description, this.clbResultList.Font);
                            // The module and its row are appended one after the other to keep the
                            // index pairing. Each Items.Add triggers resized, so the list
                            // relayouts as results arrive.
                            this.resultModules.Add(m);
                            this.clbResultList.Items.Add(i);
                        }
                    }
                
                });
            });
            // Maps the combo selection to a search field, with NAME as the default when no other
            // index matches.
            string searchType = Program.NAME;
            if (this.cbSearchType.SelectedIndex == 1)
                searchType = Program.DESCRIPTION;
            else if (this.cbSearchType.SelectedIndex == 2)
                searchType = Program.TAG;
            // The listener is assigned before InitiateProcess, so it is in place when the request
            // starts. It receives this form and the message text used for a search error.
            XMLRequester requester = Program.Server.GetSearchModuleRequest(tab, searchType, searchText, callback);
            requester.assignListener(new CursorRequestListener(this,
                ObtaTix.Properties.Resources.SearchErrorMessage));
            requester.InitiateProcess();

        }


        /// <summary>
        /// Clears SelectedModule so that a caller checking it after Cancel sees null.
        /// </summary>
        private void mnCancel_Click(object sender, System.EventArgs e)
        {
            SelectedModule = null;
            this.DialogResult = DialogResult.Cancel;
        }
        /// <summary>
        /// MenuItems[0] is mnOK because it is added first. The label reads Search with nothing
        /// selected and AddModuleMenuItem otherwise, matching the two branches of mnOK_Click.
        /// </summary>
        private void lbResultList_SelectedIndexChanged(Object sender, System.EventArgs e)
        {

            if (this.clbResultList.SelectedIndex == -1)
            {
                this.mainMenu1.MenuItems[0].Text = ObtaTix.Properties.Resources.Search;
                return;
            }

            this.mainMenu1.MenuItems[0].Text = ObtaTix.Properties.Resources.AddModuleMenuItem;
            
        }

        /// <summary>
        /// Disposes the designer container's components when disposing is true, then lets the base
        /// form release itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.mnOK = new System.Windows.Forms.MenuItem();
            this.mnCancel = new System.Windows.Forms.MenuItem();
            this.txModuleName = new System.Windows.Forms.TextBox();
            this.cbSearchType = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.mnOK);
            this.mainMenu1.MenuItems.Add(this.mnCancel);
            // 
            // mnOK
            // 
            this.mnOK.Text = "";
            this.mnOK.Click += new System.EventHandler(this.mnOK_Click);
            // 
            // mnCancel
            // 
            this.mnCancel.Text = "";
            this.mnCancel.Click += new System.EventHandler(this.mnCancel_Click);
            // 
            // txModuleName
            // 
            this.txModuleName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
								| System.Windows.Forms.AnchorStyles.Right)));
            this.txModuleName.Location = new System.Drawing.Point(142, 3);
            this.txModuleName.Name = "txModuleName";
            this.txModuleName.Size = new System.Drawing.Size(96, 21);
            this.txModuleName.TabIndex = 0;
            // 
            // cbSearchType
            // 
            this.cbSearchType.Location = new System.Drawing.Point(2, 3);
            this.cbSearchType.Name = "cbSearchType";
            this.cbSearchType.Size = new System.Drawing.Size(136, 22);
            this.cbSearchType.TabIndex = 5;
            // 
            // AddModuleForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.txModuleName);
            this.Controls.Add(this.cbSearchType);
            this.KeyPreview = true;
            this.Menu = this.mainMenu1;
            this.MinimizeBox = false;
            this.Name = "AddModuleForm";
            this.ResumeLayout(false);

        }
        #endregion
    }
    /// <summary>
    /// A list row made of a separator line, a title line, the description wrapped to the row width,
    /// and a closing separator. The wrapped lines and the height are cached for the last width
    /// used.
    /// </summary>
    class SearchResultDrawingListItem : DrawingListItem
        {
            /// <summary>
            /// Wrapped lines of the description from the last measurement. DrawItemContent reads
            /// them, so they must be computed for the current width before drawing.
            /// </summary>
            string[] lastSplit;
            String title;
            /// <summary>
            /// A value of -1 means nothing has been measured yet, so the first GetItemHeight call
            /// always wraps the text.
            /// </summary>
            int lastHeight = -1;
            int lastWidth = -1;

            public SearchResultDrawingListItem(String title, String text, Font f)
                : base(text, f)
            {
                this.title = title;
            }
            /// <summary>
            /// Steps down from itemTop: a line, one pixel, the title, each wrapped line at
            /// LineHeight spacing, one pixel, then a closing line. The pen and brush are disposed
            /// at the end.
            /// </summary>
            protected override void DrawItemContent(Graphics gOffScreen, int itemTop, Font font, Color fontColor, int width)
            {
                Pen linePen = new Pen(fontColor);
                SolidBrush textBrush = new SolidBrush(fontColor);
                gOffScreen.DrawLine(linePen, 0, itemTop, width, itemTop);
                itemTop += 1;
                // Called only for its side effect of filling lastSplit for this width; the
                // returned height is ignored.
                this.GetItemHeight(gOffScreen, font, width);
                gOffScreen.DrawString(this.title, font, textBrush, DRAW_OFFSET, itemTop);
                itemTop += this.LineHeight;
                foreach (String s in lastSplit)
                {
                    gOffScreen.DrawString(s, font, textBrush, DRAW_OFFSET, itemTop);
                    itemTop += this.LineHeight;
                }
                itemTop += 1;
                gOffScreen.DrawLine(linePen, 0, itemTop, width, itemTop);
                linePen.Dispose();
                textBrush.Dispose();
            }
            /// <summary>
            /// A width equal to the last one returns the cached height without wrapping the text
            /// again. Otherwise height is (wrapped lines + 1 title line) × LineHeight + TOP_PAD +
            /// BOTTOM_PAD; for example, 3 lines at LineHeight 14 gives 56 plus the pads.
            /// </summary>
            private int GetItemHeight(Graphics g, Font f, int RenderWidth)
            {
                if (RenderWidth == this.lastWidth)
                    return this.lastHeight;
                
                // Matches the left indent used when drawing.
                int rwidth = RenderWidth - DRAW_OFFSET;
                

                this.lastSplit = DrawUtil.GetLinesForRendering(g, this.Text, f, rwidth);
                int height = this.lastSplit.Length * this.LineHeight + this.LineHeight;
                this.lastHeight = height + TOP_PAD + BOTTOM_PAD;
                this.lastWidth = RenderWidth;
                
                return this.lastHeight;
            }
            /// <summary>
            /// Measures with the item's own Font, the same Font the constructor passed to the base
            /// class.
            /// </summary>
            public override int CalculateItemHeight(Graphics g, int RenderWidth)
            {
                return this.GetItemHeight(g, this.Font, RenderWidth);
            }
        }

    /***
     * Just like a label, but dynamically resizes
     */
    class TextRenderer : Control
        {
            /// <summary>
            /// Pixel margin on each side of the text; the second constant is the total for both
            /// sides, 4.
            /// </summary>
            const int LINE_MARGIN = 2;
            const int LINE_RENDER_MARGINS = LINE_MARGIN * 2;


            /// <summary>
            /// The rendered text is kept in this bitmap and rebuilt only when the control's width
            /// changes or no bitmap exists yet.
            /// </summary>
            Bitmap offScreen;
            int lastWidth = -1;

            public TextRenderer(String text)
            {
                this.Text = text;
            }
            public TextRenderer(String text, Font f)
            {
                this.Text = text;
                this.Font = f;
            }
            /// <summary>
            /// Draws the cached bitmap at (1,1); reading OffScreen builds the bitmap first if
            /// needed.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.DrawImage(this.OffScreen, 1, 1);
            }
            /// <summary>
            /// The bitmap height plus 10 pixels. For 3 lines at a line height of 14 the bitmap is
            /// 42 + 4 = 46 high, so this returns 56.
            /// </summary>
            public int PreferredHeight
            {
                get
                {
                    return this.OffScreen.Height + 10;
                }
            }

            /// <summary>
            /// Built lazily. Text is wrapped to the client width minus 2 minus both margins, and
            /// the bitmap is 2 pixels narrower than the client and 4 pixels taller than the text.
            /// At client width 200, text wraps at 194 in a 198-wide bitmap.
            /// </summary>
            protected Bitmap OffScreen
            {
                get
                {
                    if (this.offScreen == null || this.lastWidth != this.Width)
                    {
                        this.lastWidth = this.Width;
                        Graphics dimensionGraphics = this.CreateGraphics();
                        int renderHeight = this.GetTextHeight(dimensionGraphics, this.ClientSize.Width - 2 - (TextRenderer.LINE_RENDER_MARGINS));
                        dimensionGraphics.Dispose();
                        this.offScreen = new Bitmap(this.ClientSize.Width - 2, renderHeight + TextRenderer.LINE_RENDER_MARGINS);
                        Graphics gOffScreen = Graphics.FromImage(this.offScreen);
                        // Fills the bitmap with BackColor first, so the text is drawn on the
                        // control's own background colour.
                        gOffScreen.FillRectangle(new SolidBrush(this.BackColor), 0, 0, this.offScreen.Width, this.offScreen.Height);
                        this.drawText(gOffScreen, this.offScreen.Width);
                        gOffScreen.Dispose();
                    }
                   
                    return this.offScreen;
                }
            }

            /// <summary>
            /// Wraps Text to the bitmap width minus both margins and draws the lines top-down from
            /// LINE_MARGIN, one font line height apart.
            /// </summary>
            private void drawText(Graphics gOffScreen, int width)
            {
                String text = this.Text;
                int itemTop = TextRenderer.LINE_MARGIN;
                int lineHeight = DrawUtil.GetFontLineHeight(this.Font);


                String[] linesForThisText = DrawUtil.GetLinesForRendering(gOffScreen, text, this.Font, width - LINE_RENDER_MARGINS);
                for (int i = 0; i < linesForThisText.Length; i++)
                {
                    gOffScreen.DrawString(linesForThisText[i], this.Font, new SolidBrush(this.ForeColor), TextRenderer.LINE_MARGIN, itemTop);
                    itemTop += lineHeight;
                }
                DrawUtil.DrawTextLines(TextRenderer.LINE_MARGIN, itemTop, lineHeight, this.Font, this.ForeColor, linesForThisText, gOffScreen);

            }

            /// <summary>
            /// Returns the number of wrapped lines times the font line height, or 0 when wrapping
            /// yields no lines. OffScreen uses this to size the bitmap.
            /// </summary>
            private int GetTextHeight(Graphics gOffScreen, int width)
            {
                String text = this.Text;
                int itemTop = 0;
                int lineHeight = DrawUtil.GetFontLineHeight(this.Font);
                String[] linesForThisText = DrawUtil.GetLinesForRendering(gOffScreen, text, this.Font, width);
                for (int i = 0; i < linesForThisText.Length; i++)
                {
                    gOffScreen.DrawString(linesForThisText[i], this.Font, new SolidBrush(this.ForeColor), 0, itemTop);
                    itemTop += lineHeight;
                }
                return itemTop;
                
            }
        }
    /// <summary>
    /// An ArrayList that tells its owning list box to relayout after each shown change, so that the
    /// scrollbar and bitmap follow the item count.
    /// </summary>
    class ItemArrayList : ArrayList
    {
        private OwnerDrawnListBox b;
        public ItemArrayList(OwnerDrawnListBox b) :base(){
            this.b = b;
        }

        public override int Add(object value)
        {
            // Only IDrawingListItem values are accepted, because the list box casts every item to
            // that type to measure it.
            if(!(value is IDrawingListItem))
                throw new Exception("Needs to be a IDrawingListItem");
            // resized runs after the base add so that the new item is counted; the same holds for
            // AddRange, RemoveAt, Remove and Clear.
            int i = base.Add(value);
            this.b.resized();
            return i;
        }
        public override void AddRange(System.Collections.ICollection c)
        {
            base.AddRange(c);
            this.b.resized();
        }
        public override void RemoveAt(int i)
        {
            base.RemoveAt(i);
            this.b.resized();
        }
        public override void Remove(object i)
        {
            base.Remove(i);
            this.b.resized();
        }
        public override void Clear()
        {
            base.Clear();
            this.b.resized();
        }
    }
    /// <summary>
    /// A scrollable list painted from an off-screen bitmap. The scrollbar value is the pixel offset
    /// of the content. Selection moves by keyboard or mouse, and a click or the Enter key raises
    /// Activated.
    /// </summary>
    public class OwnerDrawnListBox : Control
        {
            /// <summary>
            /// A value of -1 means no item is selected.
            /// </summary>
            int selectedIndex = -1;
            Bitmap offScreen;
            VScrollBar vs;
            ArrayList items;

            public OwnerDrawnListBox()
            {
                // Docked to the right and hidden until resized finds that the items overflow.
                // Scroll steps are 20 pixels, and each value change repaints the list.
                this.vs = new VScrollBar();
                this.vs.Parent = this;
                this.vs.Dock = DockStyle.Right;
                this.vs.Visible = false;
                this.vs.SmallChange = 20;
                this.vs.ValueChanged += new EventHandler(this.ScrollValueChanged);
                this.KeyDown += new KeyEventHandler(this.OnKeyDown);
                // Must be an ItemArrayList bound to this control, so that any change to Items
                // calls resized.
                this.items = new ItemArrayList(this);
                
                // Both a click and releasing Enter raise Activated; other keys only move the
                // selection.
                this.Click += new EventHandler(delegate(object sender, EventArgs e) {
                    this.OnActivated(new EventArgs());
                    });
                this.KeyUp += new KeyEventHandler(delegate(object sender, KeyEventArgs e)
                    {
                        if (e.KeyValue == (int)Keys.Enter)
                        {
                            this.OnActivated(new EventArgs());
                        }
                    }
                    );

               
            }

            /// <summary>
            /// The arrow keys move the selection (and change tabs), so they are not dialog keys here.
            /// </summary>
            protected override bool IsInputKey(Keys keyData)
            {
                return keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Left || keyData == Keys.Right || base.IsInputKey(keyData);
            }

            public event EventHandler Activated;
            /// <summary>
            /// Raises Activated only when it has subscribers.
            /// </summary>
            protected virtual void OnActivated(EventArgs e)
            {
                if (Activated != null)
                    Activated(this, e);
            }

            /// <summary>
            /// Down and Up move the selection by one. With 3 items, Down from 2 gives 3, which
            /// wraps to 0, and Up from 0 gives -1, which becomes 2.
            /// </summary>
            private void OnKeyDown(object sender, KeyEventArgs e)
            {
                int newIndex = this.SelectedIndex;

                switch (e.KeyCode)
                {
                    case Keys.Down:
                        newIndex = this.selectedIndex + 1;
                        break;
                    case Keys.Up:
                        newIndex = this.selectedIndex - 1;
                        break;
                    // Next adds five and Prior subtracts five. Each result is clamped to the list
                    // bounds.
                    case Keys.Next: //page down
                        newIndex = this.SelectedIndex + 5;
                        if (newIndex > this.items.Count - 1)
                            newIndex = this.items.Count - 1;
                        break;
                    case Keys.Prior: //page up
                        newIndex = this.SelectedIndex - 5;
                        if (newIndex < 0)
                            newIndex = 0;
                        break;
                    case Keys.Home:
                        newIndex = 0;
                        break;
                    case Keys.End:
                        newIndex = this.items.Count - 1;
                        break;
                }
                // Selection wraps: moving past the last item goes to 0. A negative index goes to
                // the last item. An empty list gets -1.
                if (newIndex > this.Items.Count - 1)
                    newIndex = 0;
                if (newIndex < 0 || this.Items.Count == 0)
                {
                    if (this.Items.Count == 0)
                        newIndex = -1;
                    else
                        newIndex = this.Items.Count - 1;
                }
                // Any other key keeps the index, and a kept -1 on a non-empty list becomes the
                // last item. The list then scrolls the item into view, raises SelectedIndexChanged
                // and repaints.
                this.selectedIndex = newIndex;
                this.EnsureVisible(this.SelectedIndex);
                this.RaiseSelectedIndexChanged(e);
                this.Refresh();
            }

            

            /// <summary>
            /// Returns the ItemArrayList itself, so callers adding or removing through it trigger
            /// relayout.
            /// </summary>
            public ArrayList Items
            {
                get
                {
                    return this.items;
                }
            }

            protected Bitmap OffScreen
            {
                get
                {
                    return this.offScreen;
                }
            }
            protected VScrollBar VScrollBar
            {
                get
                {
                    return this.vs;
                }
            }

            public event EventHandler SelectedIndexChanged;
            protected virtual void OnSelectedIndexChanged(EventArgs e)
            {
                this.RaiseSelectedIndexChanged(e);
            }

       
            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                return;
            
            }

            /// <summary>
            /// Hit-tests by summing row heights from -scroll + 1 until a row's bottom passes the
            /// click. With scroll 0 and two 30-pixel rows, row bottoms are 31 and 61: y=20 selects
            /// 0, y=45 selects 1, and y=70 clears the selection to -1.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                if (this.Items.Count == 0)
                    return;
                Graphics gGraphics = CreateGraphics();
                int itemTop = -this.vs.Value + 1;
                int itemIndex = 0;

                itemTop += this.GetItemHeight(this.GetCurrentRenderWidth(), itemIndex, gGraphics);
                while (itemIndex < this.items.Count)
                {
                    if (itemTop > e.Y)
                    {
                        gGraphics.Dispose();
                        selectedIndex = itemIndex;
                        this.EnsureVisible(selectedIndex);
                        this.RaiseSelectedIndexChanged(e);
                        this.Refresh();
                        return;
                    }

                    itemIndex++;
                    if (itemIndex == this.items.Count)
                    {
                        gGraphics.Dispose();
                        selectedIndex = -1;
                        this.RaiseSelectedIndexChanged(e);
                        this.Refresh();
                        return;
                    }



                    itemTop += this.GetItemHeight(this.GetCurrentRenderWidth(), itemIndex, gGraphics);
                }
                gGraphics.Dispose();
            }

            /// <summary>
            /// resized runs before the event, so the layout is rebuilt and repainted before
            /// handlers run.
            /// </summary>
            private void RaiseSelectedIndexChanged(EventArgs e)
            {
                this.resized();
                if (this.SelectedIndexChanged != null)
                    this.SelectedIndexChanged(this, e);
            }

            /// <summary>
            /// Items are measured at the narrower width while the scrollbar is shown.
            /// </summary>
            protected int GetCurrentRenderWidth()
            {
                if (this.vs.Visible)
                    return this.getWidthWithScrollbar();
                else
                    return this.getWidthWithoutScrollbar();

            }
            /// <summary>
            /// The setter stores the value as given and raises SelectedIndexChanged. It does not
            /// scroll to the item; use EnsureVisible for that.
            /// </summary>
            public int SelectedIndex
            {
                get
                {
                    return this.selectedIndex;
                }
                set
                {
                    this.selectedIndex = value;
                    this.RaiseSelectedIndexChanged(EventArgs.Empty);
                }
            }

            protected void ScrollValueChanged(object o, EventArgs e)
            {
                this.Refresh();
            }

            /// <summary>
            /// Scrolls the least needed to bring the item fully into view, working from its pixel
            /// range. Bitmap height 100 leaves 98 usable; an item at 150 that is 30 high ends at
            /// 180, so scroll 0 becomes 82. The bitmap must already exist, since it is used for
            /// measuring.
            /// </summary>
            public void EnsureVisible(int index)
            {
                if (index == -1) return;
                bool requiresRefresh = false;
                Graphics g = Graphics.FromImage(this.offScreen);

                int start = this.GetTotalItemHeights(0, index, this.GetCurrentRenderWidth(), g);
                int end = start + this.GetItemHeight(this.GetCurrentRenderWidth(), index, g);
                int bottom = this.offScreen.Height - 2;
                if (start < vs.Value)
                {
                    vs.Value = start;
                    requiresRefresh = true;
                }
                else if (end > vs.Value + bottom)
                {
                    vs.Value = end - bottom;
                    requiresRefresh = true;
                }
                g.Dispose();
                if (requiresRefresh)
                    this.Refresh();
            }


            protected int DrawCount
            {
                get
                {
                    return this.GetViewableItemCount(this.vs.Value, this.GetCurrentRenderWidth(), false);
                }
            }
            protected override void OnResize(EventArgs e)
            {
                this.resized();
            }
            /// <summary>
            /// Counts the items that fit. If not all fit and the bar is hidden, it counts again
            /// from 0 at the narrower width; the scrollbar is needed when the count is below the
            /// item total.
            /// </summary>
            internal void resized()
            {
                
                int count = GetViewableItemCount(this.vs.Value, this.GetCurrentRenderWidth(), false);
                if (count != this.items.Count && !this.vs.Visible)
                    count = GetViewableItemCount(0, this.getWidthWithScrollbar(), false);

                bool requiresScrollbar = this.items.Count > count;

                
                if (requiresScrollbar)
                {
                    // The bitmap is rebuilt only when its size no longer matches the width for the
                    // chosen scrollbar state or the client height.
                    if (this.offScreen == null || this.getWidthWithScrollbar() != this.offScreen.Width || this.ClientSize.Height != this.offScreen.Height)
                    {
                        this.vs.Visible = true;
                        if (this.offScreen != null)
                            this.offScreen.Dispose();
                        this.offScreen = Program.BuildBitmap(this.getWidthWithScrollbar(), this.ClientSize.Height);
                    }
                }
                if (!requiresScrollbar)
                {
                    if (this.offScreen == null || this.getWidthWithoutScrollbar() != this.offScreen.Width || this.ClientSize.Height != this.offScreen.Height)
                    {
                        this.vs.Visible = false;
                        if (this.offScreen != null)
                            this.offScreen.Dispose();
                        this.offScreen = Program.BuildBitmap(this.getWidthWithoutScrollbar(), this.ClientSize.Height);
                    }
                }
                Graphics gOffScreen = Graphics.FromImage(offScreen);
                // One page of scrolling equals the bitmap height, and the scroll maximum is the
                // total pixel height of all items.
                if (vs.LargeChange != this.offScreen.Height)
                    this.vs.LargeChange = this.offScreen.Height;
                int totalHeights = GetTotalItemHeights(0, this.Items.Count, offScreen.Width, gOffScreen);
                if (totalHeights != this.vs.Maximum)
                    this.vs.Maximum = totalHeights;
                gOffScreen.Dispose();

                this.Refresh();
            }

            /// <summary>
            /// Sums the heights of count items starting at start; a count of 0 gives 0.
            /// </summary>
            protected int GetTotalItemHeights(int start, int count, int paintWidth, Graphics g)
            {
                int totalHeights = 0;
                for (int i = 0; i < count; i++)
                {
                    totalHeights += GetItemHeight(paintWidth, i + start, g);
                }
                return totalHeights;
            }
            /// <summary>
            /// Adds row heights while the running total stays under the client height minus 2. With
            /// completely set, the next row must also fit fully. At height 100 with 30-pixel rows
            /// this gives 4 rows without completely and 3 with it.
            /// </summary>
            private int GetViewableItemCount(int start, int paintWidth, bool completely)
            {
                int count = 0;
                int heights = 0;
                Graphics g = this.CreateGraphics();
                int next = this.GetItemHeight(paintWidth, start, g);
                while (heights + (completely ? next : 0) < this.ClientSize.Height -2 && (count + start) < this.items.Count)
                {
                    count++;
                    heights += next;
                    next = this.GetItemHeight(paintWidth, start + count, g);
                }
                g.Dispose();
                return count;

            }

            /// <summary>
            /// An index of -1 or one past the end returns int.MaxValue instead of throwing, so
            /// callers can safely ask for the row after the last.
            /// </summary>
            protected int GetItemHeight(int paintWidth, int itemIndex, Graphics g)
            {
                if (itemIndex == -1 || itemIndex >= this.Items.Count)
                    return int.MaxValue;
                return ((IDrawingListItem)this.Items[itemIndex]).GetItemHeight(g,paintWidth);
            }


            /// <summary>
            /// For client width 240 and a 13-pixel scrollbar, the two widths are 239 and 227.
            /// </summary>
            private int getWidthWithoutScrollbar()
            {
                return this.ClientSize.Width - 1;
            }

            private int getWidthWithScrollbar()
            {
                return this.getWidthWithoutScrollbar() - this.vs.Width + 1;
            }
        }

        /// <summary>
        /// Paints the list: white background, each visible row, a black border, then the finished
        /// bitmap copied to the screen.
        /// </summary>
        public class CustomListBox : OwnerDrawnListBox
        {
            const int FONT_SIZE = 10;
            const int DRAW_OFFSET = 5;
           
            

            public CustomListBox()
            {
                
            }
            /// <summary>
            /// Row tops start at -scroll + 1, and only rows that overlap the bitmap's height are
            /// drawn. The bitmap must already exist, which resized ensures.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                int paintWidth = this.GetCurrentRenderWidth();
                Graphics gOffScreen = Graphics.FromImage(this.OffScreen);
                this.drawBackground(gOffScreen);
                int itemTop = -this.VScrollBar.Value + 1;
                
                for (int i = 0; i < this.Items.Count; i++)
                {
                    bool isSelected = i == this.SelectedIndex;
                    IDrawingListItem item = (IDrawingListItem)Items[i];
                    int itemHeight = this.GetItemHeight(paintWidth, i, gOffScreen);
                    int endItemTop = itemTop + itemHeight;
                    if (endItemTop > 0 && itemTop < this.OffScreen.Height)
                    {
                        this.drawListItem(gOffScreen, itemTop, i, isSelected, item, paintWidth);
                    }
                    itemTop = endItemTop;
                }
                gOffScreen.DrawRectangle(new Pen(Color.Black), 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                gOffScreen.Dispose();
                e.Graphics.DrawImage(this.OffScreen, 0, 0);
            }
            private void drawListItem(Graphics gOffScreen, int itemTop, int n, bool isSelected, Object itemValue, int paintWidth)
            {
                DrawingListItem item = (DrawingListItem)itemValue;
                item.DrawListItem(gOffScreen, itemTop, n, isSelected, paintWidth);
            }
            
            /// <summary>
            /// The background is left unpainted here because OnPaint covers the whole control from
            /// the bitmap.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                return;
            }
            private Graphics drawBackground(Graphics gr)
            {
                gr.FillRectangle(new SolidBrush(Color.White), 0, 0, this.ClientRectangle.Width, this.ClientRectangle.Height);
                return gr;
            }
        }
    /// <summary>
    /// The contract list rows meet: report a height for a given width, and draw at a given top
    /// offset.
    /// </summary>
    interface IDrawingListItem
    {
        int GetItemHeight(Graphics gOffScreen, int RenderWidth);
        void DrawListItem(Graphics gOffScreen, int itemTop, int n, bool isSelected, int paintWidth);
    }

    /// <summary>
    /// Receives the controller and the module involved in an activation.
    /// </summary>
    public delegate void ModuleActivationListener(IModuleListController c, Module m);
    /// <summary>
    /// Manages tabs that each show a list of modules. Modules can be added to or removed from a
    /// tab's display, the whole layout can be replaced with a list of tabs and a list of module
    /// lists, and the active tab and module can be queried.
    /// </summary>
    public interface IModuleListController
    {
        Control getModulesContainer();
        
        void setListener(ModuleActivationListener l);

        void AddTab(Tab t);

        Module getActiveModule();

        void RemoveSelectedModuleFromDisplay(Tab tab);

        void addModuleToDisplay(Tab tab, System.Collections.Generic.ICollection<Module> modules);

        void SetTabs(System.Collections.Generic.IList<Tab> tabs, System.Collections.Generic.IList<System.Collections.Generic.IList<Module>> modules);

        void selectNextTab();

        Tab[] getTabs();

        Tab getSelectedTab();


    }
}
