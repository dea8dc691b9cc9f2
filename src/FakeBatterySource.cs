/*
 * Keeps LiveSource's timing and activity but replaces its battery reading with two invented packs
 * drained by a modeled power: 13 W less Saving, plus 0.05 W per CPU percent and ±0.3 W noise.
 */
using System;

namespace LanmeLio.Extender
{
    /// <summary>
    /// A second battery for the demo, drained steadily, so the installed cells can be drawn
    /// separately and the whole from the sum of the cells.
    /// </summary>
    sealed class FakeBatterySource : ISource
    {
        public double Saving { get; set; }
        readonly LiveSource live = new LiveSource();
        readonly Random rng = new Random(3);
        double mwh = 30000;
        DateTime last;

        public int IntervalMs(bool measuring, bool minimized) { return live.IntervalMs(measuring, minimized); }

        public Tick Next()
        {
            var t = live.Next();
            var watts = 13.0 - Saving + (t.Activity != null ? t.Activity.CpuPercent * 0.05 : 0) + (rng.NextDouble() - 0.5) * 0.6;
            // The first tick only records its time.
            if (last != DateTime.MinValue) mwh -= watts * (t.T - last).TotalSeconds / 3.6;
            last = t.T;
            var bat = new BatteryReading { OnAc = false, WindowsPercent = Math.Round(mwh / 450.0) };
            BatteryMath.Combine(bat, new[]
            {
                new PackRaw { Design = 24000, Full = 20000, Remaining = (long)mwh - 15000, Rate = -(long)(watts * 600), Discharging = true, Voltage = 11300, Cycles = 210 },
                new PackRaw { Design = 24000, Full = 25000, Remaining = 15000, Rate = -(long)(watts * 400), Discharging = true, Voltage = 11350, Cycles = 90 },
            });
            t.Battery = bat;
            return t;
        }

        public void Dispose() { live.Dispose(); }
    }
}
