using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanmeLio.Extender
{
    // The maths behind the tester. Kept free of the Windows API so it can be tested alone.
    //
    // Why this is more careful than checking "both phases beat the baseline by 10%":
    //  - Laptop batteries update their reading once every 15 s or less often, and some only every 2 minutes,
    //    so single readings are quantised. Use the total over the phase instead.
    //  - The power draw is not steady: screen, background work and CPU boosting. So variation is measured
    //    directly after each phase, and only differences larger than the experiment's own noise are credited.
    //  - A change that makes the PC do the work more slowly (turning off turbo boost, parking cores) saves
    //    energy without a meter correctly calling it free, so comparing draw alone flatters exactly those
    //    changes. The CPU has to be kept busy enough to do the same work in both phases.
    internal static class ExperimentMath
    {
        // Each block of a phase is kept this long. The battery therefore reports at most about one
        // distinct value per block, which is what the uncertainty of the rate is calculated from.
        // Below 10 seconds the estimate stops moving because consecutive blocks are fixed by one update
        // rather than by the draw, and above 30 the energy step is coarse if the battery reports rarely.
        public const double BlockSeconds = 15.0;

        /// <summary>
        /// Empty input leaves MeanW unset, which Compare reports as NeedsLonger. CPU and graphics
        /// are averaged over every point, including points without a power reading.
        /// </summary>
        public static PhaseStats Analyze(IList<PhasePoint> pts, double phaseSeconds)
        {
            PhaseStats s = new PhaseStats();
            if (pts.Count == 0) return s;

            s.Cpu = pts.Average(p => p.Cpu);
            s.Gpu = pts.Average(p => p.Gpu);

            // This counts runs of equal consecutive readings. The first reading always counts,
            // because nothing equals NaN. A value that comes back after a different one counts
            // again. Points without power are skipped, not treated as a break.
            List<PhasePoint> w = pts.Where(p => p.Watts.HasValue).ToList();
            s.Updates = 0;
            double last = double.NaN;
            foreach (PhasePoint p in w)
            {
                if (p.Watts.Value != last) s.Updates++;
                last = p.Watts.Value;
            }

            // Fewer than five changed readings means the battery is reporting slower than the phase, so
            // the draw is known between updates rather than at them. Some hold their reading for several
            // minutes, in which case no shorter phase is usable.
            if (s.Updates >= 5 && w.Count >= pts.Count * 0.6)
            {
                // The rate path needs five changed readings and power on at least 60% of points,
                // for example 24 of 40. Otherwise the energy counter is used.
                FromRates(s, w, phaseSeconds);
                return s;
            }

            FromEnergySteps(s, pts);
            return s;
        }

        static void FromRates(PhaseStats s, List<PhasePoint> w, double phaseSeconds)
        {
            double[] all = w.Select(p => p.Watts.Value).ToArray();
            s.MeanW = all.Average();

            // Independent samples. A steady shift between blocks of 15 seconds is normally something
            // else happening (a background task), not noise, so it stays in the spread.
            double v = Variance(all);
            // Effective sample count for correlated readings is N(1 − rho)/(1 + rho), kept between
            // 2 and N. With 40 readings and rho 0.5 that is about 13.3, so the standard error
            // grows by √3.
            double rho = Lag1(all, s.MeanW.Value);
            double n = Math.Max(2, Math.Min(all.Length, all.Length * (1 - rho) / (1 + rho)));
            double readingError = Math.Sqrt(v / n);

            // The extra millisecond keeps the last point inside the last half-open block. Feed
            // records that point at or past PhaseSeconds.
            double end = Math.Max(phaseSeconds, w[w.Count - 1].T + 0.001);
            // One block per 15 s, never fewer than four: 60 s gives 4 and 180 s gives 12.
            int segs = Math.Max(4, (int)Math.Round(phaseSeconds / BlockSeconds));
            List<double> mids;
            List<double> blocks = Blocks(w, end, segs, out mids);
            // The spread of block means catches slow wander that the per-reading estimate misses.
            // With fewer than two non-empty blocks it falls back to that estimate.
            double blockError = blocks.Count >= 2 ? Math.Sqrt(Variance(blocks) / blocks.Count) : readingError;

            // The larger of the two is kept, so neither view of the noise can shrink the margin.
            s.StdError = Math.Max(readingError, blockError);
            s.Df = Math.Max(1, blocks.Count - 1);

            // Draw that is still rising or falling is not part of the measurement. Checked over the whole
            // phase rather than each half, so one whose shape changes halfway (discharging faster as the
            // battery empties) does not get past this check as two opposite-sounding trends.
            blocks = Blocks(w, end, 6, out mids);
            // Six fixed blocks are used whatever the phase length, and at most one may be empty.
            // Trend is the fitted change across the whole phase in watts, kept only when |r| ≥
            // 0.9: 0.002 W/s over 180 s adds 0.36 W.
            if (blocks.Count >= 5)
            {
                double slope, r;
                Fit(mids, blocks, out slope, out r);
                if (Math.Abs(r) >= 0.9) s.Trend = Math.Abs(slope) * end;
            }
        }

        /// <summary>
        /// Blocks are half-open, [lo, hi). An empty block is skipped in both lists, so means[i] and
        /// mids[i] always belong together.
        /// </summary>
        static List<double> Blocks(List<PhasePoint> w, double end, int blocks, out List<double> mids)
        {
            List<double> means = new List<double>();
            mids = new List<double>();
            for (int i = 0; i < blocks; i++)
            {
                double lo = end * i / blocks;
                double hi = end * (i + 1) / blocks;
                List<double> part = w.Where(p => p.T >= lo && p.T < hi).Select(p => p.Watts.Value).ToList();
                if (part.Count == 0) continue;
                means.Add(part.Average());
                mids.Add((lo + hi) / 2.0);
            }
            return means;
        }

        // Used when the battery has posted too few changed power readings. Each step between two changed
        // energy readings is an average over that whole step, so it needs no timing: it is clock-drift
        // safe and it shows exactly the number that will later be multiplied into hours of battery.
        static void FromEnergySteps(PhaseStats s, IList<PhasePoint> pts)
        {
            s.FromEnergy = true;
            // Only drops in remaining energy count as steps. Flat or rising readings are ignored.
            List<PhasePoint> m = pts.Where(p => p.MWh.HasValue).ToList();
            List<PhasePoint> steps = new List<PhasePoint>();
            for (int i = 1; i < m.Count; i++)
                if (m[i].MWh.Value < m[i - 1].MWh.Value) steps.Add(m[i]);
            // Returning here leaves MeanW unset while FromEnergy is already true, so Compare
            // reports NeedsLonger.
            if (steps.Count < 4) return;

            PhasePoint first = steps[0], last = steps[steps.Count - 1];
            double dT = last.T - first.T;
            if (dT < 30) return;

            // Energy is taken only between the first and last drop, which leaves out the partial
            // step before the first one. mWh × 3.6 is joules, so 10 mWh over 36 s is 1 W.
            double watts = (first.MWh.Value - last.MWh.Value) * 3.6 / dT;
            // This is the average time between energy readings within that span.
            double interval = dT / Math.Max(1, m.Count(p => p.T > first.T && p.T <= last.T));
            s.MeanW = watts;

            // Each step can be late or early by about half an update interval. That is constant from one
            // phase to the next, so the interval is not random noise in the comparison; but once it
            // differs between the two phases the battery changed how often it reports, which the timing
            // term below would not otherwise see.
            double step = (double)(first.MWh.Value - last.MWh.Value) / (steps.Count - 1);
            // watts × interval / dT is the wattage error from shifting the span by one reading
            // interval, and √2 combines both ends. The second term is half an average drop, spread
            // in watts over the span.
            s.StdError = Math.Sqrt(2.0) * watts * interval / dT + step * 3.6 / dT * 0.5;
            // At least 3 degrees of freedom, so TCritical never exceeds 3.182 on this path.
            s.Df = Math.Max(3, steps.Count - 1);
        }

        public static ExperimentResult Compare(PhaseStats before, PhaseStats after, bool changesActivity, double? fullWh)
        {
            ExperimentResult r = new ExperimentResult();
            r.Before = before;
            r.After = after;
            r.FromEnergy = before.FromEnergy || after.FromEnergy;

            // A zero or negative draw is treated like a missing one, so the minutes-per-charge
            // formula never divides by zero.
            if (!before.MeanW.HasValue || !after.MeanW.HasValue || before.MeanW <= 0 || after.MeanW <= 0)
            {
                r.Status = ResultStatus.NeedsLonger;
                r.BeforeW = before.MeanW ?? 0;
                r.AfterW = after.MeanW ?? 0;
                r.Note = "This battery updates its power reading too rarely for this measuring time. Try again with 3 minutes per phase.";
                return r;
            }

            r.BeforeW = before.MeanW.Value;
            r.AfterW = after.MeanW.Value;
            r.SavedW = r.BeforeW - r.AfterW;

            double a2 = before.StdError * before.StdError;
            double b2 = after.StdError * after.StdError;
            double se = Math.Sqrt(a2 + b2);
            // Welch–Satterthwaite degrees of freedom for two unequal variances. Equal errors with
            // Df 5 each give 10. If both errors are zero, the two Df are simply added.
            double df = (a2 + b2) > 0
                ? (a2 + b2) * (a2 + b2) / (a2 * a2 / before.Df + b2 * b2 / after.Df)
                : before.Df + after.Df;
            // The margin never drops below 0.15 W or 2% of the before draw: 12 W gives 0.24 W.
            double floor = Math.Max(0.15, r.BeforeW * 0.02);
            // Drift inside either phase widens the margin by its full size.
            r.MarginW = Math.Max(floor, TCritical(df) * se + before.Trend + after.Trend);

            if (fullWh.HasValue && fullWh.Value > 0)
                r.MinutesPerCharge = 60.0 * fullWh.Value * (1.0 / r.AfterW - 1.0 / r.BeforeW);

            // A change that makes the PC do the work more slowly saves energy, but a battery meter calls
            // that free. Only compared once the activity is clearly not what it was, since graphics load
            // moves around far more than CPU load.
            double dCpu = after.Cpu - before.Cpu, dGpu = after.Gpu - before.Gpu;
            // Skipped for changes whose purpose is to change activity. The thresholds are
            // percentage points: 5 for CPU, 12 for graphics.
            if (!changesActivity && (Math.Abs(dCpu) >= 5 || Math.Abs(dGpu) >= 12))
            {
                r.Status = ResultStatus.ActivityChanged;
                // Busier or calmer follows the summed change. The detail names CPU when CPU
                // crossed its threshold, otherwise graphics.
                r.Note = "The PC was " + ((dCpu + dGpu) > 0 ? "busier" : "calmer") + " after the change ("
                    + (Math.Abs(dCpu) >= 5 ? "CPU " + Pct(before.Cpu) + " → " + Pct(after.Cpu) : "graphics " + Pct(before.Gpu) + " → " + Pct(after.Gpu))
                    + "), so the two phases can't be compared. Leave the same apps open and try again.";
                return r;
            }

            // A difference exactly equal to the margin still counts as no difference.
            if (Math.Abs(r.SavedW) <= r.MarginW)
            {
                r.Status = ResultStatus.NoClearDifference;
                // Say why there is no difference, because the remedy is different. Draw that was still
                // moving inside a phase means it did not settle, not that the change did nothing.
                r.Note = (before.Trend + after.Trend) > Math.Abs(r.SavedW) * 0.5
                    ? "The draw was still rising or falling inside a phase (changing work, or a battery whose reading follows slowly), so a difference can't be credited to the change. Try 3 minutes per phase."
                    : "The difference is within the normal ups and downs of the power draw.";
                return r;
            }

            // SavedW is before minus after, so positive means the change lowers draw.
            r.Status = r.SavedW > 0 ? ResultStatus.Saves : ResultStatus.CostsMore;
            return r;
        }

        static string Pct(double v) { return v.ToString("0", CultureInfo.InvariantCulture) + "%"; }

        public static double Variance(IList<double> v)
        {
            // Sample variance uses n − 1. Fewer than two values give 0, not an error.
            if (v.Count < 2) return 0;
            double m = v.Average();
            return v.Sum(x => (x - m) * (x - m)) / (v.Count - 1);
        }

        public static double Lag1(IList<double> v, double mean)
        {
            double num = 0, den = 0;
            for (int i = 0; i < v.Count; i++)
            {
                double d = v[i] - mean;
                den += d * d;
                if (i > 0) num += d * (v[i - 1] - mean);
            }
            // Negative correlation is treated as none, so the effective count never exceeds N. The
            // 0.95 cap keeps it at least N/39. All-equal input gives 0.
            return den > 0 ? Math.Max(0, Math.Min(0.95, num / den)) : 0;
        }

        static void Fit(IList<double> x, IList<double> y, out double slope, out double r)
        {
            double mx = x.Average(), my = y.Average();
            double sxy = 0, sxx = 0, syy = 0;
            for (int i = 0; i < x.Count; i++)
            {
                sxy += (x[i] - mx) * (y[i] - my);
                sxx += (x[i] - mx) * (x[i] - mx);
                syy += (y[i] - my) * (y[i] - my);
            }
            // A constant x or y gives a slope and r of 0, so a perfectly flat phase is never
            // flagged as a trend.
            slope = sxx > 0 ? sxy / sxx : 0;
            r = (sxx > 0 && syy > 0) ? sxy / Math.Sqrt(sxx * syy) : 0;
        }

        // Two-sided 95% point of Student's t, so the margin has roughly a 5% chance of being too small
        // when there really is no difference. Enough degrees of freedom comes quickly; below about six
        // the interval is left wide rather than trusting what a small sample says about its own spread.
        public static double TCritical(double df)
        {
            double[] dfs = { 1, 2, 3, 4, 5, 6, 8, 10, 15, 20, 30, 1000 };
            double[] crit = { 12.71, 4.303, 3.182, 2.776, 2.571, 2.447, 2.306, 2.228, 2.131, 2.086, 2.042, 1.962 };
            // Values between listed points are interpolated linearly: df 7 lies halfway between 6
            // and 8, giving about 2.377. At or below 1 the first value is used, and above 1000,
            // 1.96.
            if (df <= dfs[0]) return crit[0];
            for (int i = 1; i < dfs.Length; i++)
            {
                if (df <= dfs[i])
                    return crit[i - 1] + (crit[i] - crit[i - 1]) * (df - dfs[i - 1]) / (dfs[i] - dfs[i - 1]);
            }
            return 1.96;
        }
    }
}
