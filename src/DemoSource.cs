/*
 * Simulates a draining laptop battery and the app activity behind it. Each Next moves a private
 * clock two seconds, derives every app's load from two sine waves and random noise, adds screen
 * and device power set by the pretended settings and the last applied change, smooths the total
 * into a reported rate and subtracts the energy used. ChangeMade and Restore alter that state
 * under the same lock as Next, so a tick sees a change whole or not at all. Experiments and
 * Simulate drive fresh, fixed-seed instances through whole measurements.
 */
using System;
using System.Collections.Generic;

namespace LanmeLio.Extender
{
    /// <summary>
    /// Pretends to be a battery that drains, so the app can be looked at without one.
    /// A real run fakes the clock too, so it ends in a matter of seconds.
    /// </summary>
    sealed class DemoSource : ISource
    {
        readonly Random rng;
        DateTime clock;
        double energyMWh;
        double noise;
        double gauge;
        int step;
        /// <summary>
        /// The change last passed to ChangeMade, or null after Restore; Next reads it to scale app
        /// load and subtract device power.
        /// </summary>
        ChangeKind? applied;
        readonly object sync = new object();
        bool first = true;

        public const double DesignWh = 56.0;
        public const double FullWh = 39.8;
        public const int WarmUpTicks = 10;
        public const double StepSeconds = 2.0;

        readonly DemoApp[] apps =
        {
            new DemoApp { Exe = "videocall.exe", Name = "Video call app", Cpu = 6.2, Render = 3.0, Video = 14.0, IoMb = 0.4, Watts = 3.0, Processes = 6, Phase = 0.4 },
            new DemoApp { Exe = "browser.exe", Name = "Web browser", Cpu = 5.4, Render = 4.4, Video = 3.0, IoMb = 1.1, Watts = 2.7, Processes = 23, Phase = 2.1 },
            new DemoApp { Exe = "gamelauncher.exe", Name = "Game launcher", Cpu = 1.9, Render = 1.0, Video = 0, IoMb = 0.6, Watts = 0.85, Processes = 5, Phase = 1.3 },
            new DemoApp { Exe = "dwm.exe", Name = "Desktop window manager", System = true, Cpu = 0.6, Render = 1.8, Watts = 0.45, Processes = 1, Phase = 3.0 },
            new DemoApp { Exe = "antivirus.exe", Name = "Antivirus", System = true, Cpu = 0.7, IoMb = 1.6, Watts = 0.3, Processes = 1, Phase = 4.4 },
            new DemoApp { Exe = "musicplayer.exe", Name = "Music player", Cpu = 0.5, Render = 0.3, IoMb = 0.1, Watts = 0.2, Processes = 4, Phase = 5.1 },
            new DemoApp { Exe = "cloudsync.exe", Name = "Cloud file sync", Cpu = 0.4, IoMb = 0.9, Watts = 0.18, Processes = 2, Phase = 0.9 },
            new DemoApp { Exe = "svchost.exe", Name = "Windows services", System = true, Cpu = 0.4, IoMb = 0.2, Watts = 0.15, Processes = 78, Phase = 2.8 },
            new DemoApp { Exe = "batterylifeextender.exe", Name = "Battery Life Extender", Cpu = 0.2, Render = 0.1, Watts = 0.08, Processes = 1, Phase = 1.8 },
            new DemoApp { Exe = "explorer.exe", Name = "Windows desktop and File Explorer", System = true, Cpu = 0.1, Watts = 0.05, Processes = 1, Phase = 3.7 },
        };

