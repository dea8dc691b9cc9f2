using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanmeLio.Extender
{
    // One measuring run, as a state machine that the UI timer pushes samples into.
    internal sealed class ExperimentRun
    {
        // The first seconds of a run are not measured, and neither is the settling time after the
        // change is made: screens take a moment to dim and the settings take effect.
        public const double LeadSeconds = 6;
        /// <summary>
        /// SettleSeconds is also the longest allowed gap between ticks while measuring, so changing
        /// it also changes sleep detection.
        /// </summary>
        public const double SettleSeconds = 20;

        DateTime phaseStart;
        /// <summary>
        /// This is the time of the latest Feed. Progress, SecondsLeft and ChangeMade all use it
        /// rather than the clock, so they move only when samples arrive.
        /// </summary>
        DateTime last;
        /// <summary>
        /// The battery saver state seen during the lead-in. Every later reading is compared against
        /// it.
        /// </summary>
        bool saver;

        public ExperimentRun(ChangeKind kind, string label, double phaseSeconds, bool onlyBefore, DateTime now)
        {
            Kind = kind;
            Label = label;
            PhaseSeconds = phaseSeconds;
            OnlyBefore = onlyBefore;
            Started = now;
            phaseStart = last = now;
            State = RunState.Lead;
            Before = new List<PhasePoint>();
            After = new List<PhasePoint>();
        }

        public ChangeKind Kind { get; private set; }
        public string Label { get; private set; }
        public double PhaseSeconds { get; private set; }
        public bool OnlyBefore { get; private set; }
        public DateTime Started { get; private set; }
        public RunState State { get; private set; }
        public List<PhasePoint> Before { get; private set; }
        public List<PhasePoint> After { get; private set; }
        public string StopReason { get; private set; }
        public double? FullWh { get; private set; }

        // What the settings were and have become, for putting back afterwards.
        public SettingsState SettingsBefore { get; set; }
        public SettingsState SettingsAfter { get; set; }

        public bool Active { get { return State != RunState.Done && State != RunState.Stopped; } }

        public double Progress
        {
            get
            {
                double len = PhaseLength;
                return len <= 0 ? 0 : Math.Max(0, Math.Min(1, (last - phaseStart).TotalSeconds / len));
            }
        }

        public double SecondsLeft { get { return Math.Max(0, PhaseLength - (last - phaseStart).TotalSeconds); } }

        double PhaseLength
        {
            get
            {
                switch (State)
                {
                    case RunState.Lead: return LeadSeconds;
                    case RunState.Settle: return SettleSeconds;
                    case RunState.Before:
                    case RunState.After: return PhaseSeconds;
                    default: return 0;
                }
            }
        }

        public void Stop(string reason)
        {
            // Once the run is finished or stopped, later calls are ignored and the first reason is
            // kept.
            if (!Active) return;
            State = RunState.Stopped;
            StopReason = reason;
        }

        public void ChangeMade()
        {
            // Settling counts from the last tick, not from when the user acted. In any other state
            // this does nothing.
            if (State == RunState.Change) Enter(RunState.Settle, last);
        }

        void Enter(RunState s, DateTime t) { State = s; phaseStart = t; }

        public void Feed(DateTime t, BatteryReading b, ActivitySample a)
        {
            if (!Active) return;

            double gap = (t - last).TotalSeconds;
            last = t;

            if (!b.Found) { Stop("The battery is no longer reported."); return; }
            // An unknown charger state stops the run just like a plugged-in one.
            if (b.OnAc == true || b.OnAc == null) { Stop("The charger was plugged in. Unplug it and start again."); return; }

            // A wait between two timer ticks this long is not a sample, it is the machine having been
            // away: sleeping, or too busy to run anything. While waiting for the change to be made, or
            // during the lead-in, a long wait is expected and does not count.
            if (gap > SettleSeconds && State != RunState.Change && State != RunState.Lead)
            {
                Stop("The laptop paused for " + Math.Round(gap).ToString(CultureInfo.InvariantCulture) + " seconds (sleep?). Start again.");
                return;
            }

            // This keeps the latest reported full capacity, converted from mWh to Wh. A reading
            // without it keeps the previous value.
            if (b.FullMWh.HasValue) FullWh = b.FullMWh.Value / 1000.0;

            // The saver state is captured during the lead-in and then held. Change kinds that may
            // switch battery saver themselves are exempt from this check.
            if (State == RunState.Lead) saver = b.Saver;
            else if (b.Saver != saver && Kind != ChangeKind.BatterySaver && Kind != ChangeKind.PowerMode && Kind != ChangeKind.Other)
            {
                // Battery saver switching by itself changes the draw, which would otherwise be credited to the change.
                Stop("Battery saver turned " + (b.Saver ? "on" : "off") + " during the measurement, which changes the draw by itself. Start again.");
                return;
            }

            double at = (t - phaseStart).TotalSeconds;
            switch (State)
            {
                case RunState.Lead:
                    // The tick that ends a lead-in or settle is not recorded. The next phase
                    // starts at that tick's time, so its first point has a positive T.
                    if (at >= LeadSeconds) Enter(RunState.Before, t);
                    break;
                case RunState.Settle:
                    if (at >= SettleSeconds) Enter(RunState.After, t);
                    break;
                case RunState.Before:
                    // The sample that reaches PhaseSeconds is recorded before switching, so each
                    // phase's last point is at or past PhaseSeconds.
                    Before.Add(Point(at, b, a));
                    // A baseline-only run ends here and never enters the Change or After states.
                    if (at >= PhaseSeconds) Enter(OnlyBefore ? RunState.Done : RunState.Change, t);
                    break;
                case RunState.After:
                    After.Add(Point(at, b, a));
                    if (at >= PhaseSeconds) Enter(RunState.Done, t);
                    break;
            }
        }

        static PhasePoint Point(double at, BatteryReading b, ActivitySample a)
        {
            PhasePoint p = new PhasePoint();
            p.T = at;
            p.Watts = b.DrawW;
            p.MWh = b.RemainingMWh;
            // Without an activity sample, CPU and graphics stay at their defaults. Missing
            // graphics load counts as 0.
            if (a != null) { p.Cpu = a.CpuPercent; p.Gpu = a.GpuPercent ?? 0; }
            return p;
        }

        public ExperimentResult Result()
        {
            // This is null until both phases are measured, and always null for baseline-only runs.
            if (State != RunState.Done || OnlyBefore) return null;
            return ExperimentMath.Compare(
                ExperimentMath.Analyze(Before, PhaseSeconds),
                ExperimentMath.Analyze(After, PhaseSeconds),
                ChangeInfo.Of(Kind).ChangesActivity,
                FullWh);
        }

        // Used when only a baseline is wanted. Refused when the machine was not idle, because a number
        // taken then is used later as the "before" side of comparisons made at other times.
        public double? BaselineWatts(out string problem)
        {
            problem = null;
            PhaseStats s = ExperimentMath.Analyze(Before, PhaseSeconds);
            if (!s.MeanW.HasValue) { problem = "The battery gave too few power readings."; return null; }
            // These limits are absolute levels, not differences between phases: 8% CPU, 15%
            // graphics.
            if (s.Cpu > 8 || s.Gpu > 15) { problem = "The PC was too busy for a baseline (CPU " + s.Cpu.ToString("0", CultureInfo.InvariantCulture) + "%, graphics " + s.Gpu.ToString("0", CultureInfo.InvariantCulture) + "%). Close or pause your apps and try again."; return null; }
            return s.MeanW;
        }
    }
}
