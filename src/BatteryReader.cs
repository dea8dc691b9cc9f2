/*
 * Gathers one BatteryReading per call to Read. Windows' power status fills the AC, percent,
 * charging and saver fields first. Then every present battery interface is queried through
 * DeviceIoControl into a list of PackRaw values, which BatteryMath.Combine merges into the same
 * reading. When no driver pack has a relative capacity or a usable remaining or rate figure, the
 * WMI battery classes are read instead, throttled by static timestamps shared across calls.
 * FromWmi is public, so WMI-shaped values can be turned into a pack without running a query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    /// <summary>
    /// Reads every battery in the machine directly from its driver
    /// (IOCTL_BATTERY_QUERY_TAG / _INFORMATION / _STATUS) and combines the packs that report.
    /// WMI's BatteryStatus is the fallback, used only when the driver gives no reading.
    /// </summary>
    internal static class BatteryReader
    {
        const uint IoctlQueryTag = 0x00294040u;          // CTL_CODE(FILE_DEVICE_BATTERY, 0x10, METHOD_BUFFERED, FILE_READ_ACCESS)
        const uint IoctlQueryInformation = 0x00294044u;  // CTL_CODE(FILE_DEVICE_BATTERY, 0x11, METHOD_BUFFERED, FILE_READ_ACCESS)
        const uint IoctlQueryStatus = 0x0029404Cu;       // CTL_CODE(FILE_DEVICE_BATTERY, 0x13, METHOD_BUFFERED, FILE_READ_ACCESS)
        const uint CapRelative = 0x40000000u;
        const uint CapShortTerm = 0x20000000u;

        // {72631E54-78A4-11D0-BCF7-00AA00B7B32A} GUID_DEVICE_BATTERY.
        static readonly Guid BatteryClass = new Guid("72631E54-78A4-11D0-BCF7-00AA00B7B32A");

        static Dictionary<string, long> wmiDesign;   // BatteryStaticData hardly changes; re-read at most every two minutes
        static DateTime wmiDesignAt = DateTime.MinValue;
        static DateTime wmiEmptyAt = DateTime.MinValue;  // when WMI last said nothing

        public static BatteryReading Read()
        {
            BatteryReading r = new BatteryReading();
            // Power status stands apart from the rest. If GetSystemPowerStatus fails, the fields
            // it would set keep their BatteryReading defaults and the pack reading still runs.
            ReadPowerStatus(r);

            List<PackRaw> packs = new List<PackRaw>();
            // Any exception from the driver path other than OutOfMemoryException is logged and
            // swallowed, so packs added before the failure are still combined.
            try { ReadIoctl(packs); }
            catch (Exception ex) { if (ex is OutOfMemoryException) throw; KitProgram.LogError(ex); }

            // The driver's own reading wins whenever it has one. WMI is asked only when the
            // driver says nothing, and not again for half a minute after an empty answer.
            bool direct = packs.Any(p => p.Relative
                || BatteryMath.Remaining(p.Remaining).HasValue || BatteryMath.Rate(p.Rate).HasValue);
            // wmiEmptyAt starts at DateTime.MinValue, so the first read without driver figures
            // always asks WMI. After an empty answer at second 0, a read at 20 s is skipped and
            // one at 31 s asks again. A successful WMI answer does not move this timestamp.
            if (!direct && (DateTime.UtcNow - wmiEmptyAt).TotalSeconds > 30)
            {
                List<PackRaw> fromWmi = ReadWmi();
                // A non-empty WMI list replaces the driver list outright, including driver packs
                // that reported but carried no usable figures.
                if (fromWmi.Count > 0) packs = fromWmi; else wmiEmptyAt = DateTime.UtcNow;
            }

            BatteryMath.Combine(r, packs);
            return r;
        }

        static void ReadPowerStatus(BatteryReading r)
        {
            NativeMethods.SystemPowerStatus sps;
            if (!NativeMethods.GetSystemPowerStatus(out sps)) return;
            // ACLineStatus values other than 0 and 1 leave OnAc as it was.
            if (sps.ACLineStatus == 0) r.OnAc = false;
            else if (sps.ACLineStatus == 1) r.OnAc = true;

            // A BatteryFlag of 255, or one with bit 128 set, counts as no battery and blocks both
            // the percent and the charging flag. Percent values above 100 are ignored as well.
            bool none = sps.BatteryFlag == 255 || (sps.BatteryFlag & 128) != 0;
            if (!none && sps.BatteryLifePercent <= 100) r.WindowsPercent = sps.BatteryLifePercent;
            if (!none && (sps.BatteryFlag & 8) != 0) r.Charging = true;
            // Saver is read from bit 1 of SystemStatusFlag whatever the battery flags say.
            r.Saver = (sps.SystemStatusFlag & 1) != 0;
        }

        // -------------------------------------------------------------------------------------

        /// <summary>Opens each battery interface (read/write, else read only), asks its tag,
        /// then level 0 information and the status of each pack.</summary>
        static void ReadIoctl(List<PackRaw> packs)
        {
            Guid cls = BatteryClass;
            IntPtr devs = NativeMethods.SetupDiGetClassDevs(ref cls, IntPtr.Zero, IntPtr.Zero,
                NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);
            // Both a null pointer and -1 mean the device list could not be built, and nothing is
            // read.
            if (devs == IntPtr.Zero || devs == new IntPtr(-1)) return;
            try
            {
                // At most eight interfaces are tried. The loop ends at the first index
                // SetupDiEnumDeviceInterfaces rejects, while a failure later on for one interface
                // only skips that interface.
                for (uint idx = 0; idx < 8; idx++)
                {
                    NativeMethods.SpDeviceInterfaceData did = new NativeMethods.SpDeviceInterfaceData();
                    did.cbSize = Marshal.SizeOf(typeof(NativeMethods.SpDeviceInterfaceData));
                    if (!NativeMethods.SetupDiEnumDeviceInterfaces(devs, IntPtr.Zero, ref cls, idx, ref did)) break;

                    string path = InterfacePath(devs, ref did);
                    if (path == null) continue;

                    SafeFileHandle h = NativeMethods.CreateFile(path, 0xC0000000u,
                        NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
                        IntPtr.Zero, NativeMethods.OPEN_EXISTING, NativeMethods.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                    // The read-only open is tried only when the read/write handle is invalid, and
                    // the failed handle is disposed before it is replaced.
                    if (h.IsInvalid) { h.Dispose(); h = NativeMethods.CreateFile(path, 0x80000000u,
                        NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
                        IntPtr.Zero, NativeMethods.OPEN_EXISTING, NativeMethods.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero); }

                    // The using block disposes the handle at the end of each iteration, including
                    // on every continue.
                    using (SafeFileHandle handle = h)
                    {
                        if (handle.IsInvalid) continue;
                        uint tag;
                        if (!QueryTag(handle, out tag)) continue;

                        byte[] info = QueryInfo(handle, tag, 0, 64);   // level 0: capabilities, designed, full
                        // Cycles is read from offset 32, so an answer shorter than 36 bytes skips
                        // the pack instead of reading past the trimmed array.
                        if (info == null || info.Length < 36) continue;
                        uint caps = BitConverter.ToUInt32(info, 0);
                        // Packs whose capabilities carry the CapShortTerm bit are left out
                        // entirely.
                        if ((caps & CapShortTerm) != 0) continue;

                        PackRaw p = new PackRaw();
                        p.Relative = (caps & CapRelative) != 0;
                        p.Design = BitConverter.ToUInt32(info, 12);
                        p.Full = BitConverter.ToUInt32(info, 16);
                        p.Cycles = BitConverter.ToUInt32(info, 32);

                        // Only the tag is filled in; the other 16 bytes, the timeout included,
                        // stay zero.
                        byte[] q = new byte[20];                       // BATTERY_WAIT_STATUS: tag then timeout
                        BitConverter.GetBytes(tag).CopyTo(q, 0);
                        byte[] st = new byte[16];
                        int ret;
                        // If the status query fails or returns fewer than 16 bytes, the pack is
                        // still added with its level 0 figures and the status fields PackRaw
                        // starts with.
                        if (NativeMethods.DeviceIoControl(handle, IoctlQueryStatus, q, q.Length, st, st.Length, out ret, IntPtr.Zero) && ret >= 16)
                        {
                            uint cur = BitConverter.ToUInt32(st, 0);
                            p.Online = (cur & 1) != 0;
                            p.Discharging = (cur & 2) != 0;
                            p.Charging = (cur & 4) != 0;
                            p.Remaining = BitConverter.ToUInt32(st, 4);
                            p.Voltage = BitConverter.ToUInt32(st, 8);
                            // Rate is read as signed, unlike the other status fields.
                            p.Rate = BitConverter.ToInt32(st, 12);
                        }
                        packs.Add(p);
                    }
                }
            }
            finally { NativeMethods.SetupDiDestroyDeviceInfoList(devs); }
        }

        static string InterfacePath(IntPtr devs, ref NativeMethods.SpDeviceInterfaceData did)
        {
            uint need;
            // This first call passes no buffer only to learn the size needed. Its return value is
            // ignored and need alone decides. A size of zero or above 4096 bytes gives no path.
            NativeMethods.SetupDiGetDeviceInterfaceDetail(devs, ref did, IntPtr.Zero, 0, out need, IntPtr.Zero);
            if (need == 0 || need > 4096) return null;

            // cbSize is the constant 8 on a 64-bit process (sizeof(DETAIL_DATA)), 6 on 32-bit.
            IntPtr buf = Marshal.AllocHGlobal((int)need);
            try
            {
                Marshal.WriteInt32(buf, IntPtr.Size == 8 ? 8 : 6);
                if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(devs, ref did, buf, need, out need, IntPtr.Zero)) return null;
                return Marshal.PtrToStringUni(new IntPtr(buf.ToInt64() + 4));  // DevicePath follows DWORD cbSize
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Sends a zero wait value and accepts the answer only when four bytes came back and the
        /// tag is non-zero. A zero tag is treated like a failed query, so ReadIoctl skips that
        /// interface.
        /// </summary>
        static bool QueryTag(SafeFileHandle h, out uint tag)
        {
            tag = 0;
            byte[] wait = BitConverter.GetBytes(0u);
            byte[] outb = new byte[4];
            int ret;
            if (!NativeMethods.DeviceIoControl(h, IoctlQueryTag, wait, 4, outb, 4, out ret, IntPtr.Zero) || ret < 4) return false;
            tag = BitConverter.ToUInt32(outb, 0);
            return tag != 0;
        }

        /// <summary>Asks one level of battery information; a shorter answer is trimmed to
        /// the bytes the driver returned.</summary>
        static byte[] QueryInfo(SafeFileHandle h, uint tag, int level, int size)
        {
            byte[] inb = new byte[12];   // BATTERY_QUERY_INFORMATION: tag, level, at rate
            BitConverter.GetBytes(tag).CopyTo(inb, 0);
            BitConverter.GetBytes(level).CopyTo(inb, 4);
            byte[] outb = new byte[size];
            int ret;
            // A failed call or an empty answer gives null. ReadIoctl then skips the pack, as it
            // does for an answer that is too short.
            if (!NativeMethods.DeviceIoControl(h, IoctlQueryInformation, inb, inb.Length, outb, outb.Length, out ret, IntPtr.Zero) || ret <= 0) return null;
            if (ret < outb.Length) Array.Resize(ref outb, ret);
            return outb;
        }

        // -------------------------------------------------------------------------------------

        static List<PackRaw> ReadWmi()
        {
            List<PackRaw> packs = new List<PackRaw>();
            List<Dictionary<string, object>> rows = Wmi.Query(@"root\wmi",
                "SELECT InstanceName, RemainingCapacity, DischargeRate, ChargeRate, Voltage, PowerOnline, Charging, Discharging FROM BatteryStatus", 5000);
            // Without status rows, the capacity and cycle queries are skipped. Read then records
            // WMI as empty.
            if (rows.Count == 0) return packs;

            // Full capacity and cycle counts are queried on every call; only designed capacities
            // are cached.
            Dictionary<string, long> full = ByInstance(Wmi.Query(@"root\wmi", "SELECT InstanceName, FullChargedCapacity FROM BatteryFullChargedCapacity", 5000), "FullChargedCapacity");
            Dictionary<string, long> cyc = ByInstance(Wmi.Query(@"root\wmi", "SELECT InstanceName, CycleCount FROM BatteryCycleCount", 5000), "CycleCount");
            if (wmiDesign == null || (DateTime.UtcNow - wmiDesignAt).TotalSeconds > 120)
            {
                wmiDesign = ByInstance(Wmi.Query(@"root\wmi", "SELECT InstanceName, DesignedCapacity FROM BatteryStaticData", 5000), "DesignedCapacity");
                wmiDesignAt = DateTime.UtcNow;
            }

            foreach (Dictionary<string, object> r in rows)
            {
                // Rows without an InstanceName use the empty string, which matches the key
                // ByInstance gives its own rows that have no name.
                string inst = Wmi.Str(r, "InstanceName") ?? "";
                // A missing rate gets the value the comment names, so FromWmi judges it through
                // BatteryMath.Rate just like a rate that was reported.
                long d = Wmi.Long(r, "DischargeRate") ?? -2147483648L;   // BATTERY_UNKNOWN_RATE sign-extended
                long c = Wmi.Long(r, "ChargeRate") ?? -2147483648L;
                packs.Add(FromWmi(d, c, Wmi.Long(r, "RemainingCapacity"), Wmi.Long(r, "Voltage"),
                    Wmi.Bool(r, "PowerOnline") ?? false, Wmi.Bool(r, "Charging") ?? false, Wmi.Bool(r, "Discharging") ?? false,
                    Get(full, inst), Get(wmiDesign, inst), Get(cyc, inst)));
            }
            return packs;
        }

        /// <summary>Combines WMI's two rates into one signed rate and fills in the pack.</summary>
        public static PackRaw FromWmi(long discharge, long charge, long? remaining, long? voltage,
            bool online, bool charging, bool discharging, long? full, long? design, long? cycles)
        {
            PackRaw p = new PackRaw();
            long? dr = BatteryMath.Rate(discharge), cr = BatteryMath.Rate(charge);
            // Discharge wins over charge. A positive discharge rate is stored negated; otherwise a
            // positive charge rate is stored as it is. Zero is stored only when the discharge rate
            // is known and either the charge rate is known or the pack says it is discharging. In
            // every other case Rate keeps its PackRaw default.
            if (dr.HasValue && dr.Value > 0) p.Rate = -dr.Value;
            else if (cr.HasValue && cr.Value > 0) p.Rate = cr.Value;
            else if (dr.HasValue && (cr.HasValue || discharging)) p.Rate = 0;
            p.Remaining = remaining ?? PackRaw.UnknownValue;
            p.Voltage = voltage ?? PackRaw.UnknownValue;
            p.Online = online; p.Charging = charging; p.Discharging = discharging;
            p.Full = full ?? PackRaw.UnknownValue;
            p.Design = design ?? PackRaw.UnknownValue;
            // Unlike the other figures, a missing cycle count becomes 0 rather than UnknownValue.
            p.Cycles = cycles ?? 0;
            return p;
        }

        static long? Get(Dictionary<string, long> d, string key)
        {
            long v;
            // A null dictionary and a missing key both give null.
            return d != null && d.TryGetValue(key, out v) ? (long?)v : null;
        }

        static Dictionary<string, long> ByInstance(List<Dictionary<string, object>> rows, string field)
        {
            // Instance names match case-insensitively. A later row with the same name overwrites
            // an earlier one, and rows whose field is missing are skipped.
            Dictionary<string, long> d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> r in rows)
            {
                long? v = Wmi.Long(r, field);
                if (v.HasValue) d[Wmi.Str(r, "InstanceName") ?? ""] = v.Value;
            }
            return d;
        }
    }
}
