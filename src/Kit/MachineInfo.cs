using System;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    /// <summary>What the PC is: make and model and the Windows version. No serial numbers or user names.</summary>
    public sealed class MachineInfo
    {
        const string Bios = @"HARDWARE\DESCRIPTION\System\BIOS";
        const string WindowsNt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        static readonly string[] VirtualMakers = { "vmware", "virtualbox", "qemu", "kvm", "xen", "parallels", "bochs", "virtual machine" };

        public string Manufacturer { get; private set; }
        public string Model { get; private set; }
        /// <summary>Make and model, else the computer's name.</summary>
        public string DisplayName { get; private set; }
        public string OsName { get; private set; }
        public string OsDisplayVersion { get; private set; }
        public int OsBuild { get; private set; }
        public bool IsVirtualMachine { get; private set; }

        /// <summary>Reads the registry; a value that can't be read falls back. Never throws.</summary>
        public static MachineInfo Collect()
        {
            MachineInfo m = new MachineInfo();
            m.Manufacturer = Read(Bios, "SystemManufacturer");
            m.Model = Read(Bios, "SystemProductName");
            string name = ((m.Manufacturer ?? "") + " " + (m.Model ?? "")).Trim();
            m.DisplayName = name.Length > 0 ? name : Environment.MachineName;
            int build;
            m.OsBuild = int.TryParse(Read(WindowsNt, "CurrentBuildNumber"), out build) ? build : Environment.OSVersion.Version.Build;
            m.OsName = Read(WindowsNt, "ProductName") ?? Environment.OSVersion.VersionString;
            // Windows 11 still names itself Windows 10 in this key; the build tells them apart.
            if (m.OsBuild >= 22000) m.OsName = m.OsName.Replace("Windows 10", "Windows 11");
            m.OsDisplayVersion = Read(WindowsNt, "DisplayVersion") ?? Read(WindowsNt, "ReleaseId") ?? "";
            string lower = name.ToLowerInvariant();
            m.IsVirtualMachine = Array.Exists(VirtualMakers, v => lower.Contains(v));
            return m;
        }

        static string Read(string key, string valueName)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                {
                    string s = k == null ? null : Convert.ToString(k.GetValue(valueName), System.Globalization.CultureInfo.InvariantCulture);
                    return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
                }
            }
            catch (Exception) { return null; }
        }
    }
}
