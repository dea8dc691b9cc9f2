/*
 * Starts the built executable in a child process, either directly under Mono or through the
 * stubs/run.sh script, and returns its exit code along with everything it wrote to stderr. Both
 * entry points go through Start. Start passes the executable path to the child in EXTENDER_EXE
 * and, only when one is given, an ini path in LANMELIO_WINDOWS_INI. NewDir gives each test its own
 * fresh, empty temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace LanmeLio.Extender.Tests
{
    /// <summary>Starts the built program the way a user does: under Mono, or through stubs/run.sh.</summary>
    internal static class Program
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BatteryLifeExtender.exe");

        public static string Root
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(d, "stubs", "run.sh"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
                return d;
            }
        }

        public static string NewDir()
        {
            // The "N" format is 32 hex digits with no dashes, so tests that run side by side never
            // share a folder.
            string d = Path.Combine(Path.GetTempPath(), "extender-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs the program under Mono and returns its exit code; stderr collects what it logged.</summary>
        public static int Run(string args, out string stderr, int timeoutSeconds = 120)
        {
            // The executable path is quoted so that a path with spaces reaches mono as a single
            // argument.
            return Start("mono", "\"" + Exe + "\" " + args, null, out stderr, timeoutSeconds);
        }

        /// <summary>Runs the program through the Windows stand-in, stubs/run.sh.</summary>
        public static int RunStubbed(string args, string ini, out string stderr, int timeoutSeconds = 120)
        {
            return Start("bash", "\"" + Path.Combine(Root, "stubs", "run.sh") + "\" " + args, ini, out stderr, timeoutSeconds);
        }

        static int Start(string file, string args, string ini, out string stderr, int timeoutSeconds)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
            };
            psi.EnvironmentVariables["EXTENDER_EXE"] = Exe;
            // When ini is null the variable is not set here, so the child sees whatever value the
            // test process environment already has.
            if (ini != null) psi.EnvironmentVariables["LANMELIO_WINDOWS_INI"] = ini;
            using (Process p = Process.Start(psi))
            {
                // Both pipes are drained asynchronously before waiting. If a full, unread pipe
                // were left, it could block the child until the timeout. Standard output is read
                // and then discarded.
                var err = p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEndAsync();
                // On timeout the child is killed, and the TimeoutException names the command line.
                if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(); throw new TimeoutException(file + " " + args); }
                // The wait without a timeout, after the timed one, lets the redirected streams
                // reach their end so that err.Result holds all of stderr.
                p.WaitForExit();
                stderr = err.Result;
                return p.ExitCode;
            }
        }
    }
}
