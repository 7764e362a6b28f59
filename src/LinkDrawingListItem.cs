/*
 * Draws wrapped list text in blue when unselected; when selected it uses the base color, black or
 * white, chosen against the highlight background.
 */
using System;
using System.Drawing;
using ObtaTixLib;

namespace ObtaTix
{
    public class LinkDrawingListItem : MultilineDrawingListItem
    {
        public LinkDrawingListItem(String text, Font f) : base(text, f) { }
        public LinkDrawingListItem(String text, Font f, int fh) : base(text, f, fh) { }

        protected override Color GetFontColor(bool isSelected)
        {
            if (isSelected)
            {
                return base.GetFontColor(isSelected);
            }
            return Color.Blue;
        }
    }
}
