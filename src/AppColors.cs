using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    /// <summary>Five series colours held steady for the apps on top, so an app keeps its
    /// colour while it stays near the top of the list.</summary>
    internal sealed class AppColors
    {
        static readonly Color[] Slots = {
            Palette.Series[0], Palette.Series[1], Palette.Series[2], Palette.Series[4], Palette.Series[5] };
        public static readonly Color BaselineColor = Color.FromArgb(152, 162, 179);
        public static readonly Color OtherColor = Color.FromArgb(199, 205, 217);
        public static readonly Color UnexplainedColor = Color.FromArgb(227, 231, 239);
        public const int Count = 5;

        readonly string[] owner = new string[Slots.Length];

        /// <summary>An app that drops out of the top eight gives its slot back; each top-five
        /// app without a slot takes a free one, or one held by an app outside the top five.</summary>
        public void Update(IList<AppRow> rows)
        {
            // Slots are released only outside the top eight but claimed within the top five, so an
            // app ranked six to eight keeps its colour.
            HashSet<string> keep = new HashSet<string>(rows.Take(8).Select(r => r.Exe));
            for (int i = 0; i < owner.Length; i++)
                if (owner[i] != null && !keep.Contains(owner[i])) owner[i] = null;

            foreach (AppRow r in rows.Take(Count))
            {
                // An app already holding a slot keeps the same one.
                if (Array.IndexOf(owner, r.Exe) >= 0) continue;
                int free = Array.IndexOf(owner, null);
                if (free < 0)
                {
                    HashSet<string> top = new HashSet<string>(rows.Take(Count).Select(x => x.Exe));
                    // With no free slot, one held by an app ranked six to eight is taken over.
                    free = Array.FindIndex(owner, o => !top.Contains(o));
                }
                if (free >= 0) owner[free] = r.Exe;
            }
        }

        /// <summary>The colour kept for this app, if it holds one of the slots.</summary>
        public Color? Of(string exe)
        {
            int i = Array.IndexOf(owner, exe);
            // The slot index picks the colour.
            return i < 0 ? (Color?)null : Slots[i];
        }
    }
}
