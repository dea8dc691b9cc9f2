using System;
using System.Collections.Generic;
using System.Drawing;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    /// <summary>
    /// The sidebar's table of contents: one button per page, the current page highlighted.
    /// </summary>
    internal sealed class NavCard : CardBase
    {
        readonly List<FlatButton> buttons = new List<FlatButton>();

        public NavCard(Theme t) : base(t)
        {
            // Surface and edge take the page colour, so only the buttons stand out.
            Surface = Palette.Page;
            Edge = Palette.Page;
        }

        public Action<int> Chosen { get; set; }

        public void Add(string text, string glyph)
        {
            // The index is captured at add time, so Chosen gets the button's position in add
            // order.
            int index = buttons.Count;
            FlatButton b = new FlatButton(T, text, ButtonKind.Secondary, glyph);
            b.Click += delegate { if (Chosen != null) Chosen(index); };
            AddButton(b);
            buttons.Add(b);
        }

        public void SetText(int index, string text)
        {
            // Skips the relayout when nothing changes.
            if (buttons[index].Text == text) return;
            buttons[index].SetText(text);
            LayoutChildren();
        }

        public void Select(int index)
        {
            for (int i = 0; i < buttons.Count; i++)
                buttons[i].Kind = i == index ? ButtonKind.Primary : ButtonKind.Secondary;
        }

        /// <summary>Row wrapping: a button that would pass the width starts a new row. Returns
        /// the number of rows, and places the buttons when asked.</summary>
        int Rows(int width, bool place)
        {
            int x = 0, y = 0, rows = 1, h = T.S(36), gap = T.S(8);
            foreach (FlatButton b in buttons)
            {
                // x > 0 keeps an over-wide first button on the first row instead of leaving it
                // empty.
                if (x > 0 && x + b.Width > width) { x = 0; y += h + gap; rows++; }
                if (place) b.Location = new Point(x, y);
                x += b.Width + gap;
            }
            // Always at least one row, even with no buttons.
            return rows;
        }

        public override int MeasureHeight(int width)
        {
            int rows = Rows(width, false);
            // Must use the same row height and gap as Rows. Example: three rows at scale 1 give 3
            // × 36 + 2 × 8 = 124.
            return rows * T.S(36) + (rows - 1) * T.S(8);
        }

        /// <summary>The buttons' theme is applied while this layout runs, not at measure time.</summary>
        protected override void LayoutChildren()
        {
            // The theme goes first so Rows wraps by the widths it gives the buttons.
            foreach (FlatButton b in buttons) b.SetTheme(T);
            Rows(Width, true);
        }

        /// <summary>
        /// Nothing to paint; the buttons paint themselves.
        /// </summary>
        protected override void PaintContent(Graphics g)
        {
        }
    }
}
