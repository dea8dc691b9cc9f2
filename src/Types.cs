using System;

namespace LanmeLio.Extender
{
    /// <summary>The four pages, in the nav's order: the nav index is cast to View.</summary>
    internal enum View { Apps, Settings, Measure, Wear }

    /// <summary>The changes that can be measured, one per entry of ChangeInfo.All. Saved by name.</summary>
    internal enum ChangeKind { Brightness, RefreshRate, PowerMode, BatterySaver, CloseApp, KeyboardLight, UsbDevice, Bluetooth, WiFi, DarkColors, Other }

    /// <summary>What a measurement showed. Saved by name.</summary>
    internal enum ResultStatus { Saves, CostsMore, NoClearDifference, ActivityChanged, NeedsLonger }

    internal enum RunState { Lead, Before, Change, Settle, After, Done, Stopped }

    internal enum BaselineSource { Estimated, QuietMoments, Measured }

    /// <summary>The power mode (slider) of the active plan. Unknown until read.</summary>
    internal enum PowerMode { Unknown, BestEfficiency, Balanced, BestPerformance }

    /// <summary>The active power plan. Unknown until read.</summary>
    internal enum PowerPlan { Unknown, Balanced, HighPerformance, PowerSaver, Other }

    /// <summary>Where the ticks come from: this PC, the demo laptop or the fake battery.</summary>
    internal interface ISource : IDisposable
    {
        int IntervalMs(bool measuring, bool minimized);
        Tick Next();
    }

    /// <summary>One process in one snapshot.</summary>
    internal sealed class ProcSnap
    {
        public int Pid;
        /// <summary>Creation time (FILETIME), so a reused process ID is told apart.</summary>
        public long Create;
        /// <summary>Kernel and user time in 100 ns units.</summary>
        public long Cpu100ns;
        /// <summary>Bytes read and written.</summary>
        public long IoBytes;
        /// <summary>Lower-case image name.</summary>
        public string Exe;
    }
}
