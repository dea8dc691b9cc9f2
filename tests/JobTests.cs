using System;
using System.Drawing;
using System.IO;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

// The runs share one display and one processor; the baseline needs a quiet PC.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.Extender.Tests
{
    /// <summary>One test per job, through the built program started with its options.</summary>
    public class JobTests
    {
        static string Capture(string args, out string stderr)
        {
            string dir = Program.NewDir();
            int rc = Program.Run(args + " --capture \"" + dir + "\"", out stderr);
            Assert.Equal(0, rc);
            return Path.Combine(dir, "extender.png");
        }

        [Fact]
        public void SelfTestPassesAndEndsWithTheCount()
        {
            string file = Path.Combine(Program.NewDir(), "selftest.txt");
            string err;
            Assert.Equal(0, Program.Run("--selftest \"" + file + "\"", out err));
            string last = File.ReadAllLines(file).Last(l => l.Length > 0);
            Assert.Matches(@"^\d+ passed, 0 failed$", last);
        }

        [Fact]
        public void DumpListsThisPcsBusiestProcesses()
        {
            string file = Path.Combine(Program.NewDir(), "dump.txt");
            string err;
            // A process that keeps one core busy during the dump must head the list.
            using (var busy = System.Diagnostics.Process.Start("sh", "-c \"exec yes > /dev/null\""))
            {
                try { Assert.Equal(0, Program.RunStubbed("--dump \"" + file + "\" --seconds 3", null, out err)); }
                finally { busy.Kill(); }
            }
            string[] lines = File.ReadAllLines(file);
            int head = Array.IndexOf(lines, "exe;cpu_seconds;cpu_percent;gpu;render;video;io_per_s;processes;name;system;own");
            Assert.True(head > 0, string.Join("\n", lines));
            Assert.StartsWith("yes.exe;", lines[head + 1]);
            // Only the program's own process is marked as its own.
            Assert.All(lines.Skip(head + 1).Where(l => l.EndsWith(";True")), l => Assert.StartsWith("batterylifeextender.exe;", l));
            Assert.Contains(lines, l => l.StartsWith("seconds 3."));
        }

        [Fact]
        public void DumpReadsTheBatteryFromItsDriver()
        {
            string supply = Program.NewDir(), file = Path.Combine(Program.NewDir(), "dump.txt"), err;
            foreach (string f in new[] { "BAT0/type=Battery", "BAT0/present=1", "BAT0/status=Discharging", "BAT0/energy_full=42000000",
                "BAT0/energy_now=30000000", "BAT0/power_now=11000000", "AC/type=Mains", "AC/online=0" })
            {
                string[] kv = f.Split('=');
                Directory.CreateDirectory(Path.Combine(supply, Path.GetDirectoryName(kv[0])));
                File.WriteAllText(Path.Combine(supply, kv[0]), kv[1] + "\n");
            }
            Environment.SetEnvironmentVariable("LANMELIO_POWER_SUPPLY", supply);
            try { Assert.Equal(0, Program.RunStubbed("--dump \"" + file + "\" --seconds 3", null, out err)); }
            finally { Environment.SetEnvironmentVariable("LANMELIO_POWER_SUPPLY", null); }
            Assert.Contains("battery found True, on AC False", File.ReadAllLines(file));
        }

        [Fact]
        public void LiveDashboardShowsThisPcThroughTheStandIn()
        {
            string dir = Program.NewDir(), err;
            Assert.Equal(0, Program.RunStubbed("--capture \"" + dir + "\" --data-dir \"" + Program.NewDir() + "\"", null, out err));
            Assert.True(File.Exists(Path.Combine(dir, "extender.png")));
            Assert.DoesNotContain("Exception", err);
        }

        [Fact]
        public void SettingsCheckReadsTheStandInsSettings()
        {
            string ini = Path.Combine(Program.NewDir(), "windows.ini");
            File.WriteAllText(ini, "plan=high_performance\nsleep_ac=0\nsaver_percent=30\nrefresh=60\nrates=60\nwidth=1400\nheight=1000\nbits=32\n");
            string file = Path.Combine(Program.NewDir(), "dump.txt"), err;
            Assert.Equal(0, Program.RunStubbed("--dump \"" + file + "\" --seconds 3", ini, out err));
            string text = File.ReadAllText(file);
            Assert.Contains("Bad | Power mode", text);
            Assert.Contains("Bad | Sleep after | Never", text);
            Assert.Contains("Good | Battery saver | Turns on at 30%", text);
            Assert.Contains("Good | Refresh rate | 60 Hz", text);
            Assert.Contains("plan HighPerformance", text);
        }

        [Theory]
        [InlineData("apps")]
        [InlineData("settings")]
        [InlineData("measure")]
        [InlineData("running")]
        [InlineData("result")]
        public void DemoOpensOnEachStartPage(string view)
        {
            string err;
            Assert.True(File.Exists(Capture("--demo --view " + view, out err)));
            Assert.DoesNotContain("Exception", err);
        }

        [Fact]
        public void CaptureSavesTheWholePageAndExits()
        {
            string err;
            using (Bitmap png = new Bitmap(Capture("--demo --view wear", out err)))
            {
                Assert.Equal(1240, png.Width);
                Assert.True(png.Height >= 860);
            }
        }

        [Fact]
        public void DemoMeasuresAChangeToItsResult()
        {
            string err;
            Assert.True(File.Exists(Capture("--demo --view live", out err)));
            Assert.DoesNotContain("Exception", err);
        }

        [Fact]
        public void DemoMeasuresTheBaseline()
        {
            string err;
            Assert.True(File.Exists(Capture("--demo --view baseline", out err)));
            Assert.DoesNotContain("Exception", err);
        }

        [Fact]
        public void FakeBatteryMeasurementIsSavedInTheDataFolder()
        {
            string data = Program.NewDir(), err;
            Assert.Equal(0, Program.RunStubbed("--fake-battery --view live --data-dir \"" + data + "\" --capture \"" + Program.NewDir() + "\"", null, out err, 300));
            // The fake battery draws 2.5 W less once the change is made.
            Store s = new Store(data, false);
            s.Load();
            ExperimentRecord r = Assert.Single(s.Records);
            Assert.Equal(ChangeKind.Brightness, r.Kind);
            Assert.Equal(ResultStatus.Saves, r.Status);
        }

        [Fact]
        public void DataDirKeepsTheMeasuredBaseline()
        {
            string data = Program.NewDir(), err;
            Assert.Equal(0, Program.RunStubbed("--fake-battery --view baseline --data-dir \"" + data + "\" --capture \"" + Program.NewDir() + "\"", null, out err, 200));
            Store s = new Store(data, false);
            s.Load();
            Assert.NotNull(s.Baseline);
            Assert.Equal(BaselineSource.Measured, s.Baseline.Source);
            // The fake battery's base draw is 13 W.
            Assert.InRange(s.Baseline.Watts, 12, 15);
        }
    }
}
