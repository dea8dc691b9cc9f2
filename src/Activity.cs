using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace LanmeLio.Extender
{
    /// <summary>One app's rate over the averaging window, ready for display.</summary>
    internal sealed class AppRow
    {
        public string Exe { get; set; }
        public string Name { get; set; }
        public bool System { get; set; }
        public bool Own { get; set; }
        public double Cpu { get; set; }
        public double Gpu { get; set; }
        public double GpuRender { get; set; }
        public double GpuVideo { get; set; }
        public double IoPerSec { get; set; }
        public int Processes { get; set; }
        public double Points { get; set; }
        public double Share { get; set; }
        public double? Watts { get; set; }
    }

    internal sealed class ActivityAverage
    {
        public double Seconds { get; set; }
        public double Cpu { get; set; }
        public double? Gpu { get; set; }
        public double? DiskBusy { get; set; }
        public double? DiskBytesPerSec { get; set; }
        public double UnlistedCpu { get; set; }
        public double? DrawW { get; set; }
        public List<AppRow> Rows { get; private set; }

        public ActivityAverage()
        {
            Rows = new List<AppRow>();
        }
    }

    /// <summary>
    /// Time-weighted average over the last N seconds of samples. Each sample is one
    /// polling gap, so its own Seconds is the weight — the three-second gap after a
    /// resume counts for three seconds, not one.
    /// </summary>
    internal sealed class ActivityWindow
    {
        private readonly double seconds;

        private sealed class Entry
        {
            public DateTime T;
            public ActivitySample A;
            public double? Watts;
        }

        private readonly List<Entry> entries = new List<Entry>();

        public ActivityWindow(double seconds) { this.seconds = seconds; }

        public void Clear()
        {
            entries.Clear();
            totals.Clear();
            sec = cpuPct = gpuPct = gpuSec = disk = diskBytes = diskSec = unlisted = wattSec = wattTime = 0;
        }

        public void Add(DateTime t, ActivitySample a, double? watts)
        {
            // A null sample or one with no positive duration is dropped, because it carries no
            // weight and a negative one would subtract from every total.
            if (a == null || a.Seconds <= 0) return;
            if (seconds <= 0)
            {
                // Window off: average everything since the monitor started.
                Accumulate(a, watts);
                return;
            }
            entries.Add(new Entry { T = t, A = a, Watts = watts });
            // Age is measured from the newest sample's time, not the clock, so the sample just
            // added is always kept. Anything exactly one window old is dropped.
            entries.RemoveAll(e => (t - e.T).TotalSeconds >= seconds);
        }

        private double sec, cpuPct, gpuPct, gpuSec, disk, diskBytes, diskSec, unlisted;
        private double wattSec, wattTime;
        private readonly Dictionary<string, Total> totals = new Dictionary<string, Total>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at 1 and is never allowed below 1, so the per-core division in Average cannot
        /// divide by zero. It takes the core count of the last sample accumulated.
        /// </summary>
        private int logicalCpus = 1;

        private sealed class Total
        {
            public double Cpu, Io, Gpu, Render, Video;
            public int Processes;
        }

        private void Accumulate(ActivitySample a, double? watts)
        {
            double w = a.Seconds;
            logicalCpus = Math.Max(1, a.LogicalCpus);
            sec += w;
            cpuPct += a.CpuPercent * w;
            if (a.GpuPercent.HasValue) { gpuPct += a.GpuPercent.Value * w; gpuSec += w; }
            if (a.DiskBusy.HasValue)
            {
                // Busy and throughput must be averaged over the same sub-windows, or a
                // sample that has one and not the other skews the pair.
                disk += a.DiskBusy.Value * w;
                diskBytes += (a.DiskBytesPerSec ?? 0) * w;
                diskSec += w;
            }
            // Already a count of CPU seconds for the whole gap, so it is summed as it is, not
            // weighted.
            unlisted += a.UnlistedCpuSeconds;
            // Only weight the draw by the seconds that actually carried a reading,
            // so gaps without a battery figure do not dilute the average.
            if (watts.HasValue) { wattSec += watts.Value * w; wattTime += w; }
            foreach (var kv in a.Apps)
            {
                Total t;
                if (!totals.TryGetValue(kv.Key, out t)) totals[kv.Key] = t = new Total();
                // CPU seconds and I/O bytes are totals for the gap, so they are summed unweighted.
                // The GPU figures below are rates, so they are multiplied by the gap length.
                t.Cpu += kv.Value.CpuSeconds;
                t.Io += kv.Value.IoBytes;
                t.Gpu += kv.Value.Gpu * w;
                t.Render += kv.Value.GpuRender * w;
                t.Video += kv.Value.GpuVideo * w;
                // Overwritten, not summed: the row shows the process count from the last sample
                // that listed the app.
                t.Processes = kv.Value.Processes;
            }
        }

        /// <summary>
        /// Rebuild from what is in the window now. Reaccumulating from the raw
        /// samples keeps the average exact rather than subtracting jagged buckets as
        /// they leave the far edge.
        /// </summary>
        public ActivityAverage Average()
        {
            // With the window off there are no entries, and the running totals are already the
            // answer.
            if (seconds > 0)
            {
                // Copy before Clear, which empties the entry list as well as the totals.
                var keep = entries.ToList();
                Clear();
                entries.AddRange(keep);
                foreach (var e in keep) Accumulate(e.A, e.Watts);
            }

            var avg = new ActivityAverage { Seconds = sec };
            // An empty window returns Seconds = 0 with zero or null figures, rather than dividing
            // by zero.
            if (sec <= 0) return avg;

            avg.Cpu = cpuPct / sec;
            if (gpuSec > 0) avg.Gpu = gpuPct / gpuSec;
            if (diskSec > 0)
            {
                avg.DiskBusy = disk / diskSec;
                avg.DiskBytesPerSec = diskBytes / diskSec;
            }
            // CPU seconds are per core, so use percent of the whole machine —
            // same basis as the busy figure next to it.
            avg.UnlistedCpu = unlisted / sec / logicalCpus * 100;
            // Only trust the average if the battery actually reported over most of the
            // window. Otherwise a gap or two carrying a handful of readings would show
            // a draw that does not represent the window.
            if (wattTime >= sec * 0.6) avg.DrawW = wattSec / wattTime;

            foreach (var kv in totals)
            {
                var r = new AppRow { Exe = kv.Key };
                // Example: 15 CPU seconds over 30 s on 4 logical CPUs gives 15 / 30 / 4 × 100 =
                // 12.5 %.
                r.Cpu = kv.Value.Cpu / sec / logicalCpus * 100;
                r.IoPerSec = kv.Value.Io / sec;
                // Divided by the whole window, so gaps where the app was not listed count as zero
                // use.
                r.Gpu = kv.Value.Gpu / sec;
                r.GpuRender = kv.Value.Render / sec;
                r.GpuVideo = kv.Value.Video / sec;
                r.Processes = kv.Value.Processes;
                avg.Rows.Add(r);
            }
            return avg;
        }
    }

    /// <summary>
    /// Friendly names for executables. Priority: a known-system table → the file's
    /// own description string of a running process with that name → title-cased
    /// filename. All lookups are cached per executable.
    /// </summary>
    internal sealed class AppNames
    {
        private readonly Dictionary<string, KeyValuePair<string, bool>> cache =
            new Dictionary<string, KeyValuePair<string, bool>>(StringComparer.OrdinalIgnoreCase);

        private readonly string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // The running process's own executable name, so the dashboard can recognise
        // its own usage row and block the action that would close it. Derived from
        // the real process rather than a constant, because the shipped binary keeps
        // the name it was built under.
        private readonly string ownExe;

        public AppNames()
        {
            // Process wraps a handle, so it is disposed once the name is read.
            using (Process p = Process.GetCurrentProcess())
            { ownExe = p.ProcessName + ".exe"; }
        }

        public void Preset(string exe, string name, bool system)
        {
            cache[exe] = new KeyValuePair<string, bool>(name, system);
        }

        public bool IsOwn(string exe) { return string.Equals(exe, ownExe, StringComparison.OrdinalIgnoreCase); }

        public void Apply(IEnumerable<AppRow> rows)
        {
            foreach (AppRow r in rows)
            {
                r.Own = IsOwn(r.Exe);
                KeyValuePair<string, bool> info;
                // Presets and every resolved result, including a title-cased fallback, are cached
                // for the life of this object and never looked up again.
                if (!cache.TryGetValue(r.Exe, out info)) cache[r.Exe] = info = Resolve(r.Exe);
                r.Name = info.Key;
                r.System = info.Value;
            }
        }

        // exe name (lower case) → plain description, and whether it counts as system.
        // Curated so the common ones are right even when no process handle is open.
        private static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "system", "Windows kernel and drivers" },
            { "svchost.exe", "Windows services" },
            { "dwm.exe", "Desktop window manager" },
            { "explorer.exe", "Windows desktop and File Explorer" },
            { "csrss.exe", "Windows client runtime" },
            { "smss.exe", "Windows session manager" },
            { "lsass.exe", "Windows sign-in security" },
            { "services.exe", "Windows service manager" },
            { "winlogon.exe", "Windows sign-in" },
            { "wininit.exe", "Windows startup process" },
            { "fontdrvhost.exe", "Windows font driver" },
            { "registry", "Windows registry" },
            { "secure system", "Windows secure system" },
            { "memory compression", "Windows memory compression" },
            { "memcompression", "Windows memory compression" },
            { "msmpeng.exe", "Microsoft Defender antivirus" },
            { "nissrv.exe", "Microsoft Defender network check" },
            { "mpdefendercoreservice.exe", "Microsoft Defender core service" },
            { "searchindexer.exe", "Windows search indexing" },
            { "searchapp.exe", "Windows search" },
            { "searchhost.exe", "Windows search" },
            { "searchprotocolhost.exe", "Windows search indexing (files)" },
            { "searchfilterhost.exe", "Windows search indexing (filter)" },
            { "startmenuexperiencehost.exe", "Start menu" },
            { "shellexperiencehost.exe", "Windows shell" },
            { "textinputhost.exe", "Windows text input" },
            { "ctfmon.exe", "Windows text input (keyboard)" },
            { "runtimebroker.exe", "Windows app permissions (Runtime Broker)" },
            { "applicationframehost.exe", "Windows app frame" },
            { "audiodg.exe", "Windows audio" },
            { "conhost.exe", "Console window host" },
            { "sihost.exe", "Windows shell infrastructure" },
            { "taskhostw.exe", "Windows scheduled tasks" },
            { "taskmgr.exe", "Task Manager" },
            { "tiworker.exe", "Windows Update (installing)" },
            { "trustedinstaller.exe", "Windows Update (installer)" },
            { "mousocoreworker.exe", "Windows Update (checking)" },
            { "compattelrunner.exe", "Windows compatibility telemetry" },
            { "wmiprvse.exe", "Windows management (WMI)" },
            { "spoolsv.exe", "Print service" },
            { "widgets.exe", "Windows widgets" },
            { "dllhost.exe", "Windows COM host" },
            { "ntoskrnl.exe", "Windows kernel" },
            { "systemsettings.exe", "Windows Settings" },
            { "securityhealthservice.exe", "Windows Security" },
            { "msedgewebview2.exe", "Edge WebView2 (used by other apps)" }
        };

        private static readonly HashSet<string> NotSystem = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "taskmgr.exe", "msedgewebview2.exe", "systemsettings.exe", "conhost.exe"
        };

        private KeyValuePair<string, bool> Resolve(string exe)
        {
            string known;
            // Table entries count as system unless also listed in NotSystem.
            if (Known.TryGetValue(exe, out known)) return new KeyValuePair<string, bool>(known, !NotSystem.Contains(exe));

            // The extension is stripped because process lookup by name works on the bare name.
            string bare = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Substring(0, exe.Length - 4) : exe;
            string path = PathOf(bare);
            // With no running process, or none whose path could be read, the result is the
            // title-cased name, marked not system.
            if (path == null) return new KeyValuePair<string, bool>(Title(bare), false);

            // An empty folder path is excluded because StartsWith with an empty string matches
            // every path.
            bool sys = windowsDir.Length > 0 && path.StartsWith(windowsDir, StringComparison.OrdinalIgnoreCase);
            string desc = null;
            try
            {
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(path);
                // The description is preferred, then the product name. If both are rejected or the
                // file cannot be read, the title-cased name is used.
                desc = Clean(fv.FileDescription) ?? Clean(fv.ProductName);
            }
            catch (System.IO.FileNotFoundException) { }
            catch (ArgumentException) { }
            return new KeyValuePair<string, bool>(desc ?? Title(bare), sys);
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            // Anything under 3 characters after trimming is rejected. Over 48 characters is cut to
            // 47 plus "…", so results never exceed 48.
            if (s.Length < 3) return null;
            return s.Length > 48 ? s.Substring(0, 47).TrimEnd() + "…" : s;
        }

        private static string Title(string bare)
        {
            // Only the first letter is raised: "chrome" becomes "Chrome", and the rest is left as
            // it is.
            return bare.Length == 0 ? "Unknown program" : char.ToUpperInvariant(bare[0]) + bare.Substring(1);
        }

        private static string PathOf(string processName)
        {
            Process[] procs;
            try { procs = Process.GetProcessesByName(processName); }
            catch (InvalidOperationException) { return null; }
            string found = null;
            foreach (Process p in procs)
            {
                using (p)
                {
                    // The first path found wins, but the loop keeps going so that every Process
                    // object is disposed.
                    if (found != null) continue;     // keep disposing the rest
                    IntPtr h = NativeMethods.OpenProcess(0x1000, false, p.Id);
                    if (h == IntPtr.Zero) continue;
                    var sb = new System.Text.StringBuilder(1024);
                    int cap = sb.Capacity;
                    if (NativeMethods.QueryFullProcessImageName(h, 0, sb, ref cap)) found = sb.ToString();
                    // The handle is closed whether or not the name query succeeded.
                    NativeMethods.CloseHandle(h);
                }
            }
            return found;
        }
    }
}
