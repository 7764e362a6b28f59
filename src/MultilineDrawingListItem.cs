/*
 * Wraps the item's text into lines and caches the split, so height and drawing use the same lines.
 * The cache is keyed only on render width, and a new width recomputes both the lines and the
 * height.
 */
using System;
using System.Drawing;
using ObtaTixLib;

namespace ObtaTix
{
    public class MultilineDrawingListItem : DrawingListItem
    {
        private String[] lastSplit = null;
        private int lastHeight = -1;
        private int lastWidth = -1;

        public MultilineDrawingListItem(String text, Font f) : base(text, f)
        { 
        }
        public MultilineDrawingListItem(String text, Font f, int fontHeight) : base (text, f, fontHeight)
        {
        }
        protected override void DrawItemContent(Graphics gOffScreen, int itemTop, 
            Font font, Color fontColor, int width)
        {
            // Refreshes lastSplit for this width before drawing; without this call the first draw
            // could pass an unset line array.
            GetItemHeight(gOffScreen, font, width);
            DrawUtil.DrawTextLines(DrawingListItem.DRAW_OFFSET, itemTop + DrawingListItem.TOP_PAD, 
                LineHeight, font, fontColor, lastSplit, gOffScreen);
        }

        private int GetItemHeight(Graphics g, Font f, int RenderWidth)
        {
            // Only the width is compared, so a different Graphics or font at the same width reuses
            // the cached lines.
            if (RenderWidth == lastWidth)
            {
                return lastHeight;
            }
            int width = (RenderWidth - DrawingListItem.DRAW_OFFSET);
            lastSplit =
                    DrawUtil.GetLinesForRendering(g, Text, f, width);
            // For example, 3 lines at a LineHeight of 14 give 42, plus 3 and 3 of padding, for a
            // height of 48.
            int lineRenderHeight = lastSplit.Length * LineHeight;
            lastHeight = lineRenderHeight + DrawingListItem.TOP_PAD +
                DrawingListItem.BOTTOM_PAD;
            lastWidth = RenderWidth;
            return lastHeight;
        }
        public override int CalculateItemHeight(Graphics g, int RenderWidth)
        {
            return GetItemHeight(g, Font, RenderWidth);
        }

    }
}
