/*
 * Runs a fixed list of check methods against the battery math, draw meter, process and GPU
 * counters, power split, wear estimate, change detection, experiment runs, settings advice, data
 * store, demo data and no-battery cases, then writes a PASS/FAIL log to a file. Each check method
 * builds small inputs with known answers, calls the real code and records the outcome through
 * Check. Check adds to counters and a log that Run resets, so the check methods only work when
 * called through Run. Run returns the number of failures. Dump is a separate entry point that
 * samples the live sensors for a set time and writes averages, the busiest programs and the
 * settings advice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    // Automatic checks.
    // Everything the numbers depend on is checked here: the battery math, the draw
    // meter, the process counters, the per-program split, the GPU names, the wear
    // estimate, the change detection with its small samples, the start/stop rules,
    // the settings reading and advice, and the data file.
    internal static class SelfTest
    {
        /// <summary>
        /// Every number written to the log or compared as text is formatted with this culture, so
        /// the decimal point is always a dot whatever the machine's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Shared by every check. Run creates it before any test runs, so calling a test method
        /// directly, without Run, would fail on the first Check.
        /// </summary>
        static StringBuilder log;
        /// <summary>
        /// Failures and passes are counted separately; Run reports and returns the failure count.
        /// </summary>
        static int failed;
        static int passed;

        /// <summary>
        /// Records one result: bumps the matching counter and appends a PASS or FAIL line, with the
        /// optional detail in brackets so a failing value can be read from the log.
        /// </summary>
        static void Check(string name, bool ok, string detail)
        {
            if (ok) passed++; else failed++;
            // A null detail adds nothing, so the line is just the verdict and the name.
            log.AppendLine((ok ? "PASS " : "FAIL ") + name + (detail != null ? "  [" + detail + "]" : ""));
        }
        /// <summary>
        /// A null value never counts as near, so a check that expects a number also fails when the
        /// code under test gives no value at all.
        /// </summary>
        static bool Near(double? v, double want, double tol) { return v.HasValue && Math.Abs(v.Value - want) <= tol; }
        /// <summary>
        /// Prints up to three decimals, or "null", so a missing value shows up in the detail
        /// instead of as an empty string.
        /// </summary>
        static string F(double? v) { return v.HasValue ? v.Value.ToString("0.###", Inv) : "null"; }

        /// <summary>
        /// Returns the number of failed checks, so zero means all passed.
        /// </summary>
        public static int Run(string path)
        {
            log = new StringBuilder();
            // Both counters are reset so that a second call in the same process starts from zero.
            failed = passed = 0;
            // The order is fixed and each test builds its own inputs, so a failure in one does not
            // feed into the next. The exceptions are the shared log and the counters.
            Action[] tests = new[] {
                new Action(Battery), new Action(Draw), new Action(Processes), new Action(GpuNames),
                new Action(Split), new Action(Wear), new Action(Statistics), new Action(Noise),
                new Action(StateMachine), new Action(SettingsRules), new Action(Saving),
                new Action(DemoData), new Action(Robustness),
            };
            // Each test runs inside its own try, so an exception is logged as one failure and the
            // remaining tests still run.
            foreach (Action t in tests)
            {
                // A header with the method name groups the PASS/FAIL lines under the test they
                // came from.
                log.AppendLine("--- " + t.Method.Name);
                // An exception becomes a "ran to the end" failure carrying the full exception
                // text, so the log shows where it was thrown.
                try { t(); }
                catch (Exception ex) { Check(t.Method.Name + " ran to the end", false, ex.ToString()); }
            }
            log.AppendLine();
            // The summary line comes last, after a blank line, so it is easy to find at the end of
            // the file.
            log.AppendLine(passed + " passed, " + failed + " failed");
            // The file is written as UTF-8 without a byte order mark, and only once all tests have
            // finished.
            File.WriteAllText(path, log.ToString(), new UTF8Encoding(false));
            // The caller can use this directly as a process exit code.
            return failed;
        }

        // ---------------- battery -------------------------------------------

        static PackRaw Pack(long full, long design, long remaining, long rate, bool discharging)
        {
            // Voltage is fixed, so every pack differs only in capacities, rate and discharging
            // flag. Rate is in mW and negative while discharging, as the later cases show.
            return new PackRaw { Full = full, Design = design, Remaining = remaining, Rate = rate,
                                 Discharging = discharging, Voltage = 11400 };
        }
        /// <summary>
        /// OnAc is set before Combine runs, because the AC case expects no draw even when a pack
        /// reports a rate.
        /// </summary>
        static BatteryReading Read(bool onAc, params PackRaw[] packs)
        {
            BatteryReading r = new BatteryReading();
            r.OnAc = onAc;
            // Combine fills the reading from all packs. A call with no packs is how the no-battery
            // case is built.
            BatteryMath.Combine(r, packs);
            return r;
        }
        static void Battery()
        {
            // 12500 mW discharge gives 12.5 W, and 40000 of a 50000 mWh design gives 80% health.
            BatteryReading one = Read(false, Pack(40000, 50000, 20000, -12500, true));
            Check("one pack: draw", Near(one.DrawW, 12.5, 0.001), F(one.DrawW));
            Check("one pack: health", Near(one.HealthPercent, 80, 0.001), F(one.HealthPercent));

            // No packs at all: the reading must say not found and leave draw and health null, not
            // zero.
            BatteryReading none = Read(true);
            Check("no pack: not found, no draw", !none.Found && none.DrawW == null && none.HealthPercent == null, null);

            // rate values Windows can report instead of a number
            foreach (long rate in new long[] { -2147483648L, 2147483648L, 4294967295L, -1L })
            {
                // Each of these rates must be unknown both in BatteryMath.Rate and in the combined
                // draw, not passed through as a very large or negative wattage.
                Check("rate " + rate.ToString(Inv) + " is unknown",
                    BatteryMath.Rate(rate) == null &&
                    Read(false, Pack(40000, 50000, 20000, rate, true)).DrawW == null, null);
            }
            // A zero rate while the pack says it is discharging is treated as no reading, not as
            // an idle 0 W.
            Check("rate 0 on battery is not shown as 0 W",
                Read(false, Pack(40000, 50000, 20000, 0, true)).DrawW == null, null);

            // non-sense capacities
            Check("capacity 0 / unknown / garbage",
                BatteryMath.Capacity(0) == null && BatteryMath.Capacity(PackRaw.UnknownValue) == null
                && BatteryMath.Capacity(-1) == null && BatteryMath.Capacity(99999999) == null, null);
            // With full capacity 0 the draw is still known (9000 mW = 9 W), but health and full
            // energy stay null, because health would divide by it.
            BatteryReading full0 = Read(false, Pack(0, 50000, 0, -9000, true));
            Check("full capacity 0: no health, no division by zero",
                full0.HealthPercent == null && full0.FullMWh == null && Near(full0.DrawW, 9, 0.001), null);
            // Design 0 removes only health; the full capacity of 40000 mWh is still reported.
            BatteryReading design0 = Read(false, Pack(40000, 0, 20000, -9000, true));
            Check("design capacity 0: no health", design0.HealthPercent == null && design0.FullMWh == 40000, null);

            // two packs: sums
            BatteryReading two = Read(false,
                Pack(20000, 24000, 10000, -9000, true), Pack(40000, 48000, 40000, 0, false));
            // Capacities add up across packs: 20000 + 40000 = 60000 full and 10000 + 40000 = 50000
            // remaining. The idle second pack's rate of 0 does not lower the 9 W.
            Check("two packs: sums", two.Packs == 2 && two.FullMWh == 60000 && two.RemainingMWh == 50000
                && Near(two.DrawW, 9, 0.001), F(two.DrawW));
            BatteryReading two2 = Read(false,
                Pack(20000, 24000, 10000, -5000, true), Pack(40000, 48000, 30000, -6500, true));
            // Two discharging packs add: 5000 + 6500 mW = 11.5 W.
            Check("two packs discharging together", Near(two2.DrawW, 11.5, 0.001), F(two2.DrawW));
            // one pack hides its rate while discharging: the whole figure gaps rather than
            // showing a lower number that never was
            BatteryReading hides = Read(false,
                Pack(20000, 24000, 10000, -9000, true), Pack(40000, 48000, 30000, -2147483648L, true));
            // The total must be null here. Summing only the known pack would give 9 W, lower than
            // the real draw.
            Check("two packs, one hides its rate while discharging: total unknown, not too low",
                hides.DrawW == null, null);
            // idle it adds nothing
            BatteryReading okIdle = Read(false,
                Pack(20000, 24000, 10000, -9000, true), Pack(40000, 48000, 40000, -2147483648L, false));
            // An unknown rate on a pack that is not discharging is ignored, so the total is the
            // other pack's 9 W.
            Check("two packs, the idle one reports no rate: total known", Near(okIdle.DrawW, 9, 0.001), F(okIdle.DrawW));
            // health with one pack missing its design capacity
            BatteryReading mixed = Read(false,
                Pack(20000, 24000, 10000, -9000, true), Pack(40000, 0, 30000, 0, false));
            // Only the first pack has a design capacity, so health is 20000 / 24000 = 83.33%,
            // while the full energy still counts both packs, 60000 mWh.
            Check("two packs, one without design capacity: health only from the other",
                Near(mixed.HealthPercent, 83.333, 0.01) && mixed.FullMWh == 60000, F(mixed.HealthPercent));

            // relative mode is never mistaken for mWh
            PackRaw rel = Pack(100, 100, 60, -10, true);
            // Relative mode means the numbers are not mWh, so the reading may say a battery exists
            // but must give no energy and no draw from them.
            rel.Relative = true;
            BatteryReading relative = Read(false, rel);
            // RelativeOnly is the flag the rest of the code gets to see that only relative values
            // were available.
            Check("relative units are never used as mWh",
                relative.Found && relative.RelativeOnly && relative.FullMWh == null && relative.DrawW == null, null);

            // on AC there is no draw
            BatteryReading ac = Read(true, Pack(40000, 50000, 20000, 30000, false));
            // A positive rate on AC is charging, and it must not show up as a draw.
            Check("charging on AC: no draw", ac.DrawW == null, null);

            // the WMI backend's own rules
            PackRaw wmiPack = BatteryReader.FromWmi(14200, 0, 20000, 11300, false, false, true,
                40000, 50000, 120);
            // The first argument is a positive discharge rate; FromWmi must flip it to the
            // negative convention used by PackRaw.
            Check("WMI discharge rate becomes negative", wmiPack.Rate == -14200, wmiPack.Rate.ToString(Inv));
            // Both rate arguments carry the same unknown marker as above, and the capacities are
            // null.
            PackRaw wmiNone = BatteryReader.FromWmi(-2147483648L, -2147483648L,
                20000, null, false, false, true, null, null, null);
            Check("WMI rates missing: unknown", BatteryMath.Rate(wmiNone.Rate) == null, null);
            // Null capacities from WMI must give null full energy and health without throwing,
            // while the known remaining energy of 20000 mWh survives.
            BatteryReading r = Read(false, wmiNone);
            Check("WMI capacities missing: no crash", r.Found && r.FullMWh == null && r.HealthPercent == null && r.RemainingMWh == 20000, null);
        }

        // ---------------- draw meter ----------------------------------------

        static BatteryReading Reading(double? watts, double mwh)
        {
            // Watts become a negative mW rate, so 12 W becomes -12000. No watts gives
            // Int32.MinValue (0x80000000), one of the rates treated as unknown above.
            return Read(false, Pack(40000, 50000, (long)mwh,
                watts == null ? Int32.MinValue : -(long)(watts.Value * 1000), true));
        }
        /// <summary>
        /// Checks that the draw meter smooths single spikes, resets on AC and after long gaps, and
        /// falls back to the fall in remaining energy when no rate is reported.
        /// </summary>
        static void Draw()
        {
            DateTime t0 = new DateTime(2026, 1, 1, 10, 0, 0);
            DrawMeter m = new DrawMeter();
            // Twenty readings three seconds apart at 10 W, with one 90 W reading in the middle.
            // The expected result is still 10 W, so one outlier must not shift the figure.
            for (int i = 0; i < 20; i++)
                m.Add(t0.AddSeconds(i * 3), Reading(i == 10 ? 90 : 10, 30000));
            Check("a single 90 W spike does not move a 10 W draw", Near(m.Watts, 10, 0.01), F(m.Watts));

            // plugging in: average over the cord is not battery use
            m.Add(t0.AddSeconds(61), Read(true, Pack(40000, 50000, 30000, 20000, false)));
            // A reading on AC must clear the draw at once, not average the charging period into
            // battery use.
            Check("charger plugged in: no draw", m.Watts == null, F(m.Watts));
            // Three seconds after the AC reading, the only battery reading counted is this 8 W
            // one, so none of the earlier 10 W readings may remain.
            m.Add(t0.AddSeconds(64), Reading(8, 30000));
            Check("unplugged again: starts from new readings", Near(m.Watts, 8, 0.01), F(m.Watts));
            // A jump of over an hour since the last reading stands for sleep; the expected 20 W
            // shows that the readings from before the gap are dropped.
            m.Add(t0.AddSeconds(5000), Reading(20, 30000));
            Check("after sleep: old readings are dropped", Near(m.Watts, 20, 0.01), F(m.Watts));

            // no rate, falls back to energy falling
            DrawMeter f = new DrawMeter();
            // Energy falls at 12 W: 12 × 3 s / 3.6 = 10 mWh per step, floored to whole 10 mWh as a
            // gauge would report it, over 61 readings.
            for (int i = 0; i <= 60; i++)
                f.Add(t0.AddSeconds(i * 3), Reading(null, Math.Floor((30000 - 12.0 * i * 3 / 3.6) / 10) * 10));
            // FromEnergy must be set so the caller can tell this draw was derived; a 0.5 W
            // tolerance allows for the 10 mWh rounding.
            Check("no rate reported: draw from remaining energy (12 W)", f.FromEnergy && Near(f.Watts, 12, 0.5), F(f.Watts));
            DrawMeter g = new DrawMeter();
            // Unchanged energy and no rate: the meter must return null rather than claim 0 W.
            for (int i = 0; i <= 5; i++) g.Add(t0.AddSeconds(i * 3), Reading(null, 30000));
            Check("no rate and no energy change: unknown, not 0", g.Watts == null, null);
        }

        // ---------------- processes -----------------------------------------

        static ProcSnap P(int pid, long create, string exe, double cpuSec, long io)
        {
            // CPU seconds become 100 ns ticks, so 5 s is 50,000,000.
            return new ProcSnap { Pid = pid, Create = create, Exe = exe, Cpu100ns = (long)(cpuSec * 1e7), IoBytes = io };
        }
        /// <summary>
        /// Keyed by process ID, so a reused ID replaces the earlier entry, which is what the
        /// reused-ID case relies on.
        /// </summary>
        static Dictionary<int, ProcSnap> Set(params ProcSnap[] p) { return p.ToDictionary(x => x.Pid); }

        /// <summary>
        /// Checks per-program CPU and I/O differences between two process snapshots, and the time
        /// window that averages them.
        /// </summary>
        static void Processes()
        {
            ActivitySample s = new ActivitySample { Seconds = 3, LogicalCpus = 4 };
            // The first set is the earlier snapshot and the second the later one. Process 12 keeps
            // its ID but its create time changes from 1 to 99, and process 13 appears only in the
            // later set.
            ActivityMath.Deltas(s,
                Set(P(10, 1, "a.exe", 5, 1000), P(11, 1, "a.exe", 2, 0), P(12, 1, "b.exe", 50, 0)),
                Set(P(10, 1, "a.exe", 6, 5000), P(11, 1, "a.exe", 2.5, 0), P(12, 99, "c.exe", 0.2, 70),
                    P(13, 7, "A.exe", 0.1, 0)));
            // Expected 1.6 s: pid 10 adds 6 − 5 = 1.0, pid 11 adds 2.5 − 2 = 0.5, and the new pid
            // 13 adds its whole 0.1. Its name "A.exe" joins "a.exe", giving 3 processes.
            Check("processes of one program are added up",
                Near(s.Apps["a.exe"].CpuSeconds, 1.6, 1e-6) && s.Apps["a.exe"].Processes == 3, F(s.Apps["a.exe"].CpuSeconds));
            // Only pid 10 moved bytes: 5000 − 1000 = 4000.
            Check("bytes are the difference", Near(s.Apps["a.exe"].IoBytes, 4000, 0.1), null);
            // The changed create time makes pid 12 a new process, so c.exe gets its full 0.2 s and
            // no difference against b.exe's 50 s is taken, leaving b.exe out entirely.
            Check("a reused process ID counts as a new process",
                Near(s.Apps["c.exe"].CpuSeconds, 0.2, 1e-6) && !s.Apps.ContainsKey("b.exe"), null);

            // The window is built with 60; the check below expects it to keep exactly the last 60
            // seconds of samples.
            ActivityWindow w = new ActivityWindow(60);
            DateTime t = new DateTime(2026, 1, 1);
            for (int i = 0; i < 40; i++)
            {
                // The first 20 samples are busy and the last 20 quiet, so an average that reached
                // back past a minute would come out above 10%.
                ActivitySample x = new ActivitySample { Seconds = 3, LogicalCpus = 4, CpuPercent = i < 20 ? 100 : 10 };
                // 1.2 CPU seconds in 3 s on 4 logical CPUs is 1.2 / 12 = 10% of the machine; 12.0
                // would be 100%.
                x.Apps["a.exe"] = new AppUse { CpuSeconds = i < 20 ? 12.0 : 1.2, Gpu = 10, GpuRender = 10 };
                // The last argument is the draw in watts for that sample, here a constant 12.
                w.Add(t.AddSeconds(i * 3), x, 12);
            }
            ActivityAverage avg = w.Average();
            // Twenty quiet samples × 3 s = 60 s, with CPU 10% and GPU 10%. A busy sample in the
            // average would raise the CPU figure.
            Check("the list covers only the last minute", Near(avg.Seconds, 60, 0.1) &&
                  Near(avg.Rows[0].Cpu, 10, 0.01) && Near(avg.Rows[0].Gpu, 10, 0.01),
                  F(avg.Seconds) + " s, CPU " + F(avg.Rows[0].Cpu));

            // a draw that is not there for half the samples: no split, not a made-up share
            ActivityWindow part = new ActivityWindow(0);
            // The draw is null for the first five samples and 12 W for the last five.
            for (int i = 0; i < 10; i++)
                part.Add(t.AddSeconds(i * 3), new ActivitySample { Seconds = 3, LogicalCpus = 4 }, i >= 5 ? (double?)12 : null);
            // With the draw missing for half the window, the average must report no draw rather
            // than a figure based on half the time.
            Check("a draw known only half of the time is not used for the split", part.Average().DrawW == null, null);
            // No samples: Average must return an empty row list without throwing.
            Check("empty window: no crash", new ActivityWindow(60).Average().Rows.Count == 0, null);
        }

        // ---------------- GPU -----------------------------------------------

        static void GpuNames()
        {
            int pid; string luid, type;
            // The parsed luid text must still contain the engine number, so two engines of one
            // adapter stay apart when busy time is summed per engine.
            Check("engine name", ActivityMath.ParseEngine(
                "pid_1234_luid_0x00000000_0x0000AEC1_phys_0_eng_3_engtype_VideoDecode", out pid, out luid, out type)
                && pid == 1234 && type == "VideoDecode" && luid.Contains("eng_3"), type);
            // The type ends at the '#' suffix, keeping the space: "Compute 0".
            Check("engine type with a space and a duplicate number", ActivityMath.ParseEngine(
                "pid_4_luid_0x0_0x1_phys_0_eng_0_engtype_Compute 0#1", out pid, out luid, out type)
                && type == "Compute 0", type);
            // Names without the pid prefix, a null name and a non-numeric pid must all return
            // false, not throw.
            Check("broken names are ignored", !ActivityMath.ParseEngine("_Total", out pid, out luid, out type)
                && !ActivityMath.ParseEngine(null, out pid, out luid, out type)
                && !ActivityMath.ParseEngine("pid_x_luid_0_engtype_3D", out pid, out luid, out type), null);

            ActivitySample s = new ActivitySample { Seconds = 3, LogicalCpus = 4 };
            // Both programs exist before the GPU pass, because the checks below read their GPU
            // fields.
            s.Apps["a.exe"] = new AppUse(); s.Apps["b.exe"] = new AppUse();
            // The map ties process IDs to programs: pids 1 and 2 both belong to a.exe. Pid 99,
            // used below, is in no map entry.
            Dictionary<int, string> map = new Dictionary<int, string> { { 1, "a.exe" }, { 2, "a.exe" }, { 3, "b.exe" } };
            // Shared suffixes give every pid the same adapter and engine numbering, so pid 1 and
            // pid 2 on engine 0 land on the same engine.
            string render3d = "_luid_0x0_0x1_phys_0_eng_0_engtype_3D";
            string dec = "_luid_0x0_0x1_phys_0_eng_5_engtype_VideoDecode";
            string copy = "_luid_0x0_0x1_phys_0_eng_7_engtype_Copy";
            // Expected for a.exe: engine 0 gets 10 + 15 = 25 from two processes, engine 5 gets 40,
            // and its GPU figure is the busiest engine, 40, not the sum 65.
            ActivityMath.Gpu(s, new[] {
                new KeyValuePair<string, double>("pid_1" + render3d, 10),
                new KeyValuePair<string, double>("pid_2" + render3d, 15),   // same program, another window
                new KeyValuePair<string, double>("pid_1" + dec, 40),   // video decoding, not drawing
                new KeyValuePair<string, double>("pid_3" + render3d, 20),
                new KeyValuePair<string, double>("pid_3" + copy, 90),  // data copies do not draw either
                new KeyValuePair<string, double>("pid_99" + render3d, 5) }, map);
            // GpuRender holds only the 3D engine (25), and GpuVideo the decode engine (40).
            Check("per program: sum per engine, then the busiest engine",
                Near(s.Apps["a.exe"].Gpu, 40, 1e-6) && Near(s.Apps["a.exe"].GpuRender, 25, 1e-6) &&
                Near(s.Apps["a.exe"].GpuVideo, 40, 1e-6), null);
            // For b.exe the copy engine's 90 sets the overall GPU figure, but its drawing figure
            // stays at the 3D engine's 20.
            Check("copy engines do not count as drawing",
                Near(s.Apps["b.exe"].GpuRender, 20, 1e-6) && Near(s.Apps["b.exe"].Gpu, 90, 1e-6), null);
            // Across all pids, engine 0 totals 10 + 15 + 20 + 5 = 50 and the copy engine 90, so
            // the whole GPU is 90.
            Check("whole GPU = busiest engine", Near(s.GpuPercent, 90, 1e-6), F(s.GpuPercent));
        }

        // ---------------- split ---------------------------------------------

        static ActivityAverage Avg(double? draw, params double[] cpu)
        {
            // Every row gets only a CPU figure and a generated name; the average covers 60 seconds
            // with the given draw, which may be null for the AC case.
            ActivityAverage a = new ActivityAverage { Seconds = 60, DrawW = draw };
            for (int i = 0; i < cpu.Length; i++)
                a.Rows.Add(new AppRow { Exe = "app" + i + ".exe", Cpu = cpu[i] });
            return a;
        }
        /// <summary>
        /// Checks that the split is self-consistent: the three parts add up to the total within
        /// 1e-6, no part is negative and every row has watts. It reads TotalW.Value, so it is only
        /// called where a draw exists.
        /// </summary>
        static bool Adds(SplitResult s)
        {
            return Math.Abs(s.BaselineW + s.AppsW + s.UnexplainedW - s.TotalW.Value) < 1e-6 &&
                   s.BaselineW >= 0 && s.AppsW >= 0 && s.UnexplainedW >= 0 &&
                   s.Rows.All(r => r.Watts != null && r.Watts.Value >= 0);
        }
        /// <summary>
        /// Checks how the total draw is divided into baseline, programs and an unexplained rest,
        /// how points are scored, and when a quiet baseline can be measured.
        /// </summary>
        static void Split()
        {
            // A measured 6 W baseline, reused by most of the cases below.
            Baseline b = new Baseline(6.0, BaselineSource.Measured);
            // Draw 15 W and three programs at 12%, 6% and 2% CPU. The third argument, 50, is
            // passed the same way in most cases.
            SplitResult s = PowerSplit.Split(Avg(15, 12, 6, 2), b, 50);
            Check("baseline + apps + unexplained = total", Adds(s), F(s.BaselineW) + " + " + F(s.AppsW) + " + " + F(s.UnexplainedW));
            // 15 − 6 = 9 W goes to programs by CPU share: 12/20 × 9 = 5.4 W for the first and 2/20
            // × 9 = 0.9 W for the last.
            Check("15 W, 6 W measured baseline: apps get 9 W by activity",
                Near(s.AppsW, 9, 1e-6) && Near(s.Rows[0].Watts, 5.4, 1e-6) && Near(s.Rows[2].Watts, 0.9, 1e-6), F(s.Rows[0].Watts));

            // very little activity, high draw: the saved baseline still holds, the rest is shown as unexplained
            SplitResult quiet = PowerSplit.Split(Avg(15, 0.5, 0.2), b, 50);
            // The 9 W above the baseline must not all go to programs using 0.5% and 0.2% CPU. They
            // must stay under 0.6 W, leaving more than 8 W unexplained.
            Check("high draw with idle apps is not blamed on the apps",
                Adds(quiet) && quiet.AppsW < 0.6 && quiet.UnexplainedW > 8, F(quiet.AppsW) + " apps, " + F(quiet.UnexplainedW) + " unexplained");
            // draw below the saved baseline
            SplitResult low = PowerSplit.Split(Avg(5, 20), b, 50);
            // At 5 W, below the 6 W baseline, the parts must still add to 5 W and the busy program
            // must keep more than 1 W.
            Check("draw below the saved baseline still adds up, busy apps keep a part",
                Adds(low) && low.AppsW > 1, F(low.BaselineW) + " + " + F(low.AppsW));
            // no baseline measured
            SplitResult est = PowerSplit.Split(Avg(15, 10), null, 50);
            // Without a saved baseline, 5 W of the 15 W is expected as the estimate, and the
            // source must say it was estimated.
            Check("no baseline: estimated and marked so", Adds(est) && est.BaselineSource == BaselineSource.Estimated && Near(est.BaselineW, 5, 1e-6), F(est.BaselineW));
            // tiny draw, few apps busy: the estimated baseline never steals every watt
            SplitResult tiny = PowerSplit.Split(Avg(1.2, 1), null, 100);
            // At 1.2 W the estimated baseline must leave something for the busy program instead of
            // taking the whole total.
            Check("tiny draw: estimated baseline stays below the total", Adds(tiny) && tiny.BaselineW < 1.2, F(tiny.BaselineW));
            // on AC: no watts, only shares
            SplitResult ac = PowerSplit.Split(Avg(null, 10, 30), b, 50);
            // With no draw there are no watts, only shares. Rows[0] is expected at 0.75 = 30 / 40,
            // so the result rows come with the busiest program first, not in input order.
            Check("on AC: no watts at all, only shares", ac.TotalW == null && ac.Rows.All(r => r.Watts == null) && Near(ac.Rows[0].Share, 0.75, 1e-6), F(ac.Rows[0].Share));
            // no activity at all: no division by zero
            SplitResult flat = PowerSplit.Split(Avg(8, 0, 0), b, 50);
            // All programs at 0% CPU: shares would divide by zero, so apps must get exactly 0 W
            // and the rest must still add up.
            Check("no activity: no division by zero", Adds(flat) && flat.AppsW == 0, null);

            // points: data does not count, a saturated drive counts twice
            ActivityAverage sc = Avg(10, 0, 0);
            // Heavy traffic for the program while the drive is 0% busy.
            sc.Rows[0].IoPerSec = 1000000; sc.DiskBusy = 0;
            PowerSplit.Score(sc);
            // Bytes alone give no points while the drive reports no busy time.
            Check("data traffic without drive activity adds nothing", sc.Rows[0].Points == 0, null);
            sc.DiskBusy = 50;
            PowerSplit.Score(sc);
            // At 50% drive busy the row gets 1 point, half of the 2 a saturated drive gives.
            Check("a half-busy drive = 1 point", Near(sc.Rows[0].Points, 1, 1e-6), F(sc.Rows[0].Points));

            // baseline measured only while quiet
            QuietTracker q = new QuietTracker();
            // Ten quiet readings near 6 W are added, and fewer than needed must give no result.
            for (int i = 0; i < 10; i++) q.Add(new ActivitySample { CpuPercent = 2 }, 6 + i * 0.1);
            Check("10 quiet readings are not enough for a baseline", q.Result() == null, q.Count.ToString(Inv));
            // Every eighth reading is busy (60% CPU, 25 W). The expected result is still about 6
            // W, so busy readings must be left out rather than averaged in.
            for (int i = 0; i < 40; i++)
                q.Add(new ActivitySample { CpuPercent = i % 8 == 7 ? 60 : 2 }, i % 8 == 7 ? 25 : 6);
            Check("quiet moments give a baseline, busy ones are left out", q.Result() != null && Near(q.Result().Watts, 6, 0.1),
                q.Result() == null ? "none" : F(q.Result().Watts));
        }

        // ---------------- wear ----------------------------------------------

        static void Wear()
        {
            // 39.8 Wh full against a 56 Wh design, drawing 15 W.
            BatteryReading b = Read(false, Pack(39800, 56000, 24000, -15000, true));
            // The arguments after the reading are the draw (15) and a second wattage (7.6); with 8
            // instead of 15 the wear is expected to dominate.
            WearResult w = WearMath.Compute(b, 15, 7.6);
            // Hours now are 39.8 / 15 = 2.653 and when new 56 / 15 = 3.733. The difference is 1.08
            // h, which is 64.8 minutes lost to wear.
            Check("39.8 of 56 Wh at 15 W: 65 minutes lost to wear",
                Near(w.MinutesLostToWear, 64.8, 0.1) && Near(w.HoursNow, 2.653, 0.01) && Near(w.HoursNew, 3.733, 0.01), F(w.MinutesLostToWear));
            // At 15 W the minutes the programs cost must exceed the 64.8 lost to wear.
            Check("busy apps cost more than wear here", !w.WearDominates && w.MinutesLostToApps > w.MinutesLostToWear, F(w.MinutesLostToApps));
            WearResult w2 = WearMath.Compute(b, 8, 7.6);
            // With the draw at 8 W the wear takes the larger share.
            Check("quiet apps: wear dominates", w2.WearDominates, F(w2.MinutesLostToApps));
            // 24.5 of 50 Wh is 49% health; wear must dominate even at 40 W.
            Check("49% health: wear dominates at any use",
                WearMath.Compute(Read(false, Pack(24500, 50000, 20000, -40000, true)), 40, 6).WearDominates, null);
            // 48.5 of 50 Wh is 97% health; wear must not dominate even when both wattages are
            // equal.
            Check("97% health: wear never dominates",
                !WearMath.Compute(Read(false, Pack(48500, 50000, 20000, -6000, true)), 6, 6).WearDominates, null);
            WearResult over = WearMath.Compute(Read(false, Pack(52000, 50000, 20000, -6000, true)), 6, 5);
            // 52000 of 50000 mWh is 104% health, and the lost energy is clamped to 0 rather than
            // negative.
            Check("more than design capacity: nothing lost", over.LostWh == 0 && Near(over.HealthPercent, 104, 0.01), null);
            WearResult nofull = WearMath.Compute(Read(false, Pack(0, 50000, 0, -6000, true)), 6, 5);
            // A full capacity of 0 gives no known result at all.
            Check("capacity not reported: unknown", !nofull.Known, null);
            BatteryReading ac = Read(true, Pack(39800, 56000, 24000, 0, false));
            WearResult acw = WearMath.Compute(ac, null, null);
            // On AC, health and the lost 56 − 39.8 = 16.2 Wh are known, but minutes are not,
            // because there is no draw to divide by.
            Check("on AC: health known, minutes not", acw.Known && acw.MinutesLostToWear == null && Near(acw.LostWh, 16.2, 0.001), null);
            // Both an empty reading and a null one must give an unknown result without throwing.
            Check("no battery: unknown, no crash", !WearMath.Compute(new BatteryReading(), 10, 5).Known && !WearMath.Compute(null, 10, 5).Known, null);
        }

        // ---------------- change detection ----------------------------------

        // A series with a given mean, readings drifting by a steady noise around it.
        static List<PhasePoint> Series(Random rng, double mean, double sigma, double rho, double drift, double seconds, int hold)
        {
            // Builds a before or after phase: a reading every 2 s up to the given seconds, around
            // the mean plus a linear drift, with correlated noise, a falling energy count and a
            // gauge that may update only every hold readings.
            List<PhasePoint> list = new List<PhasePoint>();
            // The noise starts at its steady spread instead of at zero, so the first readings are
            // no quieter than the rest.
            double noise = Gauss(rng) * sigma;
            double gauge = 0;
            // Remaining energy starts at 30000 mWh and only falls; its absolute level does not
            // affect the checks.
            double mwh = 30000;
            int k = 0;
            // k counts readings, so the gauge hold below works in readings, not seconds.
            for (double t = 2; t <= seconds; t += 2, k++)
            {
                // With this weighting the noise keeps a spread of sigma at every step, while rho
                // sets how much each reading follows the one before: rho 0 gives independent
                // readings, and 0.85 gives slow swings.
                noise = rho * noise + Math.Sqrt(1 - rho * rho) * sigma * Gauss(rng);
                // The drift reaches its full amount at the end of the phase, so a drift of −3
                // takes a 15 W series down to about 12 W.
                double w = mean + drift * (t / seconds) + noise;
                // W × 2 s is 2W joules and one mWh is 3.6 J, so 15 W removes about 8.3 mWh per
                // reading.
                mwh -= w * 2 / 3.6;
                // With hold 5 the shown watts change only every fifth reading (every 10 s),
                // rounded to 0.01 W.
                if (k % hold == 0) gauge = Math.Round(w, 2);     // a gauge that updates this often
                // Energy is floored to whole 10 mWh steps. CPU and GPU are fixed at 5 and 3, so
                // activity never changes unless a case overwrites it.
                list.Add(new PhasePoint { T = t, Watts = gauge, MWh = (long)(Math.Floor(mwh / 10) * 10), Cpu = 5, Gpu = 3 });
            }
            return list;
        }
        /// <summary>
        /// Box–Muller standard normal value. Using 1 − NextDouble keeps the argument of the
        /// logarithm above zero, since NextDouble can return 0.
        /// </summary>
        static double Gauss(Random r) { return Math.Sqrt(-2 * Math.Log(1 - r.NextDouble())) * Math.Cos(2 * Math.PI * r.NextDouble()); }

        static ExperimentResult Compare(List<PhasePoint> before, List<PhasePoint> after, double seconds)
        {
            // Both phases are analysed over the same length, the change is not marked as one meant
            // to change activity, and 40 is passed as the capacity behind the minutes per charge.
            return ExperimentMath.Compare(ExperimentMath.Analyze(before, seconds),
                                          ExperimentMath.Analyze(after, seconds), false, 40);
        }

        static void Statistics()
        {
            // A fixed seed keeps the random series the same on every run, so these checks never
            // flip between runs.
            Random rng = new Random(1);
            // Before and after draw from the same generator one after the other, so their noise
            // differs but stays reproducible.
            ExperimentResult r = Compare(Series(rng, 15, 0.3, 0.5, 0, 60, 1), Series(rng, 12.5, 0.3, 0.5, 0, 60, 1), 60);
            // A 2.5 W fall in 0.3 W noise must be reported as a saving within 0.4 W of the truth.
            Check("15 → 12.5 W, normal noise: saves about 2.5 W",
                r.Status == ResultStatus.Saves && Near(r.SavedW, 2.5, 0.4), r.Status + " " + F(r.SavedW) + " ± " + F(r.MarginW));
            // The same formula done by hand: 40 Wh × 60 × (1/12.5 − 1/15) ≈ 32 minutes, which must
            // lie between 20 and 45.
            double perCharge = 40000.0 / 1000 * 60 * (1.0 / r.AfterW - 1.0 / r.BeforeW);
            Check("minutes per charge = 40 Wh at both draws", Near(r.MinutesPerCharge, perCharge, 1e-6) && perCharge > 20 && perCharge < 45, F(r.MinutesPerCharge));
            // the same machine drawing more after the change: the sign comes out negative
            r = Compare(Series(rng, 12, 0.3, 0.5, 0, 60, 1), Series(rng, 14, 0.3, 0.5, 0, 60, 1), 60);
            // A rise from 12 to 14 W must come out as costing more, with negative minutes per
            // charge.
            Check("12 → 14 W: costs more", r.Status == ResultStatus.CostsMore && r.MinutesPerCharge < 0, r.Status + " " + F(r.SavedW));
            // a quiet gauge and a small change: no clear difference
            r = Compare(Series(rng, 12, 0.02, 0, 0, 60, 1), Series(rng, 11.92, 0.02, 0, 0, 60, 1), 60);
            // Noise of only 0.02 W with a 0.08 W step: the rules must still answer no clear
            // difference rather than a tiny saving.
            Check("0.08 W on a quiet gauge: below what a gauge can prove", r.Status == ResultStatus.NoClearDifference, r.Status + " " + F(r.SavedW) + " ± " + F(r.MarginW));
            // the draw already falling: the drift must not be credited to the change
            r = Compare(Series(rng, 15, 0.3, 0.5, -3, 60, 1), Series(rng, 11.5, 0.3, 0.5, -0.5, 60, 1), 60);
            // The before phase falls from 15 to 12 W by itself and the after phase sits at about
            // 11.5–11 W. A naive mean difference would credit about 2.5 W to the change; the
            // result must be no clear difference.
            Check("the draw was already falling by 3 W: not credited to the change", r.Status == ResultStatus.NoClearDifference, r.Status + " " + F(r.SavedW) + " ± " + F(r.MarginW));
            // a gauge that never updated and no energy change
            List<PhasePoint> frozen = new List<PhasePoint>();
            // A gauge stuck at 12 W with every energy value left at 0, so neither source carries
            // information.
            for (double t = 2; t <= 60; t += 2) frozen.Add(new PhasePoint { T = t, Watts = 12 });
            r = Compare(frozen, frozen, 60);
            // No spread and no energy change must give needs longer, not a confident zero
            // difference.
            Check("a gauge that never updates and no energy values: needs longer", r.Status == ResultStatus.NeedsLonger, r.Status.ToString());
            // nothing measured
            r = Compare(new List<PhasePoint>(), new List<PhasePoint>(), 60);
            // Two empty phases must go through Analyze and Compare without throwing.
            Check("no readings at all: needs longer, no crash", r.Status == ResultStatus.NeedsLonger, r.Status.ToString());
            // no power reading, watts can be worked out from remaining energy
            Func<double, List<PhasePoint>> fromEnergy = w =>
            {
                // Readings with no watts, only energy falling at w watts: w × t / 3.6 mWh after t
                // seconds, floored to 10 mWh.
                List<PhasePoint> list = new List<PhasePoint>();
                for (double t = 2; t <= 180; t += 2)
                    list.Add(new PhasePoint { T = t, MWh = (long)(Math.Floor((30000 - w * t / 3.6) / 10) * 10) });
                return list;
            };
            // Three minutes per phase, so 15 versus 12 W is resolved from energy alone, and
            // FromEnergy must say so.
            r = Compare(fromEnergy(15), fromEnergy(12), 180);
            Check("no power reading, 3 min of energy values: 15 → 12 W found",
                r.FromEnergy && r.Status == ResultStatus.Saves && Near(r.SavedW, 3, 0.5), r.Status + " " + F(r.SavedW) + " ± " + F(r.MarginW));
            // 0.1 W apart is within what 10 mWh steps over three minutes can separate, so no clear
            // difference is expected.
            r = Compare(fromEnergy(12.1), fromEnergy(12), 180);
            Check("no power reading, 12.1 → 12 W: no clear difference", r.Status == ResultStatus.NoClearDifference, r.Status + " " + F(r.SavedW) + " ± " + F(r.MarginW));

            // activity changed a lot: rejected, unless it is meant to change
            List<PhasePoint> loud = Series(rng, 11, 0.3, 0.5, 0, 60, 1);
            // The after phase runs at 22% CPU against 5% before, a change in activity rather than
            // in the setting.
            foreach (PhasePoint p in loud) p.Cpu = 22;
            PhaseStats x = ExperimentMath.Analyze(Series(rng, 15, 0.3, 0.5, 0, 60, 1), 60);
            PhaseStats y = ExperimentMath.Analyze(loud, 60);
            r = ExperimentMath.Compare(x, y, false, 40);
            // Rejected results must carry a note explaining why.
            Check("CPU use changed a lot: result rejected", r.Status == ResultStatus.ActivityChanged && r.Note != null, r.Status.ToString());
            // true marks a change meant to alter activity; null for the capacity leaves minutes
            // per charge null.
            r = ExperimentMath.Compare(x, y, true, null);
            Check("... but accepted for a change that is meant to do that", r.Status == ResultStatus.Saves && r.MinutesPerCharge == null, r.Status.ToString());
            // Two-sided 95% Student t values: 3.182 at 3 degrees of freedom, 2.447 at 6, 1.96 for
            // very large counts. Half a degree must give more than 12.
            Check("t table", Near(ExperimentMath.TCritical(3), 3.182, 0.001) && Near(ExperimentMath.TCritical(6), 2.447, 0.001)
                && Near(ExperimentMath.TCritical(1e6), 1.96, 0.001) && ExperimentMath.TCritical(0.5) > 12, null);
        }

        // How often the rules are wrong when the draw really does go down (by 'save' watts)
        // or when nothing changes.
        static void Noise()
        {
            // Each case runs 1000 seeded pairs of phases around 14 W. Max bounds how often a
            // result may be claimed; Min is the least share of savings that must be found, and −1
            // leaves it unbounded.
            var cases = new[] {
                // name, sigma, rho, hold, drift, save (W, 0 = none), max false, min ok
                new { Name = "no difference, quiet",              S = 0.20, R = 0.5,  H = 1, D = 0.0, Save = 0.0, Max = 0.05, Min = -1.0 },
                new { Name = "no difference, normal noise",       S = 0.60, R = 0.6,  H = 1, D = 0.0, Save = 0.0, Max = 0.05, Min = -1.0 },
                new { Name = "no difference, very noisy (2 W)",   S = 2.00, R = 0.7,  H = 1, D = 0.0, Save = 0.0, Max = 0.06, Min = -1.0 },
                new { Name = "no difference, slow gauge (10 s)",  S = 0.60, R = 0.85, H = 5, D = 0.0, Save = 0.0, Max = 0.09, Min = -1.0 },
                new { Name = "0.2 W saving in 1.5 W noise",       S = 1.50, R = 0.6,  H = 1, D = 0.0, Save = 0.2, Max = 0.07, Min = -1.0 },
                new { Name = "2.5 W saving, normal noise",        S = 0.60, R = 0.6,  H = 1, D = 0.0, Save = 2.5, Max = 1.0, Min = 0.97 },
                new { Name = "1 W saving, quiet",                 S = 0.20, R = 0.5,  H = 1, D = 0.0, Save = 1.0, Max = 1.0, Min = 0.97 },
            };
            // Only Status decides, so the cases test the decision rules, not the size of the
            // estimate.
            foreach (var c in cases)
            {
                int right = 0, wrongWay = 0;
                // Seeds 1000 to 1999 give every case the same repeatable set of runs.
                for (int k = 0; k < 1000; k++)
                {
                    Random rng = new Random(1000 + k);
                    // The after phase is lower by Save, with the same noise, drift and gauge hold
                    // as the before phase.
                    ExperimentResult r = Compare(Series(rng, 14, c.S, c.R, c.D, 60, c.H),
                                                 Series(rng, 14 - c.Save, c.S, c.R, c.D, 60, c.H), 60);
                    // right counts claimed savings, which are correct only when Save is above
                    // zero.
                    if (r.Status == ResultStatus.Saves) right++;
                    // With no real change, any claimed increase is also a false result and goes
                    // into right. With a real saving it counts as the wrong direction, and more
                    // than 50 of 1000 fails the case.
                    if (r.Status == ResultStatus.CostsMore) { if (c.Save == 0) right++; else wrongWay++; }
                }
                // For no-change cases this is the false-result rate and must stay at or below Max;
                // for savings it is the share found.
                double rate = right / 1000.0;
                // The text only describes the bar; the pass rule below uses Max and Min either
                // way. The 0.2 W case has no Min, so it is worded as mostly no clear difference
                // and bounded by Max.
                string bar = c.Save != 0 && c.Min > 0 ? ": found in at least " + (c.Min * 100).ToString("0", Inv) + "%"
                                                      : ": mostly no clear difference";
                // No-change cases always get the false-result wording, whatever Min says.
                if (c.Save == 0) bar = ": false result in at most " + (c.Max * 100).ToString("0", Inv) + "%";
                // The detail shows the measured rate and the wrong-direction count, so a bound
                // that is missed narrowly can be seen in the log.
                Check(c.Name + bar, rate <= c.Max && rate >= c.Min && wrongWay <= 50,
                    (rate * 100).ToString("0.0", Inv) + "% of " + 1000 + " runs, wrong direction " + wrongWay);
            }
        }

        // ---------------- experiment state machine --------------------------

        static Tick T(DateTime t, double watts, double cpu, bool ac)
        {
            // On AC the pack charges at 20000 mW and the watts are ignored; off AC the watts go
            // through Reading. Each tick covers 2 s on 8 logical CPUs.
            return new Tick
            {
                T = t,
                Battery = ac ? Read(true, Pack(40000, 50000, 20000, 20000, false))
                             : Reading(watts, 30000),
                Activity = new ActivitySample { Seconds = 2, LogicalCpus = 8, CpuPercent = cpu }
            };
        }
        /// <summary>
        /// Drives ExperimentRun through complete runs and through each stop condition, feeding it
        /// readings as the monitor would.
        /// </summary>
        static void StateMachine()
        {
            // t0 is moved forward by the first run, so later runs start where it ended.
            DateTime t0 = new DateTime(2026, 1, 1, 9, 0, 0);
            // Fixed seed for the small jitter added to the watts below.
            Random rng = new Random(5);

            // a full run: before, change, settle, after
            ExperimentRun run = new ExperimentRun(ChangeKind.Brightness, "x", 60, false, t0);
            // guard caps the loop at 500 ticks, so a run that never finishes fails its check
            // instead of hanging the tests.
            int guard = 0;
            bool changed = false;
            while (run.Active && guard++ < 500)
            {
                t0 = t0.AddSeconds(2);
                // 14 W before the change and 11 W after, each with up to ±0.5 W of uniform jitter.
                Tick tick = T(t0, (changed ? 11.0 : 14.0) + (rng.NextDouble() - 0.5), 5, false);
                // Feed is the only input; the run moves its own state from the times and readings
                // it is given.
                run.Feed(tick.T, tick.Battery, tick.Activity);
                // The change is made once, at the moment the run asks for it.
                if (run.State == RunState.Change && !changed)
                {
                    // A 90 s jump stands for the time the user takes to make the change.
                    t0 = t0.AddSeconds(90);                        // settle
                    // This reading carries no activity sample, so the run has to accept a null
                    // one.
                    run.Feed(t0, T(t0, 14, 5, false).Battery, null);
                    changed = true;
                    // ChangeMade comes after the jump and its reading, so the after phase starts
                    // from the settled draw.
                    run.ChangeMade();
                }
            }
            ExperimentResult res = run.Result();
            // With readings every 2 s, a 60 s phase holds about 30, and each phase must keep at
            // least 28.
            Check("full run: before, change, settle, after, done",
                run.State == RunState.Done && run.Before.Count >= 28 && run.After.Count >= 28, run.Before.Count + "/" + run.After.Count + " readings");
            // The true difference is 14 − 11 = 3 W, so the result must be a saving within 0.4 W.
            Check("full run: 3 W found", res != null && res.Status == ResultStatus.Saves && Near(res.SavedW, 3, 0.4), res == null ? "null" : F(res.SavedW));

            // charger in the middle of a run
            ExperimentRun run2 = new ExperimentRun(ChangeKind.WiFi, "x", 60, false, t0);
            // Nine ticks 2 s apart at 10 W, still in the opening phase.
            for (int i = 1; i < 10; i++) { Tick k = T(t0.AddSeconds(i * 2), 10, 5, false); run2.Feed(k.T, k.Battery, k.Activity); }
            // The next tick is on AC three seconds later, a normal spacing, so only the charger
            // can cause the stop.
            Tick ac = T(t0.AddSeconds(21), 0, 5, true);
            run2.Feed(ac.T, ac.Battery, ac.Activity);
            // A stopped run must give no result, and its reason must mention the charger.
            Check("charger plugged in: stops with a reason", run2.State == RunState.Stopped && run2.StopReason.Contains("charger") && run2.Result() == null, run2.StopReason);

            // sleep in the middle caught by a long gap
            ExperimentRun run3 = new ExperimentRun(ChangeKind.WiFi, "x", 60, false, t0);
            for (int i = 1; i < 10; i++) { Tick k = T(t0.AddSeconds(i * 2), 10, 5, false); run3.Feed(k.T, k.Battery, k.Activity); }
            // After the last tick at 18 s the next comes at 300 s; only the long gap separates
            // this case from a normal tick.
            Tick gap = T(t0.AddSeconds(300), 10, 5, false);
            run3.Feed(gap.T, gap.Battery, gap.Activity);
            Check("sleep in the middle: stops", run3.State == RunState.Stopped, run3.StopReason);

            // battery saver turning on
            ExperimentRun run4 = new ExperimentRun(ChangeKind.WiFi, "x", 60, false, t0);
            for (int i = 1; i < 10; i++) { Tick k = T(t0.AddSeconds(i * 2), 10, 5, false); run4.Feed(k.T, k.Battery, k.Activity); }
            // Same spacing and a plausible draw, so the saver flag is the only thing that changes.
            Tick sv = T(t0.AddSeconds(20), 8, 5, false);
            // Battery saver can lower the draw on its own, so the run must stop rather than count
            // that fall.
            sv.Battery.Saver = true;
            run4.Feed(sv.T, sv.Battery, sv.Activity);
            Check("battery saver turns itself on: stops", run4.State == RunState.Stopped && run4.StopReason.Contains("saver"), run4.StopReason);

            // slow gauge: the average still resolves the small change
            ExperimentRun run5 = new ExperimentRun(ChangeKind.Brightness, "x", 60, false, t0);
            // shown is the value the gauge displays, starting at the 14 W before level.
            double shown = 14; DateTime t5 = t0;
            while (run5.Active)
            {
                t5 = t5.AddSeconds(2);
                // The real draw switches to 11.5 W when the run enters settle, with ±0.75 W
                // jitter.
                double w = (run5.State == RunState.Settle || run5.State == RunState.After ? 11.5 : 14.0) + (rng.NextDouble() - 0.5) * 1.5;
                // The gauge moves 2/15 of the way toward the real draw every 2 s, a lag of about
                // 15 s, so it is still catching up when the change starts.
                shown += (w - shown) * 2.0 / 15;                 // moving average of about 15 s
                Tick tk = T(t5, shown, 5, false);
                run5.Feed(tk.T, tk.Battery, tk.Activity);
                // ChangeMade is called on every tick; it only has an effect once the run is
                // waiting for the change.
                run5.ChangeMade();
            }
            // Result is read without a null check; a null here would be caught by Run as an
            // exception.
            ExperimentResult r5 = run5.Result();
            // Expected between 1.7 and 2.8 W for a true 2.5 W, and never costs more, even while
            // the gauge lags.
            Check("slow moving-average gauge: about 2.5 W, never the wrong direction",
                r5.SavedW > 1.7 && r5.SavedW < 2.8 && r5.Status != ResultStatus.CostsMore, r5.Status + " " + F(r5.SavedW) + " ± " + F(r5.MarginW));

            // reading goes away
            ExperimentRun run6 = new ExperimentRun(ChangeKind.WiFi, "x", 60, false, t0);
            // An empty reading means the battery is no longer found, and the run must stop at
            // once.
            run6.Feed(t0.AddSeconds(2), new BatteryReading(), null);
            Check("battery disappears: stops", run6.State == RunState.Stopped, run6.StopReason);
            // change made before it started
            ExperimentRun run7 = new ExperimentRun(ChangeKind.WiFi, "x", 60, false, t0);
            run7.ChangeMade();
            // Called before any reading, ChangeMade must leave the run in its opening state.
            Check("'change made' too early does nothing", run7.State == RunState.Lead, null);

            // baseline run (no change at all)
            string why;
            // true marks a baseline run: 45 s with no change, used to measure the idle draw.
            ExperimentRun base1 = new ExperimentRun(ChangeKind.Other, "baseline", 45, true, t0);
            // Ticks continue until the run ends or 99 ticks have been fed.
            for (int i = 1; base1.Active && i < 100; i++)
            {
                // About 6 W with ±0.2 W jitter at 2% CPU, a quiet machine.
                Tick tk = T(t0.AddSeconds(i * 2), 6 + (rng.NextDouble() - 0.5) * 0.4, 2, false);
                base1.Feed(tk.T, tk.Battery, tk.Activity);
            }
            // why is null on success and holds the refusal reason otherwise.
            double? bw = base1.BaselineWatts(out why);
            // A baseline run yields a baseline but no change result.
            Check("baseline run: 6 W", bw != null && Near(bw, 6, 0.2) && why == null && base1.Result() == null, F(bw));
            ExperimentRun base2 = new ExperimentRun(ChangeKind.Other, "baseline", 45, true, t0);
            for (int i = 1; base2.Active && i < 100; i++)
            {
                // 20–21 W at 40% CPU, far from idle.
                Tick tk = T(t0.AddSeconds(i * 2), 20 + rng.NextDouble(), 40, false);
                base2.Feed(tk.T, tk.Battery, tk.Activity);
            }
            // A busy machine must yield no baseline, and the reason must mention being busy.
            Check("baseline run on a busy PC is refused", base2.BaselineWatts(out why) == null && why.Contains("busy"), why);
        }

        // ---------------- settings reading and advice -----------------------

        static void SettingsRules()
        {
            // the StartupApproved blob: the first byte says it is on
            Check("startup value 02 / 06 on, 03 / 07 / 01 off, missing = on",
                SettingsProbe.StartupIsEnabled(new byte[] { 2, 0 }) && SettingsProbe.StartupIsEnabled(new byte[] { 6 })
                && !SettingsProbe.StartupIsEnabled(new byte[] { 3 }) && !SettingsProbe.StartupIsEnabled(new byte[] { 7 })
                && !SettingsProbe.StartupIsEnabled(new byte[] { 1 }) && SettingsProbe.StartupIsEnabled(null)
                && SettingsProbe.StartupIsEnabled(new byte[0]), null);

            // Expected: 60 for a 144 Hz screen offering 60, 120 and 48 (48 is not chosen), 120 for
            // 165 Hz, and 0 when a 60 Hz screen offers only 59 or 40, or when no other rates are
            // listed.
            Check("lower refresh rate", SettingsAdvisor.LowerRate(144, new[] { 60, 120, 48 }) == 60 &&
                SettingsAdvisor.LowerRate(165, new[] { 120, 144 }) == 120 &&
                SettingsAdvisor.LowerRate(60, new[] { 59, 40 }) == 0 &&
                SettingsAdvisor.LowerRate(120, new int[0]) == 0, null);

            // unknown values are never judged
            List<SettingAdvice> none = SettingsAdvisor.Build(new SettingsState(), true);
            // An empty state must still give all seven advice lines, each neutral and each with a
            // value text and a reason.
            Check("nothing reported: every line says so, none is judged",
                none.Count == 7 && none.All(a => a.Tone == Tone.Neutral && !string.IsNullOrEmpty(a.Value) && !string.IsNullOrEmpty(a.Why)),
                string.Join(",", none.Select(a => a.Tone.ToString())));

            // wasteful settings on a laptop
            SettingsState bad = new SettingsState
            {
                OsBuild = 22631, OnBattery = true, Plan = PowerPlan.HighPerformance,
                Brightness = 100, RefreshHz = 144, OtherRates = new List<int> { 60 },
                ScreenOffSec = 0, SleepSec = 0, SaverPercent = 0, StartupEnabled = 15, StartupTotal = 20
            };
            // On battery, every one of these settings must draw a warning or a bad mark.
            Check("wasteful settings are flagged", SettingsAdvisor.Build(bad, true).All(a => a.Tone == Tone.Warn || a.Tone == Tone.Bad), null);
            // the same values on a desktop: only shown
            Check("same settings on a desktop: shown, not judged", SettingsAdvisor.Build(bad, false).All(a => a.Tone == Tone.Neutral), null);
            // economical settings
            SettingsState good = new SettingsState
            {
                OsBuild = 22631, OnBattery = true, Plan = PowerPlan.Balanced, Mode = PowerMode.BestEfficiency,
                Brightness = 40, RefreshHz = 60, OtherRates = new List<int> { 40 },
                ScreenOffSec = 180, SleepSec = 600, SaverPercent = 30, StartupEnabled = 3, StartupTotal = 8
            };
            // Balanced plan, best efficiency mode, 40% brightness, 60 Hz and short timeouts: every
            // line must be marked good.
            Check("economical settings are all green", SettingsAdvisor.Build(good, true).All(a => a.Tone == Tone.Good), null);

            // every advice button leads to a known page: nothing that was read from a name
            Check("every button opens a known Settings page",
                SettingsAdvisor.Build(bad, true).All(a => SettingsPages.Allowed(a.Uri)) &&
                ChangeInfo.All.All(c => c.Uri == null || SettingsPages.Allowed(c.Uri)) &&
                !SettingsPages.Allowed("https://example.com") && !SettingsPages.Allowed("ms-settings:anything")
                && !SettingsPages.Allowed(null), null);

            // ChangeInfo covers every kind
            Check("all changes are described", ChangeInfo.All.Length == Enum.GetValues(typeof(ChangeKind)).Length
                && ChangeInfo.All.All(c => c.Name.Length > 3 && c.Todo.Length > 10), null);

            // time formats
            Check("time text", SettingsAdvisor.Time(0) == "Never" && SettingsAdvisor.Time(300) == "5 min" && SettingsAdvisor.Time(7200) == "2 h 0 min", SettingsAdvisor.Time(7200));
            // side effects are noticed
            Check("side effects are noticed", SettingsChange.SideEffect(ChangeKind.WiFi, bad, good) != null
                && SettingsChange.SideEffect(ChangeKind.Brightness, good, good) == null
                && SettingsChange.Describe(ChangeKind.Brightness, bad, good) == "100% → 40%"
                && SettingsChange.Unchanged(ChangeKind.Brightness, good, good)
                && SettingsChange.Describe(ChangeKind.Brightness, null, good) == null, null);
        }

        // ---------------- data file -------------------------------------------

        static void Saving()
        {
            // A fresh folder under the temp path, named with a new GUID, so runs never share or
            // overwrite a data file.
            string dir = Path.Combine(Path.GetTempPath(), "lanmelio-extender-selftest-" + Guid.NewGuid().ToString("N"));
            // The finally below deletes the folder even when a check throws.
            try
            {
                // The second argument is false here for every store created in this test.
                Store s = new Store(dir, false);
                s.Load();
                // A missing file loads as empty, with no records and no baseline.
                Check("no file yet: empty", s.Records.Count == 0 && s.Baseline == null, null);
                s.Baseline = new Baseline(6.25, BaselineSource.Measured) { When = new DateTime(2026, 2, 3, 4, 5, 6), Brightness = 50 };
                // The label holds quotes and non-ASCII text to check that escaping survives a save
                // and a load.
                s.Add(new ExperimentRecord { Id = "1", When = new DateTime(2026, 1, 1), Kind = ChangeKind.WiFi,
                    Label = "Wi-Fi \"off\" – тест", Status = ResultStatus.NoClearDifference, BeforeW = 10, AfterW = 9.9, MarginW = 0.4, PhaseSeconds = 60 });
                // This record is newer, so it must load first; its SavedW is derived from 15 −
                // 12.5 = 2.5.
                s.Add(new ExperimentRecord { Id = "2", When = new DateTime(2026, 1, 2), Kind = ChangeKind.Brightness,
                    Label = "b", Change = "80% → 40%", Status = ResultStatus.Saves, BeforeW = 15, AfterW = 12.5, MarginW = 0.3, MinutesPerCharge = 31, PhaseSeconds = 120 });
                // A second store reads the same folder, so the checks see only what was written to
                // disk.
                Store s2 = new Store(dir, false);
                s2.Load();
                // The first record has no minutes per charge and must come back as null, not 0.
                Check("saved and read back, newest first",
                    s2.Records.Count == 2 && s2.Records[0].Id == "2" && Near(s2.Records[0].SavedW, 2.5, 1e-9) &&
                    s2.Records[0].MinutesPerCharge == 31 && s2.Records[1].Label == "Wi-Fi \"off\" – тест" &&
                    s2.Records[1].MinutesPerCharge == null, null);
                // Watts, brightness and source of the baseline must all survive the round trip.
                Check("baseline read back", s2.Baseline != null && Near(s2.Baseline.Watts, 6.25, 1e-9) &&
                    s2.Baseline.Brightness == 50 && s2.Baseline.Source == BaselineSource.Measured, null);
                // Remove must write to disk, because a third store reads the file afresh.
                s2.Remove(s2.Records[0]);
                Store s3 = new Store(dir, false);
                s3.Load();
                Check("removed", s3.Records.Count == 1 && s3.Records[0].Id == "1", null);
                // a damaged file is set aside and the program starts empty
                File.WriteAllText(Path.Combine(dir, "data.json"), "{ broken");
                Store s4 = new Store(dir, false);
                s4.Load();
                // The store must start empty and keep the unreadable file under a separate name
                // instead of deleting it.
                Check("damaged file: starts empty, copy kept", s4.Records.Count == 0 && File.Exists(Path.Combine(dir, "data.json.damaged")), null);
                // a file with bad entries: the good ones survive, nothing is a crash
                s4.Read("{\"experiments\":[{\"kind\":\"Nonsense\",\"status\":\"Saves\",\"when\":\"2026-01-01T00:00:00\",\"beforeW\":10,\"afterW\":9},{\"beforeW\":0},{}, 5],\"baseline\":{\"watts\":-3}}");
                // Only the first entry survives, with its unknown kind mapped to Other, and the
                // negative baseline is dropped.
                Check("damaged entries are skipped", s4.Records.Count == 1 && s4.Records[0].Kind == ChangeKind.Other && s4.Baseline == null, s4.Records.Count.ToString(Inv));
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        // ---------------- demo ----------------------------------------------

        static void DemoData()
        {
            // A fixed seed makes the demo data the same every run.
            DemoSource src = new DemoSource(7);
            PowerMonitor m = new PowerMonitor();
            // 300 demo ticks fill the monitor before its figures are read.
            for (int i = 0; i < 300; i++) m.Add(src.Next());
            Check("demo draw is about 15 W", Near(m.DrawW, 15, 1.3), F(m.DrawW));
            // A saved 7.2 W baseline is set before splitting, so the split uses it instead of
            // estimating one.
            m.Saved = new Baseline(7.2, BaselineSource.Measured);
            SplitResult sp = m.Split(false);
            // The demo's video call program must top the split with more than 4 W for programs,
            // and the parts must add up.
            Check("demo split adds up, the call app leads", Adds(sp) && sp.Rows[0].Exe == "videocall.exe" && sp.AppsW > 4, F(sp.BaselineW) + " + " + F(sp.AppsW) + " + " + F(sp.UnexplainedW));
            List<ExperimentRecord> exps = Demo();
            // Records are expected newest first: keyboard light first, refresh rate second and
            // brightness last.
            Check("demo experiments: brightness and refresh rate save, keyboard light is unclear", exps.Count == 3 &&
                exps[2].Kind == ChangeKind.Brightness && exps[2].Status == ResultStatus.Saves &&
                exps[1].Status == ResultStatus.Saves && exps[0].Status == ResultStatus.NoClearDifference,
                string.Join("; ", exps.Select(r => r.Title + " " + r.Status + " " + F(r.SavedW) + " ± " + F(r.MarginW))));
        }

        static List<ExperimentRecord> Demo()
        {
            // The same canned records the demo mode uses.
            return DemoSource.Experiments();
        }

        // ---------------- robustness ----------------------------------------

        static void Robustness()
        {
            // desktop, no battery
            PowerMonitor m = new PowerMonitor();
            // The first tick has no activity sample at all; the second has one. Neither has a
            // battery.
            DateTime t = new DateTime(2026, 1, 1);
            m.Add(new Tick { T = t, Battery = new BatteryReading() });
            m.Add(new Tick { T = t.AddSeconds(3), Battery = new BatteryReading(), Activity = new ActivitySample { Seconds = 3, LogicalCpus = 8, CpuPercent = 4 } });
            // Without a battery the monitor still has activity, but no draw, no time left, no
            // watts in the split and no baseline.
            Check("desktop without a battery: activity, no watts, no time left",
                m.HasActivity && m.DrawW == null && m.TimeLeft == null && m.Split(false).TotalW == null && m.BaselineWatts == null, null);
            // a charger appears: the draw is not shown as use
            PowerMonitor m2 = new PowerMonitor();
            // 25 ticks 3 s apart at 10 W, 20% CPU, on battery.
            for (int i = 0; i < 25; i++) m2.Add(T(t.AddSeconds(i * 3), 10, 20, false));
            // The charger tick comes 8 s after the last one, so the gap alone would not explain a
            // reset.
            m2.Add(T(t.AddSeconds(80), 10, 20, true));
            // Going on AC must clear the history as well as the draw, so earlier battery watts
            // never reach a split.
            Check("charger plugged in: the watts of the last minute are dropped", m2.Split(false).TotalW == null && m2.History.Count == 0, null);
            // empty reports do not crash
            string rep = Report.Text(m, new SettingsState(), new List<ExperimentRecord>(), null, false, null);
            // A report built from the battery-less monitor, an empty settings state and no records
            // must still say there is no laptop battery.
            Check("report without data: no crash, no battery said", rep.Contains("No laptop battery"), null);
        }

        // Reads what the sensors give for the given number of seconds and writes
        // the averages, the busiest programs and the settings advice to a file.
        public static int Dump(string path, int seconds)
        {
            // Collects the text for the output file. Unlike Run, this reads live sensors, so its
            // numbers vary between runs.
            StringBuilder lines = new StringBuilder();
            using (LiveSource src = new LiveSource())
            using (Process me = Process.GetCurrentProcess())
            {
                // Two readings a second apart are taken and discarded before timing starts, so the
                // measured ticks that follow are not the first ones.
                src.Next();
                Thread.Sleep(1000);
                src.Next();
                // The program's own CPU time at the start, used below to report its cost.
                TimeSpan cpu0 = me.TotalProcessorTime;
                // No draw is passed to the window, so the average covers activity only.
                ActivityWindow window = new ActivityWindow(0);
                DateTime start = DateTime.UtcNow;
                lines.AppendLine("from " + start.ToString("o", Inv));
                double totalCostMs = 0;
                int steps = 0;
                DateTime stop = start.AddSeconds(seconds);
                while (DateTime.UtcNow < stop)
                {
                    // Waits up to 3 s, never past the stop time and never less than 1 ms, so the
                    // final tick lands close to the end.
                    Thread.Sleep((int)Math.Max(1, Math.Min(3000, (stop - DateTime.UtcNow).TotalMilliseconds)));
                    // Only the call to Next is timed, to show what one sampling step costs.
                    Stopwatch sw = Stopwatch.StartNew();
                    Tick tick = src.Next();
                    totalCostMs += sw.Elapsed.TotalMilliseconds;
                    steps++;
                    window.Add(tick.T, tick.Activity, null);
                    // The battery state is written once, from the last tick.
                    if (DateTime.UtcNow >= stop)
                        lines.AppendLine("battery found " + tick.Battery.Found + ", on AC " + tick.Battery.OnAc);
                }
                // Refresh makes TotalProcessorTime current before the cost is worked out.
                me.Refresh();
                lines.AppendLine("to " + DateTime.UtcNow.ToString("o", Inv));
                ActivityAverage avg = window.Average();
                AppNames names = new AppNames();
                // Points are scored before sorting, so the top 25 are by points, not by CPU alone.
                PowerSplit.Score(avg);
                List<AppRow> top = avg.Rows.OrderByDescending(r => r.Points).Take(25).ToList();
                // Display names are looked up only for the rows that will be printed.
                names.Apply(top);
                lines.AppendLine("administrator " + new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator));
                // Own CPU: milliseconds of CPU per second of window divided by processors and by
                // 10 gives a percent. Example: 30 ms over 10 s on 4 CPUs is 30 / 10 / 4 / 10 =
                // 0.075%. The 0.1 s floor prevents dividing by zero.
                lines.AppendLine("method " + src.Reader.Method + ", GPU counters " + src.Reader.HasGpuCounters +
                                 ", step cost " + (totalCostMs / Math.Max(1, steps)).ToString("0.0", Inv) +
                                 " ms, own CPU " + ((me.TotalProcessorTime - cpu0).TotalMilliseconds /
                                   Math.Max(0.1, avg.Seconds) / Environment.ProcessorCount / 10d).ToString("0.000", Inv) + "% of the PC");
                lines.AppendLine(string.Format(Inv,
                    "seconds {0:0.00}, CPU {1:0.00}%, unlisted {2:0.00}%, GPU {3}, disk busy {4}, disk {5}",
                    avg.Seconds, avg.Cpu, avg.UnlistedCpu, F(avg.Gpu), F(avg.DiskBusy), F(avg.DiskBytesPerSec)));
                // Semicolon-separated header matching the columns written below.
                lines.AppendLine("exe;cpu_seconds;cpu_percent;gpu;render;video;io_per_s;processes;name;system;own");
                // CPU seconds are rebuilt from the percent: 10% on 4 processors over 60 s is 0.1 ×
                // 4 × 60 = 24 s.
                foreach (AppRow r in top)
                    lines.AppendLine(string.Format(Inv, "{0};{1:0.000};{2:0.000};{3:0.00};{4:0.00};{5:0.00};{6:0};{7};{8};{9};{10}",
                        r.Exe, r.Cpu / 100 * Environment.ProcessorCount * avg.Seconds, r.Cpu, r.Gpu, r.GpuRender, r.GpuVideo,
                        r.IoPerSec, r.Processes, r.Name, r.System, r.Own));
                // The settings are read for the machine's OS build and judged as a laptop (true),
                // whatever this machine is.
                SettingsState ss = SettingsProbe.Read(MachineInfo.Collect().OsBuild, false);
                lines.AppendLine("settings:");
                foreach (SettingAdvice a in SettingsAdvisor.Build(ss, true))
                    lines.AppendLine("  " + a.Tone + " | " + a.Title + " | " + a.Value + " | " + a.Why);
                // Raw values behind the advice, for comparison with the advice lines above.
                lines.AppendLine("plan " + ss.Plan + ", mode " + ss.Mode + ", internal screen " + ss.InternalScreen + ", other rates " + string.Join(",", ss.OtherRates));
            }
            // Written only after sampling has finished, as UTF-8 without a byte order mark.
            File.WriteAllText(path, lines.ToString(), new UTF8Encoding(false));
            // Always 0, because no check is made here.
            return 0;
        }
    }
}
