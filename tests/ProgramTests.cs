/*
 * Exercises the battery program inside the test process. It covers the demo data path through
 * settings advice, the report and the wear math. It drives the main window with a WinForms timer
 * that clicks buttons and collects the message boxes they open. It also checks standalone rules
 * for option parsing, probes, formatting, links and the store. Window tests run a real message
 * loop with Application.Run and end it by closing the window from a timer tick. Private fields and
 * the protected OnClick are reached by reflection, so renaming them in MainWindow breaks these
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Extender.Tests
{
    /// <summary>The jobs that run inside the window, through the classes MainWindow joins, and the
    /// rules and error paths they rest on that the self-test does not check.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the application name and version are set
        /// before each one.
        /// </summary>
        public ProgramTests() { AppInfo.Init("LanmeLio Battery Life Extender", "extender", LanmeLio.Extender.Program.Version); }

        /// <summary>The demo laptop after five minutes, as MainWindow.StartDemo builds it.</summary>
        static PowerMonitor DemoMonitor(DemoSource src)
        {
            // The measured 7.3 W baseline and brightness 80 are the values the report test expects
            // to see printed.
            PowerMonitor m = new PowerMonitor { Saved = new Baseline(7.3, BaselineSource.Measured) { Brightness = 80 } };
            // Copies the demo settings' brightness, so the monitor and the settings agree.
            m.Brightness = src.Settings.Brightness;
            // These 300 samples are the readings that Split, DrawW and the report read in the
            // tests below.
            for (int i = 0; i < 300; i++) m.Add(src.Next());
            return m;
        }

        [Fact]
        public void SettingsCheckJudgesAllSevenDemoSettings()
        {
            List<SettingAdvice> list = SettingsAdvisor.Build(new DemoSource(7).Settings, true);
            // The second argument is true here, as it is in the report and probe tests.
            Assert.Equal(7, list.Count);
            Assert.DoesNotContain(list, a => a.Tone == Tone.Neutral);
            // The nav badge counts the Warn and Bad lines.
            Assert.Equal(4, list.Count(a => a.Tone == Tone.Warn || a.Tone == Tone.Bad));
        }

        [Fact]
        public void ReportListsReadingsSettingsAndMeasurements()
        {
            DemoSource src = new DemoSource(7);
            AppNames names = new AppNames();
            src.Presets(names);
            PowerMonitor m = DemoMonitor(src);
            // The assertions match fixed phrases, including leading spaces and the "!" marker, so
            // any wording change in Report must be mirrored here.
            string text = Report.Text(m, src.Settings, DemoSource.Experiments(), null, true, names);
            Assert.StartsWith("Battery life summary (DEMO DATA)", text);
            Assert.Contains("Power draw now (measured): ", text);
            Assert.Contains("Screen and idle laptop (measured by you): 7.3 W", text);
            Assert.Contains("  ! Screen brightness: 80%", text);
            Assert.Contains("    Sleep after: 15 min", text);
            Assert.Contains(": saves ", text);
            Assert.Contains("Made with LanmeLio Battery Life Extender 1.0", text);
        }

        [Fact]
        public void WearPageWeighsWearAgainstPrograms()
        {
            PowerMonitor m = DemoMonitor(new DemoSource(7));
            SplitResult sp = m.Split(false);
            // The total falls back to the live DrawW when the split has none. The share not caused
            // by programs is the baseline plus the unexplained watts.
            WearResult w = WearMath.Compute(m.Battery, sp.TotalW ?? m.DrawW, sp.BaselineW + sp.UnexplainedW);
            Assert.True(w.Known);
            // For the demo battery, health lands between 70% and 72%, and about 16 to 16.4 Wh of
            // capacity is lost.
            Assert.InRange(w.HealthPercent, 70, 72);
            Assert.InRange(w.LostWh, 16, 16.4);
            Assert.True(w.MinutesLostToApps > w.MinutesLostToWear);
            Assert.False(w.WearDominates);
        }

        [Fact]
        public void HeaderShowsThePrivacyTextAndOpensTheHelpPage()
        {
            List<string> shown = new List<string>();
            using (MainWindow w = new MainWindow(Options.Parse(new[] { "--demo" })))
            {
                Control[] all = Descendants(w).ToArray();
                Queue<string> clicks = new Queue<string>(new[] { "Privacy", "Help" });
                // 300 ms between ticks gives the window time to paint and a message box time to
                // open before the next check.
                Timer timer = new Timer { Interval = 300 };
                timer.Tick += delegate
                {
                    // A message box is open: keep its texts and close it. Otherwise click the next button.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != w);
                    // A message box runs its own modal loop, and the WinForms timer still ticks
                    // inside it, so the box can be read and closed here.
                    if (box != null) { shown.Add(Texts(box)); box.Close(); return; }
                    // With no clicks left and no box open, closing the main window ends
                    // Application.Run.
                    if (clicks.Count == 0) { timer.Stop(); w.Close(); return; }
                    // The button is looked up before the dequeue, so its text stays at the head of
                    // the queue until a match is found.
                    FlatButton b = all.OfType<FlatButton>().First(x => x.Text == clicks.Peek());
                    clicks.Dequeue();
                    // The click is posted rather than made directly, so this tick returns first
                    // instead of blocking inside the modal box that the click opens.
                    w.BeginInvoke(new MethodInvoker(() => Click(b)));
                };
                timer.Start();
                Application.Run(w);
                timer.Dispose();
            }
            // One collected text per click, in click order: Privacy first, then Help.
            Assert.Equal(2, shown.Count);
            Assert.Contains("Nothing is uploaded", shown[0]);
            Assert.Contains("https://lanmelio.com/apps/battery-life-extender", shown[1]);
        }

        [Fact]
        public void DemoChosenWhileThisPcIsReadStaysTheDemo()
        {
            // Without --demo, the window starts by reading this PC.
            using (MainWindow w = new MainWindow(Options.Parse(new string[0])))
            {
                // Demo is clicked right after the start, while this PC is read on a worker.
                w.Shown += delegate { w.BeginInvoke(new MethodInvoker(() => Click(Descendants(w).OfType<FlatButton>().First(b => b.Text == "Demo")))); };
                // Five seconds gives the worker's read time to end before the window closes.
                Timer timer = new Timer { Interval = 5000 };
                timer.Tick += delegate { timer.Stop(); w.Close(); };
                timer.Start();
                Application.Run(w);
                timer.Dispose();
                // The read of this PC ends after the switch: it must not replace the demo's page.
                Assert.Equal("Demo data · simulated laptop", Field(Field(w, "header"), "subtitle"));
                // Same reference: the window's settings must still be the demo source's object,
                // not one read from this PC.
                Assert.Same(((DemoSource)Field(w, "demoSource")).Settings, Field(w, "settings"));
            }
        }

        /// <summary>A private field of the object's class or of a class it derives from.</summary>
        static object Field(object o, string name)
        {
            const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
            Type t = o.GetType();
            while (t.GetField(name, Private) == null) t = t.BaseType;
            return t.GetField(name, Private).GetValue(o);
        }

        /// <summary>
        /// OnClick is protected. Invoking it by reflection raises Click with no mouse input and
        /// without the control being on screen.
        /// </summary>
        static void Click(Control c) { typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty }); }

        [Fact]
        public void MeasuringCardHidesEveryActionWhenNoneIsListed()
        {
            ExperimentCard card = new ExperimentCard(new Theme());
            // The two null arguments leave the action without further wiring; only its visibility
            // matters here.
            FlatButton stop = card.AddAction("Stop", ButtonKind.Secondary, null, null);
            // While the result is compared, MainWindow lists no action.
            card.ShowOnly();
            Assert.False(stop.Visible);
        }

        static IEnumerable<Control> Descendants(Control c)
        {
            foreach (Control child in c.Controls)
            {
                // Depth first: each control comes before its own children.
                yield return child;
                foreach (Control d in Descendants(child)) yield return d;
            }
        }

        /// <summary>Every text a message box holds, in its controls or its own fields.</summary>
        static string Texts(Form f)
        {
            // Without DeclaredOnly, GetFields returns the runtime type's own fields plus inherited
            // public ones; private fields of base classes are not included.
            IEnumerable<string> fields = f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f));
            // Null texts are dropped, and the rest are joined with newlines, so Contains can match
            // within any one of them.
            return string.Join("\n", fields.Concat(Descendants(f).Select(c => c.Text)).Concat(new[] { f.Text }).Where(s => s != null));
        }

        // ---------------------------------------------------------------- rules and error paths

        [Fact]
        public void OptionsReadSwitchesAndNullWhenAbsent()
        {
            // "Wear" comes back lower-cased, and "--data-dir" in last place has no value to take.
            Options o = Options.Parse(new[] { "--fake-battery", "--view", "Wear", "--data-dir" });
            Assert.True(o.FakeBattery);
            Assert.False(o.Demo);
            Assert.Equal("wear", o.View);
            // A switch at the end has no value.
            Assert.Null(o.DataDir);
            // With no arguments the view defaults to "apps".
            Assert.Equal("apps", Options.Parse(new string[0]).View);
        }

        [Fact]
        public void SettingsProbeLeavesWhatItCannotReadUnreported()
        {
            // Here no Windows API answers: every value stays unknown and nothing throws.
            SettingsState s = SettingsProbe.Read(22631, true);
            Assert.Null(s.Brightness);
            Assert.Null(s.ScreenOffSec);
            Assert.Equal(PowerPlan.Unknown, s.Plan);
            Assert.All(SettingsAdvisor.Build(s, true), a => Assert.Equal("Not reported", a.Value));
        }

        [Fact]
        public void WmiAndMachineInfoFallBackWithoutThrowing()
        {
            // With no WMI to answer, the query returns an empty result rather than throwing.
            Assert.Empty(Wmi.Query(@"root\wmi", "SELECT InstanceName FROM BatteryStatus", 5000));
            MachineInfo m = MachineInfo.Collect();
            Assert.False(string.IsNullOrEmpty(m.DisplayName));
            Assert.False(string.IsNullOrEmpty(m.OsName));
        }

        [Fact]
        public void ModeNamesFollowTheWindowsVersion()
        {
            Assert.Equal("Best power efficiency", SettingsAdvisor.ModeName(PowerMode.BestEfficiency, 22000));
            // Build 22000 and build 19045 get different names for the same mode.
            Assert.Equal("Better battery", SettingsAdvisor.ModeName(PowerMode.BestEfficiency, 19045));
        }

        [Fact]
        public void DemoStoreNeverWrites()
        {
            string dir = Program.NewDir();
            // The second argument true marks a demo store, so neither Add, setting Baseline, nor
            // Save creates a file.
            Store s = new Store(dir, true);
            s.Add(new ExperimentRecord { Id = "1", When = DateTime.Now, BeforeW = 10, AfterW = 9 });
            s.Baseline = new Baseline(6, BaselineSource.Measured);
            s.Save();
            Assert.Empty(System.IO.Directory.GetFiles(dir));
        }

        [Fact]
        public void SiteLinksCarryOnlyWhatIsKnown()
        {
            // Machine(null) adds no parameters, so only wh=57 appears in the query.
            Assert.Equal("https://lanmelio.com/go/battery?wh=57",
                SiteLinks.Go("battery", SiteLinks.With(SiteLinks.Machine(null), "wh", SiteLinks.Num(57))));
            // A null value leaves its parameter out, and the space and the ampersand are
            // percent-encoded.
            Assert.Equal("https://lanmelio.com/go/guide?topic=battery%20life%20%26%20more",
                SiteLinks.Go("guide", SiteLinks.With(SiteLinks.P("topic", "battery life & more"), "wh", null)));
        }

        [Fact]
        public void TextFormatsForDurationsBytesAndCounts()
        {
            Assert.Equal("45 min", Fmt.Duration(TimeSpan.FromMinutes(45)));
            // 192 minutes splits into 3 h and 12 min; under an hour only minutes are shown.
            Assert.Equal("3 h 12 min", Fmt.Duration(TimeSpan.FromMinutes(192)));
            Assert.Equal("850 B", Fmt.Bytes(850));
            // 1250000 bytes is shown with one decimal as 1.2 MB.
            Assert.Equal("1.2 MB", Fmt.Bytes(1250000));
            Assert.Equal("1 proven saving", Fmt.Plural(1, "proven saving", "proven savings"));
            Assert.Equal("2 proven savings", Fmt.Plural(2, "proven saving", "proven savings"));
            // The ellipsis counts toward the limit of 4, so only three letters are kept.
            Assert.Equal("abc…", Fmt.Short("abcdef", 4));
        }

        [Fact]
        public void PowerBankCoversTheDrawWithHeadroom()
        {
            // An unknown draw gives 65 W. Known draws map upward: 12 W to 45 W, 50 W to 100 W, and
            // 80 W to 140 W.
            Assert.Equal(65, MainWindow.BankWatts(null));
            Assert.Equal(45, MainWindow.BankWatts(12));
            Assert.Equal(100, MainWindow.BankWatts(50));
            Assert.Equal(140, MainWindow.BankWatts(80));
        }
    }
}
