using System;
using System.Collections.Generic;

namespace LanmeLio.Extender {
    // One window of use, per program.
    internal sealed class AppUse { public double CpuSeconds; public double IoBytes; public double Gpu; public double GpuRender, GpuVideo; public int Processes; }

    // What the system was doing over one sampling window, keyed by program name.
    internal sealed class ActivitySample {
        /// <summary>
        /// Program names compare case-insensitively, so names differing only in case share one
        /// entry.
        /// </summary>
        public ActivitySample() { Apps = new Dictionary<string, AppUse>(StringComparer.OrdinalIgnoreCase); }
        public double Seconds { get; set; }
        public int LogicalCpus { get; set; }
        public double CpuPercent { get; set; }
        public double? GpuPercent { get; set; }
        public double? DiskBusy { get; set; }
        public double? DiskBytesPerSec { get; set; }
        public double UnlistedCpuSeconds { get; set; }
        public Dictionary<string, AppUse> Apps { get; private set; }
    }
}
