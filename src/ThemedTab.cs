/*
 * Turns a TabControl into fixed-size, owner-drawn tabs with a dark colour scheme. Apply sets the
 * size mode and item size, then hooks DrawItem. On each repaint that handler fills a tab's bounds,
 * outlines it and centres its caption. The selected tab gets lighter colours and a thin accent bar
 * along its bottom.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>タブ見出しを暗い配色で描く。</summary>
    public static class ThemedTab
    {
        static readonly Color BackDark = Color.FromArgb(42, 30, 0);
        static readonly Color Fore = Color.FromArgb(255, 248, 224);
        static readonly Color Accent = Color.FromArgb(200, 168, 74);
        static readonly Color BtnBorder = Color.FromArgb(120, 96, 40);
        static readonly Color Selected = Color.FromArgb(255, 200, 0);

        public static void Apply(TabControl tab, int itemWidth, int itemHeight)
        {
            tab.SizeMode = TabSizeMode.Fixed;
            tab.ItemSize = new Size(itemWidth, itemHeight);
            tab.DrawMode = TabDrawMode.OwnerDrawFixed;
            tab.DrawItem += (s, e) =>
            {
                bool sel = e.Index == tab.SelectedIndex;
                Rectangle r = e.Bounds;
                using (var back = new SolidBrush(sel ? Color.FromArgb(80, 60, 0) : BackDark))
                    e.Graphics.FillRectangle(back, r);
                using (var pen = new Pen(sel ? Selected : BtnBorder))
                    e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
                TextRenderer.DrawText(e.Graphics, tab.TabPages[e.Index].Text, tab.Font, r, sel ? Selected : Fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                // For a 100×24 tab at (0,0), the bar covers x 2–97 and y 21–22.
                if (sel)
                    using (var accent = new SolidBrush(Accent))
                        e.Graphics.FillRectangle(accent, r.X + 2, r.Bottom - 3, r.Width - 4, 2);
            };
        }
    }
}
