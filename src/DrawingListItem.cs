using System;
using System.Drawing;
using ObtaTixLib;

namespace ObtaTix
{
    /** Item which can be displayed in a list. Handles drawing itself
     * (via <code>drawListItem</code> and calculating its own height
     * (via <code>GetItemHeight</code>.
     */
    public class DrawingListItem : IDrawingListItem
    {
        /// <summary>
        /// DRAW_OFFSET is the left inset for text. TOP_PAD and BOTTOM_PAD are added above and below
        /// the text when computing height.
        /// </summary>
        protected static int DRAW_OFFSET = 5;
        protected static int TOP_PAD = 3;
        protected static int BOTTOM_PAD = 3;

        private String text;
        
        public DrawingListItem(String text, Font f) :
            this(text, f, DrawUtil.GetFontLineHeight(f))
        {
            
        }
        /// <summary>
        /// A value of -1 means the height has not been computed yet.
        /// </summary>
        private int itemHeight = -1;

        private Pen outlinePen = new Pen(Color.LightBlue);
        public DrawingListItem(String text, Font f, int fontHeight)
        {
            this.text = text;
            this.f = f;
            this.fontHeight = fontHeight;
        }

        /** Returns the pixel height of this item on the specified graphics
         * context. This item may only be drawn in the first <code>RenderWidth</code>
         * pixels
         * @param g
         * @param RenderWidth
         * @return
         */
        public int GetItemHeight(Graphics g, int RenderWidth)
        {
            return CalculateItemHeight(g, RenderWidth);
        }
        /// <summary>
        /// The height is computed on the first call and returned on every later call, whatever
        /// width is passed. The text wraps within RenderWidth - DRAW_OFFSET.
        /// </summary>
        public virtual int CalculateItemHeight(Graphics g, int RenderWidth)
        {
            if (itemHeight == -1)
            {
                int width = (RenderWidth - DRAW_OFFSET);
                itemHeight =
                    DrawUtil.GetMultilineRenderHeight(Text, g, Font, width)
                        + DrawingListItem.TOP_PAD + DrawingListItem.BOTTOM_PAD;
            }
            return itemHeight;
        }
        public String Text
        {
            get
            {
                return text;
            }
        }
        protected int LineHeight
        {
            get
            {
                return fontHeight;
            }
        }
        public Font Font
        {
            get
            {
                return f;
            }
        }
        private int fontHeight;
        private Font f;

        /// <summary>
        /// Draws the background first, then the content on top, then the selection outline last.
        /// </summary>
        public void DrawListItem(Graphics gOffScreen, int itemTop, int n, bool isSelected, int paintWidth)
        {
            Color fontColor = GetFontColor(isSelected);
            DrawItemBackground(gOffScreen, itemTop, isSelected, paintWidth);
            DrawItemContent(gOffScreen, itemTop, Font, fontColor, paintWidth);
            if (isSelected)
            {
                int ih = GetItemHeight(gOffScreen, paintWidth);
                // Drawing starts at x = 1 with width paintWidth - 2 and height ih - 1, so the
                // outline's right and bottom edges stay inside the item. Example: a width of 240
                // gives an outline from x 1 to 239.
                gOffScreen.DrawRectangle(outlinePen,
                    new Rectangle(1, itemTop, paintWidth - 2, ih - 1));
            }
        }
        /** Draws the content for this item to the specified graphics context
         * @param gOffScreen
         * @param itemTop
         * @param Font
         * @param fontColor
         * @param paintWidth
         */
        protected virtual void DrawItemContent(Graphics gOffScreen, int itemTop, Font font,
            Color fontColor, int paintWidth)
        {
            
            SolidBrush fBrush = new SolidBrush(fontColor);
            gOffScreen.DrawString(text, font, fBrush, DrawingListItem.DRAW_OFFSET, itemTop);
            fBrush.Dispose();
        }
        protected virtual void DrawItemBackground(Graphics gOffScreen, int itemTop, 
            bool isSelected, int paintWidth)
        {
            int ih = GetItemHeight(gOffScreen, paintWidth);
            if (isSelected)
            {
                using (SolidBrush highlight = new SolidBrush(SystemColors.Highlight))
                    gOffScreen.FillRectangle(highlight, 0, itemTop, paintWidth, ih);
            }
        }
        protected virtual Color GetFontColor(bool isSelected) 
        {
            if (isSelected)
            {
                return CalcTextColor(SystemColors.Highlight);
            }
            return SystemColors.ControlText;
        }
        /// <summary>
        /// Picks black on light colours and white on dark ones by the channel sum. Example: (0, 0,
        /// 128) sums to 128, giving white. (200, 200, 200) sums to 600, giving black.
        /// </summary>
        private Color CalcTextColor(Color backgroundColor)
        {
            if (backgroundColor.Equals(Color.Empty))
            {
                return Color.Black;
            }
            int sum = backgroundColor.R + backgroundColor.G + backgroundColor.B;
            if (sum > 256)
            {
                return Color.Black;
            }
            return Color.White;
        }

    }
}
