/*
 * Starts the program by registering the product name, short name and version. When --selftest or
 * --dump is given, it runs that diagnostic without a window under the invariant culture and
 * returns its exit code, with --selftest taking precedence and any exception logged and returned
 * as 1. Otherwise the arguments go to KitProgram.Run, which builds the main window from the parsed
 * options.
 */
using System;
using System.Globalization;
using System.Threading;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    static class Program
    {
        public const string Version = "1.0";

        [STAThread]
        static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio Battery Life Extender", "extender", Version);

            // non-UI diagnostics first
            string selfTest = KitProgram.Option(args, "--selftest");
            string dump = KitProgram.Option(args, "--dump");
            if (selfTest != null || dump != null)
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                Thread.CurrentThread.CurrentCulture = inv; CultureInfo.DefaultThreadCurrentCulture = inv;
                try
                {
                    if (selfTest != null) return SelfTest.Run(selfTest);
                    int seconds;
                    // A missing, non-numeric or out-of-range value falls back to 12, so --seconds
                    // 2 and --seconds 200 both give 12, while 3 and 120 are kept.
                    if (!int.TryParse(KitProgram.Option(args, "--seconds"), out seconds) || seconds < 3 || seconds > 120) seconds = 12;
                    return SelfTest.Dump(dump, seconds);
                }
                catch (Exception e) { KitProgram.LogError(e); return 1; }
            }

            return KitProgram.Run(args, delegate(string[] a) { return new MainWindow(Options.Parse(a)); });
        }
    }
}
