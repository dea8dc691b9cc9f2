using System;
using System.Globalization;

namespace LanmeLio.Kit
{
    /// <summary>Numbers as text, the same on every locale.</summary>
    public static class Fmt
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>"850 KB", "1.2 MB".</summary>
        public static string Bytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double v = bytes;
            int u = 0;
            while (v >= 1000 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString(u == 0 || v >= 100 ? "0" : "0.#", Inv) + " " + units[u];
        }

        /// <summary>"45 min", "3 h 12 min".</summary>
        public static string Duration(TimeSpan t)
        {
            int minutes = (int)Math.Round(Math.Max(0, t.TotalMinutes));
            if (minutes < 60) return minutes.ToString(Inv) + " min";
            return (minutes / 60).ToString(Inv) + " h " + (minutes % 60).ToString(Inv) + " min";
        }

        /// <summary>"39.8 Wh".</summary>
        public static string WattHours(double wh) { return wh.ToString("0.0", Inv) + " Wh"; }

        /// <summary>The text cut to max characters, the last one an ellipsis.</summary>
        public static string Short(string s, int max)
        {
            if (s == null || s.Length <= max) return s;
            return s.Substring(0, max - 1) + "…";
        }

        /// <summary>"1 proven saving", "2 proven savings".</summary>
        public static string Plural(int n, string one, string many) { return n.ToString(Inv) + " " + (n == 1 ? one : many); }
    }
}
