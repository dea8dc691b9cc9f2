using System.Drawing;

namespace LanmeLio.Extender
{
    /// <summary>One band of a split bar: its name, value, printed text, colour and hint.</summary>
    internal sealed class Segment
    {
        public string Name;
        /// <summary>
        /// Value sizes the band; Text is printed as given and set separately.
        /// </summary>
        public double Value;
        public string Text;
        public Color Color;
        public string Hint;
    }
}
