/*
 * Dashboard cards built on CardBase, each of which reports its height for a width through
 * MeasureHeight, places its child buttons in LayoutChildren and draws itself in PaintContent. The
 * three passes call the same small helpers, such as TextWidth, RowHeight or Arrange, so the
 * painted layout matches the height that was measured. Each button is created once, registered
 * with AddButton, and given a click handler that reads the card's current action at click time, so
 * a later Set changes what a click does without rewiring the button. Setters store their state,
 * then run LayoutChildren before Invalidate, so the buttons have moved before the repaint.
 * ButtonFlow wraps rows of buttons for the cards that have several actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Wrapping rows of buttons, shared by the cards that end in a row of actions.</summary>
    internal static class ButtonFlow
    {
        /// <summary>The height the buttons take from (x, y) within the width, 0 for none; places
        /// them when asked. A button that would pass the width starts a new row, unless it is
        /// first on its row.</summary>
        public static int Rows(Theme t, IEnumerable<FlatButton> list, int x, int y, int width, bool place)
        {
            // cx and cy are offsets from (x, y) and rowH is the tallest button on the current row.
            // For example, with width 300, a gap of 8 and three buttons 120 wide and 32 tall, the
            // first two sit at 0 and 128 and the third wraps to cy 40, so the result is 40 + 32 =
            // 72.
            int cx = 0, cy = 0, rowH = 0;
            bool any = false;
            foreach (FlatButton b in list)
            {
                // The cx > 0 test keeps a button wider than the whole width on a row of its own
                // instead of starting an empty row before it.
                if (cx > 0 && cx + b.Width > width) { cx = 0; cy += rowH + t.S(8); rowH = 0; }
                // With place false nothing moves and only the height is counted, which lets
                // MeasureHeight share this code with LayoutChildren.
                if (place) b.Location = new Point(x + cx, y + cy);
                cx += b.Width + t.S(8);
                rowH = Math.Max(rowH, b.Height);
                any = true;
            }
            // An empty list gives 0 rather than a row height, so callers can leave out the gap
            // they put above the buttons.
            return any ? cy + rowH : 0;
        }
    }

    /// <summary>A banner in a tone's colours: an icon, a line or two of text and one action.</summary>
    public sealed class NoticeCard : CardBase
    {
        /// <summary>
        /// The card's only button, reused by every Set call and hidden while there is no label for
        /// it.
        /// </summary>
        readonly FlatButton button;
        bool buttonShown;
        Tone tone;
        string text;
        Action action;

        public NoticeCard(Theme t) : base(t)
        {
            button = new FlatButton(t, "", ButtonKind.Secondary, null);
            button.Visible = false;
            // The handler reads the action field when clicked, so a later Set replaces the action
            // and no second handler is added.
            button.Click += delegate { if (action != null) action(); };
            AddButton(button);
        }

        /// <summary>False after Set with no text: the notice is then left off the page.</summary>
        public bool HasContent { get { return !string.IsNullOrEmpty(text); } }

        public void Set(Tone newTone, string newText, string actionText, Action newAction)
        {
            tone = newTone;
            text = newText;
            action = newAction;
            Surface = Palette.Soft(tone);
            // The border is Palette.Mix of the tone's soft and strong colours with a weight of
            // 0.2.
            Edge = Palette.Mix(Palette.Soft(tone), Palette.Strong(tone), 0.2);
            // The button needs both a label and notice text, so a notice whose text is empty hides
            // its button as well.
            buttonShown = !string.IsNullOrEmpty(actionText) && HasContent;
            button.Visible = buttonShown;
            if (buttonShown && button.Text != actionText) button.SetText(actionText);
            // The button is placed for the new text and label before the repaint is requested.
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// The text starts 30 scaled pixels past the padding, which leaves room for the 20-pixel
        /// status icon drawn at Pad.
        /// </summary>
        int TextLeft { get { return Pad + T.S(30); } }

        /// <summary>The button sits at the right of the text when the text keeps 200 scaled pixels,
        /// otherwise under it.</summary>
        bool ButtonBeside(int width) { return buttonShown && width - Pad - TextLeft - button.Width - T.S(16) >= T.S(200); }
        /// <summary>
        /// The text width never drops below 60 scaled pixels. For example, with width 600, Pad 16,
        /// scaled sizes equal to their arguments and a button 120 wide, TextLeft is 46 and 600 - 16
        /// - 46 - 120 - 16 = 402 is at least 200, so the button goes beside the text and the text
        /// is 402 wide.
        /// </summary>
        int TextWidth(int width) { return Math.Max(T.S(60), width - Pad - TextLeft - (ButtonBeside(width) ? button.Width + T.S(16) : 0)); }
        int RowHeight(int width)
        {
            // At least 20 scaled pixels, the icon's height, so a one-line text still leaves room
            // for the icon.
            int h = Math.Max(T.S(20), Ui.WrappedHeight(text, T.Body, TextWidth(width)));
            return ButtonBeside(width) ? Math.Max(h, button.Height) : h;
        }

        public override int MeasureHeight(int width)
        {
            if (!HasContent) return 0;
            // When the button goes under the text, the height adds a 12-pixel gap and the button's
            // height between the text row and the bottom padding.
            return Pad + RowHeight(width) + (buttonShown && !ButtonBeside(width) ? T.S(12) + button.Height : 0) + Pad;
        }

        protected override void LayoutChildren()
        {
            // The theme is applied even while the button is hidden, so it has the current theme if
            // a later Set shows it.
            button.SetTheme(T);
            if (!buttonShown) return;
            int row = RowHeight(Width);
            // Beside the text, the button is right-aligned and centred on the row. Under it, the
            // button lines up with the text's left edge, 12 scaled pixels below the row.
            button.Location = ButtonBeside(Width)
                ? new Point(Width - Pad - button.Width, Pad + (row - button.Height) / 2)
                : new Point(TextLeft, Pad + row + T.S(12));
        }

        protected override void PaintContent(Graphics g)
        {
            if (!HasContent) return;
            int tw = TextWidth(Width), th = Ui.WrappedHeight(text, T.Body, tw), row = RowHeight(Width);
            // top centres the text block, or the 20-pixel minimum, within a row that a taller
            // button may have stretched. lineH is the height of one line of body text.
            int top = Pad + (row - Math.Max(T.S(20), th)) / 2, lineH = Ui.Measure("Ag", T.Body).Height;
            // The icon is centred on the first line of text, not on the whole wrapped block.
            Ui.StatusIcon(g, tone, new RectangleF(Pad, top + (lineH - T.S(20)) / 2f, T.F(20), T.F(20)));
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(TextLeft, top, tw, th));
        }
    }

    /// <summary>One figure: a label, a big value with its unit and a caption under it.</summary>
    public sealed class StatCard : CardBase
    {
        string label, value, unit, caption;
        Tone tone;

        public StatCard(Theme t, string label) : base(t)
        {
            this.label = label;
            Span = 3;
        }

        public string Label
        {
            get { return label; }
            // Setting the same label returns early and does not repaint.
            set { if (label == value) return; label = value; Invalidate(); }
        }

        /// <summary>A null unit draws the value alone.</summary>
        public void Set(string newValue, string newUnit, string newCaption, Tone newTone)
        {
            // Set only stores the parts and repaints, because this card has no child controls to
            // lay out.
            value = newValue;
            unit = newUnit;
            caption = newCaption;
            tone = newTone;
            Invalidate();
        }

        public override int MeasureHeight(int width)
        {
            // The inner width has a floor of 10 pixels, so a very narrow card never wraps its
            // caption to a zero or negative width.
            int inner = Math.Max(10, width - Pad * 2);
            // The height stacks one label line, a 6-pixel gap, one line of the big font measured
            // on "8", a 4-pixel gap and the wrapped caption. PaintContent moves y down by the same
            // amounts.
            return Pad + Ui.Measure("A", T.Label).Height + T.S(6) + Ui.Measure("8", T.Big).Height + T.S(4)
                + Ui.WrappedHeight(caption, T.Small, inner) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2), y = Pad;
            // A null label is drawn as empty text, upper-cased with the invariant culture and
            // limited to the inner width through TextFit.
            Ui.TextFit(g, (label ?? "").ToUpperInvariant(), T.Label, Palette.Muted, Pad, y, inner);
            y += Ui.Measure("A", T.Label).Height + T.S(6);

            // The value's full measured width is what positions the unit after it, and it also
            // decides whether the unit fits.
            Size vs = Ui.Measure(value, T.Big);
            // A neutral tone draws the value in the ordinary text colour, and any other tone draws
            // it in that tone's ink.
            Ui.TextFit(g, value, T.Big, tone == Tone.Neutral ? Palette.Text : Palette.Ink(tone), Pad, y, inner);
            if (!string.IsNullOrEmpty(unit))
            {
                // The unit is drawn only when the value, a 4-pixel gap and the unit all fit in the
                // inner width. Otherwise the value shows without it.
                Size us = Ui.Measure(unit, T.BodyBold);
                // The unit sits on the value's baseline, roughly, and only where it fits whole.
                if (vs.Width + T.S(4) + us.Width <= inner)
                    Ui.TextAt(g, unit, T.BodyBold, Palette.Muted, Pad + vs.Width + T.S(4), y + vs.Height - us.Height - vs.Height / 8);
            }
            y += vs.Height + T.S(4);

            int ch = Ui.WrappedHeight(caption, T.Small, inner);
            Ui.Wrapped(g, caption, T.Small, Palette.Muted, new Rectangle(Pad, y, inner, ch));
        }
    }

    /// <summary>One line of a ChartCard.</summary>
    public sealed class ChartSeries
    {
        public ChartSeries(string name, Color color, IList<double> values)
        {
            Name = name;
            Color = color;
            // A null list becomes an empty array, so code that reads Values.Count never meets
            // null.
            Values = values ?? new double[0];
        }

        public string Name { get; private set; }
        public Color Color { get; private set; }
        /// <summary>One value per point; NaN leaves a gap.</summary>
        public IList<double> Values { get; private set; }
    }

    /// <summary>
    /// A line chart of one or more series over the same points. The plot fills the card, so a
    /// card made taller than it measured gets a taller plot.
    /// </summary>
    public sealed class ChartCard : CardBase
    {
        /// <summary>
        /// Axis values are formatted with the invariant culture, so the decimal mark stays the same
        /// on every system.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        List<ChartSeries> series = new List<ChartSeries>();
        /// <summary>
        /// Null while no labels were given; the label pass is then skipped.
        /// </summary>
        List<string> labels;

        public ChartCard(Theme t, string title) : base(t)
        {
            Title = title;
            // The default format shows at most one decimal, so 2.5 prints as "2.5" and 3 prints as
            // "3".
            YFormat = "0.#";
        }

        /// <summary>Appended to the axis values, for example " W" or "%".</summary>
        public string YUnit { get; set; }
        public string YFormat { get; set; }
        /// <summary>The bottom of the scale; null fits it to the data.</summary>
        public double? YMin { get; set; }
        /// <summary>The top of the scale; null fits it to the data.</summary>
        public double? YMax { get; set; }
        /// <summary>Shown in the plot while no series has a value.</summary>
        public string EmptyText { get; set; }

        /// <summary>The labels go under the points of the same index; a null label, or null
        /// labels, leaves the point without one.</summary>
        public void SetData(IList<ChartSeries> newSeries, IList<string> newLabels)
        {
            // Null series are dropped and the list is copied into a new list, so later changes to
            // the caller's list do not change what is drawn.
            series = newSeries == null ? new List<ChartSeries>() : newSeries.Where(s => s != null).ToList();
            labels = newLabels == null ? null : newLabels.ToList();
            Invalidate();
        }

        int SmallH { get { return Ui.Measure("Ag", T.Small).Height; } }
        /// <summary>
        /// The row of point labels under the plot: a 6-pixel gap plus one line of small text.
        /// </summary>
        int AxisH { get { return T.S(6) + SmallH; } }
        /// <summary>
        /// A legend row is added only when there is more than one series.
        /// </summary>
        int LegendH { get { return series.Count > 1 ? T.S(10) + SmallH : 0; } }

        public override int MeasureHeight(int width)
        {
            // The plot gets a fixed 170 scaled pixels. The extra half line above it leaves room
            // for the top axis value, which is centred on the top grid line.
            return Pad + TitleHeight + SmallH / 2 + T.S(170) + AxisH + LegendH + Pad;
        }

        static double Nice(double rough)
        {
            // Zero, negative, NaN or infinite input returns a step of 1.
            if (rough <= 0 || double.IsNaN(rough) || double.IsInfinity(rough)) return 1;
            double p = Math.Pow(10, Math.Floor(Math.Log10(rough))), f = rough / p;
            // The step is rounded up to 1, 2, 2.5, 5 or 10 times a power of ten. For example, 18.5
            // gives p = 10 and f = 1.85, so the step is 20; 0.3 gives p = 0.1 and f = 3, so the
            // step is 0.5.
            return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10) * p;
        }

        /// <summary>The scale and the number of grid steps: both ends given are kept; a free end
        /// is rounded outwards to a whole step.</summary>
        void Scale(List<double> values, out double lo, out double hi, out int steps)
        {
            // With no values the range is 0 to 1.
            double min = values.Count > 0 ? values.Min() : 0, max = values.Count > 0 ? values.Max() : 1;
            lo = YMin ?? min;
            hi = YMax ?? max;
            if (YMin.HasValue && YMax.HasValue)
            {
                // With both ends fixed, an empty or inverted range is widened to one unit above
                // lo, and the grid always has four steps, whether or not that step is round.
                if (hi <= lo) hi = lo + 1;
                steps = 4;
                return;
            }
            // A flat series, where min equals max, is widened by one unit at its free end, so the
            // division below never works on a zero span.
            if (hi <= lo) { if (YMax.HasValue) lo = hi - 1; else hi = lo + 1; }
            double step = Nice((hi - lo) / 4);
            // For data from 13 to 87 with no fixed ends, the step is Nice(74 / 4) = 20 and lo =
            // floor(13 / 20) * 20 = 0. The line below then gives hi = 0 + ceil(87 / 20) * 20 =
            // 100, so there are 5 steps. The 1e-9 keeps a value that lies on a step, such as 40
            // with a step of 20, from moving one step further because of rounding error.
            if (!YMin.HasValue) lo = YMax.HasValue ? hi - Math.Ceiling((hi - lo) / step - 1e-9) * step : Math.Floor(lo / step + 1e-9) * step;
            if (!YMax.HasValue) hi = lo + Math.Max(1, Math.Ceiling((hi - lo) / step - 1e-9)) * step;
            // Because both ends now lie a whole number of steps apart, rounding only removes
            // floating-point error, and the count is at least 1.
            steps = Math.Max(1, (int)Math.Round((hi - lo) / step));
        }

        /// <summary>
        /// An empty format falls back to "0.#", and a null unit adds nothing.
        /// </summary>
        string AxisText(double v) { return v.ToString(string.IsNullOrEmpty(YFormat) ? "0.#" : YFormat, Inv) + (YUnit ?? ""); }

        protected override void PaintContent(Graphics g)
        {
            // The finite values of every series decide the scale and whether the empty text is
            // shown.
            List<double> values = series.SelectMany(s => s.Values).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            double lo, hi;
            int steps;
            Scale(values, out lo, out hi, out steps);

            int axisW = 0;
            // The widest axis value over all grid lines sets how far right the plot starts, so
            // every value fits to its left.
            for (int i = 0; i <= steps; i++) axisW = Math.Max(axisW, Ui.Measure(AxisText(lo + (hi - lo) * i / steps), T.Small).Width);
            int top = Pad + TitleHeight + SmallH / 2, left = Pad + axisW + T.S(8), right = Width - Pad;
            int bottom = Height - Pad - LegendH - AxisH;
            // Below 20 scaled pixels in either direction, the plot, its labels, its lines and the
            // legend are all left undrawn.
            if (bottom - top < T.S(20) || right - left < T.S(20)) return;
            var plot = new RectangleF(left, top, right - left, bottom - top);

            using (var grid = new Pen(Palette.Track, 1))
                for (int i = 0; i <= steps; i++)
                {
                    // i = 0 is the bottom line, at lo. The y is rounded and offset by half a
                    // pixel, so the 1-pixel line sits centred on a pixel row.
                    float y = (float)Math.Round(plot.Bottom - plot.Height * i / steps) + 0.5f;
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    string s = AxisText(lo + (hi - lo) * i / steps);
                    Size ss = Ui.Measure(s, T.Small);
                    // Axis values are right-aligned 8 pixels left of the plot and centred on their
                    // grid line.
                    Ui.TextAt(g, s, T.Small, Palette.Faint, left - T.S(8) - ss.Width, (int)(y - ss.Height / 2f));
                }

            // The longest series sets the point count. All series share the same x positions, so a
            // shorter series simply ends earlier.
            int n = series.Count == 0 ? 0 : series.Max(s => s.Values.Count);
            // A single point is centred. Otherwise the first point sits on the left edge and the
            // last on the right edge; with 5 points and a width of 400, point i is at left + 100 *
            // i.
            Func<int, float> xAt = i => n <= 1 ? plot.Left + plot.Width / 2 : plot.Left + plot.Width * i / (n - 1);
            // Values are clamped to lo..hi, so a point outside a fixed YMin or YMax is drawn on
            // the edge of the plot.
            Func<double, float> yAt = v => plot.Bottom - (float)(plot.Height * (Math.Max(lo, Math.Min(hi, v)) - lo) / (hi - lo));

            if (labels != null)
            {
                // From the newest point leftwards: a label that would come too close to the one
                // placed after it is left out, so the last label always shows.
                int next = int.MaxValue;
                // Only indices that have both a label and a point are considered, walking from the
                // last one down.
                for (int i = Math.Min(n, labels.Count) - 1; i >= 0; i--)
                {
                    if (string.IsNullOrEmpty(labels[i])) continue;
                    int w = Ui.Measure(labels[i], T.Small).Width;
                    // Each label is centred under its point and then clamped, so it stays between
                    // the plot's left and right edges.
                    int x = (int)Math.Max(plot.Left, Math.Min(plot.Right - w, xAt(i) - w / 2f));
                    // A label needs 24 pixels of space before the left edge of the last label
                    // placed. next starts at int.MaxValue, so the first label tried is always
                    // drawn.
                    if (x + w + T.S(24) > next) continue;
                    Ui.TextAt(g, labels[i], T.Small, Palette.Faint, x, bottom + T.S(6));
                    next = x;
                }
            }

            if (values.Count == 0)
            {
                string empty = EmptyText ?? "";
                // The empty text gets a box as wide as its own width plus 2, but never wider than
                // the plot less 20 pixels, so a long text wraps and stays inside the plot.
                int w = Math.Min((int)plot.Width - T.S(20), Ui.Measure(empty, T.Body).Width + T.S(2));
                int h = Ui.WrappedHeight(empty, T.Body, w);
                Ui.Wrapped(g, empty, T.Body, Palette.Muted, new Rectangle((int)(plot.Left + (plot.Width - w) / 2), (int)(plot.Top + (plot.Height - h) / 2), w, h));
            }
            else
            {
                // The graphics state is saved here, so the clip set below is removed again by
                // Restore before the legend is drawn.
                var state = g.Save();
                // The clip is the plot grown by 3 pixels on each side, which lets dots and round
                // line joins at the edges show whole while nothing else spills out.
                g.SetClip(RectangleF.Inflate(plot, T.F(3), T.F(3)));
                foreach (ChartSeries s in series)
                {
                    // Each unbroken run of values is one line; a run of one point is a dot.
                    var run = new List<PointF>();
                    // flush draws the points gathered so far and then empties the list. It runs at
                    // every gap and after the last value.
                    Action flush = delegate
                    {
                        if (run.Count == 1) Ui.Dot(g, s.Color, run[0].X, run[0].Y, T.F(2.5));
                        else if (run.Count > 1)
                        {
                            // The shaded area under the line is drawn only for a single series, so
                            // the fills of several series never stack. The fill uses alpha 28 out
                            // of 255 in the line's colour.
                            if (series.Count == 1)
                                using (var area = new System.Drawing.Drawing2D.GraphicsPath())
                                using (var b = new SolidBrush(Color.FromArgb(28, s.Color)))
                                {
                                    area.AddLines(run.ToArray());
                                    // These two segments run from the last point down to the
                                    // plot's bottom and from the bottom back up to the first
                                    // point, which closes the shape under the line.
                                    area.AddLine(run[run.Count - 1], new PointF(run[run.Count - 1].X, plot.Bottom));
                                    area.AddLine(new PointF(run[0].X, plot.Bottom), run[0]);
                                    g.FillPath(b, area);
                                }
                            using (var p = new Pen(s.Color, T.F(2)) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                                g.DrawLines(p, run.ToArray());
                        }
                        run.Clear();
                    };
                    for (int i = 0; i < s.Values.Count; i++)
                    {
                        double v = s.Values[i];
                        // A NaN or infinite value ends the current run, so the line breaks there.
                        if (double.IsNaN(v) || double.IsInfinity(v)) { flush(); continue; }
                        run.Add(new PointF(xAt(i), yAt(v)));
                    }
                    flush();
                }
                g.Restore(state);
            }

            if (series.Count > 1)
            {
                // The legend sits on the last line of the card and starts at the plot's left edge.
                int x = left, y = Height - Pad - SmallH;
                foreach (ChartSeries s in series)
                {
                    // Each series gets a 14 by 8 swatch with rounded corners, centred on the line
                    // of text.
                    Ui.Fill(g, s.Color, new RectangleF(x, y + SmallH / 2f - T.F(4), T.F(14), T.F(8)), T.F(3));
                    Ui.TextAt(g, s.Name, T.Small, Palette.Muted, x + T.S(20), y);
                    // The next entry starts 20 pixels after the name, so each entry takes swatch
                    // room plus name plus gap.
                    x += T.S(20) + Ui.Measure(s.Name, T.Small).Width + T.S(20);
                }
            }
        }
    }

    /// <summary>One row of an ItemsCard.</summary>
    public sealed class Item
    {
        /// <summary>
        /// Chips are kept in the order added; duplicates are allowed, and ItemsCard lays them out
        /// in that order.
        /// </summary>
        internal readonly List<KeyValuePair<string, Tone>> Chips = new List<KeyValuePair<string, Tone>>();

        public Item(Tone tone, string title, string detail)
        {
            Tone = tone;
            Title = title;
            Detail = detail;
        }

        public Tone Tone { get; private set; }
        public string Title { get; private set; }
        public string Detail { get; set; }
        /// <summary>An icon-font character, drawn where an icon font is installed.</summary>
        public string Glyph { get; set; }
        /// <summary>A short figure shown at the right of the title.</summary>
        public string Value { get; set; }

        /// <summary>
        /// These three are set only through WithAction, and ItemsCard makes a button only when
        /// ActionText is not empty.
        /// </summary>
        internal string ActionText { get; private set; }
        internal string ActionGlyph { get; private set; }
        internal Action Action { get; private set; }

        public void Chip(string text, Tone tone)
        {
            Chips.Add(new KeyValuePair<string, Tone>(text, tone));
        }

        /// <summary>Gives the row its button; returns the item itself.</summary>
        public Item WithAction(string label, string glyph, Action onClick)
        {
            ActionText = label;
            ActionGlyph = glyph;
            Action = onClick;
            return this;
        }
    }

    /// <summary>
    /// A list of items: per row a round icon in the item's tone, the title with its value, the
    /// detail, chips and one button, at the right when there is room, else under the text.
    /// </summary>
    public sealed class ItemsCard : CardBase
    {
        /// <summary>
        /// buttons runs parallel to items: the same index, with null where an item has no action.
        /// Arrange and LayoutChildren both depend on that.
        /// </summary>
        List<Item> items = new List<Item>();
        readonly List<FlatButton> buttons = new List<FlatButton>();

        public ItemsCard(Theme t, string title) : base(t) { Title = title; }

        /// <summary>Shown in place of the list while it is empty.</summary>
        public string EmptyText { get; set; }

        public void SetItems(IEnumerable<Item> list)
        {
            // Null items are dropped before the buttons are built, so the two lists keep the same
            // indices.
            items = list == null ? new List<Item>() : list.Where(i => i != null).ToList();
            // Every SetItems call removes and disposes all the old buttons and builds a fresh set.
            foreach (FlatButton old in buttons) if (old != null) { Controls.Remove(old); old.Dispose(); }
            buttons.Clear();
            foreach (Item it in items)
            {
                FlatButton b = null;
                if (!string.IsNullOrEmpty(it.ActionText))
                {
                    b = new FlatButton(T, it.ActionText, ButtonKind.Secondary, it.ActionGlyph);
                    b.Compact = true;
                    // The action is copied into a local, so each handler keeps its own item's
                    // action.
                    Action a = it.Action;
                    b.Click += delegate { if (a != null) a(); };
                    AddButton(b);
                }
                // A null entry is added too, so the list stays index-aligned with items.
                buttons.Add(b);
            }
            LayoutChildren();
            Invalidate();
        }

        sealed class Row
        {
            /// <summary>
            /// Every y value in a Row is measured from the top of the card.
            /// </summary>
            public int Top, Bottom, TextW, TitleW, TitleH, ValueY, DetailY, DetailH;
            public bool ValueBelow;
            public readonly List<Point> Chips = new List<Point>();
            public Point Button;
        }

        int IconSize { get { return T.S(36); } }
        /// <summary>
        /// The text starts past the padding, the 36-pixel icon and a 14-pixel gap.
        /// </summary>
        int TextLeft { get { return Pad + IconSize + T.S(14); } }
        /// <summary>The space between rows: a gap, the separator line and a gap.</summary>
        int RowGap { get { return T.S(14) + 1 + T.S(14); } }

        /// <summary>Measuring, placing and painting all use these rows, so they always agree.</summary>
        List<Row> Arrange(int width)
        {
            var rows = new List<Row>();
            // right stays at least 60 pixels past TextLeft, even on a very narrow card. lineH is
            // one line of bold body text.
            int right = Math.Max(TextLeft + T.S(60), width - Pad), lineH = Ui.Measure("Ag", T.BodyBold).Height;
            int chipH = Ui.ChipHeight(T), y = Pad + TitleHeight;
            // The buttons share one column at the right, as wide as the widest, so the values line
            // up; it is used while the text keeps at least 220 scaled pixels beside it.
            int columnWidth = buttons.Where(b => b != null).Select(b => b.Width).DefaultIfEmpty(0).Max();
            // The choice is made once for the whole card. For example, with right 700, TextLeft 66
            // and a column 120 wide, 700 - 66 - 120 - 16 = 498 is at least 220, so every button
            // goes at the side.
            bool side = columnWidth > 0 && right - TextLeft - columnWidth - T.S(16) >= T.S(220);
            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                FlatButton b = buttons[i];
                // The gap, which includes the separator, is added before every row except the
                // first. The previous row's bottom is where y stands at that point.
                if (i > 0) y += RowGap;
                var r = new Row { Top = y };
                // In side mode the text stops 16 pixels before the button column.
                r.TextW = Math.Max(T.S(60), (side ? right - columnWidth - T.S(16) : right) - TextLeft);
                int valueW = string.IsNullOrEmpty(it.Value) ? 0 : Ui.Measure(it.Value, T.BodyBold).Width;
                // The value moves under the title when the title would keep less than 140 scaled
                // pixels beside it.
                r.ValueBelow = valueW > 0 && r.TextW - valueW - T.S(12) < T.S(140);
                r.TitleW = valueW > 0 && !r.ValueBelow ? r.TextW - valueW - T.S(12) : r.TextW;
                // The title is at least one line tall, even when it is empty.
                r.TitleH = Math.Max(lineH, Ui.WrappedHeight(it.Title, T.BodyBold, r.TitleW));
                int cy = y + r.TitleH;
                r.ValueY = y;
                // A value placed below takes a 2-pixel gap and one line, and everything after it
                // moves down by that much.
                if (r.ValueBelow) { r.ValueY = cy + T.S(2); cy += T.S(2) + lineH; }
                if (!string.IsNullOrEmpty(it.Detail))
                {
                    r.DetailY = cy + T.S(4);
                    r.DetailH = Ui.WrappedHeight(it.Detail, T.Body, r.TextW);
                    cy = r.DetailY + r.DetailH;
                }
                if (it.Chips.Count > 0)
                {
                    cy += T.S(8);
                    int cx = 0;
                    foreach (var c in it.Chips)
                    {
                        int w = Ui.ChipWidth(T, c.Key);
                        // Chips wrap by the same rule as ButtonFlow, with a 6-pixel gap, and a
                        // chip first on its line never wraps.
                        if (cx > 0 && cx + w > r.TextW) { cx = 0; cy += chipH + T.S(6); }
                        r.Chips.Add(new Point(TextLeft + cx, cy));
                        cx += w + T.S(6);
                    }
                    cy += chipH;
                }
                // A row is at least as tall as its icon.
                int bottom = Math.Max(cy, y + IconSize);
                if (b != null)
                {
                    // In side mode the button is right-aligned and centred on the icon. Otherwise
                    // it goes 10 pixels under the text and chips, at the text's left edge.
                    if (side) r.Button = new Point(right - b.Width, y + (IconSize - b.Height) / 2);
                    else { r.Button = new Point(TextLeft, cy + T.S(10)); cy += T.S(10) + b.Height; }
                    bottom = Math.Max(Math.Max(bottom, cy), r.Button.Y + b.Height);
                }
                r.Bottom = bottom;
                rows.Add(r);
                // The next row starts from this bottom, and the gap is added at the start of the
                // next pass.
                y = bottom;
            }
            return rows;
        }

        public override int MeasureHeight(int width)
        {
            if (items.Count == 0)
                return Pad + TitleHeight + Ui.WrappedHeight(EmptyText, T.Body, Math.Max(10, width - Pad * 2)) + Pad;
            List<Row> rows = Arrange(width);
            // With items present, the height is the last row's bottom plus the bottom padding.
            return rows[rows.Count - 1].Bottom + Pad;
        }

        protected override void LayoutChildren()
        {
            // The theme and Compact are applied before Arrange reads the button widths and
            // heights.
            foreach (FlatButton b in buttons) if (b != null) { b.SetTheme(T); b.Compact = true; }
            List<Row> rows = Arrange(Width);
            for (int i = 0; i < rows.Count; i++) if (buttons[i] != null) buttons[i].Location = rows[i].Button;
        }

        protected override void PaintContent(Graphics g)
        {
            if (items.Count == 0)
            {
                int inner = Math.Max(10, Width - Pad * 2);
                Ui.Wrapped(g, EmptyText, T.Body, Palette.Muted, new Rectangle(Pad, Pad + TitleHeight, inner, Ui.WrappedHeight(EmptyText, T.Body, inner)));
                return;
            }
            List<Row> rows = Arrange(Width);
            for (int i = 0; i < rows.Count; i++)
            {
                Item it = items[i];
                Row r = rows[i];
                if (i > 0)
                    using (var p = new Pen(Palette.Track, 1))
                        g.DrawLine(p, Pad, r.Top - T.S(14) - 1, Width - Pad, r.Top - T.S(14) - 1);

                var icon = new RectangleF(Pad, r.Top, IconSize, IconSize);
                // The circle is filled with the soft tone and has the icon size as its diameter.
                Ui.Dot(g, Palette.Soft(it.Tone), icon.X + icon.Width / 2, icon.Y + icon.Height / 2, icon.Width / 2);
                // A glyph is drawn only when the item has one and the theme has a large icon font.
                // Otherwise the status icon is drawn in the circle.
                if (T.IconsLarge != null && !string.IsNullOrEmpty(it.Glyph))
                {
                    Size gs = Ui.Measure(it.Glyph, T.IconsLarge);
                    Ui.TextAt(g, it.Glyph, T.IconsLarge, Palette.Ink(it.Tone), (int)(icon.X + (icon.Width - gs.Width) / 2), (int)(icon.Y + (icon.Height - gs.Height) / 2 + T.F(1)));
                    // With a glyph in the circle, the tone shows as a small badge on its edge.
                    if (it.Tone != Tone.Neutral) Ui.StatusIcon(g, it.Tone, new RectangleF(icon.Right - T.F(13), icon.Bottom - T.F(13), T.F(15), T.F(15)));
                }
                else Ui.StatusIcon(g, it.Tone, new RectangleF(icon.X + T.F(8), icon.Y + T.F(8), T.F(20), T.F(20)));

                Ui.Wrapped(g, it.Title, T.BodyBold, Palette.Text, new Rectangle(TextLeft, r.Top, r.TitleW, r.TitleH));
                if (!string.IsNullOrEmpty(it.Value))
                {
                    Color vc = it.Tone == Tone.Neutral ? Palette.Text : Palette.Ink(it.Tone);
                    int vw = Ui.Measure(it.Value, T.BodyBold).Width;
                    // A value placed below is fitted to the text width. A value beside the title
                    // is right-aligned to the end of the text width.
                    if (r.ValueBelow) Ui.TextFit(g, it.Value, T.BodyBold, vc, TextLeft, r.ValueY, r.TextW);
                    else Ui.TextAt(g, it.Value, T.BodyBold, vc, TextLeft + r.TextW - vw, r.ValueY);
                }
                if (!string.IsNullOrEmpty(it.Detail))
                    Ui.Wrapped(g, it.Detail, T.Body, Palette.Muted, new Rectangle(TextLeft, r.DetailY, r.TextW, r.DetailH));
                for (int c = 0; c < it.Chips.Count; c++)
                    Ui.Chip(g, T, it.Chips[c].Key, it.Chips[c].Value, r.Chips[c].X, r.Chips[c].Y);
            }
        }
    }

    /// <summary>A call to action: a title, a line of text, a primary and an optional second button.</summary>
    public sealed class CtaCard : CardBase
    {
        readonly FlatButton primary, secondary;
        bool secondaryShown;
        string text;

        public CtaCard(Theme t) : base(t)
        {
            Span = 6;
            primary = new FlatButton(t, "", ButtonKind.Primary, null);
            // The handlers read PrimaryAction and SecondaryAction at click time, so they can be
            // set or changed after creation.
            primary.Click += delegate { if (PrimaryAction != null) PrimaryAction(); };
            secondary = new FlatButton(t, "", ButtonKind.Secondary, null);
            secondary.Visible = false;
            secondary.Click += delegate { if (SecondaryAction != null) SecondaryAction(); };
            AddButton(primary);
            AddButton(secondary);
        }

        public Action PrimaryAction { get; set; }
        public Action SecondaryAction { get; set; }

        /// <summary>A null secondaryText leaves the second button off.</summary>
        public void Set(string title, string newText, string primaryText, string secondaryText)
        {
            Title = title;
            text = newText;
            // A null primaryText is compared as an empty string, so an unchanged label is not set
            // again.
            if (primary.Text != (primaryText ?? "")) primary.SetText(primaryText);
            secondaryShown = !string.IsNullOrEmpty(secondaryText);
            secondary.Visible = secondaryShown;
            if (secondaryShown && secondary.Text != secondaryText) secondary.SetText(secondaryText);
            LayoutChildren();
            Invalidate();
        }

        IEnumerable<FlatButton> Shown
        {
            // A hidden second button is never yielded, so it takes no room when the rows are
            // measured or placed.
            get { yield return primary; if (secondaryShown) yield return secondary; }
        }

        /// <summary>
        /// Text takes its wrapped height plus a 14-pixel gap before the buttons. No text takes
        /// nothing.
        /// </summary>
        int TextHeight(int inner) { return string.IsNullOrEmpty(text) ? 0 : Ui.WrappedHeight(text, T.Body, inner) + T.S(14); }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // Measuring here uses the same width as the placing pass in LayoutChildren, so both
            // produce the same rows.
            return Pad + TitleHeight + TextHeight(inner) + ButtonFlow.Rows(T, Shown, 0, 0, inner, false) + Pad;
        }

        protected override void LayoutChildren()
        {
            primary.SetTheme(T);
            secondary.SetTheme(T);
            int inner = Math.Max(10, Width - Pad * 2);
            // The buttons start at the padding, under the title and the text.
            ButtonFlow.Rows(T, Shown, Pad, Pad + TitleHeight + TextHeight(inner), inner, true);
        }

        protected override void PaintContent(Graphics g)
        {
            if (string.IsNullOrEmpty(text)) return;
            int inner = Math.Max(10, Width - Pad * 2);
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(Pad, Pad + TitleHeight, inner, Ui.WrappedHeight(text, T.Body, inner)));
        }
    }

    /// <summary>Rows of a key and its value, in two columns when the card is wide enough.</summary>
    public sealed class KeyValueCard : CardBase
    {
        sealed class Entry { public string Key, Value; public Tone Tone; }
        readonly List<Entry> entries = new List<Entry>();

        public KeyValueCard(Theme t, string title) : base(t)
        {
            Title = title;
            // Two columns are allowed by default; setting AllowTwoColumns to false keeps the card
            // to one column.
            AllowTwoColumns = true;
        }

        public bool AllowTwoColumns { get; set; }

        public void Clear()
        {
            entries.Clear();
            Invalidate();
        }

        /// <summary>A value in a tone other than Neutral is drawn in the tone's colour.</summary>
        public void Add(string key, string value, Tone tone = Tone.Neutral)
        {
            entries.Add(new Entry { Key = key, Value = value, Tone = tone });
            Invalidate();
        }

        int RowH { get { return Ui.Measure("Ag", T.Body).Height + T.S(16); } }
        /// <summary>
        /// Two columns need at least two entries and an inner width of at least 560 scaled pixels.
        /// </summary>
        int Columns(int inner) { return AllowTwoColumns && entries.Count > 1 && inner >= T.S(560) ? 2 : 1; }
        /// <summary>
        /// This is a ceiling division: 5 entries in 2 columns gives 3 per column, so the first
        /// column holds 3 and the second 2.
        /// </summary>
        int PerColumn(int inner) { int c = Columns(inner); return (entries.Count + c - 1) / c; }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            // With no entries, only the title and the padding count.
            if (entries.Count == 0) return Pad + TitleHeight + Pad;
            // The first row's text starts at the top of the content and the last row's ends 8
            // scaled pixels before its row does.
            return Pad + TitleHeight - T.S(8) + PerColumn(inner) * RowH - T.S(8) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2), cols = Columns(inner), per = PerColumn(inner), gap = T.S(32);
            // colW splits the inner width less the 32-pixel gap. top starts 8 pixels up, so the
            // first row's text, drawn at y + 8, lands where the content begins.
            int colW = (inner - gap * (cols - 1)) / cols, top = Pad + TitleHeight - T.S(8);
            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                // Entries fill the columns top to bottom. With 3 per column, entry 4 goes to
                // column 1, row 1.
                int col = i / per, row = i % per, x = Pad + col * (colW + gap), y = top + row * RowH;
                // A separator goes above every row except the first in each column.
                if (row > 0) using (var p = new Pen(Palette.Track, 1)) g.DrawLine(p, x, y, x + colW, y);
                int keyW = Ui.Measure(e.Key, T.Body).Width, valueW = Ui.Measure(e.Value, T.BodyBold).Width;
                // The value keeps its width unless the key would get less than half the column.
                int valueMax = Math.Max(T.S(20), colW - T.S(12) - Math.Min(keyW, colW / 2));
                // For example, with a column 300 wide and a key 200 wide, the key is counted as
                // min(200, 150) = 150, so the value may take 300 - 12 - 150 = 138.
                int vw = Math.Min(valueW, valueMax);
                // The key gets whatever the value leaves, minus a 12-pixel gap.
                Ui.TextFit(g, e.Key, T.Body, Palette.Muted, x, y + T.S(8), colW - vw - T.S(12));
                Ui.TextFit(g, e.Value, T.BodyBold, e.Tone == Tone.Neutral ? Palette.Text : Palette.Ink(e.Tone), x + colW - vw, y + T.S(8), vw);
            }
        }
    }

    /// <summary>A message in place of the page: an icon in the tone, a heading, text and actions.</summary>
    public sealed class MessageCard : CardBase
    {
        readonly Tone tone;
        readonly string heading, text;
        readonly List<FlatButton> buttons = new List<FlatButton>();

        internal MessageCard(Theme t, Tone tone, string heading, string text) : base(t)
        {
            this.tone = tone;
            this.heading = heading;
            this.text = text;
            // The heading also serves as the card's accessible name.
            AccessibleName = heading;
        }

        public FlatButton AddAction(string label, ButtonKind kind, string glyph, Action onClick)
        {
            var b = new FlatButton(T, label, kind, glyph);
            b.Click += delegate { if (onClick != null) onClick(); };
            AddButton(b);
            buttons.Add(b);
            // Each new action is placed at once. Buttons keep the order in which they were added.
            LayoutChildren();
            return b;
        }

        /// <summary>
        /// The text starts 42 pixels past the padding, which leaves room for the 28-pixel status
        /// icon.
        /// </summary>
        int TextLeft { get { return Pad + T.S(42); } }
        int TextWidth(int width) { return Math.Max(T.S(60), width - Pad - TextLeft); }
        /// <summary>
        /// The heading box is at least 28 pixels tall, the icon's height.
        /// </summary>
        int HeadingHeight(int width) { return Math.Max(T.S(28), Ui.WrappedHeight(heading, T.CardTitle, TextWidth(width))); }
        int TextHeight(int width) { return string.IsNullOrEmpty(text) ? 0 : T.S(6) + Ui.WrappedHeight(text, T.Body, TextWidth(width)); }

        public override int MeasureHeight(int width)
        {
            int h = Pad + HeadingHeight(width) + TextHeight(width);
            int buttonsHeight = ButtonFlow.Rows(T, buttons, 0, 0, TextWidth(width), false);
            // The 18-pixel gap above the buttons is added only when there are buttons.
            return h + (buttonsHeight > 0 ? T.S(18) + buttonsHeight : 0) + Pad;
        }

        protected override void LayoutChildren()
        {
            foreach (FlatButton b in buttons) b.SetTheme(T);
            // The buttons line up with the text's left edge, 18 pixels under the heading and text,
            // and wrap within the text width.
            ButtonFlow.Rows(T, buttons, TextLeft, Pad + HeadingHeight(Width) + TextHeight(Width) + T.S(18), TextWidth(Width), true);
        }

        protected override void PaintContent(Graphics g)
        {
            int tw = TextWidth(Width), hh = HeadingHeight(Width);
            Ui.StatusIcon(g, tone, new RectangleF(Pad, Pad, T.F(28), T.F(28)));
            int th = Ui.WrappedHeight(heading, T.CardTitle, tw);
            // The heading is centred vertically in its box, so a one-line heading sits level with
            // the icon.
            Ui.Wrapped(g, heading, T.CardTitle, Palette.Text, new Rectangle(TextLeft, Pad + (hh - th) / 2, tw, th));
            if (!string.IsNullOrEmpty(text))
                Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(TextLeft, Pad + hh + T.S(6), tw, Ui.WrappedHeight(text, T.Body, tw)));
        }
    }

    /// <summary>The last card of every page: a line about the maker's other free tools and a
    /// button to them.</summary>
    public sealed class ToolsCard : CardBase
    {
        const string Line = "LanmeLio makes more small, free tools for Windows PCs, each with the same care for your privacy.";
        readonly FlatButton button;

        public ToolsCard(Theme t, IWin32Window owner) : base(t)
        {
            // This card uses the page colour as its surface.
            Surface = Palette.Page;
            button = new FlatButton(t, "See all free tools", ButtonKind.Secondary, "\uE774");
            // The click opens a link made by AppInfo.SiteUrl, with owner passed to Links.Open.
            button.Click += delegate { Links.Open(owner, AppInfo.SiteUrl("/apps")); };
            AddButton(button);
        }

        /// <summary>
        /// This is the same side-or-below rule as NoticeCard, except that the text starts at Pad
        /// because there is no icon.
        /// </summary>
        bool ButtonBeside(int width) { return width - Pad * 2 - button.Width - T.S(16) >= T.S(200); }
        int TextWidth(int width) { return Math.Max(T.S(60), width - Pad * 2 - (ButtonBeside(width) ? button.Width + T.S(16) : 0)); }
        int RowHeight(int width)
        {
            int h = Ui.WrappedHeight(Line, T.Body, TextWidth(width));
            return ButtonBeside(width) ? Math.Max(h, button.Height) : h;
        }

        public override int MeasureHeight(int width)
        {
            // The button is always shown here, so it adds its height and a 12-pixel gap when it
            // goes below the text.
            return Pad + RowHeight(width) + (ButtonBeside(width) ? 0 : T.S(12) + button.Height) + Pad;
        }

        protected override void LayoutChildren()
        {
            button.SetTheme(T);
            int row = RowHeight(Width);
            button.Location = ButtonBeside(Width)
                ? new Point(Width - Pad - button.Width, Pad + (row - button.Height) / 2)
                : new Point(Pad, Pad + row + T.S(12));
        }

        protected override void PaintContent(Graphics g)
        {
            int tw = TextWidth(Width), th = Ui.WrappedHeight(Line, T.Body, tw);
            // The text is centred vertically in the row when the button beside it is taller.
            Ui.Wrapped(g, Line, T.Body, Palette.Muted, new Rectangle(Pad, Pad + (RowHeight(Width) - th) / 2, tw, th));
        }
    }

    /// <summary>The placeholder while a page is being read: a title and a line.</summary>
    internal sealed class BusyCard : CardBase
    {
        readonly string detail;

        public BusyCard(Theme t, string title, string detail) : base(t)
        {
            Title = title;
            this.detail = detail;
        }

        /// <summary>
        /// An empty detail adds no height and no gap.
        /// </summary>
        int DetailHeight(int width) { return string.IsNullOrEmpty(detail) ? 0 : Ui.WrappedHeight(detail, T.Body, Math.Max(10, width - Pad * 2)); }

        public override int MeasureHeight(int width)
        {
            return Pad + TitleHeight + DetailHeight(width) + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            // The detail starts right under the title, inside the padding.
            int inner = Math.Max(10, Width - Pad * 2), y = Pad + TitleHeight;
            if (!string.IsNullOrEmpty(detail))
                Ui.Wrapped(g, detail, T.Body, Palette.Muted, new Rectangle(Pad, y, inner, Ui.WrappedHeight(detail, T.Body, inner)));
        }
    }
}
