/*
 * Two cards drawn on CardBase. AppsCard paints a table of program rows, and BarsCard paints
 * labelled bars scaled to the largest value. In each card, Set stores the new data and calls
 * Invalidate, and PaintContent redraws from those fields. MeasureHeight works out the needed
 * height from the same spacing constants the painting uses. AppsCard places its columns from the
 * card's right edge leftwards and drops the data I/O column below a width threshold. Its link
 * button only raises ModeAction, and the caller passes the button's label through Set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    // What the machine's work was spent on, one program per row: its share of
    // the processor and graphics, how much data it moved, and a bar for its
    // estimated share. Our own and Windows' processes are tagged.
    internal sealed class AppsCard : CardBase
    {
        /// <summary>
        /// Caps the rows kept by Set. It also fixes the table's height in MeasureHeight and the
        /// footnote's position in PaintContent, so the card keeps the same height when fewer rows
        /// arrive.
        /// </summary>
        public const int RowCount = 10;
        private const string Footnote = "CPU: share of the whole processor. Graphics: busiest engine. Data I/O: files, network and traffic between programs, so it can be higher than what the drive does.";

        private readonly FlatButton mode;
        private List<AppRow> rows = new List<AppRow>();
        private AppColors colors = new AppColors();
        private bool haveWatts, haveGpu;

        public AppsCard(Theme t) : base(t)
        {
            Title = "Programs";
            mode = new FlatButton(t, "Show since start", ButtonKind.Link, null);
            mode.Compact = true;
            // The click only forwards to ModeAction; with no action assigned it does nothing.
            mode.Click += delegate { if (ModeAction != null) ModeAction(); };
            AddButton(mode);
        }

        public Action ModeAction { get; set; }

        public void Set(IEnumerable<AppRow> list, AppColors newColors,
            bool haveWatts, bool haveGpu, string modeText)
        {
            // Rows past RowCount are dropped in the order the caller gave, so the caller decides
            // which programs make the table.
            rows = list.Take(RowCount).ToList();
            colors = newColors;
            this.haveWatts = haveWatts;
            this.haveGpu = haveGpu;
            if (mode.Text != modeText) mode.SetText(modeText);
            mode.Compact = true;
            // LayoutChildren runs after the text change so the button is re-anchored against its
            // current width.
            LayoutChildren();
            Invalidate();
        }

        private int RowH { get { return T.S(34); } }
        private int HeadH { get { return T.S(26); } }

        public override int MeasureHeight(int width)
        {
            // Always reserves RowCount rows, whatever the current row count, so the footnote's
            // place matches PaintContent.
            return Pad + TitleHeight + HeadH + RowCount * RowH + T.S(8)
                + Ui.WrappedHeight(Footnote, T.Small, Math.Max(10, width - Pad * 2))
                + Pad - T.S(2);
        }

        protected override void LayoutChildren()
        {
            mode.SetTheme(T);
            mode.Compact = true;
            // Right-anchored and raised above the padding so the link sits level with the title,
            // overhanging the right padding by 6 scaled pixels.
            mode.Location = new Point(Width - Pad - mode.Width + T.S(6), Pad - T.S(8));
        }

        private static string Pct(double v)
        {
            // Values under 0.05 show a dash instead of "0.0%", and values of 10 and up drop the
            // decimal: 0.04 gives "–", 3.456 gives "3.5%", 12.6 gives "13%".
            if (v < 0.05) return "–";
            return v >= 10
                ? v.ToString("0", CultureInfo.InvariantCulture) + "%"
                : v.ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }

        private static string Rate(double bytesPerSec)
        {
            // Rates under 10000 bytes per second show a dash instead of a near-zero figure.
            return bytesPerSec < 10000 ? "–" : Fmt.Bytes((long)bytesPerSec) + "/s";
        }

        protected override void PaintContent(Graphics g)
        {
            // Positions are worked out from the right edge leftwards. The bar is flush right, the
            // estimate ends 10 scaled pixels before it, then come data I/O, graphics and CPU. The
            // name takes what is left. TextRight ends each value at x plus the column width.
            bool wide = Width >= T.S(640);
            int right = Width - Pad;
            int barW = wide ? T.S(110) : T.S(48);
            int estW = T.S(58);
            int estR = right - barW - T.S(10);
            int estL = estR - estW;
            // When narrow, the offset is zero, so ioR equals estL and the graphics and CPU columns
            // shift right into the space the I/O column would use.
            int ioR = estL - T.S(wide ? 96 : 0);
            int gpuR = ioR - T.S(78);
            int cpuR = gpuR - T.S(66);
            int nameL = Pad + T.S(18), nameMax = cpuR - nameL - T.S(4);

            int y = Pad + TitleHeight;
            // The delegate reads y when called, so the headers are drawn at the header line before
            // y moves on.
            Action<string, int, int> col = delegate(string s, int x, int w) { TextRight(g, s, T.Label, Palette.Muted, x, y, w); };
            Ui.TextAt(g, "PROGRAM", T.Label, Palette.Muted, nameL, y);
            col("CPU", cpuR, T.S(62));
            col("GRAPHICS", gpuR, T.S(74));
            if (wide) col("DATA I/O", ioR, T.S(92));
            Ui.TextFit(g, haveWatts ? "ESTIMATE" : "ACTIVITY", T.Label, Palette.Muted, estL + T.S(14), y, right - estL - T.S(14));

            // The footnote is drawn at the fixed position MeasureHeight reserves, and before the
            // empty check, so it shows even before any rows arrive.
            int foot = Ui.WrappedHeight(Footnote, T.Small, right - Pad);
            Ui.Wrapped(g, Footnote, T.Small, Palette.Faint,
                new Rectangle(Pad, y + HeadH + RowCount * RowH + T.S(8), right - Pad, foot));
            y += HeadH;
            if (rows.Count == 0)
            {
                Ui.TextAt(g, "Collecting the first readings…", T.Body, Palette.Muted, nameL, y + T.S(8));
                return;
            }

            // The floor keeps a few tiny values from filling their bars: 0.5 W with watts, 0.05
            // with shares. Rows without Watts count as zero. If every row reads 0.1 W, max is 0.5
            // and each bar fills 20 percent.
            double max = Math.Max(haveWatts ? 0.5 : 0.05,
                rows.Max(r => haveWatts ? (r.Watts ?? 0) : r.Share));
            int lineH = Ui.Measure("Ag", T.Body).Height;
            int subH = Ui.Measure("Ag", T.Small).Height;

            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Each text is centred in the row by its own font's height.
                int bodyY = y + (RowH - lineH) / 2;
                int smallY = y + (RowH - subH) / 2;
                // A separator goes above every row but the first, so none sits under the header.
                if (i > 0) using (var p = new Pen(Palette.Track, 1f)) g.DrawLine(p, Pad, y, right, y);

                // Programs without an assigned colour fall back to the shared other colour.
                Color c = colors.Of(r.Exe) ?? AppColors.OtherColor;
                Ui.Fill(g, c, new RectangleF(Pad, y + RowH / 2f - T.F(5), T.F(10), T.F(10)), T.F(3));

                // The program's name, then a tag for our own or Windows'
                // processes, or else the exe and its process count when there
                // is room for it.
                string name = r.Name ?? r.Exe;
                // Own is checked first, so a row flagged as both gets "this app".
                string chip = r.Own ? "this app" : r.System ? "Windows" : null;
                int chipW = chip == null ? 0 : Ui.ChipWidth(T, chip) + T.S(8);
                // The name is given its measured width, limited to the room left after the chip,
                // but never less than 40 scaled pixels; the chip or exe text starts right after
                // it.
                int nameW = Math.Min(Ui.Measure(name, T.Body).Width,
                    Math.Max(T.S(40), nameMax - chipW));
                Ui.TextFit(g, name, T.Body, Palette.Text, nameL, bodyY, nameW);
                // The exe line appears only without a chip, in the wide layout, with more than 90
                // scaled pixels spare. It adds "×N" when the program runs more than one process.
                if (chip != null)
                    Ui.Chip(g, T, chip, r.Own ? Tone.Warn : Tone.Neutral, nameL + nameW + T.S(8),
                        y + (RowH - Ui.ChipHeight(T)) / 2);
                else if (wide && nameMax - nameW > T.S(90))
                    Ui.TextFit(g, r.Processes > 1 ? r.Exe + " ×" + r.Processes : r.Exe, T.Small, Palette.Faint, nameL + nameW + T.S(8), smallY, nameMax - nameW - T.S(8));

                TextRight(g, Pct(r.Cpu), T.Body, Palette.Text, cpuR, bodyY, T.S(62));
                // Without graphics data the column reads "n/a" rather than a dash.
                TextRight(g, haveGpu ? Pct(r.Gpu) : "n/a", T.Body, Palette.Text, gpuR, bodyY, T.S(74));
                if (wide) TextRight(g, Rate(r.IoPerSec), T.Body, Palette.Text, ioR, bodyY, T.S(92));

                // Share is a fraction of one, shown through Pct after multiplying by 100, so 0.234
                // reads "23.4%". Watts under 0.05 read "< 0.1 W".
                double share = haveWatts ? (r.Watts ?? 0) : r.Share;
                string est = haveWatts
                    ? (share < 0.05 ? "< 0.1 W" : share.ToString("0.0", CultureInfo.InvariantCulture) + " W")
                    : Pct(share * 100);
                TextRight(g, est, T.BodyBold, Palette.Text, estL, bodyY, estW);

                // Bar length is share over max, so the largest row fills its bar unless it is
                // under the floor.
                Ui.Bar(g, new RectangleF(right - barW, y + RowH / 2f - T.F(3.5), barW, T.F(7)), share / max, c, Palette.Track);
                y += RowH;
            }
        }

        /// <summary>
        /// Draws the text so its measured width ends at x plus w, right-aligning it in a column of
        /// width w that starts at x.
        /// </summary>
        private static void TextRight(Graphics g, string s, Font f, Color c, int x, int y, int w)
        {
            Ui.TextAt(g, s, f, c, x + w - Ui.Measure(s, f).Width, y);
        }
    }

    // A list of labelled values, each with a bar scaled to the largest of them.
    internal sealed class BarsCard : CardBase
    {
        /// <summary>
        /// One row: Label and Text are drawn on one line, with Value setting the bar length and
        /// Color its fill; Detail is optional smaller text after the label.
        /// </summary>
        internal sealed class Bar
        {
            public string Label;
            public string Detail;
            public double Value;
            public string Text;
            public Color Color;
        }

        private List<Bar> bars = new List<Bar>();
        private string note;

        public BarsCard(Theme t, string title) : base(t) { Title = title; }

        public void Set(IEnumerable<Bar> list, string newNote)
        {
            bars = list.ToList();
            note = newNote;
            Invalidate();
        }

        private int RowH
        {
            // Bold line, a 6-pixel gap, the 12-pixel bar and 18 pixels before the next row,
            // matching the offsets in PaintContent.
            get { return Ui.Measure("Ag", T.BodyBold).Height + T.S(6) + T.S(12) + T.S(18); }
        }

        public override int MeasureHeight(int width)
        {
            int w = Math.Max(10, width - Pad * 2);
            // At least one row's height is reserved when the list is empty, and the note adds
            // height only when set.
            return Pad + TitleHeight + Math.Max(1, bars.Count) * RowH
                 + (string.IsNullOrEmpty(note) ? 0 : Ui.WrappedHeight(note, T.Small, w))
                 + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            var r = ContentRect;
            int y = r.Top;
            // An empty list uses 1, so Max is never called on an empty sequence. Otherwise the
            // 0.01 floor keeps an all-zero list from dividing by zero and draws empty bars.
            double max = bars.Count == 0 ? 1 : Math.Max(0.01, bars.Max(b => b.Value));

            int lineH = Ui.Measure("Ag", T.BodyBold).Height;
            foreach (var b in bars)
            {
                var valueSize = Ui.Measure(b.Text, T.BodyBold);
                Ui.TextFit(g, b.Label, T.BodyBold, Palette.Text, r.Left, y, r.Width - valueSize.Width - T.S(12));
                int labelW = Ui.Measure(b.Label, T.BodyBold).Width;
                // Detail is drawn only when at least 60 scaled pixels remain between the label and
                // the value text.
                if (!string.IsNullOrEmpty(b.Detail) && labelW + T.S(60) < r.Width - valueSize.Width)
                    Ui.TextFit(g, b.Detail, T.Small, Palette.Muted, r.Left + labelW + T.S(10), y + T.S(1), r.Width - valueSize.Width - labelW - T.S(24));
                Ui.TextAt(g, b.Text, T.BodyBold, Palette.Text, r.Right - valueSize.Width, y);
                Ui.Bar(g, new RectangleF(r.Left, y + lineH + T.S(6), r.Width, T.F(12)),
                    b.Value / max, b.Color, Palette.Track);
                y += RowH;
            }

            // The note sits directly under the last row, at the y the loop left off.
            if (!string.IsNullOrEmpty(note))
            {
                int h = Ui.WrappedHeight(note, T.Small, r.Width);
                Ui.Wrapped(g, note, T.Small, Palette.Muted, new Rectangle(r.Left, y, r.Width, h));
            }
        }
    }
}