        const int LogicalCpus = 8;
        const double GpuIdle = 14.0;
        const double DiskBusyAverage = 3.0;
        const double DiskRandom = 2.0;
        const double DiskBytesPerSec = 2400000;
        const double UnlistedCpuShare = 0.0025;
        const double UiWatts = 2.2;
        const double WattsPerPercentBrightness = 0.05;
        const double RefreshWatts = 0.95;
        const int RefreshLowHz = 61;
        const double KeyboardWatts = 0.06;
        const double UsbWatts = 0.7;
        const double BluetoothWatts = 0.03;
        const double WifiWatts = 0.35;
        const double SaverWatts = 0.9;
        const double BatterySaverScale = 0.85;
        const double PowerModeScale = 0.9;
        const double LoadCentre = 1;
        const double SystemFloor = 0.4;
        const double RestBackground = 0.01;
        const double NoiseDecay = 0.6;
        const double NoiseStep = 0.55;
        const double NoiseCenter = 0.5;
        const double GaugeKeepNew = 0.35;
        const double EnergyFloorMWh = 800.0;

        public DemoSource(int seed)
        {
            rng = new Random(seed);
            // The fake clock starts eleven minutes back; at two seconds a tick it reaches the
            // present after 330 ticks.
            clock = DateTime.Now.AddMinutes(-11);
            // Starts at 68% of full: 39.8 Wh gives 27064 mWh.
            energyMWh = FullWh * 1000.0 * 0.68;
            Settings = new SettingsState
            {
                OsBuild = 22631, OnBattery = true, Plan = PowerPlan.Balanced, Mode = PowerMode.Balanced,
                Brightness = 80, RefreshHz = 120, OtherRates = new List<int> { 60 },
                InternalScreen = true, ScreenOffSec = 600, SleepSec = 900, SaverPercent = 20,
                StartupEnabled = 11, StartupTotal = 17,
            };
        }

        public SettingsState Settings { get; private set; }
        public DateTime Clock { get { return clock; } }
        /// <summary>
        /// minimized is ignored. If Next is polled at this interval, a measurement runs the fake
        /// clock ten times faster than real time (2 s per 200 ms), otherwise at real speed.
        /// </summary>
        public int IntervalMs(bool measuring, bool minimized) { return measuring ? 200 : 2000; }

        public void Presets(AppNames names)
        {
            foreach (var a in apps) names.Preset(a.Exe, a.Name, a.System);
        }

        /// <summary>Applies the change to the pretended settings and to the pretended power draw.</summary>
        public void ChangeMade(ChangeKind kind)
        {
            lock (sync)
            {
                applied = kind;
                var s = Settings.Clone();
                // Brightness drops 40 points with a floor of 20: 80 becomes 40, 50 becomes 20, an
                // unknown value counts as 80. Each call lowers it again.
                if (kind == ChangeKind.Brightness) s.Brightness = Math.Max(20, (s.Brightness ?? 80) - 40);
                else if (kind == ChangeKind.RefreshRate) s.RefreshHz = 60;
                else if (kind == ChangeKind.PowerMode) s.Mode = PowerMode.BestEfficiency;
                Settings = s;
            }
        }

        /// <summary>Turns the activity of all apps but the system and this one almost off.</summary>
        public bool Quiet { get; set; }

        public void Restore()
        {
            lock (sync)
            {
                applied = null;
                Quiet = false;
                var s = Settings.Clone();
                s.Brightness = 80;
                s.RefreshHz = 120;
                s.Mode = PowerMode.Balanced;
                Settings = s;
            }
        }

