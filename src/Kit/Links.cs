using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Opens web addresses in the browser.</summary>
    public static class Links
    {
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
            }
            catch (Win32Exception) { Fail(owner, url); }
            catch (InvalidOperationException) { Fail(owner, url); }
        }

        static void Fail(IWin32Window owner, string url)
        {
            MessageBox.Show(owner, "The browser could not be opened. Open this address by hand:\n\n" + url,
                AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>Links to the maker's site with their query parameters.</summary>
    public static class SiteLinks
    {
        /// <summary>The redirect link to a site target such as "guide", with the query escaped.</summary>
        public static string Go(string target, IDictionary<string, string> query)
        {
            string q = string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            return AppInfo.SiteUrl("/go/" + target) + (q.Length > 0 ? "?" + q : "");
        }

        public static Dictionary<string, string> P(string key, string value)
        {
            return With(new Dictionary<string, string>(), key, value);
        }

        /// <summary>The query plus one more parameter; a null value is left out.</summary>
        public static Dictionary<string, string> With(Dictionary<string, string> q, string key, string value)
        {
            Dictionary<string, string> r = new Dictionary<string, string>(q);
            if (value != null) r[key] = value;
            return r;
        }

        /// <summary>The make and model, and nothing else. Empty without a machine (demo).</summary>
        public static Dictionary<string, string> Machine(MachineInfo m)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            if (m == null) return q;
            q = With(q, "make", m.Manufacturer);
            return With(q, "model", m.Model);
        }

        public static string Num(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
