using System;

// Battery wear, in a form that can be tested without a battery: turning what the battery reports into
// numbers about hours.

namespace LanmeLio.Extender {
    // What the battery's own capacity figures say about its age, plus how the hours translate at the current draw.

    internal sealed class WearResult {
        public bool Known { get; set; }
        public double HealthPercent { get; set; }
        public double LostWh { get; set; }
        public double? HoursNew { get; set; }
        public double? HoursNow { get; set; }
        public double? HoursQuiet { get; set; }         // the same charge at quiet draw
        public double? MinutesLostToWear { get; set; }  // how long the lost capacity would last at the current draw
        public double? MinutesLostToApps { get; set; }
        public bool WearDominates { get; set; }
    }

    internal static class WearMath {
        public const double WornBelow = 60;   // % of original capacity below which the battery counts as worn

        public static WearResult Compute(BatteryReading b, double? drawW, double? baselineW) {
            WearResult o = new WearResult();
            // When Known is false, every other field keeps its default.
            if (b == null || !b.Found || b.HealthPercent == null) return o;
            o.Known = true;
            o.HealthPercent = b.HealthPercent.Value;
            // For example, a design of 50000 mWh against 40000 mWh at full charge gives 10 Wh
            // lost, which is 60 minutes at 10 W.
            o.LostWh = Math.Max(0, (b.DesignMWh.Value - b.HealthFullMWh.Value) / 1000.0);
            // The current full charge is preferred, with the health full figure as the fallback.
            double nowWh = (b.FullMWh ?? b.HealthFullMWh.Value) / 1000.0;
            if (drawW != null && drawW.Value > 0.2) {
                o.HoursNow = nowWh / drawW.Value;
                o.HoursNew = (nowWh + o.LostWh) / drawW.Value;
                o.MinutesLostToWear = o.LostWh / drawW.Value * 60;
                // The baseline must be below the draw, so MinutesLostToApps is always positive.
                if (baselineW != null && baselineW.Value > 0.2 && baselineW.Value < drawW.Value) {
                    o.HoursQuiet = nowWh / baselineW.Value;
                    o.MinutesLostToApps = (o.HoursQuiet.Value - o.HoursNow.Value) * 60;
                }
            }
            // Below 60% health, wear always dominates. Below 85% it dominates when wear costs at
            // least as many minutes as the programs do. When the app minutes are unknown, the
            // MaxValue comparison fails, so only the 60% rule applies.
            o.WearDominates = o.HealthPercent < WornBelow ||
                (o.HealthPercent < 85 && o.MinutesLostToWear != null && o.MinutesLostToWear.Value >= (o.MinutesLostToApps ?? double.MaxValue));
            return o;
        }
    }
}