        public Tick Next()
        {
            lock (sync)
            {
                var tick = new Tick();
                clock = clock.AddSeconds(StepSeconds);
                // t is fake seconds since construction, 2 on the first tick and 20 on the tenth;
                // it drives the sine waves.
                var t = (step += 1) * StepSeconds;
                double scale;
                // PowerMode scales all app load and the GPU floor to 0.9 and BatterySaver to 0.85;
                // other changes leave them at 1.
                if (applied.HasValue && applied.Value == ChangeKind.PowerMode) scale = PowerModeScale;
                else scale = applied.HasValue && applied.Value == ChangeKind.BatterySaver ? BatterySaverScale : 1.0;

                var act = new ActivitySample { Seconds = StepSeconds, LogicalCpus = LogicalCpus };
                double appTotal = 0, cpu = 0, gpu = 0;
                foreach (var a in apps)
                {
                    // Load around 1: a slow wave (±0.03, period about 145 s), a faster one (±0.09,
                    // about 19.5 s) and noise of ±0.15, so p stays within 0.73 to 1.27. Phase
                    // keeps the apps out of step.
                    var p = LoadCentre + 0.03 * Math.Sin(t / 23.0 + a.Phase * 3) + 0.09 * Math.Sin(t / 3.1 + a.Phase) + (rng.NextDouble() - NoiseCenter) * 0.3;
                    if (applied.HasValue && applied.Value == ChangeKind.CloseApp && a.Exe == "gamelauncher.exe") p = 0;
                    // In quiet mode system apps and this app keep 40% of their load, every other
                    // app 1%.
                    if (Quiet) p *= a.System || a.Exe.StartsWith("batterylife", StringComparison.Ordinal) ? SystemFloor : RestBackground;
                    p *= scale;
                    // Cpu is a share of the whole machine: the browser's 5.4 at p = 1 gives 5.4 /
                    // 100 × 8 × 2 = 0.864 CPU-seconds per tick, and its IoMb of 1.1 gives 2.2 MB.
                    var u = new AppUse
                    {
                        CpuSeconds = a.Cpu * p / 100.0 * LogicalCpus * StepSeconds,
                        GpuRender = a.Render * p,
                        GpuVideo = a.Video * p,
                        IoBytes = a.IoMb * p * 1000000 * StepSeconds,
                        Processes = a.Processes,
                    };
                    u.Gpu = Math.Max(u.GpuRender, u.GpuVideo);
                    act.Apps[a.Exe] = u;
                    appTotal += a.Watts * p;
                    cpu += a.Cpu * p;
                    gpu += u.GpuRender;
                }
                // A fixed 0.0025 × 8 × 2 = 0.04 CPU-seconds per tick for processes outside the
                // list.
                act.UnlistedCpuSeconds = UnlistedCpuShare * LogicalCpus * StepSeconds;
                act.CpuPercent = cpu + 0.25;
                // Outside quiet mode the GPU never reads below 14% times the change factor, e.g.
                // 12.6% under PowerMode.
                act.GpuPercent = Quiet ? gpu : Math.Max(gpu, GpuIdle * scale);
                act.DiskBusy = DiskBusyAverage + rng.NextDouble() * DiskRandom;
                act.DiskBytesPerSec = DiskBytesPerSec;

                var s = Settings;
                // Screen power is 2.2 W plus 0.05 W per brightness percent, 6.2 W at 80% and 4.2 W
                // at 40%; above 61 Hz adds 0.95 W, so 120 Hz counts and 60 Hz does not. With
                // default settings and every app at p = 1 (7.96 W), the total is about 15.1 W.
                var watts = UiWatts + WattsPerPercentBrightness * (s.Brightness ?? 80);
                if (s.RefreshHz.HasValue && s.RefreshHz.Value > RefreshLowHz) watts += RefreshWatts;
                if (applied.HasValue && applied.Value == ChangeKind.KeyboardLight) watts -= KeyboardWatts;
                if (applied.HasValue && applied.Value == ChangeKind.UsbDevice) watts -= UsbWatts;
                if (applied.HasValue && applied.Value == ChangeKind.Bluetooth) watts -= BluetoothWatts;
                if (applied.HasValue && applied.Value == ChangeKind.WiFi) watts -= WifiWatts;
                if (applied.HasValue && applied.Value == ChangeKind.BatterySaver) watts -= SaverWatts;
                // Noise carries over between ticks: 60% of the last value plus a fresh ±0.275 W.
                noise = noise * NoiseDecay + (rng.NextDouble() - NoiseCenter) * NoiseStep;
                watts += appTotal + noise;

                // The reported rate follows watts with exponential smoothing; while gauge is still
                // 0 it takes watts directly. Example: gauge 15, watts 13 gives 15 + (−2) × 0.35 =
                // 14.3.
                gauge = gauge <= 0 ? watts : gauge + (watts - gauge) * GaugeKeepNew;
                // Watts × 2 s is joules and 3.6 J is one mWh, so 15 W drains about 8.3 mWh a tick;
                // the floor keeps the charge above zero.
                energyMWh = Math.Max(EnergyFloorMWh, energyMWh - watts * StepSeconds / 3.6);
                // Remaining is rounded to 10 mWh and the rate to 10 mW, negated for discharge: a
                // gauge of 15.113 W gives −15110 mW. The percent is against 39.8 Wh, 68 at the
                // start.
                tick.Battery = new BatteryReading
                {
                    Found = true, Packs = 1, OnAc = false,
                    RemainingMWh = (long)(Math.Round(energyMWh / 10) * 10),
                    FullMWh = (long)(FullWh * 1000), HealthFullMWh = (long)(FullWh * 1000), DesignMWh = (long)(DesignWh * 1000),
                    RateMW = -(long)(Math.Round(gauge * 100) * 10),
                    VoltageMV = 11420, Cycles = 512,
                    WindowsPercent = Math.Round(energyMWh * 100.0 / (FullWh * 1000)),
                };
                tick.T = clock;
                // The first tick carries no activity sample; every later one does.
                tick.Activity = first ? null : act;
                first = false;
                return tick;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// One app's model at load 1: Cpu is percent of all CPUs, Render and Video GPU percent,
        /// IoMb megabytes per second, Watts its power; Phase offsets its waves.
        /// </summary>
        sealed class DemoApp
        {
            public string Exe, Name;
            public bool System;
            public double Cpu, Render, Video, IoMb, Watts;
            public int Processes;
            public double Phase;
        }

        // --- experiments ------------------------------------------------------

        /// <summary>A few measurements for the summary screen, most recent first.</summary>
        public static List<ExperimentRecord> Experiments()
        {
            // Three one-minute runs with seeds 41 to 43, nine minutes apart from 18:12 two days
            // back; inserting each at the front puts the latest first.
            var list = new List<ExperimentRecord>();
            var kinds = new[] { ChangeKind.Brightness, ChangeKind.RefreshRate, ChangeKind.KeyboardLight };
            const double Minute = 60.0;
            const int MinutesApart = 9;
            var when = DateTime.Today.AddDays(-2).AddHours(18).AddMinutes(12);
            for (int i = 0; i < kinds.Length; i++)
            {
                ExperimentRun run;
                var rec = Simulate(kinds[i], Minute, 41 + i, when.AddMinutes(i * MinutesApart), out run);
                list.Insert(0, rec);
            }
            return list;
        }

        /// <summary>
        /// Runs one experiment by itself on a fresh demo source, at the demo's clock, and records it.
        /// </summary>
        public static ExperimentRecord Simulate(ChangeKind kind, double phaseSeconds, int seed, DateTime when, out ExperimentRun run)
        {
            var source = new DemoSource(seed);
            var before = source.Settings;
            // Warm-up lets noise and gauge settle and uses up the first tick, which has no
            // activity.
            for (int i = 0; i < WarmUpTicks; i++) source.Next();
            run = new ExperimentRun(kind, ChangeInfo.Of(kind).Name, phaseSeconds, false, source.Clock);
            run.SettingsBefore = before;
            // Runs until ExperimentRun stops being active; whenever a fed tick leaves it in the
            // Change state, the change is applied to the source and reported to the run, so the
            // next tick reflects it.
            while (run.Active)
            {
                var t = source.Next();
                run.Feed(t.T, t.Battery, t.Activity);
                if (run.State == RunState.Change)
                {
                    source.ChangeMade(kind);
                    run.ChangeMade();
                }
            }
            run.SettingsAfter = source.Settings;
            // The settings line compares those captured before warm-up with the final ones, and
            // when is passed in place of the fake clock.
            return ExperimentRecord.From(run, run.Result(), SettingsChange.Describe(kind, before, source.Settings), when);
        }
    }
}
