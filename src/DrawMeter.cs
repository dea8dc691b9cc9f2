using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Extender
{
    /// <summary>
    /// The draw the machine reports, kept for the half minute behind the reading and averaged
    /// without its spikes. When that window holds no reported rate, the meter falls back to the
    /// charge lost between two samples of the battery's remaining capacity.
    /// </summary>
    internal sealed class DrawMeter
    {
        public const double WindowSeconds = 30;     // the rolling window the card advertises
        private const double EnergySeconds = 300;   // how long capacity steps are kept

        private struct Point { public DateTime T; public double W; }
        private struct Step { public DateTime T; public long MWh; }

        private readonly List<Point> points = new List<Point>();
        private readonly List<Step> steps = new List<Step>();
        /// <summary>
        /// MinValue marks no earlier sample, so the first Add skips the gap test.
        /// </summary>
        private DateTime last = DateTime.MinValue;
        private bool wasOnBattery;

        /// <summary>The current draw in watts.</summary>
        public double? Watts { get; private set; }
        /// <summary>True when the number came from the capacity fallback rather than a sample.</summary>
        public bool FromEnergy { get; private set; }

        public void Reset()
        {
            points.Clear(); steps.Clear();
            Watts = null; FromEnergy = false;
        }

        public void Add(DateTime t, BatteryReading b)
        {
            // A change of power source, or a gap longer than the window, starts over.
            if (b.OnBattery != wasOnBattery || (last != DateTime.MinValue && (t - last).TotalSeconds > WindowSeconds))
                Reset();
            wasOnBattery = b.OnBattery;
            last = t;

            if (!b.OnBattery)
            {
                Watts = null;   // nothing is being drawn from it
                return;
            }

            double? reported = b.DrawW;
            // Only samples with a reported draw are stored; those older than the window are
            // dropped next.
            if (reported.HasValue) points.Add(new Point { T = t, W = reported.Value });
            points.RemoveAll(p => (t - p.T).TotalSeconds > WindowSeconds);

            // A step is stored only when the remaining capacity changes, so its time marks the
            // change.
            if (b.RemainingMWh.HasValue && (steps.Count == 0 || steps[steps.Count - 1].MWh != b.RemainingMWh.Value))
                steps.Add(new Step { T = t, MWh = b.RemainingMWh.Value });
            while (steps.Count > 2 && (t - steps[0].T).TotalSeconds > EnergySeconds) steps.RemoveAt(0);

            if (points.Count > 0)
            {
                List<double> all = points.Select(p => p.W).OrderBy(v => v).ToList();
                // With an even count this takes the upper middle value: for 10, 11, 12, 40 it is
                // 12.
                double median = all[all.Count / 2];
                // With enough readings, those more than three times off the median are spikes
                // and are left out of the average.
                List<double> kept = all.Count < 5 ? all : all.Where(v => v < median * 3 && v > median / 3).ToList();
                // A zero or negative median filters out every value, so the median itself is used.
                Watts = kept.Count > 0 ? kept.Average() : median;
                FromEnergy = false;
            }
            else if (steps.Count >= 4 && (steps[steps.Count - 1].T - steps[1].T).TotalSeconds >= 45)
            {
                // The first step is skipped: the moments just after going on battery hold no
                // charge change worth dividing.
                Step a = steps[1], z = steps[steps.Count - 1];
                double fall = a.MWh - z.MWh;
                if (fall > 0)
                {
                    // mWh to Wh, divided by hours. Example: 1500 mWh lost over 0.25 h gives 6 W.
                    Watts = fall / 1000.0 / (z.T - a.T).TotalHours;
                    FromEnergy = true;
                }
                else Watts = null;
            }
            else Watts = null;
        }
    }
}
