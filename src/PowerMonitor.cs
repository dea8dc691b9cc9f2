using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Extender {
    // Keeps the readings and activity windows behind the per-program split of the battery draw.
    internal sealed class PowerMonitor {
        private readonly DrawMeter meter = new DrawMeter();
        private readonly ActivityWindow minute = new ActivityWindow(ListSeconds);
        private readonly ActivityWindow session = new ActivityWindow(0);
        private readonly QuietTracker quiet = new QuietTracker();
        private readonly List<KeyValuePair<DateTime, double>> history = new List<KeyValuePair<DateTime, double>>();
        private readonly List<KeyValuePair<DateTime, double>> cpuHistory = new List<KeyValuePair<DateTime, double>>();
        public const double ListSeconds = 60;
        private bool? lastOnBattery;
        private DateTime lastT = DateTime.MinValue;
        private const int HistoryPoints = 120;

        public BatteryReading Battery { get; private set; }
        public ActivitySample Activity { get; private set; }
        public Baseline Saved { get; set; }
        public int? Brightness { get; set; }
        public double? DrawW { get { return meter.Watts; } }
        public bool DrawFromEnergy { get { return meter.FromEnergy; } }
        public IList<KeyValuePair<DateTime, double>> History { get { return history; } }      // watts over time
        public IList<KeyValuePair<DateTime, double>> CpuHistory { get { return cpuHistory; } }  // CPU percent over time

        /// <summary>
        /// A saved baseline wins. Otherwise the quiet-moment result is used, which is null until
        /// enough quiet readings exist.
        /// </summary>
        public Baseline Baseline { get { return Saved ?? quiet.Result(); } }
        public bool HasActivity { get { return Activity != null; } }

        public void Add(Tick t) {
            this.Battery = t.Battery;

            bool onBattery = t.Battery.OnBattery;
            // A long gap between samples (such as sleep) would pour into one window as a single huge slice.
            bool gap = lastT != DateTime.MinValue && (t.T - lastT).TotalSeconds > ListSeconds;
            if ((lastOnBattery.HasValue && lastOnBattery.Value != onBattery) || gap) {
                // Start the windows fresh after a power source change or a gap.  lastT keeps updating.
                minute.Clear();
                quiet.Clear();
                // Only a power source change wipes the session and the watt history. A gap alone
                // keeps them.
                if (lastOnBattery.HasValue && lastOnBattery.Value != onBattery) { session.Clear(); history.Clear(); }
            }
            lastOnBattery = onBattery;
            lastT = t.T;

            meter.Add(t.T, t.Battery);
            if (t.Activity != null) {
                Activity = t.Activity;
                // The tick that ends a gap is kept out of the windows because its slice would span
                // the whole gap.
                if (!gap) { minute.Add(t.T, t.Activity, meter.Watts); session.Add(t.T, t.Activity, meter.Watts); }
                // Uses the raw battery draw rather than the meter's, so quiet readings are not
                // tied to the meter's calculation.
                quiet.Add(t.Activity, t.Battery.DrawW);
                Push(cpuHistory, t.T, t.Activity.CpuPercent);
            }
            if (meter.Watts != null) Push(history, t.T, meter.Watts.Value);
        }

        private static void Push(List<KeyValuePair<DateTime, double>> list, DateTime t, double v) {
            // Skip a reading that arrives less than 4.5 seconds after the previous one.
            if (list.Count > 0 && (t - list[list.Count - 1].Key).TotalSeconds < 4.5) return;
            list.Add(new KeyValuePair<DateTime, double>(t, v));
            // 120 points at 4.5 s or more apart cover at least nine minutes.
            if (list.Count > HistoryPoints) list.RemoveAt(0);
        }

        public SplitResult Split(bool sinceStart) { return PowerSplit.Split((sinceStart ? session : minute).Average(), this.Baseline, Brightness); }
        public ActivityAverage Average(bool sinceStart) { return (sinceStart ? session : minute).Average(); }

        public TimeSpan? TimeLeft {
            get {
                // Draws under 0.2 W give null rather than an absurd figure, and the result is
                // capped at 99 hours. For example, 40000 mWh at 10 W gives 4 h.
                if (Battery == null || Battery.RemainingMWh == null || DrawW == null || DrawW.Value < 0.2) return null;
                return TimeSpan.FromHours(Math.Min(99, Battery.RemainingMWh.Value / 1000.0 / DrawW.Value));
            }
        }
        // Everything outside the programs' share, for the "usually X" note beside the drain.
        public double? BaselineWatts {
            get {
                if (DrawW == null) return null;
                SplitResult s = Split(false);
                return s.TotalW == null ? null : (double?)(s.BaselineW + s.UnexplainedW);
            }
        }
    }

    internal sealed class Baseline {
        public Baseline(double watts, BaselineSource source) { Watts = watts; Source = source; }
        public double Watts { get; private set; }
        public BaselineSource Source { get; private set; }
        public DateTime When { get; set; }
        public int? Brightness { get; set; }
    }

    internal sealed class SplitResult {
        public SplitResult() { Rows = new List<AppRow>(); }
        public double? TotalW { get; set; }
        public double BaselineW { get; set; }
        public double AppsW { get; set; }
        public double UnexplainedW { get; set; }
        public BaselineSource BaselineSource { get; set; }
        public List<AppRow> Rows { get; private set; }
    }

    // Pure calculations, kept out of the form so the numbers shown always come from the same place.
    internal static class PowerSplit {
        public const double GpuRenderWeight = 0.5;
        public const double GpuVideoWeight = 0.12;
        public const double DiskPoints = 2;
        public const double MaxWattsPerPoint = 0.8;   // most the programs are charged per activity point
        public const double MinWattsPerPoint = 0.08; // least the programs are charged per activity point

        // Without a measured baseline: a base draw plus a share for screen brightness, never most of the total.
        public static double EstimateBaseline(double totalW, int? brightness) {
            // With no brightness reported, 60 is assumed: 3.5 + 0.03 × 60 = 5.3 W. At a 5 W total
            // the cap of 85% lowers this to 4.25 W.
            double baseW = 3.5;
            double perBrightness = 0.03;
            double estimate = baseW + perBrightness * (brightness ?? 60);
            return Math.Min(estimate, totalW * 0.85);
        }

        // Activity points per program: CPU, weighted GPU use and a share of the disk's busy time by I/O.
        public static void Score(ActivityAverage avg) {
            double ioTotal = avg.Rows.Sum(r => r.IoPerSec);
            // At 50% disk busy this gives 1 point, which is divided among the programs by their
            // share of I/O.
            double diskPoints = avg.DiskBusy.HasValue ? avg.DiskBusy.Value / 100.0 * DiskPoints : 0;
            foreach (AppRow r in avg.Rows) {
                r.Points = r.Cpu + r.GpuRender * GpuRenderWeight + r.GpuVideo * GpuVideoWeight + (ioTotal > 0 ? diskPoints * r.IoPerSec / ioTotal : 0);
            }
            // Unlisted CPU is part of the total, so the row shares add up to less than 1 whenever
            // it is non-zero.
            double total = avg.Rows.Sum(r => r.Points) + avg.UnlistedCpu;
            foreach (AppRow r in avg.Rows) {
                r.Share = total > 0 ? r.Points / total : 0;
            }
        }

        public static SplitResult Split(ActivityAverage avg, Baseline baseline, int? brightness) {
            Score(avg);
            SplitResult result = new SplitResult();
            // The ordinal tie-break keeps the row order stable between refreshes.
            result.Rows.AddRange(avg.Rows.OrderByDescending(r => r.Points).ThenBy(r => r.Exe, StringComparer.Ordinal));
            // A draw of zero or below gives no split. The rows are still scored, but get no watts.
            result.TotalW = avg.DrawW != null && avg.DrawW.Value > 0 ? avg.DrawW : null;
            if (result.TotalW == null) return result;
            double total = result.TotalW.Value;

            double points = avg.Rows.Sum(r => r.Points) + avg.UnlistedCpu;
            double baseW = baseline != null ? baseline.Watts : EstimateBaseline(total, brightness);
            result.BaselineSource = baseline != null ? baseline.Source : BaselineSource.Estimated;
            // For example, at 12 W total, a 5.3 W baseline and 20 points: max 16, min min(7.2,
            // 1.6) = 1.6, so apps = 6.7 W and perPoint = 0.335.
            double maxApps = points * MaxWattsPerPoint;
            double minApps = Math.Min(total * 0.6, points * MinWattsPerPoint);
            double apps = Math.Max(minApps, Math.Min(maxApps, total - baseW));
            // minApps can exceed total - baseW, so the baseline on the next line shrinks to fit.
            apps = Math.Max(0, Math.Min(total, apps));
            result.BaselineW = Math.Min(baseW, total - apps);
            double perPoint = points > 0 ? apps / points : 0;
            result.AppsW = 0;
            // Only listed rows receive watts. The unlisted CPU's part of the apps figure ends up
            // in UnexplainedW. For example, if 2 of the 20 points are unlisted, the rows get 6.03
            // W and 0.67 W is unexplained.
            foreach (AppRow r in result.Rows) {
                r.Watts = r.Points * perPoint;
                result.AppsW += r.Watts.Value;
            }
            result.UnexplainedW = Math.Max(0, total - result.BaselineW - result.AppsW);
            return result;
        }
    }

    // The draw this machine shows in its quiet moments; the lower quartile of those readings is its baseline.
    internal sealed class QuietTracker {
        public const double MaxCpu = 4;    // 4% CPU or less: a desktop waiting for you, not a moment of work
        public const double MaxGpu = 5;    // and the graphics card has to be about as idle as the processor is

        private readonly List<double> watts = new List<double>();
        private const int Needed = 12;     // enough quiet readings that a momentary sag cannot stand in for the floor
        private const int Keep = 200;
        private int quietRun;

        public int Count { get { return watts.Count; } }
        public void Clear() { watts.Clear(); quietRun = 0; }
        // Consecutive, not pooled: scattered quiet readings do not count.
        public void Add(ActivitySample a, double? rawWatts) {
            // A missing GPU reading counts as idle.
            bool quiet = a != null && rawWatts != null && a.CpuPercent <= MaxCpu &&
                         (a.GpuPercent ?? 0) <= MaxGpu;
            quietRun = quiet ? quietRun + 1 : 0;
            // The first three readings of each quiet run are never kept.
            if (quietRun < 4) return;   // only once the quiet has held for four readings
            watts.Add(rawWatts.Value);
            // Keeps the newest 200.
            if (watts.Count > Keep) watts.RemoveAt(0);
        }
        public Baseline Result() {
            if (watts.Count < Needed) return null;
            List<double> sorted = watts.OrderBy(v => v).ToList();
            // Index Count/4 is the lower quartile. With 12 readings that is the fourth lowest.
            return new Baseline(sorted[sorted.Count / 4], BaselineSource.QuietMoments);
        }
    }
}
