using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>How good or bad a thing is; it picks the colours of icons, chips and text.</summary>
    public enum Tone { Neutral, Info, Good, Warn, Bad }

    public enum ButtonKind { Primary, Secondary, Link }

    /// <summary>The picture in an app's mark. Analyzer is the Kit's default.</summary>
    public enum MarkGlyph { Analyzer, BatteryCheck }

    /// <summary>An app's mark: a glyph in two colours, drawn in the window header.</summary>
    public sealed class MarkStyle
    {
        /// <summary>The default mark, for apps that have none of their own.</summary>
        public static readonly MarkStyle Analyzer =
            new MarkStyle(MarkGlyph.Analyzer, Color.FromArgb(20, 184, 166), Color.FromArgb(37, 99, 235));

        public MarkStyle(MarkGlyph glyph, Color primary, Color secondary)
        {
            Glyph = glyph;
            Primary = primary;
            Secondary = secondary;
        }

        public MarkGlyph Glyph { get; private set; }
        public Color Primary { get; private set; }
        public Color Secondary { get; private set; }

        /// <summary>The mark for an app id. The Kit keeps no marks of its own beyond the default,
        /// so every id gives the Analyzer instance itself.</summary>
        public static MarkStyle Parse(string appId)
        {
            return Analyzer;
        }

        /// <summary>Draws the mark into a square: a rounded tile in the second colour with a
        /// white battery, filled in the first colour.</summary>
        internal void Draw(Graphics g, RectangleF box)
        {
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = Math.Min(box.Width, box.Height), x = box.X, y = box.Y;
            Ui.Fill(g, Secondary, new RectangleF(x, y, s, s), s * 0.24f);

            var body = new RectangleF(x + s * 0.17f, y + s * 0.31f, s * 0.56f, s * 0.38f);
            var nub = new RectangleF(body.Right + s * 0.02f, y + s * 0.42f, s * 0.07f, s * 0.16f);
            float line = Math.Max(1f, s * 0.06f);
            Ui.Fill(g, Color.White, nub, s * 0.02f);
            Ui.Fill(g, Primary, body, s * 0.07f);
            Ui.Stroke(g, Color.White, line, body, s * 0.07f);
            using (var p = new Pen(Color.White, line * 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(p, new[] {
                    new PointF(body.X + body.Width * 0.28f, body.Y + body.Height * 0.52f),
                    new PointF(body.X + body.Width * 0.44f, body.Y + body.Height * 0.74f),
                    new PointF(body.X + body.Width * 0.74f, body.Y + body.Height * 0.26f) });
            g.SmoothingMode = old;
        }
    }

    /// <summary>Fonts and sizes at the screen's scale. Every size in the UI goes through S or F.</summary>
    public sealed class Theme
    {
        readonly float scale;

        public Theme()
        {
            scale = 1f;
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    if (g.DpiX > 0) scale = g.DpiX / 96f;
            }
            catch (Exception) { }

            string[] installed;
            using (var fonts = new InstalledFontCollection())
                installed = fonts.Families.Select(f => f.Name).ToArray();
            Func<string, bool> has = name => installed.Contains(name, StringComparer.OrdinalIgnoreCase);

            // Where Segoe UI is missing, the system's sans-serif stands in; the semibold face is
            // used only where it is installed, otherwise bold.
            string regular = has("Segoe UI") ? "Segoe UI" : FontFamily.GenericSansSerif.Name;
            bool semi = has("Segoe UI Semibold");
            string strong = semi ? "Segoe UI Semibold" : regular;
            FontStyle strongStyle = semi ? FontStyle.Regular : FontStyle.Bold;

            Body = new Font(regular, F(13.33), FontStyle.Regular, GraphicsUnit.Pixel);
            BodyBold = new Font(strong, F(13.33), strongStyle, GraphicsUnit.Pixel);
            Small = new Font(regular, F(12), FontStyle.Regular, GraphicsUnit.Pixel);
            SmallBold = new Font(strong, F(12), strongStyle, GraphicsUnit.Pixel);
            Label = new Font(strong, F(10.67), strongStyle, GraphicsUnit.Pixel);
            CardTitle = new Font(strong, F(16), strongStyle, GraphicsUnit.Pixel);
            Big = new Font(strong, F(26.67), strongStyle, GraphicsUnit.Pixel);

            string icons = has("Segoe Fluent Icons") ? "Segoe Fluent Icons" : has("Segoe MDL2 Assets") ? "Segoe MDL2 Assets" : null;
            if (icons != null)
            {
                Icons = new Font(icons, F(15), FontStyle.Regular, GraphicsUnit.Pixel);
                IconsLarge = new Font(icons, F(20), FontStyle.Regular, GraphicsUnit.Pixel);
            }
        }

        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        /// <summary>Column headers and captions, written in capitals by the callers.</summary>
        public Font Label { get; private set; }
        public Font CardTitle { get; private set; }
        /// <summary>Large figures.</summary>
        public Font Big { get; private set; }
        /// <summary>The icon font at tile size, or null when no icon font is installed.</summary>
        public Font IconsLarge { get; private set; }
        /// <summary>The icon font at button size, or null when no icon font is installed.</summary>
        internal Font Icons { get; private set; }

        public int S(int px) { return (int)Math.Round(px * scale); }
        public float F(double px) { return (float)(px * scale); }
    }

    public static class Palette
    {
        public static readonly Color Page = Color.FromArgb(243, 245, 249);
        public static readonly Color Card = Color.White;
        public static readonly Color Text = Color.FromArgb(23, 28, 38);
        public static readonly Color Muted = Color.FromArgb(88, 98, 115);
        public static readonly Color Faint = Color.FromArgb(148, 156, 171);
        public static readonly Color Track = Color.FromArgb(231, 234, 240);
        public static readonly Color Border = Color.FromArgb(221, 225, 232);
        public static readonly Color Hover = Color.FromArgb(244, 246, 251);
        public static readonly Color Indigo = Color.FromArgb(79, 70, 229);
        public static readonly Color IndigoSoft = Color.FromArgb(238, 240, 255);
        public static readonly Color Green = Color.FromArgb(22, 163, 74);
        public static readonly Color GreenDark = Color.FromArgb(21, 128, 61);
        public static readonly Color GreenSoft = Color.FromArgb(232, 247, 237);
        public static readonly Color GreySoft = Color.FromArgb(241, 243, 246);
        public static readonly Color Amber = Color.FromArgb(217, 119, 6);
        internal static readonly Color Red = Color.FromArgb(220, 38, 38);

        /// <summary>Chart and legend colours, in order of use.</summary>
        public static readonly Color[] Series = {
            Indigo, Color.FromArgb(14, 165, 233), Color.FromArgb(236, 72, 153),
            Color.FromArgb(20, 184, 166), Color.FromArgb(245, 158, 11), Color.FromArgb(139, 92, 246) };

        /// <summary>Text and icon colour for a tone, dark enough to read on white and on its Soft
        /// colour.</summary>
        public static Color Ink(Tone tone)
        {
            switch (tone)
            {
                case Tone.Info: return Color.FromArgb(67, 56, 202);
                case Tone.Good: return GreenDark;
                case Tone.Warn: return Color.FromArgb(180, 83, 9);
                case Tone.Bad: return Color.FromArgb(190, 24, 48);
                default: return Muted;
            }
        }

        /// <summary>A pale fill for a tone.</summary>
        public static Color Soft(Tone tone)
        {
            switch (tone)
            {
                case Tone.Info: return IndigoSoft;
                case Tone.Good: return GreenSoft;
                case Tone.Warn: return Color.FromArgb(254, 243, 225);
                case Tone.Bad: return Color.FromArgb(254, 235, 236);
                default: return GreySoft;
            }
        }

        /// <summary>The strong colour of a tone, for icons.</summary>
        internal static Color Strong(Tone tone)
        {
            switch (tone)
            {
                case Tone.Info: return Indigo;
                case Tone.Good: return Green;
                case Tone.Warn: return Amber;
                case Tone.Bad: return Red;
                default: return Faint;
            }
        }

        /// <summary>a moved towards b by t (0 to 1).</summary>
        internal static Color Mix(Color a, Color b, double t)
        {
            return Color.FromArgb(
                (int)Math.Round(a.R + (b.R - a.R) * t),
                (int)Math.Round(a.G + (b.G - a.G) * t),
                (int)Math.Round(a.B + (b.B - a.B) * t));
        }
    }
}
