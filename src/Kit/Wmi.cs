using System;
using System.Collections.Generic;
using System.Management;

namespace LanmeLio.Kit
{
    /// <summary>WMI queries as plain rows. A failed query gives no rows.</summary>
    public static class Wmi
    {
        /// <summary>One dictionary per row, property name to value; empty on any failure or timeout.</summary>
        public static List<Dictionary<string, object>> Query(string scope, string wql, int timeoutMs)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            try
            {
                EnumerationOptions options = new EnumerationOptions { Timeout = TimeSpan.FromMilliseconds(timeoutMs), ReturnImmediately = true };
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql), options))
                using (ManagementObjectCollection found = searcher.Get())
                {
                    foreach (ManagementBaseObject mo in found)
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (PropertyData p in mo.Properties) row[p.Name] = p.Value;
                        rows.Add(row);
                        mo.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                if (e is OutOfMemoryException) throw;
                rows.Clear();
            }
            return rows;
        }

        static object Get(Dictionary<string, object> row, string name)
        {
            object v;
            return row != null && row.TryGetValue(name, out v) ? v : null;
        }

        public static string Str(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            return v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A numeric value widened to long, or null.</summary>
        public static long? Long(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            if (v is byte || v is sbyte || v is short || v is ushort || v is int || v is uint || v is long) return Convert.ToInt64(v);
            if (v is ulong) return unchecked((long)(ulong)v);
            return null;
        }

        public static bool? Bool(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            return v is bool ? (bool)v : (bool?)null;
        }
    }
}
