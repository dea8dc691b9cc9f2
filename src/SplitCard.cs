/*
 * Draws a strip split in proportion to positive segment values, a legend that wraps into rows, an
 * optional note, and an optional bottom-right button that forwards to ButtonAction. Set filters
 * and stores the data, re-places the button and invalidates. Bars, LegendRows and NoteWidth are
 * shared by MeasureHeight, PaintContent and mouse handling, so the measured height, drawn
 * positions and hover hits agree. A tooltip names the hovered segment and is redrawn only when its
 * text changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    // Where the drain is going, as one strip with a legend and a note under it.
    internal sealed class SplitCard : CardBase
    {
        private readonly FlatButton button;
        private List<Segment> segments = new List<Segment>();
        private string note;
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// The text now shown, so the tooltip is re-shown only when the hovered segment changes.
        /// </summary>
        private string tipText;
        /// <summary>
        /// Kept apart from button.Visible for use by NoteWidth and MeasureHeight.
        /// </summary>
        private bool buttonShown;

        public SplitCard(Theme t) : base(t)
        {
            button = new FlatButton(t, "Measure the baseline", ButtonKind.Secondary, "\uE9D9");
            button.Compact = true;
            button.Visible = false;
            button.Click += delegate { if (ButtonAction != null) ButtonAction(); };
            AddButton(button);
        }

        public Action ButtonAction { get; set; }

        public void Set(IEnumerable<Segment> list, string newNote, bool showButton, string buttonText)
        {
            // Zero and negative values are dropped, so they get neither strip width nor a legend
            // entry.
            segments = list.Where(s => s.Value > 0).ToList();
            note = newNote;
            buttonShown = showButton;
            button.Visible = showButton;
            if (showButton && button.Text != buttonText) button.SetText(buttonText);
            button.Compact = true;
            LayoutChildren();
            Invalidate();
        }

        // The note leaves room for the button beside it when the button is shown.
        private int NoteWidth(int width)
        {
            // Takes the button's width plus a 16-pixel gap off the note only while the button is
            // shown, never going under 120 scaled pixels.
            return Math.Max(T.S(120), width - Pad * 2 - (buttonShown ? button.Width + T.S(16) : 0));
        }

        private int BarHeight { get { return T.S(26); } }

        // The legend wraps in boxes rather than columns, so early on — when only
        // one or two segments exist — it does not reserve three empty columns.
        private int LegendRows(int inner, Action<Segment, int, int> place)
        {
            // Each entry is swatch, name, gap and value. A new row starts only when x is past the
            // start, so an over-wide entry still takes a row alone. With inner 300 and entries 120
            // wide, entries sit at 0 and 140, and the third starts row two. A null callback only
            // counts rows, which is never under 1.
            int x = 0, rows = 1, rowH = T.S(22);
            foreach (var p in segments)
            {
                var w = T.S(16) + Ui.Measure(p.Name, T.Small).Width + T.S(6) + Ui.Measure(p.Text, T.SmallBold).Width;
                if (x > 0 && x + w > inner) { x = 0; rows++; }
                if (place != null) place(p, x, (rows - 1) * rowH);
                x += w + T.S(20);
            }
            return rows;
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            int h = Pad + TitleHeight + BarHeight + T.S(12) + Math.Max(1, LegendRows(inner, null)) * T.S(22);
            // With the button shown, the note area is at least 30 scaled pixels high so the button
            // fits beside it.
            if (!string.IsNullOrEmpty(note))
                h += T.S(8) + Math.Max(Ui.WrappedHeight(note, T.Small, NoteWidth(width)), buttonShown ? T.S(30) : 0);
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            button.SetTheme(T);
            button.Compact = true;
            // Bottom right, beside the note; the bar and legend stay clear.
            button.Location = new Point(Width - Pad - button.Width,
                Height - Pad - button.Height);
        }

        private List<KeyValuePair<Segment, RectangleF>> Bars()
        {
            var placed = new List<KeyValuePair<Segment, RectangleF>>();
            // Widths follow Value over the total. Each rectangle is 2 pixels short, but x advances
            // the full width, leaving gaps. Width 400 with values 3 and 1 gives rectangles 298 and
            // 98 wide, at Pad and Pad plus 300.
            var total = segments.Sum(s => s.Value);
            if (total <= 0) return placed;
            float x = Pad, w = Width - Pad * 2, gap = T.F(2);
            foreach (var p in segments)
            {
                var bw = (float)(w * p.Value / total);
                placed.Add(new KeyValuePair<Segment, RectangleF>(
                    p, new RectangleF(x, Pad + TitleHeight, Math.Max(1, bw - gap), BarHeight)));
                x += bw;
            }
            return placed;
        }

        protected override void PaintContent(Graphics g)
        {
            var placed = Bars();
            var track = new RectangleF(Pad, Pad + TitleHeight, Width - Pad * 2, BarHeight);
            // With nothing placed, the empty track is shown instead.
            if (placed.Count == 0) Ui.Fill(g, Palette.Track, track, T.F(5));

            using (var path = Ui.Rounded(track, T.F(5)))
            {
                // Clipping to the rounded track rounds the outer segments' corners, and Restore
                // returns the clip to its earlier state.
                var state = g.Save();
                g.SetClip(path);
                foreach (var seg in placed)
                    using (var b = new SolidBrush(seg.Key.Color)) g.FillRectangle(b, seg.Value);
                g.Restore(state);
            }

            int top = Pad + TitleHeight + BarHeight + T.S(12);
            // Legend drawing uses the same LegendRows pass as MeasureHeight, so drawn rows match
            // the reserved height.
            var legendRows = LegendRows(Width - Pad * 2, (p, x, y) =>
            {
                int left = Pad + x, t = top + y;
                Ui.Fill(g, p.Color, new RectangleF(left, t + T.F(4), T.F(10), T.F(10)), T.F(3));
                Ui.TextAt(g, p.Name, T.Small, Palette.Muted, left + T.S(16), t);
                Ui.TextAt(g, p.Text, T.SmallBold, Palette.Text,
                    left + T.S(16) + Ui.Measure(p.Name, T.Small).Width + T.S(6), t);
            });
            if (segments.Count == 0) Ui.TextAt(g, "Collecting the first readings…", T.Small, Palette.Muted, Pad, top);

            if (!string.IsNullOrEmpty(note))
            {
                int width = NoteWidth(Width);
                int h = Ui.WrappedHeight(note, T.Small, width);
                // The note goes below the legend rows at the same offset MeasureHeight adds.
                int t = top + Math.Max(1, legendRows) * T.S(22) + T.S(8);
                Ui.Wrapped(g, note, T.Small, Palette.Muted, new Rectangle(Pad, t, width, h));
            }
        }

        // A hover over a segment shows its name, value and hint.
        protected override void OnMouseMove(MouseEventArgs e)
        {
            string text = null;
            // Segment rectangles are rebuilt on every move from the current size and data.
            foreach (var seg in Bars())
                if (seg.Value.Contains(e.Location))
                    text = seg.Key.Name + ": " + seg.Key.Text
                        + (seg.Key.Hint != null ? "\n" + seg.Key.Hint : "");
            // Show is called only on a change, with an 8000 ms duration.
            if (text != tipText)
            {
                tipText = text;
                if (text == null) tip.Hide(this);
                else tip.Show(text, this, e.X + T.S(12), e.Y + T.S(18), 8000);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Clearing the text lets the tooltip show again when the pointer re-enters the same
            // segment.
            tipText = null;
            tip.Hide(this);
            base.OnMouseLeave(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip belongs to this card and is released with it.
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
