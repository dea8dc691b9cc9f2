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
            WearResult result = new WearResult();
            // When Known is false, every other field keeps its default.
            if (b == null || !b.Found || b.HealthPercent == null) return result;
            result.Known = true;
            result.HealthPercent = b.HealthPercent.Value;
            // For example, a design of 50000 mWh against 40000 mWh at full charge gives 10 Wh
            // lost, which is 60 minutes at 10 W.
            result.LostWh = Math.Max(0, (b.DesignMWh.Value - b.HealthFullMWh.Value) / 1000.0);
            // The current full charge is preferred, with the health full figure as the fallback.
            double nowWh = (b.FullMWh ?? b.HealthFullMWh.Value) / 1000.0;
            if (drawW != null && drawW.Value > 0.2) {
                result.HoursNow = nowWh / drawW.Value;
                result.HoursNew = (nowWh + result.LostWh) / drawW.Value;
                result.MinutesLostToWear = result.LostWh / drawW.Value * 60;
                // The baseline must be below the draw, so MinutesLostToApps is always positive.
                if (baselineW != null && baselineW.Value > 0.2 && baselineW.Value < drawW.Value) {
                    result.HoursQuiet = nowWh / baselineW.Value;
                    result.MinutesLostToApps = (result.HoursQuiet.Value - result.HoursNow.Value) * 60;
                }
            }
            // Below 60% health, wear always dominates. Below 85% it dominates when wear costs at
            // least as many minutes as the programs do. When the app minutes are unknown, the
            // MaxValue comparison fails, so only the 60% rule applies.
            result.WearDominates = result.HealthPercent < WornBelow ||
                (result.HealthPercent < 85 && result.MinutesLostToWear != null && result.MinutesLostToWear.Value >= (result.MinutesLostToApps ?? double.MaxValue));
            return result;
        }
    }
}
