using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    /// <summary>
    /// Opens the Windows Settings pages the cards link to.
    /// </summary>
    static class SettingsPages
    {
        static readonly string[] Pages =
        {
            "ms-settings:display", "ms-settings:display-advanced",
            "ms-settings:powersleep", "ms-settings:batterysaver",
            "ms-settings:startupapps", "ms-settings:bluetooth",
            "ms-settings:network-wifi", "ms-settings:colors"
        };

        /// <summary>Only our own pages; the cards show one of the allowed links and nothing else.</summary>
        public static bool Allowed(string uri)
        {
            // This is an exact, case-sensitive match against the list.
            return Array.IndexOf(Pages, uri) >= 0;
        }

        public static void Open(IWin32Window owner, string uri)
        {
            // Links outside the list are ignored without a message.
            if (!Allowed(uri)) return;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(uri);
                psi.UseShellExecute = true;  // the shell hands ms-settings: to Windows
                // With shell execute, Process.Start may return null; using accepts null and
                // disposes the Process object otherwise.
                using (Process.Start(psi)) { }
            }
            catch (Win32Exception)     { Fail(owner); }
            catch (InvalidOperationException) { Fail(owner); }
        }

        static void Fail(IWin32Window owner)
        {
            MessageBox.Show(owner, "Windows could not open this Settings page. Open Settings from the Start menu instead.",
                AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

    }
}
