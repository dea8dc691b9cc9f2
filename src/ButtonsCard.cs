/*
 * Lays out and paints a card whose content stacks below the title: a status line with an icon,
 * wrapped prose, a labelled text box, then rows of buttons wrapped to the inner width. Each setter
 * stores its value, re-runs LayoutChildren and invalidates. MeasureHeight, LayoutChildren and
 * PaintContent each walk the same stack with the same scaled gaps, so they must change together.
 * ShowOnly narrows which buttons count, both for visibility and for row wrapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    /// <summary>
    /// A card of buttons: title, a line of prose, an optional status line with icon, an
    /// optional small text box, and a wrapping row of FlatButtons.
    /// </summary>
    internal sealed class ButtonsCard : CardBase
    {
        readonly List<FlatButton> buttons = new List<FlatButton>();
        /// <summary>
        /// Null means every button is shown. Once ShowOnly runs, it holds the only buttons that are
        /// laid out.
        /// </summary>
        HashSet<FlatButton> shownButtons;
        readonly TextBox box;
        string text, status, boxLabel;
        Tone statusTone;

        public ButtonsCard(Theme t, string title) : base(t)
        {
            Title = title;
            box = new TextBox();
            box.BorderStyle = BorderStyle.FixedSingle;
            box.MaxLength = 60;
            box.Visible = false;
            box.Font = t.Body;
            Controls.Add(box);
        }

        /// <summary>
        /// The text is trimmed each time it is read; the box itself keeps any spaces.
        /// </summary>
        public string BoxText { get { return box.Text.Trim(); } }

        public void SetBox(string label, string value)
        {
            boxLabel = label;
            // A null label hides the box and removes its height from the layout. A null value
            // keeps the current text.
            box.Visible = label != null;
            box.AccessibleName = label;
            if (value != null) box.Text = value;
            LayoutChildren();
            Invalidate();
        }

        public void SetText(string newText)
        {
            text = newText;
            LayoutChildren();
            Invalidate();
        }

        public void SetStatus(Tone tone, string newStatus)
        {
            statusTone = tone;
            status = newStatus;
            LayoutChildren();
            Invalidate();
        }

        public FlatButton AddAction(string label, ButtonKind kind, string glyph, Action onClick)
        {
            FlatButton b = new FlatButton(T, label, kind, glyph);
            // A null onClick gives a button that does nothing when clicked.
            b.Click += delegate { if (onClick != null) onClick(); };
            // After ShowOnly a new button is not in the shown set, so it stays hidden.
            b.Visible = shownButtons == null;
            AddButton(b);
            buttons.Add(b);
            LayoutChildren();
            return b;
        }

        public void Changed()
        {
            LayoutChildren();   // re-lays out the rows and repaints
            Invalidate();
        }

        int StatusHeight(int inner)
        {
            // Zero when there is no status. Otherwise it is the wrapped status height, at least 22
            // scaled units for the 20-unit icon, plus a 10-unit gap. The wrap width leaves 30
            // units for the icon.
            return string.IsNullOrEmpty(status)
                ? 0
                : Math.Max(T.S(22), Ui.WrappedHeight(status, T.BodyBold, inner - T.S(30))) + T.S(10);
        }
        int BoxHeight
        {
            // The label line's height, measured on a sample string, plus 5 units, the box's own
            // height, and 14 units below it. It is zero while no label is set.
            get { return boxLabel == null ? 0 : Ui.Measure("Ag", T.SmallBold).Height + T.S(5) + box.Height + T.S(14); }
        }

        List<List<FlatButton>> Rows(int inner)
        {
            List<List<FlatButton>> rows = new List<List<FlatButton>>();
            List<FlatButton> row = new List<FlatButton>();
            int w = 0;
            foreach (FlatButton b in System.Linq.Enumerable.Where(buttons, x => shownButtons == null || shownButtons.Contains(x)))
            {
                // Wrapping is greedy. A button starts a new row when the running width plus its
                // own width passes inner, but the first button of a row is always placed, even if
                // it is wider. For example, at scale 1 with inner 300 and three buttons 120 wide,
                // w is 128 and then 256; 256 + 120 exceeds 300, so the third button opens a second
                // row.
                if (row.Count > 0 && w + b.Width > inner) { rows.Add(row); row = new List<FlatButton>(); w = 0; }
                row.Add(b);
                w += b.Width + T.S(8);
            }
            if (row.Count > 0) rows.Add(row);
            return rows;
        }

        public void ShowOnly(params FlatButton[] list)
        {
            // Buttons in the list that are not on this card are stored but never laid out. An
            // empty list hides every button.
            shownButtons = new HashSet<FlatButton>(list);
            foreach (FlatButton b in buttons) b.Visible = shownButtons.Contains(b);
            Changed();
        }
        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2), y = Pad + TitleHeight + StatusHeight(inner);
            if (!string.IsNullOrEmpty(text)) y += Ui.WrappedHeight(text, T.Body, inner) + T.S(12);
            y += BoxHeight;
            List<List<FlatButton>> rows = Rows(inner);
            // Each row is 36 units tall, with 8 between rows and 4 below the last. Two rows add
            // 2*44 - 8 + 4 = 84 at scale 1.
            if (rows.Count > 0) y += rows.Count * (T.S(36) + T.S(8)) - T.S(8) + T.S(4);
            return y + Pad;
        }

        protected override void LayoutChildren()
        {
            int inner = Math.Max(10, Width - Pad * 2);
            // Apply the theme here so the real Width decides each button's wrapping width.
            foreach (FlatButton b in buttons) b.SetTheme(T);
            int y = Pad + TitleHeight + StatusHeight(inner);
            if (!string.IsNullOrEmpty(text)) y += Ui.WrappedHeight(text, T.Body, inner) + T.S(12);
            if (boxLabel != null)
            {
                box.Font = T.Body;
                // The box sits under its label line, which PaintContent draws at the same y, and
                // is at most 420 scaled units wide.
                box.SetBounds(Pad, y + Ui.Measure("Ag", T.SmallBold).Height + T.S(5), Math.Min(inner, T.S(420)), box.Height);
                y += BoxHeight;
            }
            foreach (List<FlatButton> row in Rows(inner))
            {
                int x = Pad;
                foreach (FlatButton b in row)
                {
                    b.Location = new Point(x, y);
                    x += b.Width + T.S(8);
                }
                // This step matches MeasureHeight's row pitch of 36 plus 8.
                y += T.S(36) + T.S(8);
            }
        }
        /// <summary>
        /// The buttons and the text box are child controls and paint themselves. This method draws
        /// only the status icon and text, the prose and the box label, at the same offsets
        /// LayoutChildren uses.
        /// </summary>
        protected override void PaintContent(System.Drawing.Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2), y = Pad + TitleHeight;
            if (!string.IsNullOrEmpty(status))
            {
                Ui.StatusIcon(g, statusTone, new RectangleF(Pad, y + T.F(1), T.F(20), T.F(20)));
                int th = Ui.WrappedHeight(status, T.BodyBold, inner - T.S(30));
                // Neutral status text uses the normal text colour; other tones use their ink
                // colour.
                Ui.Wrapped(g, status, T.BodyBold, statusTone == Tone.Neutral ? Palette.Text : Palette.Ink(statusTone),
                    new Rectangle(Pad + T.S(30), y, inner - T.S(30), th));
                y += StatusHeight(inner);
            }
            if (!string.IsNullOrEmpty(text))
            {
                int th = Ui.WrappedHeight(text, T.Body, inner);
                Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(Pad, y, inner, th));
                y += th + T.S(12);
            }
            if (boxLabel != null) Ui.TextFit(g, boxLabel, T.SmallBold, Palette.Text, Pad, y, inner);
        }
    }
}
