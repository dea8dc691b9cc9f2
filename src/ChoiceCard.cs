/*
 * Three hand-painted WinForms controls built on the shared CardBase, Theme and Ui helpers.
 * ExperimentCard shows a measurement session: a strip of numbered phase boxes, a headline and
 * detail, an optional live number, a progress bar, result figures and a side note. Callers switch
 * it between SetRunning and SetResult and pick its visible buttons with ShowOnly. ChoiceTile is a
 * focusable, radio-like tile that raises Chosen on click, Return or Space; ChoiceCard arranges
 * tiles in a grid, keeps one selected index, moves focus between tiles with the arrow keys, and
 * can add a row of compact option buttons with a separate chosen index. In each card,
 * MeasureHeight repeats the spacing arithmetic of painting and layout, so a change to one must be
 * made in both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Extender {
    /// <summary>
    /// The picture of what we are measuring: the phases of the session, with where we are in it.
    /// </summary>
    sealed class ExperimentCard : CardBase {
        /// <summary>
        /// Index of the current phase into steps; SetResult moves it to the last phase.
        /// </summary>
        int step;
        string headline, detail, live, liveLabel;
        ExperimentResult result;
        /// <summary>
        /// Note drawn last, at full card width; SetRunning clears it.
        /// </summary>
        string side;
        string[] steps = new[] { "Before", "Make the change", "After", "Result" };
        readonly List<FlatButton> buttons = new List<FlatButton>();
        /// <summary>
        /// Buttons currently visible; it also decides whether ButtonsHeight reserves a button row
        /// at all.
        /// </summary>
        HashSet<FlatButton> shown = new HashSet<FlatButton>();
        /// <summary>
        /// A negative value means no progress bar; MeasureHeight and PaintContent both test
        /// fraction &gt;= 0.
        /// </summary>
        double fraction = -1;

        public ExperimentCard(Theme t) : base(t) { Title = "Measuring"; }

        /// <summary>
        /// The onClick callback may be null, since the handler checks for it. The order of
        /// AddAction calls sets the left-to-right order in LayoutChildren, because layout walks the
        /// buttons list.
        /// </summary>
        public FlatButton AddAction(string label, ButtonKind kind, string glyph, Action onClick) {
            var b = new FlatButton(T, label, kind, glyph);
            b.Click += (sender, e) => { if (onClick != null) onClick(); };
            // A new button is not in the shown set, so it stays hidden until ShowOnly lists it.
            b.Visible = false;
            AddButton(b); buttons.Add(b);
            return b;
        }

        /// <summary>
        /// Takes the complete set of buttons to show, not an addition to it; a button left out of
        /// the list is hidden.
        /// </summary>
        public void ShowOnly(params FlatButton[] list) {

            // A timer restates a running measurement several times a second; an unchanged set of
            // buttons keeps their visibility as it is, so nothing flickers.
            if (shown.SetEquals(list)) { if (buttons.All(b => b.Parent != null)) { LayoutChildren(); return; } }
            // This runs when the set changes, or when any button has no parent yet; visibility is
            // then reapplied to every button.
            shown = new HashSet<FlatButton>(list);
            // Every button made by AddAction is made visible exactly when it is in the new set.
            foreach (FlatButton b in buttons) b.Visible = shown.Contains(b);
            LayoutChildren();
        }

        /// <summary>
        /// The names of the phases; a flow with a different number of phases sets its own.
        /// </summary>
        public void SetSteps(params string[] names) { steps = names; }

        /// <summary>
        /// Clearing result makes ShowsFigures false and the tone neutral. The default newFraction
        /// of -1 hides the bar, and a null liveText returns the reserved right-hand column to the
        /// text. It only invalidates and does not change Height.
        /// </summary>
        public void SetRunning(int currentStep, string newHeadline, string newDetail, double newFraction = -1, string liveText = null, string newLiveLabel = null) {
            result = null; step = currentStep; headline = newHeadline; detail = newDetail;
            fraction = newFraction; live = liveText; liveLabel = newLiveLabel; side = null;
            Invalidate();
        }

        /// <summary>
        /// Puts step on the last phase; PaintSteps also marks every box as past once result is set,
        /// so no box is drawn as current. liveLabel is kept but not drawn, because live is null.
        /// </summary>
        public void SetResult(ExperimentResult r, string newHeadline, string newDetail, string sideNote) {
            result = r; step = steps.Length - 1; headline = newHeadline; detail = newDetail; side = sideNote;
            fraction = -1; live = null;
            Invalidate();
        }

        /// <summary>
        /// A NeedsLonger result still shows its headline and side note, but no figures row.
        /// </summary>
        bool ShowsFigures { get { return result != null && result.Status != ResultStatus.NeedsLonger; } }

        int StepsHeight { get { return T.S(34); } }
        /// <summary>
        /// S(16) of space above a S(36) row; LayoutChildren places the buttons at Height - Pad -
        /// S(36) to match.
        /// </summary>
        int ButtonsHeight { get { return shown.Count == 0 ? 0 : T.S(16) + T.S(36); } }

        /// <summary>The width of the words, leaving room for the live number beside them, because the
        /// live number is the screen's most prominent one and must not run underneath the body line.</summary>
        int TextWidth(int width) { return Math.Max(T.S(160), width - Pad * 2 - (live != null ? T.S(150) : 0)); }

        /// <summary>
        /// Adds the same blocks PaintContent draws, in the same order and with the same gaps:
        /// detail S(6) plus its wrapped height, bar S(16) + S(8), figures S(16) + FiguresHeight,
        /// side note S(10) plus its height wrapped at full width.
        /// </summary>
        public override int MeasureHeight(int width) {
            int tw = TextWidth(width);
            int h = Pad + TitleHeight + StepsHeight + T.S(14) + Ui.WrappedHeight(headline ?? "", T.CardTitle, tw);
            if (!string.IsNullOrEmpty(detail)) h += T.S(6) + Ui.WrappedHeight(detail, T.Body, tw);
            if (fraction >= 0) h += T.S(16) + T.S(8);
            if (ShowsFigures) h += T.S(16) + FiguresHeight;
            if (!string.IsNullOrEmpty(side)) h += T.S(10) + Ui.WrappedHeight(side, T.Small, width - Pad * 2);
            return h + ButtonsHeight + Pad;
        }

        int FiguresHeight {
            get {
                // Measures sample glyphs rather than the real strings, so the figures row has the
                // same height for any value; "8" stands in for the digits of the big font.
                Size label = Ui.Measure("A", T.Label), big = Ui.Measure("8", T.Big), small = Ui.Measure("A", T.Small);
                return label.Height + T.S(4) + big.Height + T.S(2) + small.Height;
            }
        }

        protected override void LayoutChildren() {
            // Buttons are bottom-aligned in the card. Each shown button moves x on by its width
            // plus S(8); hidden buttons take no space but still get the current theme.
            int x = Pad, y = Height - Pad - T.S(36);
            foreach (FlatButton b in buttons) {
                b.SetTheme(T);
                if (shown.Contains(b)) { b.Location = new Point(x, y); x += b.Width + T.S(8); }
            }
        }

        protected override void PaintContent(Graphics g) {
            int y = Pad + TitleHeight;
            PaintSteps(g, y);
            y += StepsHeight + T.S(14);
            int tw = TextWidth(Width);
            // While running there is no result, so the headline stays in the normal text colour.
            Tone tone = result == null ? Tone.Neutral : ToneOf(result.Status);

            int hh = Ui.WrappedHeight(headline ?? "", T.CardTitle, tw);
            Ui.Wrapped(g, headline ?? "", T.CardTitle, tone == Tone.Neutral ? Palette.Text : Palette.Ink(tone), new Rectangle(Pad, y, tw, hh));
            if (live != null) {
                Size liveSize = Ui.Measure(live, T.Big), labelSize = Ui.Measure(liveLabel ?? "", T.Small);
                // The live number is right-aligned and raised S(8) above the headline's top, with
                // its label right-aligned directly below it; TextWidth keeps S(150) free for the
                // pair.
                Ui.TextAt(g, live, T.Big, Palette.Text, Width - Pad - liveSize.Width, y - T.S(8));
                Ui.TextAt(g, liveLabel ?? "", T.Small, Palette.Muted, Width - Pad - labelSize.Width, y - T.S(8) + liveSize.Height);
            }
            y += hh;

            if (!string.IsNullOrEmpty(detail)) {
                int dh = Ui.WrappedHeight(detail, T.Body, tw);
                Ui.Wrapped(g, detail, T.Body, Palette.Muted, new Rectangle(Pad, y + T.S(6), tw, dh));
                y += T.S(6) + dh;
            }

            if (fraction >= 0) {
                // The bar starts S(16) below the text and is F(8) tall, matching the S(16) + S(8)
                // added in MeasureHeight.
                Ui.Bar(g, new RectangleF(Pad, y + T.S(16), Width - Pad * 2, T.F(8)), fraction, Palette.Indigo, Palette.Track);
                y += T.S(16) + T.S(8);
            }

            if (ShowsFigures) { PaintFigures(g, y + T.S(16), tone); y += T.S(16) + FiguresHeight; }
            if (!string.IsNullOrEmpty(side))
                Ui.Wrapped(g, side, T.Small, Palette.Muted, new Rectangle(Pad, y + T.S(10), Width - Pad * 2, Ui.WrappedHeight(side, T.Small, Width - Pad * 2)));
        }

        /// <summary>
        /// Saves maps to Good, CostsMore to Bad and NoClearDifference to Info; every other status,
        /// NeedsLonger included, maps to Warn.
        /// </summary>
        public static Tone ToneOf(ResultStatus s) {
            switch (s) {
                case ResultStatus.Saves: return Tone.Good;
                case ResultStatus.CostsMore: return Tone.Bad;
                case ResultStatus.NoClearDifference: return Tone.Info;
                default: return Tone.Warn;
            }
        }

        void PaintSteps(Graphics g, int y) {
            int n = steps.Length, gap = T.S(8);
            // Splits the inner width evenly after the gaps; for example, 560 pixels of inner width
            // with an 8-pixel gap over four phases gives (560 - 24) / 4 = 134 per box.
            int w = (Width - Pad * 2 - gap * (n - 1)) / n;
            for (int i = 0; i < n; i++) {
                int x = Pad + i * (w + gap);
                // While running, phases before step are green, step itself is indigo and later
                // ones grey; once a result is set, all are green.
                bool past = i < step || result != null, current = i == step && result == null;
                var box = new RectangleF(x, y, w, StepsHeight);
                Ui.Fill(g, current ? Palette.IndigoSoft : past ? Palette.GreenSoft : Palette.GreySoft, box, T.F(8));
                // Phases are numbered from 1 in the invariant culture, so the digits don't depend
                // on the user's locale.
                string label = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + steps[i];
                // Centres on the height of "Ag" so every label sits at the same baseline whatever
                // letters it has.
                int fh = Ui.Measure("Ag", T.BodyBold).Height;
                Ui.TextFit(g, label, T.BodyBold, current ? Palette.Ink(Tone.Info) : past ? Palette.GreenDark : Palette.Muted, x + T.S(12), y + (StepsHeight - fh) / 2, w - T.S(18));
            }
        }

        void PaintFigures(Graphics g, int y, Tone tone) {
            // A non-negative SavedW is a saving, shown with a minus sign. A negative one is
            // relabelled "EXTRA DRAW" with a plus, so -0.4 becomes "+0.40 W".
            var cells = new List<string[]> {
                new[] { "BEFORE", W(result.BeforeW), "average of the phase" },
                new[] { "AFTER", W(result.AfterW), "average of the phase" },
                new[] { result.SavedW >= 0 ? "DIFFERENCE" : "EXTRA DRAW", (result.SavedW >= 0 ? "−" : "+") + W(Math.Abs(result.SavedW)), "counts above ±" + W(result.MarginW) },
            };
            // The same difference as minutes per full charge, shown only when the difference counts;
            // a result that is too small is no prediction.
            bool counts = result.Status == ResultStatus.Saves || result.Status == ResultStatus.CostsMore;
            if (counts && result.MinutesPerCharge.HasValue) cells.Add(new[] {
                "PER FULL CHARGE", Minutes(result.MinutesPerCharge.Value), MinutesRange(result),
            });
            // Always four columns, even with three cells, so the before, after and difference
            // cells keep their places whether or not the per-charge cell appears.
            int n = 4, cw = (Width - Pad * 2) / n;
            for (int i = 0; i < cells.Count; i++) {
                int x = Pad + i * cw, cy = y;
                Ui.TextFit(g, cells[i][0], T.Label, Palette.Muted, x, cy, cw - T.S(8)); cy += Ui.Measure("A", T.Label).Height + T.S(4);
                // Only the difference and per-charge cells take the result's tone, and only when
                // the difference counts.
                Ui.TextFit(g, cells[i][1], T.Big, i >= 2 && counts ? Palette.Ink(tone) : Palette.Text, x, cy, cw - T.S(8));
                cy += Ui.Measure("8", T.Big).Height + T.S(2);
                Ui.TextFit(g, cells[i][2], T.Small, Palette.Muted, x, cy, cw - T.S(8));
            }
        }

        /// <summary>
        /// The extra minutes per charge as a range. The spread is the same relative spread as the
        /// watts, not a fixed margin in minutes.
        /// </summary>
        public static string MinutesRange(ExperimentResult r) {
            // Relative spread is margin over saving, capped at 1 so the low end never drops below
            // zero; a zero saving gives the full spread. For example, SavedW 2.0 and MarginW 0.5
            // give 0.25, so 40 minutes reads "roughly 30–50 min".
            double spread = Math.Abs(r.SavedW) > 0 ? Math.Min(1, r.MarginW / Math.Abs(r.SavedW)) : 1;
            double m = Math.Abs(r.MinutesPerCharge ?? 0);
            return "at this use, roughly " + Math.Round(m * (1 - spread)).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "–" + Math.Round(m * (1 + spread)).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " min";
        }

        /// <summary>
        /// Values below 0.995 get two decimals and the rest one: 0.994 reads "0.99 W" and 0.995
        /// reads "1.0 W". Any negative value takes two decimals, which is why the difference cell
        /// passes Math.Abs.
        /// </summary>
        public static string W(double v) { return v.ToString(v < 0.995 ? "0.00" : "0.0", System.Globalization.CultureInfo.InvariantCulture) + " W"; }
        /// <summary>
        /// Under 90 minutes either way the text is rounded whole minutes, and otherwise
        /// Fmt.Duration is used. The sign is "−" only for negatives, so zero reads "+0 min", 45.4
        /// reads "+45 min" and -120 becomes "−" plus the two-hour duration.
        /// </summary>
        public static string Minutes(double m) { string a = Math.Abs(m) < 90 ? Math.Round(Math.Abs(m)).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " min" : Fmt.Duration(TimeSpan.FromMinutes(Math.Abs(m))); return (m < 0 ? "−" : "+") + a; }
    }

    /// <summary>One large, selectable choice with an icon beside it: a keyboard-reachable choice
    /// with a visible selection.</summary>
    sealed class ChoiceTile : Control {
        /// <summary>
        /// Replaced by SetTheme, which ChoiceCard calls on every layout pass.
        /// </summary>
        Theme theme;
        bool hover, selected;

        public ChoiceTile(Theme t, string glyph, string title, string detail) {
            // Selectable lets the tile take focus and the arrow keys. With StandardDoubleClick
            // off, a quick second click is handled as another Click and not as a DoubleClick.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
                     | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            theme = t; GlyphText = glyph; TitleText = title; DetailText = detail;
            TabStop = true; Cursor = Cursors.Hand; BackColor = Palette.Card;
            // Announced as a radio button, and the Selected setter adds "selected" as its
            // description.
            AccessibleRole = AccessibleRole.RadioButton; AccessibleName = title;
        }
        public string GlyphText { get; set; }
        public string TitleText { get; set; }
        public string DetailText { get; set; }
        public string Badge { get; set; }
        public Tone BadgeTone { get; set; }
        public bool Selected {
            get { return selected; }
            // Setting Selected only repaints and does not raise Chosen; only a click or a key
            // does.
            set { selected = value; AccessibleDescription = value ? "selected" : null; Invalidate(); }
        }

        public event EventHandler Chosen;
        public void SetTheme(Theme t) { theme = t; Invalidate(); }

        int IconSize { get { return theme.S(38); } }
        int TextLeft { get { return theme.S(14) + IconSize + theme.S(12); } }

        /// <summary>
        /// Follows OnPaint's layout: a title line, optional detail wrapped in a text column at
        /// least S(60) wide, and an optional chip. The total is never less than the icon plus its
        /// top margin, and then adds a bottom margin of S(14).
        /// </summary>
        public int MeasureHeight(int width) {
            int tw = Math.Max(theme.S(60), width - TextLeft - theme.S(14));
            int h = theme.S(14) + Ui.Measure("Ag", theme.BodyBold).Height;
            if (!string.IsNullOrEmpty(DetailText)) h += theme.S(4) + Ui.WrappedHeight(DetailText, theme.Small, tw);
            if (!string.IsNullOrEmpty(Badge)) h += theme.S(8) + Ui.ChipHeight(theme);
            return Math.Max(h, IconSize + theme.S(14)) + theme.S(14);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        /// <summary>
        /// base.OnClick runs first, so ordinary Click handlers fire before Chosen; a disabled tile
        /// never raises Chosen.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); if (Enabled && Chosen != null) Chosen(this, EventArgs.Empty); }
        protected override bool IsInputKey(Keys keyData) {
            // Marking the arrows as input keys stops the form from using them to move focus, so
            // they reach KeyDown, where ChoiceCard moves between tiles.
            switch (keyData) { case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: case Keys.Return: case Keys.Space: return true; }
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            // base.OnKeyDown runs after the choice is made, and it raises the KeyDown event that
            // ChoiceCard's arrow handler listens to.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { e.Handled = true; if (Enabled && Chosen != null) Chosen(this, EventArgs.Empty); }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Palette.Card);
            Ui.Smooth(g);
            var box = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            float rad = theme.F(10);
            // Selection wins over hover, and hover shows only on an enabled tile.
            Color fill = selected ? Palette.IndigoSoft : hover && Enabled ? Palette.Hover : Palette.Card;

            Ui.Fill(g, fill, box, rad);
            // The selected border is two units wide and inset by one, so the thicker stroke stays
            // inside the control.
            if (selected) Ui.Stroke(g, Palette.Indigo, theme.F(2), new RectangleF(theme.F(1), theme.F(1), Width - theme.F(2) - 1, Height - theme.F(2) - 1), rad);
            else Ui.Stroke(g, hover && Enabled ? Palette.Faint : Palette.Border, 1, box, rad);

            var icon = new RectangleF(theme.F(14), theme.F(14), IconSize, IconSize);
            // The icon disc turns white when selected so it stands out against the indigo fill.
            Ui.Dot(g, selected ? Color.White : Palette.Soft(Tone.Info), icon.X + icon.Width / 2, icon.Y + icon.Height / 2, icon.Width / 2);
            // The glyph is drawn only when the theme has a large icon font; otherwise just the
            // disc shows.
            if (theme.IconsLarge != null && !string.IsNullOrEmpty(GlyphText)) {
                Size gs = Ui.Measure(GlyphText, theme.IconsLarge);
                Ui.TextAt(g, GlyphText, theme.IconsLarge, Enabled ? Palette.Indigo : Palette.Faint, (int)(icon.X + (icon.Width - gs.Width) / 2), (int)(icon.Y + (icon.Height - gs.Height) / 2 + theme.F(1)));
            }

            int x = TextLeft, ty = theme.S(14), tw = Math.Max(theme.S(60), Width - x - theme.S(14));
            // A selected title gives up S(22) of width to the check mark at its right.
            Ui.TextFit(g, TitleText, theme.BodyBold, Enabled ? Palette.Text : Palette.Faint, x, ty, tw - (selected ? theme.S(22) : 0));
            if (selected) {
                // A check mark, not only colour, says "this one is the mode you chose".
                var check = new RectangleF(Width - theme.F(32), theme.F(14), theme.F(18), theme.F(18));
                Ui.StatusIcon(g, Tone.Good, check);
            }
            ty += Ui.Measure("Ag", theme.BodyBold).Height;
            if (!string.IsNullOrEmpty(DetailText)) {
                ty += theme.S(4);
                int dh = Ui.WrappedHeight(DetailText, theme.Small, tw);
                Ui.Wrapped(g, DetailText, theme.Small, Palette.Muted, new Rectangle(x, ty, tw, dh));
                ty += dh;
            }
            if (!string.IsNullOrEmpty(Badge)) { ty += theme.S(8); Ui.Chip(g, theme, Badge, BadgeTone, x, ty); }

            // The dotted ring is inset three units and drawn only when the tile has focus and
            // Windows is showing focus cues.
            if (Focused && ShowFocusCues) using (var p = new Pen(Palette.Indigo, Math.Max(1, theme.F(1.5))))
            using (GraphicsPath path = Ui.Rounded(new RectangleF(theme.F(3), theme.F(3), Width - theme.F(6) - 1, Height - theme.F(6) - 1), rad - theme.F(2))) { p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot; g.DrawPath(p, path); }
        }
    }

    /// <summary>A grid of <see cref="ChoiceTile"/>s with an optional row of options under it, on a
    /// <see cref="CardBase"/>.</summary>
    sealed class ChoiceCard : CardBase {
        /// <summary>
        /// Index of the selected tile; it can be set before any tiles exist, because AddTile
        /// applies it to each new tile.
        /// </summary>
        int selected;
        string footerLabel;
        bool footerVisible;
        readonly List<ChoiceTile> tiles = new List<ChoiceTile>();
        readonly List<FlatButton> options = new List<FlatButton>();
        /// <summary>
        /// -1 means no option is chosen; any index outside the list leaves every option Secondary.
        /// </summary>
        int option = -1;

        /// <summary>
        /// MinTileWidth is in unscaled units; Columns scales it with T.S.
        /// </summary>
        public ChoiceCard(Theme t, string title) : base(t) { Title = title; MinTileWidth = 210; }
        public int MinTileWidth { get; set; }
        /// <summary>Called with the chosen tile's index.</summary>
        public Action<int> Changed { get; set; }
        public Action<int> OptionChanged { get; set; }

        public int Selected {
            get { return selected; }
            // Exactly the tile at the given index is marked; an out-of-range value clears all of
            // them. Changed is not raised here.
            set { selected = value; for (int i = 0; i < tiles.Count; i++) tiles[i].Selected = i == value; }
        }
        public IList<ChoiceTile> Tiles { get { return tiles; } }

        public ChoiceTile AddTile(string glyph, string title, string detail) {
            var tile = new ChoiceTile(T, glyph, title, detail);
            int index = tiles.Count;
            // The index is captured when the tile is added, so a tile's index is its position in
            // the order of AddTile calls.
            tile.Chosen += (sender, e) => { Selected = index; if (Changed != null) Changed(index); };
            tile.KeyDown += (s, e) => {
                // Right or Down means the next tile and Left or Up the previous one, with no wrap.
                // A disabled neighbour stops the move instead of being skipped, and the move
                // changes focus only; Return or Space then chooses.
                int next = e.KeyCode == Keys.Right || e.KeyCode == Keys.Down ? index + 1 : e.KeyCode == Keys.Left || e.KeyCode == Keys.Up ? index - 1 : -1;
                if (next >= 0 && next < tiles.Count && tiles[next].Enabled) { tiles[next].Focus(); e.Handled = true; }
            };
            tiles.Add(tile); Controls.Add(tile);
            // Applies a Selected value that was set before this tile existed.
            tile.Selected = index == selected;
            return tile;
        }

        /// <summary>Small options under the tiles — the separate setting that the choice is about,
        /// not the mode.</summary>
        public void SetOptions(string label, string[] texts, int chosen) {
            footerLabel = label;
            // Each call replaces the whole row, so the old buttons are removed and disposed first.
            foreach (FlatButton old in options) { Controls.Remove(old); old.Dispose(); }
            options.Clear();
            for (int i = 0; i < texts.Length; i++) {
                var b = new FlatButton(T, texts[i], ButtonKind.Secondary, null);
                b.Compact = true;
                // New buttons follow the current OptionsVisible value.
                b.Visible = footerVisible;
                int index = i;
                b.Click += (sender, e) => { SetOption(index); if (OptionChanged != null) OptionChanged(index); };
                options.Add(b); AddButton(b);
            }
            // SetOption only restyles the buttons, so the initial choice does not raise
            // OptionChanged.
            SetOption(chosen);
            LayoutChildren();
        }
        public void SetOption(int index) {
            option = index;
            for (int i = 0; i < options.Count; i++) options[i].Kind = i == index ? ButtonKind.Primary : ButtonKind.Secondary;
        }

        public bool OptionsVisible {
            get { return footerVisible; }
            set { footerVisible = value; foreach (FlatButton b in options) b.Visible = value; LayoutChildren(); Invalidate(); }
        }

        int Columns(int width) {
            int inner = width - Pad * 2;
            // Counts how many minimum-width tiles fit with S(12) gutters; the extra gutter on the
            // left side balances n tiles having only n - 1 gutters. At scale 1, an inner width of
            // 660 gives (660 + 12) / (210 + 12) = 3 columns; the result is then kept between 1 and
            // the tile count.
            int cols = Math.Max(1, (inner + T.S(12)) / (T.S(MinTileWidth) + T.S(12)));
            return Math.Max(1, Math.Min(tiles.Count, cols));
        }
        int TileWidth(int width, int cols) { return (width - Pad * 2 - T.S(12) * (cols - 1)) / cols; }
        int TileHeight(int width) {
            int cols = Columns(width), tw = TileWidth(width, cols);
            // Every tile gets the height of the tallest, so the rows line up.
            return tiles.Count == 0 ? 0 : tiles.Max(t => t.MeasureHeight(tw));
        }
        /// <summary>
        /// The row height is taken from the first option button.
        /// </summary>
        int FooterHeight { get { return footerVisible && options.Count > 0 ? T.S(14) + options[0].Height : 0; } }

        public override int MeasureHeight(int width) {
            // Rows round up: five tiles in three columns make two rows.
            int cols = Columns(width), rows = (tiles.Count + cols - 1) / cols;
            int th = TileHeight(width);
            return Pad + TitleHeight + rows * th + Math.Max(0, rows - 1) * T.S(12) + FooterHeight + Pad;
        }

        protected override void LayoutChildren() {
            if (tiles.Count == 0) return;
            int cols = Columns(Width), tw = TileWidth(Width, cols), th = TileHeight(Width);
            for (int i = 0; i < tiles.Count; i++) {
                tiles[i].SetTheme(T);
                int col = i % cols, row = i / cols;
                tiles[i].SetBounds(Pad + col * (tw + T.S(12)), Pad + TitleHeight + row * (th + T.S(12)), tw, th);
            }

            if (options.Count > 0) {
                int rows = (tiles.Count + cols - 1) / cols;
                // Starts S(14) under the last row of tiles, matching FooterHeight's gap in
                // MeasureHeight.
                int fy = Pad + TitleHeight + rows * th + Math.Max(0, rows - 1) * T.S(12) + T.S(14);
                // When there is a label, the buttons start after its width plus S(12);
                // PaintContent draws the label in that space.
                int x = Pad + (string.IsNullOrEmpty(footerLabel) ? 0 : Ui.Measure(footerLabel, T.BodyBold).Width + T.S(12));
                foreach (FlatButton b in options) {
                    b.SetTheme(T); b.Compact = true;
                    b.Location = new Point(x, fy); x += b.Width + T.S(6);
                }
            }
        }

        protected override void PaintContent(Graphics g) {
            if (!footerVisible || options.Count == 0 || string.IsNullOrEmpty(footerLabel)) return;
            FlatButton first = options[0];
            // The label is centred vertically on the first option button, so it follows the row
            // wherever layout put it.
            Ui.TextAt(g, footerLabel, T.BodyBold, Palette.Text, Pad, first.Top + (first.Height - Ui.Measure("Ag", T.BodyBold).Height) / 2);
        }
    }
}
