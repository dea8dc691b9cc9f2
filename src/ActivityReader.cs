using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace LanmeLio.Extender
{
    /// <summary>
    /// Reads what is running once per second.
    ///
    /// CPU time and io per process come from one native call that lists all processes in
    /// one structure.  When that call is missing or its reading of our own process does not
    /// match the documented calls, the program falls back to asking one process at a time,
    /// which is slower and cannot read the system's own protected programs.  Method says
    /// which way it is reading.  GPU engine use and disk load come from PDH counters.
    /// </summary>
    sealed class ActivityReader : IDisposable
    {
        const int SystemProcessInformation = 5;
        /// <summary>
        /// Negative value when read as an int, so it is declared unchecked to compare directly with
        /// the returned status.
        /// </summary>
        const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);

        readonly PdhQuery pdh;
        readonly IntPtr gpuEngine, diskIdle, diskBytes;

        IntPtr buffer = IntPtr.Zero;
        int bufferSize;
        Dictionary<int, ProcSnap> previous;
        long prevIdle, prevBusy, prevStamp;
        bool useFallback;
        bool verified;

        // pid -> (start time, executable), so the image name is only read when a process
        // is new; kept across seconds.
        readonly Dictionary<int, KeyValuePair<long, string>> names = new Dictionary<int, KeyValuePair<long, string>>();

        public ActivityReader()
        {
            pdh = PdhQuery.Open();
            if (pdh == null) return;
            gpuEngine = pdh.Add(@"\GPU Engine(*)\Utilization Percentage");
            diskIdle = pdh.Add(@"\PhysicalDisk(_Total)\% Idle Time");
            diskBytes = pdh.Add(@"\PhysicalDisk(_Total)\Disk Bytes/sec");
        }

        public bool HasGpuCounters { get { return gpuEngine != IntPtr.Zero; } }
        public string Method { get { return useFallback ? "per-process calls (some system programs are not readable)" : "kernel process snapshot"; } }

        public ActivitySample Sample()
        {
            long stamp = Stopwatch.GetTimestamp();
            var now = Snapshot();

            long idle, kernel, user;
            bool cpuOk = NativeMethods.GetSystemTimes(out idle, out kernel, out user);
            long busy = cpuOk ? kernel + user - idle : 0;     // kernel time already includes idle

            bool pdhOk = pdh != null && pdh.Collect();

            ActivitySample s = null;
            // The first call has nothing to subtract from, so it returns null and only stores the
            // baseline at the end.
            if (previous != null)
            {
                s = new ActivitySample();
                s.Seconds = (stamp - prevStamp) / (double)Stopwatch.Frequency;
                s.LogicalCpus = Environment.ProcessorCount;

                // System times are in 100 ns units summed over all logical CPUs. For example, 3e7
                // busy and 5e7 idle ticks give b = 3 s and i = 5 s, so CPU is 37.5%.
                double b = (busy - prevBusy) / 1e7, i = (idle - prevIdle) / 1e7;
                if (cpuOk && b + i > 0) s.CpuPercent = Math.Max(0, Math.Min(100, b * 100 / (b + i)));

                var pidExe = ActivityMath.Deltas(s, previous, now);
                double use = 0;
                foreach (AppUse u in s.Apps.Values) use += u.CpuSeconds;
                // The process snapshot and the system times are read at slightly different
                // moments, so the per-process sum can exceed b. The clamp keeps the unlisted part
                // from going negative.
                s.UnlistedCpuSeconds = cpuOk ? Math.Max(0, b - use) : 0;

                if (pdhOk)
                {
                    if (gpuEngine != IntPtr.Zero)
                    {
                        var engines = new List<KeyValuePair<string, double>>();
                        // Each returns a negative value on failure, and then the GPU step is
                        // skipped for this second. Engines at 0.01% or less are dropped before
                        // parsing.
                        if (pdh.Each(gpuEngine, delegate(string name, double v)
                        {
                            if (v > 0.01) engines.Add(new KeyValuePair<string, double>(name, v));
                        }) >= 0)
                            ActivityMath.Gpu(s, engines, pidExe);
                    }
                    double idlePct = pdh.Value(diskIdle), diskBps = pdh.Value(diskBytes);
                    // Disk busy is the complement of idle time, kept within 0 to 100.
                    if (!double.IsNaN(idlePct)) s.DiskBusy = Math.Max(0, Math.Min(100, 100 - idlePct));
                    if (!double.IsNaN(diskBps)) s.DiskBytesPerSec = Math.Max(0, diskBps);
                }
            }
            // This is stored even on the first call or a failed read, so the next second's deltas
            // are taken against this snapshot.
            previous = now; prevIdle = idle; prevBusy = busy; prevStamp = stamp;
            return s;
        }

        Dictionary<int, ProcSnap> Snapshot()
        {
            // Once the program falls back, it never tries the kernel snapshot again. Verify runs
            // only until one snapshot passes, and later snapshots are not rechecked. Only a
            // missing entry point is caught here; other exceptions reach the caller.
            if (!useFallback)
            {
                try
                {
                    var kernelSnap = KernelSnapshot();
                    if (kernelSnap != null)
                    {
                        if (verified || Verify(kernelSnap))
                        {
                            verified = true;
                            return kernelSnap;
                        }
                    }
                }
                catch (EntryPointNotFoundException)
                {
                }
                useFallback = true;
            }
            return DocumentedSnapshot();
        }

        Dictionary<int, ProcSnap> KernelSnapshot()
        {
            bool x64 = IntPtr.Size == 8;
            // The field offsets depend on pointer size. Verify is the only check that they read
            // the right values.
            int offProcId = x64 ? 80 : 68, offIo = x64 ? 232 : 160,
                offName = x64 ? 64 : 60;

            // The process list can grow between the size query and the read, so the call is
            // retried. After four mismatches this returns null and the reader falls back for good.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                if (buffer == IntPtr.Zero) Resize(1 << 20);
                int needed;
                int status = NativeMethods.NtQuerySystemInformation(SystemProcessInformation, buffer, bufferSize, out needed);
                // Grow to the reported size, or the current size if that is larger, plus 256 KB of
                // slack. For example, needed = 1,200,000 gives 1,462,144 bytes.
                if (status == StatusInfoLengthMismatch) { Resize(Math.Max(needed, bufferSize) + (1 << 18)); continue; }
                if (status != 0) return null;

                var result = new Dictionary<int, ProcSnap>(300);
                long p = buffer.ToInt64();
                for (;;)
                {
                    IntPtr e = new IntPtr(p);
                    var s = new ProcSnap();
                    // The pid field is pointer-sized, so it is read as an IntPtr and narrowed.
                    s.Pid = (int)Marshal.ReadIntPtr(e, offProcId).ToInt64();
                    s.Create = Marshal.ReadInt64(e, 32);
                    s.Cpu100ns = Marshal.ReadInt64(e, 40) + Marshal.ReadInt64(e, 48);
                    s.IoBytes = Marshal.ReadInt64(e, offIo) + Marshal.ReadInt64(e, offIo + 8);
                    // Pid 0 is skipped here and in DocumentedSnapshot, so both methods list the
                    // same processes.
                    if (s.Pid != 0)
                    {
                        // full image name only when the process changes, never every second
                        KeyValuePair<long, string> known;
                        // The cache is keyed by pid and start time, so a reused pid gets its name
                        // read again.
                        if (names.TryGetValue(s.Pid, out known) && known.Key == s.Create) s.Exe = known.Value;
                        else
                        {
                            // The length is in bytes, masked to unsigned. Dividing by two gives
                            // UTF-16 characters.
                            int bytes = Marshal.ReadInt16(e, 56) & 0xFFFF;
                            IntPtr np = Marshal.ReadIntPtr(e, offName);
                            s.Exe = bytes > 0 && np != IntPtr.Zero
                                ? Marshal.PtrToStringUni(np, bytes / 2).ToLowerInvariant() : "system";
                            names[s.Pid] = new KeyValuePair<long, string>(s.Create, s.Exe);
                        }
                        result[s.Pid] = s;
                    }
                    // Each entry's first field is the offset to the next entry; 0 marks the last
                    // one.
                    int next = Marshal.ReadInt32(e, 0);
                    if (next == 0) break;
                    p += next;
                }
                // The cache is cleared entirely once it passes twice the live count plus 200. With
                // 300 processes, that happens above 800 entries, and names are then reread the
                // next second.
                if (names.Count > result.Count * 2 + 200) names.Clear();   // do not let it grow with pid reuse
                return result;
            }
            return null;
        }

        void Resize(int size)
        {
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            buffer = Marshal.AllocHGlobal(size);
            bufferSize = size;
        }

        /// <summary>
        /// Does the structure we read agree with the documented calls?  Checks our own
        /// process: it must be listed under a name ending in .exe, with the same start time,
        /// cpu within a second and io within 20 MB of what the documented calls report.
        /// </summary>
        static bool Verify(Dictionary<int, ProcSnap> d)
        {
            int me;
            using (Process self = Process.GetCurrentProcess()) me = self.Id;
            ProcSnap s;
            // Kernel names are lower-cased image names and the fallback appends ".exe", so a name
            // without it means the offsets are off.
            if (!d.TryGetValue(me, out s) || string.IsNullOrEmpty(s.Exe) || !s.Exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return false;
            long create, exit, kernel, user;
            if (!NativeMethods.GetProcessTimes(NativeMethods.GetCurrentProcess(), out create, out exit, out kernel, out user))
                return true;     // cannot check: accept rather than ruin the readings
            NativeMethods.IoCounters io;
            // Unreadable io counters do not fail the check.
            bool ioOk = !NativeMethods.GetProcessIoCounters(NativeMethods.GetCurrentProcess(), out io)
                || Math.Abs((double)(io.ReadTransferCount + io.WriteTransferCount) - s.IoBytes) < 20e6;
            // 10,000,000 ticks of 100 ns is one second of CPU.
            return create == s.Create && Math.Abs(kernel + user - s.Cpu100ns) < 10000000
                && ioOk;     // our own cpu was just charged, so it may have grown since the snapshot
        }

        static Dictionary<int, ProcSnap> DocumentedSnapshot()
        {
            var d = new Dictionary<int, ProcSnap>(300);
            // A process that cannot be opened or timed is left out, so it does not appear in this
            // second's list.
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == 0) continue;
                    IntPtr h = NativeMethods.OpenProcess(0x1000, false, p.Id);
                    if (h == IntPtr.Zero) continue;
                    try
                    {
                        long create, exit, kernel, user;
                        // continue inside the try still runs the finally, so the handle is closed.
                        if (!NativeMethods.GetProcessTimes(h, out create, out exit, out kernel, out user)) continue;
                        var s = new ProcSnap();
                        s.Pid = p.Id;
                        s.Create = create;
                        s.Cpu100ns = kernel + user;
                        // This is built to match the lower-cased kernel names, so Apps keys agree
                        // whichever method is reading.
                        s.Exe = (p.ProcessName + ".exe").ToLowerInvariant();
                        NativeMethods.IoCounters io;
                        if (NativeMethods.GetProcessIoCounters(h, out io))
                            s.IoBytes = (long)(io.ReadTransferCount + io.WriteTransferCount);
                        d[s.Pid] = s;
                    }
                    catch (InvalidOperationException) { }   // exited between listing and opening
                    finally { NativeMethods.CloseHandle(h); }
                }
                finally { p.Dispose(); }
            }
            return d;
        }

        public void Dispose()
        {
            if (pdh != null) pdh.Dispose();
            // Zeroing the buffer makes a second Dispose harmless.
            if (buffer != IntPtr.Zero) { Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero; }
        }
    }

    /// <summary>
    /// The arithmetic of turning two snapshots into the last second.
    /// </summary>
    static class ActivityMath
    {
        /// <summary>
        /// Attributes the last second's CPU and disk deltas to processes by pid and
        /// start time, so a recycled pid is new work.  Returns pid to executable, for
        /// the GPU step.
        /// </summary>
        public static Dictionary<int, string> Deltas(ActivitySample s, Dictionary<int, ProcSnap> before, Dictionary<int, ProcSnap> now)
        {
            var pids = new Dictionary<int, string>(now.Count);
            foreach (ProcSnap p in now.Values)
            {
                pids[p.Pid] = p.Exe;
                AppUse u;
                // Processes with the same executable add into one AppUse.
                if (!s.Apps.TryGetValue(p.Exe, out u)) s.Apps[p.Exe] = u = new AppUse();
                u.Processes++;
                ProcSnap was;
                // A new or reused pid is charged its whole counter. For example, a process that
                // started with 0.3 s of CPU adds 0.3 s.
                bool same = before.TryGetValue(p.Pid, out was) && was.Create == p.Create;
                u.CpuSeconds += Math.Max(0, p.Cpu100ns - (same ? was.Cpu100ns : 0)) / 1e7;
                u.IoBytes += Math.Max(0, p.IoBytes - (same ? was.IoBytes : 0));
            }
            return pids;
        }

        /// <summary>
        /// Engine instance names look like pid_824_luid_0x...._phys_0_eng_3_engtype_3D.
        /// </summary>
        public static bool ParseEngine(string instance, out int pid, out string engine, out string type)
        {
            pid = 0; engine = type = null;
            if (instance == null || !instance.StartsWith("pid_", StringComparison.OrdinalIgnoreCase)) return false;
            int li = instance.IndexOf("_luid_", StringComparison.OrdinalIgnoreCase);
            int ei = instance.IndexOf("_engtype_", StringComparison.OrdinalIgnoreCase);
            // li < 5 requires at least one digit after "pid_". For "pid_824_luid_...", li = 7 and
            // Substring(4, 3) gives "824".
            if (li < 5 || ei <= li || !int.TryParse(instance.Substring(4, li - 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) return false;
            // The engine key starts at "_luid_", so the same physical engine shares one key across
            // processes.
            engine = instance.Substring(li, ei - li);
            // 9 is the length of "_engtype_".
            type = instance.Substring(ei + 9);
            int cut = type.IndexOf('#');
            // Some instance names end in "#n"; that suffix is not part of the type.
            if (cut >= 0) type = type.Substring(0, cut);
            return true;
        }

        /// <summary>
        /// Turns GPU engine counters into graphics percentages.  The machine figure is the
        /// busiest engine, summed over all processes.  Each application gets its busiest
        /// engine, its busiest video engine and its busiest engine that is neither video
        /// nor copy.  Clamped to 100.
        /// </summary>
        public static void Gpu(ActivitySample s, IEnumerable<KeyValuePair<string, double>> engines,
            Dictionary<int, string> pids)
        {
            var totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var perApp = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);       // app|engine
            var category = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var e in engines)
            {
                if (double.IsNaN(e.Value) || e.Value <= 0) continue;
                int pid; string name, type;
                if (!ParseEngine(e.Key, out pid, out name, out type)) continue;
                double v;
                totals.TryGetValue(name, out v);
                // Each engine's use is summed over every process, including pids that are not in
                // the snapshot.
                totals[name] = v + e.Value;
                string exe;
                if (!pids.TryGetValue(pid, out exe)) continue;
                string key = exe + "|" + name;
                perApp.TryGetValue(key, out v);
                perApp[key] = v + e.Value;
                // If an app reports several types under one engine key, the last type seen wins.
                category[key] = new KeyValuePair<string, string>(exe, type);
            }

            // Process loads of 30 and 50 on one 3D engine and 20 on a copy engine give a machine
            // figure of 80.
            double busiest = 0;
            foreach (double v in totals.Values) busiest = Math.Max(busiest, v);
            s.GpuPercent = Math.Min(100, busiest);

            foreach (var e in perApp)
            {
                var who = category[e.Key];
                AppUse u;
                // Apps not in this second's snapshot get no GPU figure.
                if (!s.Apps.TryGetValue(who.Key, out u)) continue;
                double v = Math.Min(100, e.Value);
                u.Gpu = Math.Max(u.Gpu, v);
                if (who.Value.StartsWith("Video", StringComparison.OrdinalIgnoreCase)) u.GpuVideo = Math.Max(u.GpuVideo, v);
                else if (!who.Value.StartsWith("Copy", StringComparison.OrdinalIgnoreCase)) u.GpuRender = Math.Max(u.GpuRender, v);
            }
        }
    }
}
