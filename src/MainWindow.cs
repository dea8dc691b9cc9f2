/*
 * Builds the main window of a battery-power tool. It reads this PC, or a simulated laptop in demo
 * mode, and feeds a stream of sampled ticks into a power monitor. It shows four pages (program
 * activity, settings advice, before/after measurements and battery wear), all built from one fixed
 * set of cards. Start resets all state, then either loads machine info, stored records and
 * settings through RunAsync or seeds the demo source, and then starts a sampler whose ticks are
 * posted back to the window with BeginInvoke. Each tick adds to the monitor, advances any running
 * measurement and refreshes the visible page; ShowView picks which cards are laid out and the
 * Refresh methods fill them. A measurement run moves through lead, before, change, settle and
 * after states to done or stopped, and RunChanged turns the done state into a stored record or a
 * new baseline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    /// <summary>
    /// One window whose whole state is replaced by Start. The measuring and wear fields further
    /// down belong to the same instance and are read by the same refresh methods.
    /// </summary>
    internal sealed class MainWindow : AppWindow
    {
        /// <summary>
        /// Passed to the kit's standard header buttons in the constructor.
        /// </summary>
        private const string SitePath = "/apps/battery-life-extender";
        /// <summary>
        /// Sent as the "topic" parameter of the guide link that RefreshSettings wires to the guide
        /// card.
        /// </summary>
        private const string GuideTopic = "battery-life";

        /// <summary>
        /// Every number shown on a card or put into a link goes through this culture, so the
        /// decimal separator is always '.' whatever the user's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// StartDemo and OnTick read View to choose the first page and any automatic run. StartDemo
        /// then overwrites View with "apps", so the request applies only to the first demo start.
        /// </summary>
        private readonly Options opt;
        /// <summary>
        /// Updated from the split rows in RefreshApps and handed to the apps card, so each program
        /// gets the same colour in the split bar and in the program list.
        /// </summary>
        private readonly AppColors colors = new AppColors();

        // The window always has the same cards; only their contents change.
        private readonly FlatButton demoButton;
        /// <summary>
        /// Laid out only while it has content; RefreshNotice decides its text from the current mode
        /// and battery state.
        /// </summary>
        private readonly NoticeCard notice;
        private readonly NavCard nav;
        /// <summary>
        /// Shared by the apps, settings and wear pages; RefreshStats relabels all four depending on
        /// whether the laptop runs on battery.
        /// </summary>
        private readonly StatCard stat1, stat2, stat3, stat4;
        private readonly SplitCard splitCard;
        private readonly AppsCard appsCard;
        private readonly ChartCard drawChart;
        private readonly ItemsCard settingsCard;
        private readonly CtaCard guideCta;
        private readonly ButtonsCard tryCard;
        private readonly ToolsCard tools;

        /// <summary>
        /// Chooses between the simulated source and this PC; ToggleDemo flips it and then calls
        /// Start.
        /// </summary>
        private bool demo;
        /// <summary>
        /// False shows the last minute, true everything since the app opened; the apps card button
        /// flips it, and Start resets it.
        /// </summary>
        private bool sinceStart;
        /// <summary>
        /// False until the first tick with activity (or until the demo is seeded). ShowView and
        /// RefreshView do nothing while it is false, and CopyReport refuses to run.
        /// </summary>
        private bool ready;
        /// <summary>
        /// The current page. ShowView stores it even while not ready, so the page chosen before the
        /// first data arrives is the one shown when it does.
        /// </summary>
        private View view;

        /// <summary>
        /// Null in demo mode and until the first load finishes; RereadSettings and ReadQuick do
        /// nothing useful without it.
        /// </summary>
        private MachineInfo machine;
        private SettingsState settings;
        /// <summary>
        /// The load in Start or StartDemo replaces the store; it holds the saved records and the
        /// baseline.
        /// </summary>
        private Store store;
        private AppNames names;
        /// <summary>
        /// Replaced on every Start. The background load compares against its reference, so a load
        /// that finishes after a newer Start is dropped.
        /// </summary>
        private PowerMonitor monitor;
        /// <summary>
        /// Only one sampler lives at a time; StopSampler disposes it, and ticks from a replaced
        /// sampler are ignored in the callback.
        /// </summary>
        private Sampler sampler;
        /// <summary>
        /// Non-null only in demo mode. It also supplies the clock for Now and restores the
        /// simulated settings in ClearRun.
        /// </summary>
        private DemoSource demoSource;
        /// <summary>
        /// Set only when the FakeBattery option is given on this PC; ChangeMade uses it to simulate
        /// a saving.
        /// </summary>
        private FakeBatterySource fake;
        /// <summary>
        /// Keeps RereadSettings from starting a second read while one is pending; both completion
        /// paths clear it.
        /// </summary>
        private bool readingSettings;
        /// <summary>
        /// Fires every minute once a load on this PC has succeeded; Start stops it first.
        /// </summary>
        private readonly Timer settingsTimer;
        /// <summary>
        /// Time of the last finished settings read. OnActivated uses it to read again only when
        /// more than 3 seconds have passed.
        /// </summary>
        private DateTime settingsAt = DateTime.MinValue;
        /// <summary>
        /// The key of the notice now shown; null forces the next RefreshNotice to set the text
        /// again.
        /// </summary>
        private string noticeKey;
        /// <summary>
        /// Counts one-second timer ticks for ContentReadySoon.
        /// </summary>
        private int warmTicks;
        /// <summary>
        /// Last settings list built into the card; when nothing changes, the items and their
        /// buttons are not recreated on every tick.
        /// </summary>
        private string settingsKey;

        /// <summary>
        /// Builds every card once; later, pages only choose which ones to lay out. No reading
        /// happens here: it starts in OnShown.
        /// </summary>
        public MainWindow(Options options) : base(AppMark())
        {
            opt = options;
            demo = options.Demo;
            InitialSize = new Size(1240, 860);
            PrivacyText =
                "Battery Life Extender reads the battery's charge, capacity and power draw, the CPU, " +
                "graphics and data use of running programs (grouped by program, never by window title " +
                "or file), and a few power and display settings. It only reads: it never changes a " +
                "setting, it only opens the right Settings page. Your before/after measurements and the " +
                "measured baseline stay on this PC in your local app data folder. Nothing is uploaded, " +
                "and no serial numbers or user names are read. Links open lanmelio.com in your browser.";

            // The label and glyph name the mode the button switches to, so in demo mode it offers
            // "My PC"; ToggleDemo keeps them in step.
            demoButton = AddHeaderButton(demo ? "My PC" : "Demo", demo ? "\uE7F8" : "\uE768",
                ButtonKind.Secondary, "Switch between a simulated laptop and this PC", ToggleDemo);
            AddHeaderButton("Copy report", "\uE8C8", ButtonKind.Secondary,
                "Copy the numbers on these pages as text", CopyReport);
            // SitePath goes to the kit's standard buttons; the rest of the header comes from the
            // two buttons above.
            AddStandardButtons(SitePath);

            // The notice card's button action is set on every Set call in RefreshNotice, not here.
            notice = new NoticeCard(T);

            nav = new NavCard(T);
            nav.Add("What uses the battery", "\uE945");
            nav.Add("Settings check", "\uE9E9");
            nav.Add("Try it and measure", "\uE916");
            nav.Add("Battery wear", "\uE850");
            // The nav index is cast straight to View, so the Add order above must match the View
            // order.
            nav.Chosen = i => ShowView((View)i);

            // The titles given here are placeholders; RefreshStats sets the Label of each card
            // before its value.
            stat1 = new StatCard(T, "Power draw");
            stat2 = new StatCard(T, "Time left");
            stat3 = new StatCard(T, "Battery");
            stat4 = new StatCard(T, "Programs");

            splitCard = new SplitCard(T);
            // The split card's button measures the baseline; RefreshApps enables it only while no
            // measurement is active.
            splitCard.ButtonAction = StartBaseline;

            appsCard = new AppsCard(T);
            // Spans 8 next to the chart's 4 to fill one row of 12; OnResize widens the chart to 12
            // on narrow windows so it moves below.
            appsCard.Span = 8;
            // Only the apps page is refreshed, because sinceStart is used only by RefreshApps.
            appsCard.ModeAction = () => { sinceStart = !sinceStart; RefreshApps(); };

            drawChart = new ChartCard(T, "Power draw");
            drawChart.Span = 4;

            settingsCard = new ItemsCard(T, "Settings that matter on battery");
            settingsCard.TitleNote = "read-only: the buttons open Windows Settings";

            tryCard = new ButtonsCard(T, "Find out what really helps on this laptop");
            tryCard.Accent = Palette.Indigo;
            tryCard.AddAction("Try it and measure", ButtonKind.Primary, "\uE916",
                () => Defer(() => ShowView(View.Measure)));

            guideCta = new CtaCard(T);

            tools = new ToolsCard(T, this);

            // Both must run before the first ShowView, which adds these cards to pages.
            // CreateMeasureCards also fills the start card while monitor is still null.
            CreateMeasureCards();
            CreateWearCards();

            // RereadSettings returns early in demo mode, without machine info or during an active
            // run, so the timer needs no checks of its own.
            settingsTimer = new Timer();
            settingsTimer.Interval = 60 * 1000;
            settingsTimer.Tick += delegate { RereadSettings(); };
        }

        /// <summary>
        /// Uses the mark parsed from "extender" unless Parse returned the Analyzer mark itself. In
        /// that case it builds a battery-check glyph with two fixed colours.
        /// </summary>
        private static MarkStyle AppMark()
        {
            MarkStyle current = MarkStyle.Parse("extender");
            if (!ReferenceEquals(current, MarkStyle.Analyzer)) return current;
            return new MarkStyle(MarkGlyph.BatteryCheck,
                Color.FromArgb(132, 204, 22), Color.FromArgb(37, 99, 235));
        }

        /// <summary>
        /// Checks each link for null, so it can be read before the first tick; false until a
        /// battery reading reports Found.
        /// </summary>
        private bool HasBattery { get { return monitor != null && monitor.Battery != null && monitor.Battery.Found; } }
        /// <summary>
        /// Like HasBattery, false until the battery reading says the laptop runs on battery.
        /// </summary>
        private bool OnBattery { get { return monitor != null && monitor.Battery != null && monitor.Battery.OnBattery; } }

        /// <summary>
        /// Reading starts only after the window is first shown; the constructor only builds the
        /// cards.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Start();
        }

        /// <summary>
        /// Stopping the sampler here ends new ticks before the form goes away; the tick callback
        /// also checks IsDisposed for any already in flight.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            StopSampler();
            settingsTimer.Stop();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// StopSampler cleared the field in OnFormClosed, so calling it again here does nothing
        /// further.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopSampler();
                settingsTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reads the settings again when the window regains focus, at most once per 3 seconds after
        /// the last read, so a change made elsewhere appears on return.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (ready && !demo && (DateTime.UtcNow - settingsAt).TotalSeconds > 3) RereadSettings();
        }

        protected override void OnResize(EventArgs e)
        {
            // OnResize can run before the constructor has created the chart, hence the null check;
            // below 1060 scaled pixels the chart takes a full row.
            if (drawChart != null) drawChart.Span = ClientSize.Width < T.S(1060) ? 12 : 4;
            base.OnResize(e);
            // Lets the sampler know when the window is minimized; OnTick also skips page refreshes
            // in that state.
            if (sampler != null) sampler.Minimized = WindowState == FormWindowState.Minimized;
        }

        /// <summary>
        /// F5 reads the settings again on this PC; Ctrl+1 to Ctrl+4 jump to the pages in nav order.
        /// Handled keys return true so they go no further.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.F5: if (!demo) RereadSettings(); return true;
                case Keys.Control | Keys.D1: ShowView(View.Apps); return true;
                case Keys.Control | Keys.D2: ShowView(View.Settings); return true;
                case Keys.Control | Keys.D3: ShowView(View.Measure); return true;
                case Keys.Control | Keys.D4: ShowView(View.Wear); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Clearing the field also makes the tick callback's s == sampler test fail for ticks
        /// already posted by the old sampler.
        /// </summary>
        private void StopSampler()
        {
            if (sampler != null) sampler.Dispose();
            sampler = null;
        }

        // ---------------------------------------------------------------- start up

        private void ToggleDemo()
        {
            // Asks only when leaving this PC while a measurement is active; leaving the demo never
            // asks, and a "No" keeps everything as it was.
            if (run != null && run.Active && !demo
                && MessageBox.Show(this, "A measurement is running. Stop it and open the demo?",
                    AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            demo = !demo;
            demoButton.Glyph = demo ? "\uE7F8" : "\uE768";
            Header.Relabel(demoButton, demo ? "My PC" : "Demo");
            // Each switch opens on the program page, then Start rebuilds all state for the new
            // mode.
            view = View.Apps;
            Start();
        }

        /// <summary>
        /// Only switches into demo mode, so the "Show demo" buttons never switch back to this PC.
        /// </summary>
        private void ShowDemo() { if (!demo) ToggleDemo(); }

        /// <summary>Reset everything and start reading this PC, or the simulated laptop in demo mode.</summary>
        private void Start()
        {
            // The old sampler goes first, so no tick from the previous source reaches the new
            // monitor below.
            StopSampler();
            settingsTimer.Stop();
            // Hides page updates until new data exist; ShowView and RefreshView return early until
            // ready is set again.
            ready = false;
            // Stops any run and, in demo mode, restores the simulated settings before the source
            // is replaced.
            ClearRun();
            sinceStart = false;
            noticeKey = null;
            // Fresh name lookup and monitor per start; replacing monitor also invalidates any load
            // still pending from an earlier Start.
            names = new AppNames();
            monitor = new PowerMonitor();

            if (demo)
            {
                StartDemo();
                return;
            }
            // Cleared so Now and ClearRun use this PC once the demo is left.
            demoSource = null;
            SetSubtitle("Reading this PC…");
            ShowBusy("Reading the battery, programs and settings", "The first numbers appear after a few seconds.");
            // Copied into a local so the load delegate does not read opt later.
            string dir = opt.DataDir;
            // A later Start (a switch to the demo, or a new read) replaces the monitor; this read
            // is then dropped.
            PowerMonitor started = monitor;
            // The first delegate does the slow reads and returns them in a Loaded; the second
            // applies them and the third reports an exception.
            RunAsync(delegate
            {
                Loaded l = new Loaded();
                l.Machine = MachineInfo.Collect();
                l.Store = new Store(dir, false);
                l.Store.Load();
                // The monitor has no tick yet, so the charger state for the settings read comes
                // from a direct battery read.
                l.Settings = SettingsProbe.Read(l.Machine.OsBuild, BatteryReader.Read().OnBattery);
                return l;
            }, delegate(Loaded l)
            {
                // A later Start has replaced monitor, so this load belongs to an older start and
                // is dropped.
                if (monitor != started) return;
                machine = l.Machine;
                store = l.Store;
                settings = l.Settings;
                settingsAt = DateTime.UtcNow;
                // The stored baseline and current brightness go to the monitor, which uses them
                // for the split and the brightness comparison on the apps page.
                monitor.Saved = store.Baseline;
                monitor.Brightness = settings.Brightness;
                SetSubtitle(machine.DisplayName);
                // The timer starts only after a successful load, so periodic rereads always find
                // machine set.
                settingsTimer.Start();
                // The FakeBattery option swaps the live source for a simulated battery on this PC;
                // ChangeMade later sets its Saving.
                fake = opt.FakeBattery ? new FakeBatterySource() : null;
                ISource source = fake == null ? (ISource)new LiveSource() : fake;
                StartSampler(source);
            }, delegate(Exception ex)
            {
                // Same stale-load check as the success path, so an old failure cannot cover a
                // newer page with an error card.
                if (monitor != started) return;
                KitProgram.LogError(ex);
                SetSubtitle("Something went wrong");
                MessageCard m = ShowMessage(Tone.Bad, "Could not read this PC", ex.Message);
                // Try again reruns the full Start; Show demo switches modes, which also calls
                // Start.
                m.AddAction("Try again", ButtonKind.Primary, "\uE72C", Start);
                m.AddAction("Show demo", ButtonKind.Secondary, "\uE768", ShowDemo);
                Relayout();
                ContentReady();
            });
        }

        /// <summary>
        /// Seeds the simulated laptop: app names, settings, a store of sample experiments and a
        /// measured 7.3 W baseline dated two days back at 80% brightness.
        /// </summary>
        private void StartDemo()
        {
            // No machine info in demo mode, so RereadSettings and ReadQuick never touch this PC.
            machine = null;
            demoSource = new DemoSource(7);
            demoSource.Presets(names);
            settings = demoSource.Settings;
            store = new Store(null, true);
            store.Records.AddRange(DemoSource.Experiments());
            store.Baseline = new Baseline(7.3, BaselineSource.Measured)
                { When = DateTime.Today.AddDays(-2), Brightness = 80 };
            monitor.Saved = store.Baseline;
            monitor.Brightness = settings.Brightness;
            // Five minutes are already there, so the first page is complete at once.
            for (int i = 0; i < 300; i++) monitor.Add(demoSource.Next());
            SetSubtitle("Demo data · simulated laptop");
            // Set directly, without waiting for activity as OnTick does, because the seeded ticks
            // already contain it.
            ready = true;

            // "running" and "result" both open the measuring page; DemoRun then builds a run that
            // is in progress or finished.
            if (opt.View == "settings") view = View.Settings;
            else if (opt.View == "measure" || opt.View == "running" || opt.View == "result") view = View.Measure;
            else if (opt.View == "wear") view = View.Wear;
            if (opt.View == "running" || opt.View == "result") DemoRun(opt.View == "result");

            // "live" starts a measurement and "baseline" a baseline. With autoRun set, RunChanged
            // presses the change button itself and signals ContentReady when the run ends.
            autoRun = opt.View == "live" || opt.View == "baseline";
            bool baseline = opt.View == "baseline";
            // Reset so a later switch back into demo mode opens the program page with no automatic
            // run.
            opt.View = "apps";
            ShowView(view);
            // Ticks keep coming from the same demo source that seeded the monitor, so the history
            // continues without a gap.
            StartSampler(demoSource);
            if (autoRun)
            {
                // With autoRun, ContentReady is signalled by RunChanged when the run is done or
                // stopped; otherwise the page is complete at once.
                if (baseline) StartBaseline(); else StartRun();
            }
            else ContentReady();
        }

        /// <summary>
        /// The sampler hands ticks to the callback, which posts them to the window with
        /// BeginInvoke.
        /// </summary>
        private void StartSampler(ISource source)
        {
            // s is the sampler that produced the tick; comparing it with the field drops ticks
            // from a sampler that has since been stopped or replaced.
            sampler = new Sampler(source, (s, t) =>
            {
                try
                {
                    // Skips posting once the window is disposed or has no handle. BeginInvoke can
                    // still throw InvalidOperationException if that changes in between, and the
                    // catch below swallows it.
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new MethodInvoker(() => { if (!IsDisposed && s == sampler) OnTick(t); }));
                }
                catch (InvalidOperationException) { }
            });
            // Copies the current minimized state, since OnResize only updates a sampler that
            // already exists.
            sampler.Minimized = WindowState == FormWindowState.Minimized;
            sampler.Start();
        }

        /// <summary>
        /// Order per tick: add to the monitor, advance the run, then either show the first page,
        /// rebuild the page on a power change, or refresh it.
        /// </summary>
        private void OnTick(Tick t)
        {
            // Captured before Add so a plugged or unplugged charger, or a battery appearing, can
            // be detected after the new reading.
            bool hadBattery = HasBattery, wasOnBattery = OnBattery;
            monitor.Add(t);
            // Runs before the ready check, so a run always sees every tick in order.
            FeedRun(t);

            if (!ready)
            {
                // The first page waits for a tick with activity; earlier ticks are still kept in
                // the monitor.
                if (!monitor.HasActivity) return;
                ready = true;
                // Unlike StartDemo, there is no "running" or "result" here: those pages exist only
                // in demo mode.
                if (opt.View == "settings") view = View.Settings;
                else if (opt.View == "measure") view = View.Measure;
                else if (opt.View == "wear") view = View.Wear;
                ShowView(view);
                // On this PC, automatic runs happen only with the simulated battery.
                autoRun = opt.FakeBattery && (opt.View == "live" || opt.View == "baseline");
                // Without autoRun, ContentReadySoon signals completion only when a capture folder
                // is set.
                if (autoRun)
                {
                    if (opt.View == "live") StartRun(); else StartBaseline();
                }
                else ContentReadySoon();
                return;
            }
            // A power change alters which cards appear (notice, battery-needed card, watts or
            // activity stats), so the whole page is rebuilt without scrolling.
            if (hadBattery != HasBattery || wasOnBattery != OnBattery)
            {
                // A power source change can come with a setting change (energy saver switching
                // on), so the settings are read again.
                if (!demo) RereadSettings();
                ShowView(view, false);
                return;
            }
            // While minimized, ticks are still recorded but no card is redrawn.
            if (WindowState == FormWindowState.Minimized) return;
            RefreshView();
        }

        /// <summary>
        /// Only for a capture run: waits 14 one-second ticks (++warmTicks reaches 14 on the 14th)
        /// so the monitor has data, then signals ContentReady.
        /// </summary>
        private void ContentReadySoon()
        {
            if (KitProgram.CaptureDir == null) return;
            warmTicks = 0;
            Timer t = new Timer();
            t.Interval = 1000;
            // The timer stops and disposes itself on its last tick, so each call leaves no timer
            // running.
            t.Tick += delegate { if (++warmTicks < 14) return; t.Stop(); t.Dispose(); ContentReady(); };
            t.Start();
        }

        // ---------------------------------------------------------------- pages

        private void ShowView(View v) { ShowView(v, true); }

        /// <summary>
        /// Every page shows the notice (when it has content), the nav and the tools card; the
        /// measuring page has no stat cards.
        /// </summary>
        private void ShowView(View v, bool scroll)
        {
            // Stored even before ready, so OnTick's first ShowView opens the requested page.
            view = v;
            if (!ready) return;
            // The nav index equals the View value, the same cast the constructor uses for
            // nav.Chosen.
            nav.Select((int)v);
            // Cards are filled before the list is built, so the notice test below and the layout
            // both see current contents.
            RefreshView();
            List<CardBase> cards = new List<CardBase>();
            if (notice.HasContent) cards.Add(notice);
            cards.Add(nav);
            if (v == View.Measure)
            {
                AddMeasureCards(cards);
            }
            else
            {
                cards.AddRange(new CardBase[] { stat1, stat2, stat3, stat4 });
                // The program page adds the split bar, program list, chart and try card; the
                // settings page adds advice, try card and guide card; anything else is the wear
                // page.
                if (v == View.Apps) cards.AddRange(new CardBase[] { splitCard, appsCard, drawChart, tryCard });
                else if (v == View.Settings) cards.AddRange(new CardBase[] { settingsCard, tryCard, guideCta });
                else AddWearCards(cards);
            }
            // The tools card is always last.
            cards.Add(tools);
            ShowCards(scroll, cards.ToArray());
        }

        /// <summary>
        /// Refreshes only the cards of the current page; stats are skipped on the measuring page,
        /// which doesn't show them.
        /// </summary>
        private void RefreshView()
        {
            if (!ready) return;
            // Runs first because a notice that appears or disappears schedules a rebuild of the
            // page.
            RefreshNotice();
            if (view != View.Measure) RefreshStats();
            if (view == View.Apps) RefreshApps();
            else if (view == View.Settings) RefreshSettings();
            else if (view == View.Measure) RefreshMeasure();
            else RefreshWear();
            // Counts warn and bad advice to show in the nav label, for example "Settings check
            // (2)"; with no settings or no battery it shows no count.
            int flags = settings == null || !HasBattery ? 0
                : SettingsAdvisor.Build(settings, true).Count(a => a.Tone == Tone.Warn || a.Tone == Tone.Bad);
            nav.SetText((int)View.Settings, flags > 0 ? "Settings check (" + flags.ToString(Inv) + ")" : "Settings check");
            FitHeights();
        }

        /// <summary>Cards whose contents grew after the last layout need more height: lay out again then.</summary>
        private void FitHeights()
        {
            // Empty until the nav card has a parent. One Relayout covers every card, so the loop
            // stops at the first card that needs more height.
            foreach (Control c in nav.Parent == null ? new Control[0] : nav.Parent.Controls.Cast<Control>().ToArray())
            {
                CardBase card = c as CardBase;
                if (card != null && card.Visible && card.Width > 0
                    && card.MeasureHeight(card.Width) > card.Height) { Relayout(); break; }
            }
        }

        /// <summary>
        /// Key precedence: demo, then no battery, then charger, then a battery reporting only
        /// percent. The empty key clears the notice, and an unchanged key keeps the current text.
        /// </summary>
        private void RefreshNotice()
        {
            string key = demo ? "demo" : !HasBattery ? "none" : !OnBattery ? "ac"
                : monitor.Battery.RelativeOnly ? "relative" : "";
            if (key == noticeKey) return;
            bool hadNotice = notice.HasContent;
            noticeKey = key;
            switch (key)
            {
                case "demo":
                    notice.Set(Tone.Info, "Demo data: a simulated laptop with a browser, a video call and a game launcher open. " +
                        "Everything here is computed by the same code as on a real laptop.", "Use my PC", ToggleDemo);
                    break;
                case "none":
                    notice.Set(Tone.Info, (machine != null && machine.IsVirtualMachine
                            ? "This looks like a virtual machine without a battery."
                            : "Windows reports no laptop battery in this PC.")
                        + " The app shows which programs are busy, without watts: those come from a laptop's own battery. " +
                        "The demo shows all features.", "Show demo", ShowDemo);
                    break;
                case "ac":
                    notice.Set(Tone.Info, "The charger is plugged in, so only relative activity is shown. " +
                        "Unplug it to see the power draw in watts, the time left and to measure savings.", "Show demo", ShowDemo);
                    break;
                case "relative":
                    notice.Set(Tone.Warn, "This battery reports its charge only in percent, not in watt-hours, " +
                        "so watts can't be measured here.", "Show demo", ShowDemo);
                    break;
                default: notice.Set(Tone.Neutral, null, null, null); break;
            }
            // A notice that appears or disappears changes the card list, so the page is rebuilt.
            // It is deferred because this can run inside ShowView's own refresh, and skipped while
            // no page is laid out.
            if (hadNotice != notice.HasContent && nav.Parent != null && nav.Visible)
                Defer(delegate { ShowView(view, false); });
        }

        /// <summary>
        /// Invariant formatting with a .NET format string; for example N(12.34, "0.0") gives "12.3"
        /// and N(99.6, "0") gives "100".
        /// </summary>
        private static string N(double v, string format) { return v.ToString(format, Inv); }

        /// <summary>
        /// On the charger, the four cards show processor, graphics, drive activity and the charge
        /// level; on battery they show draw, time left, charge and the programs' share.
        /// </summary>
        private void RefreshStats()
        {
            BatteryReading b = monitor.Battery;
            if (!OnBattery)
            {
                // Charging is not a power-saving question; the laptop's own activity is shown instead.
                ActivityAverage a = monitor.Average(false);
                stat1.Label = "Processor";
                stat1.Set(N(a.Cpu, "0"), "%", "Average of the last minute, all cores",
                    a.Cpu > 50 ? Tone.Warn : Tone.Neutral);
                stat2.Label = "Graphics";
                // A null GPU average means no graphics counters, shown as "n/a"; above 50% is a
                // warning.
                if (a.Gpu != null) stat2.Set(N(a.Gpu.Value, "0"), "%", "Busiest graphics engine",
                    a.Gpu > 50 ? Tone.Warn : Tone.Neutral);
                else stat2.Set("n/a", null, "Windows has no graphics counters here", Tone.Neutral);
                stat3.Label = "Drives";
                // A missing byte rate counts as 0 in the detail, while the busy percent itself is
                // known.
                if (a.DiskBusy != null) stat3.Set(N(a.DiskBusy.Value, "0"), "% busy",
                    Fmt.Bytes((long)(a.DiskBytesPerSec ?? 0)) + "/s read and written", Tone.Neutral);
                else stat3.Set("n/a", null, "Not reported", Tone.Neutral);
                stat4.Label = "Battery";
                // The detail tells charging from merely plugged in; a missing percent shows a dash
                // with no unit.
                if (!HasBattery) stat4.Set("None", null, "No laptop battery reported by Windows", Tone.Neutral);
                else stat4.Set(b.Percent == null ? "—" : N(b.Percent.Value, "0"), b.Percent != null ? "%" : null,
                    b.Charging ? "Charging" : "Plugged in", Tone.Neutral);
                return;
            }
            // The remaining cards are for the on-battery case.
            stat1.Label = "Power draw";
            // The source text depends on DrawFromEnergy. The pack count binds only to the
            // battery-measured text, so it never follows the energy-based text.
            if (monitor.DrawW != null)
                stat1.Set(N(monitor.DrawW.Value, "0.0"), "W",
                    monitor.DrawFromEnergy ? "Measured from the remaining energy, last 5 min"
                        : "Measured by the battery, last 30 s"
                        + (b.Packs > 1 ? ", " + b.Packs + " packs" : ""), Tone.Neutral);
            else stat1.Set("…", null, b.RelativeOnly ? "Not available with this battery" : "Waiting for the battery's power reading", Tone.Neutral);

            stat2.Label = "Time left";
            // Under 45 minutes left is a warning; without a draw there is no time estimate.
            if (monitor.TimeLeft != null)
                stat2.Set(Fmt.Duration(monitor.TimeLeft.Value), null, "At the current draw, down to empty",
                    monitor.TimeLeft.Value.TotalMinutes < 45 ? Tone.Warn : Tone.Neutral);
            else stat2.Set("…", null, "Needs the power draw", Tone.Neutral);

            stat3.Label = "Battery";
            // Energy is converted from mWh to Wh, for example 41200 of 52000 mWh gives "41.2 of"
            // plus 52 Wh. Below 15% is a warning, and " · saver on" is appended when the saver is
            // active.
            stat3.Set(b.Percent == null ? "—" : N(b.Percent.Value, "0"), b.Percent != null ? "%" : null,
                (b.RemainingMWh != null && b.FullMWh != null ? N(b.RemainingMWh.Value / 1000.0, "0.0")
                    + " of " + Fmt.WattHours(b.FullMWh.Value / 1000.0) : "On battery")
                    + (b.Saver ? " · saver on" : ""), (b.Percent != null && b.Percent.Value < 15) ? Tone.Warn : Tone.Neutral);

            // With AppsW 4.2 W of a 12.0 W total, the detail reads "35% of the draw"; without a
            // total it asks for a minute of readings.
            stat4.Label = "Programs (estimate)";
            SplitResult sp = monitor.Split(false);
            if (sp.TotalW != null)
                stat4.Set(N(sp.AppsW, "0.0"), "W",
                    N(sp.AppsW / sp.TotalW.Value * 100, "0") + "% of the draw, above the idle baseline", Tone.Neutral);
            else stat4.Set("…", null, "Needs a minute of readings", Tone.Neutral);
        }

        /// <summary>
        /// Builds the split bar, program list and draw chart from one split over either the last
        /// minute or the time since start.
        /// </summary>
        private void RefreshApps()
        {
            // One split feeds the bar, the list and the colours, so all three agree within a
            // refresh.
            SplitResult split = monitor.Split(sinceStart);
            // Names are resolved for the top ten rows plus every row that names.IsOwn accepts,
            // before any row name is displayed.
            names.Apply(split.Rows.Take(10).Concat(split.Rows.Where(r => names.IsOwn(r.Exe))).ToList());
            colors.Update(split.Rows);

            // Without a measured total, the bar shows activity shares from 0 to 1 instead of
            // watts.
            bool hasWatts = split.TotalW != null;
            List<Segment> segments = new List<Segment>();
            double shownTotal = 0;
            // The baseline segment exists only with watts; its hint explains where the baseline
            // comes from.
            if (hasWatts) segments.Add(new Segment
            {
                Name = "Screen and idle laptop", Value = split.BaselineW,
                Text = N(split.BaselineW, "0.0") + " W",
                Color = AppColors.BaselineColor,
                Hint = "Baseline: " + Report.BaselineText(split.BaselineSource),
            });
            foreach (AppRow r in split.Rows.Take(5))
            {
                // Values are watts, or shares from 0 to 1 without watts. Entries under 0.04 W or
                // 1% are left out, and only the entries shown count towards shownTotal.
                double w = hasWatts ? r.Watts.Value : r.Share;
                if (w <= (hasWatts ? 0.04 : 0.01)) continue;
                shownTotal += w;
                segments.Add(new Segment
                {
                    Name = Fmt.Short(r.Name ?? r.Exe, 30), Value = w,
                    Text = hasWatts ? N(w, "0.0") + " W" : N(w * 100, "0") + "%",
                    Color = colors.Of(r.Exe) ?? AppColors.OtherColor,
                    Hint = "CPU " + N(r.Cpu, "0.0") + "%, graphics " + N(r.Gpu, "0.0") + "%",
                });
            }
            // The apps total minus what the five segments showed becomes "Other programs", for
            // example 3.0 W apps with 2.6 W shown leaves 0.4 W.
            double apps = hasWatts ? split.AppsW : split.Rows.Sum(r => r.Share);
            // 0.005 skips leftovers that would round to 0.0 W or 0%.
            if (apps - shownTotal > 0.005) segments.Add(new Segment
            {
                Name = "Other programs", Value = apps - shownTotal,
                Text = hasWatts ? N(apps - shownTotal, "0.0") + " W" : N((apps - shownTotal) * 100, "0") + "%",
                Color = AppColors.OtherColor,
            });
            // The unexplained part is the rest of the measured draw. Without any watts it is none.
            double unexplained = hasWatts ? split.UnexplainedW
                : split.Rows.Count == 0 ? 0 : Math.Max(0, 1 - split.Rows.Sum(r => r.Share));
            // Gets its own colour and, with watts, a hint listing other consumers.
            if (unexplained > 0.005) segments.Add(new Segment
            {
                Name = hasWatts ? "Not explained by programs" : "Interrupts and short-lived programs",
                Value = unexplained,
                Text = hasWatts ? N(unexplained, "0.0") + " W" : N(unexplained * 100, "0") + "%",
                Color = AppColors.UnexplainedColor,
                Hint = hasWatts ? "USB devices, radios, a second graphics chip, a bright screen, charging a phone…" : null,
            });

            // With watts, the title gives the total and the caption explains the baseline's
            // source, with date and brightness when measured.
            if (hasWatts)
            {
                splitCard.Title = "Where the power goes: " + N(split.TotalW.Value, "0.0") + " W "
                    + (sinceStart ? "since the app was opened" : "in the last minute");
                splitCard.TitleNote = "estimate: only the total is measured";
                // A measured baseline cites its date when known and, when brightness moved more
                // than 15 points, asks for a new measurement; quiet moments and the rule of thumb
                // get their own texts.
                string source = split.BaselineSource == BaselineSource.Measured
                    ? "The baseline is your own measurement" + (monitor.Saved != null && monitor.Saved.When > DateTime.MinValue
                        ? " from " + monitor.Saved.When.ToString("d MMM yyyy", Inv) : "")
                        + (BaselineBrightnessDiffers ? ", taken at " + monitor.Saved.Brightness + "% brightness (now "
                            + monitor.Brightness + "%): measure it again for a better split." : ".")
                    : split.BaselineSource == BaselineSource.QuietMoments
                        ? "The baseline comes from quiet moments since the app was opened. Your own measurement makes it better."
                        : "The baseline is only a rule of thumb for laptops. Measure it once (45 s, apps closed) for a better split.";
                // The baseline button is enabled only while no measurement is active.
                splitCard.Set(segments,
                    "Windows does not measure watts per program. The app shares the part above the baseline " +
                    "by processor, graphics and drive activity. " + source, run == null || !run.Active, "Measure the baseline");
            }
            else
            {
                splitCard.Title = "Which programs are busy";
                splitCard.TitleNote = "share of the activity, no watts";
                // Without watts the baseline button is disabled, and the caption depends on
                // whether the laptop is on battery.
                splitCard.Set(segments, OnBattery ? "Watts appear as soon as the battery reports its power draw."
                    : "Relative activity from processor, graphics and drive use. It shows what would use the battery, not how much power it takes.", false, "Measure the baseline");
            }

            appsCard.Title = sinceStart ? "Programs since the app was opened" : "Programs in the last minute";
            // Up to ten rows with any activity at all.
            List<AppRow> rows = split.Rows.Where(r => r.Points > 0.001).Take(10).ToList();
            AppRow own = split.Rows.FirstOrDefault(r => r.Own);
            // The app's own row is always listed; when the list is full it replaces the tenth row.
            if (own != null && !rows.Contains(own)) { if (rows.Count == 10) rows.RemoveAt(rows.Count - 1); rows.Add(own); }
            // The graphics column appears only when the monitor reports a graphics percentage.
            appsCard.Set(rows, colors, hasWatts, monitor.Activity != null && monitor.Activity.GpuPercent != null,
                sinceStart ? "Show the last minute" : "Show since start");

            // Watts are charted only on battery with absolute readings; otherwise processor use is
            // shown on a fixed 0 to 100 scale.
            bool showWatts = OnBattery && !monitor.Battery.RelativeOnly;
            // Both histories are time and value pairs, so the labels and average below work for
            // either.
            IList<KeyValuePair<DateTime, double>> history = showWatts ? monitor.History : monitor.CpuHistory;
            drawChart.Title = showWatts ? "Power draw" : "Processor use";
            // With one point or none there is no average and no note; the note also gives the span
            // between first and last point.
            double avg = history.Count > 1 ? history.Average(p => p.Value) : 0;
            drawChart.TitleNote = history.Count <= 1 ? null : "average " + N(avg, showWatts ? "0.0" : "0")
                + (showWatts ? " W, " : "%, ") + Fmt.Duration(history[history.Count - 1].Key - history[0].Key);
            drawChart.YUnit = showWatts ? " W" : "%";
            drawChart.YFormat = "0.#";
            drawChart.YMin = 0;
            // Watts get no fixed top; percent is capped at 100.
            drawChart.YMax = showWatts ? (double?)null : 100;
            drawChart.EmptyText = "Collecting readings…";
            drawChart.SetData(new[] { new ChartSeries(drawChart.Title, Palette.Indigo, history.Select(p => p.Value).ToList()) },
                TimeLabels(history));

            tryCard.SetText("Pick one change, let the app measure the draw before and after, and see the " +
                "watts and minutes it saves here. When the difference is only noise, the app says so.");
            FitHeights();
        }

        /// <summary>
        /// True only when both brightness values are known and differ by more than 15 points, for
        /// example 80% at measuring against 60% now.
        /// </summary>
        private bool BaselineBrightnessDiffers
        {
            get { return monitor.Saved != null && monitor.Saved.Brightness != null && monitor.Brightness != null
                    && Math.Abs(monitor.Saved.Brightness.Value - monitor.Brightness.Value) > 15; }
        }

        /// <summary>
        /// Labels count back from the last point; the first point is left unlabelled.
        /// </summary>
        private static List<string> TimeLabels(IList<KeyValuePair<DateTime, double>> h)
        {
            return h.Select((p, i) =>
            {
                // Minutes between this point and the newest point.
                double back = (h[h.Count - 1].Key - p.Key).TotalMinutes;
                if (i == 0) return null;
                // Under 0.05 minutes (3 seconds) counts as "now".
                if (back < 0.05) return "now";
                // Under a minute shows seconds, otherwise whole minutes: 0.5 gives "−30 s", 2.4
                // gives "−2 min".
                return back < 1 ? "−" + N(back * 60, "0") + " s" : "−" + N(back, "0") + " min";
            }).ToList();
        }

        /// <summary>
        /// Rereads the full settings and refreshes the page; skipped in demo mode, before machine
        /// info exists, during an active run, or while a read is pending.
        /// </summary>
        private void RereadSettings()
        {
            if (readingSettings || demo || machine == null || (run != null && run.Active)) return;
            readingSettings = true;
            // Build and power state are captured now, so the read uses the values from when it was
            // started.
            int build = machine.OsBuild;
            bool onBattery = OnBattery;
            RunAsync(() => SettingsProbe.Read(build, onBattery), delegate(SettingsState s)
            {
                readingSettings = false;
                settingsAt = DateTime.UtcNow;
                // A switch to demo mode during the read keeps the simulated settings instead of
                // this result.
                if (demo) return;
                settings = s;
                monitor.Brightness = s.Brightness;
                RefreshView();
            }, delegate(Exception ex) { readingSettings = false; KitProgram.LogError(ex); }, true);
        }

        /// <summary>
        /// Rebuilds the advice items only when a key of mode and every advice's title, value, tone
        /// and reason changes.
        /// </summary>
        private void RefreshSettings()
        {
            if (settings == null) return;
            // Advice depends on whether a battery is present; the nav count in RefreshView always
            // asks as if one were.
            List<SettingAdvice> list = SettingsAdvisor.Build(settings, HasBattery);
            string key = demo + "|" + string.Join("|", list.Select(a => a.Title + a.Value + a.Tone + a.Why));
            if (key != settingsKey)
            {
                settingsKey = key;
                settingsCard.SetItems(list.Select(a =>
                {
                    Item it = new Item(a.Tone, a.Title, a.Why);
                    it.Glyph = a.Glyph;
                    it.Value = a.Value;
                    if (a.Tone == Tone.Warn || a.Tone == Tone.Bad) it.Chip("Worth changing", a.Tone);
                    // "Can be measured" appears only with a battery and when the advice names a
                    // change to try.
                    if (a.Try != null && HasBattery) it.Chip("Can be measured", Tone.Neutral);
                    return it.WithAction(a.ButtonText, "\uE713", delegate { SettingsPages.Open(this, a.Uri); });
                }));
            }
            // The try card is shared with the program page, so each page sets its own text on
            // every refresh.
            tryCard.SetText("Not sure a setting makes a difference? Measure it: the app compares the power draw " +
                "before and after your change and tells you when the difference is only noise.");
            guideCta.Set("Make a charge last longer", "The battery life guide on lanmelio.com: settings, apps, " +
                "screen and battery care in one place.", "Open the guide", null);
            // Rewired on every refresh; the link carries GuideTopic as its topic parameter.
            guideCta.PrimaryAction = delegate
            {
                Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", GuideTopic)));
            };
        }

        // ---------------------------------------------------------------- copy

        private void CopyReport()
        {
            // Before ready the store and monitor may not hold this start's data yet, so nothing is
            // copied.
            if (!ready) return;
            string text = Report.Text(monitor, settings, store.Records, machine, demo, names);
            try
            {
                // Clipboard.SetText throws ExternalException when another process holds the
                // clipboard; the catch below tells the user to retry.
                Clipboard.SetText(text);
                MessageBox.Show(this,
                    "The summary is on the clipboard. It contains program names and measurements, " +
                    "but no serial numbers, user names or file paths.",
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (ExternalException)
            {
                MessageBox.Show(this, "The clipboard is in use by another program. Try again.",
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // ============================================================== measuring

        private ChoiceCard choice;
        /// <summary>
        /// needBattery replaces the choice and start cards when there is no battery power or only
        /// percent readings.
        /// </summary>
        private ButtonsCard startCard, needBattery;
        private ExperimentCard expCard;
        private ChartCard expChart;
        private ItemsCard savedCard;
        /// <summary>
        /// All live on the experiment card except the start button; RefreshRun chooses with
        /// ShowOnly which ones are visible.
        /// </summary>
        private FlatButton startButton, stopButton, openButton, doneButton, againButton, newButton, backButton;

        /// <summary>
        /// Index into PhaseChoices; set by the option buttons and 0 (60 s) at start.
        /// </summary>
        private int phaseChoice;
        /// <summary>
        /// Null when no measurement is shown. It stays set after the run ends so the result or stop
        /// reason can be shown, until ClearRun.
        /// </summary>
        private ExperimentRun run;
        /// <summary>
        /// The state RunChanged last handled; FeedRun calls RunChanged only when the run's state
        /// differs from it.
        /// </summary>
        private RunState shownState;
        /// <summary>
        /// Set by FinishRun; null while the run is active or while the after-settings read is
        /// pending.
        /// </summary>
        private ExperimentResult result;
        /// <summary>
        /// True while the after-settings read of a finished run is pending, so further RunChanged
        /// calls do not finish it twice.
        /// </summary>
        private bool finishing;
        /// <summary>
        /// Allows one quick settings read at a time during the change step.
        /// </summary>
        private bool readingQuick;
        /// <summary>
        /// The latest quick read during the change step, used to show what Windows reports as
        /// changed.
        /// </summary>
        private SettingsState quickNow;
        /// <summary>
        /// Record ids plus the mode; the saved list is rebuilt only when they change.
        /// </summary>
        private string savedKey;
        /// <summary>
        /// Text and tone of a finished baseline; a non-null text also marks the baseline as
        /// handled.
        /// </summary>
        private string baselineOutcome;
        private Tone baselineTone;
        /// <summary>
        /// Set by StartDemo and OnTick; while true, RunChanged presses the change button itself and
        /// signals ContentReady at the end.
        /// </summary>
        private bool autoRun;

        /// <summary>
        /// Seconds per phase. The order matches the option labels "60 s", "2 min", "3 min", and
        /// phaseChoice indexes into it.
        /// </summary>
        private static readonly int[] PhaseChoices = { 60, 120, 180 };

        // -------------------------------------------------------- wear & runtime

        private BarsCard runtimeCard;
        /// <summary>
        /// Spans 5 beside the runtime bars, or 12 alone when no runtime can be computed.
        /// </summary>
        private KeyValueCard packCard;
        private ItemsCard verdictCard, moreCard;
        private CtaCard batteryCta, bankCta;
        /// <summary>
        /// Mode plus every verdict title and detail; the card is refilled only when it changes.
        /// </summary>
        private string verdictKey;

        // -------------------------------------------------------------- helpers

        private static string Hours(double h) { return Fmt.Duration(TimeSpan.FromHours(Math.Min(99, h))); }
        /// <summary>
        /// From 90 minutes up it uses duration formatting; below that it rounds to whole minutes,
        /// so 37.6 gives "38 min".
        /// </summary>
        private static string Minutes(double m) { return m >= 90 ? Fmt.Duration(TimeSpan.FromMinutes(m)) : Math.Round(m).ToString("0", Inv) + " min"; }

        // ----------------------------------------------------------------- cards

        private void CreateMeasureCards()
        {
            // The tiles follow ChangeInfo.All, and Picked uses the selected tile as an index into
            // that list.
            choice = new ChoiceCard(T, "1. Pick one change");
            choice.TitleNote = "one at a time: then you know what helped";
            choice.MinTileWidth = 250;
            foreach (ChangeInfo c in ChangeInfo.All) choice.AddTile(c.Glyph, c.Name, c.Detail);
            // A different tile can add or remove the text box, so the box is refilled and the
            // layout redone.
            choice.Changed = i => { RefreshStartCard(true); Relayout(); };
            // The three labels match PhaseChoices in order; index 0 is 60 s.
            choice.SetOptions("Measure before and after for", new[] { "60 s", "2 min", "3 min" }, 0);
            // Changing only the duration keeps whatever the user typed in the box.
            choice.OptionChanged = i => { phaseChoice = i; RefreshStartCard(false); };
            choice.OptionsVisible = true;

            startCard = new ButtonsCard(T, "2. Measure it");
            // RefreshMeasure disables this button while a run exists.
            startButton = startCard.AddAction("Start measuring", ButtonKind.Primary, "\uE768", StartRun);

            needBattery = new ButtonsCard(T, "Measuring needs a laptop on battery power");
            needBattery.AddAction("Show demo", ButtonKind.Primary, "\uE768", ShowDemo);

            expCard = new ExperimentCard(T);
            doneButton = expCard.AddAction("I've made the change", ButtonKind.Primary, "\uE73E", ChangeMade);
            // Opens the Settings page of the running change's kind.
            openButton = expCard.AddAction("Open Settings", ButtonKind.Secondary, "\uE713", () =>
            {
                if (run != null) SettingsPages.Open(this, ChangeInfo.Of(run.Kind).Uri);
            });
            // Stop ends the run with a reason that the stopped state shows, then updates the card.
            stopButton = expCard.AddAction("Stop", ButtonKind.Secondary, "\uE71A", () =>
            {
                if (run != null) { run.Stop("You stopped the measurement."); RunChanged(); }
            });
            // Both clear the run first; ClearRun also restores the demo settings.
            newButton = expCard.AddAction("Try another change", ButtonKind.Primary, "\uE710",
                () => { ClearRun(); ShowView(View.Measure); });
            againButton = expCard.AddAction("Measure again", ButtonKind.Secondary, "\uE72C", MeasureAgain);
            backButton = expCard.AddAction("Back to the programs", ButtonKind.Primary, "\uE945",
                () => { ClearRun(); ShowView(View.Apps); });

            expChart = new ChartCard(T, "Power draw before and after");
            expChart.Span = 12;

            savedCard = new ItemsCard(T, "Measured on this laptop");
            savedCard.TitleNote = "savings don't simply add up";
            savedCard.EmptyText = "Nothing measured yet. Your results stay here, and only on this PC.";

            // monitor is still null here, so the CloseApp suggestion falls back to "an app".
            RefreshStartCard(true);
        }

        // ----------------------------------------------------------------- state

        private void ClearRun()
        {
            // A run still active is stopped with the reason "closed" before being dropped.
            if (run != null) run.Stop("closed");
            run = null;
            result = null;
            finishing = false;
            quickNow = null;
            baselineOutcome = null;
            // The sampler leaves measuring mode whenever no run is kept.
            if (sampler != null) sampler.Measuring = false;
            if (demoSource != null)
            {
                demoSource.Restore();
                if (monitor != null) monitor.Brightness = demoSource.Settings.Brightness;
                settings = demoSource.Settings;
            }
        }

        /// <summary>
        /// The selected tile as a change.
        /// </summary>
        private ChangeInfo Picked { get { return ChangeInfo.All[choice.Selected]; } }

        // --------------------------------------------------------------- choice

        private void RefreshStartCard(bool fillBox)
        {
            // Rebuilds the instructions for the picked change and the chosen phase length.
            ChangeInfo c = Picked;
            // 60 reads "60 seconds"; other lengths are whole minutes, so 120 gives "2 minutes".
            string when = PhaseChoices[phaseChoice] == 60 ? "60 seconds" : (PhaseChoices[phaseChoice] / 60).ToString(Inv) + " minutes";
            startCard.SetText("The app measures the draw for " + when + ", then you make the change, then it "
                + "measures for " + when + " again. Keep the same programs open, unplug nothing else and leave "
                + "the laptop alone while it measures."
                + (c.Uri != null ? " The app opens the right Settings page for you; it never changes a setting itself." : ""));
            // Only free-form changes and closing an app need a label; other kinds hide the box.
            switch (c.Kind)
            {
                case ChangeKind.Other:
                    // fillBox false passes null text, used when only the duration changed.
                    startCard.SetBox("What will you change? (shown in your list)", fillBox ? "My change" : null);
                    break;
                case ChangeKind.CloseApp:
                    // The box is prefilled with the busiest program that is not a system or own
                    // row.
                    startCard.SetBox("Which app? (shown in your list)", fillBox ? "Close " + TopApp() : null);
                    break;
                default: startCard.SetBox(null, null); break;
            }
        }

        /// <summary>
        /// The busiest non-system, non-own program of the last minute, shortened to 40 characters;
        /// "an app" before data exist.
        /// </summary>
        private string TopApp()
        {
            if (monitor == null || !ready) return "an app";
            // IsSystem resolves the row's name first, so it is called on each row until one
            // matches.
            AppRow top = monitor.Split(false).Rows.FirstOrDefault(x => !IsSystem(x));
            return top != null ? Fmt.Short(top.Name, 40) : "an app";
        }

        /// <summary>
        /// Runs names.Apply on the row before reading its System and Own flags.
        /// </summary>
        private bool IsSystem(AppRow r) { names.Apply(new[] { r }); return r.System || r.Own; }

        // -------------------------------------------------------------- layout

        private void AddMeasureCards(List<CardBase> cards)
        {
            // A kept run shows the experiment card (with the chart except for baselines);
            // otherwise the battery-needed card or the choice and start cards. The saved list is
            // always last.
            if (run != null)
            {
                cards.Add(expCard);
                if (!run.OnlyBefore) cards.Add(expChart);
            }
            else if (!OnBattery || monitor.Battery.RelativeOnly) cards.Add(needBattery);
            else
            {
                cards.Add(choice);
                cards.Add(startCard);
            }
            cards.Add(savedCard);
        }

        // ------------------------------------------------------- measuring

        private void RefreshMeasure()
        {
            // The explanation depends on the reason measuring is impossible: no battery,
            // percent-only readings, or simply the charger.
            needBattery.SetText(!HasBattery
                ? "The app measures what your own battery delivers, and Windows reports no laptop battery here. " +
                  "The demo runs a complete measurement on a simulated laptop, ten times faster."
                : monitor.Battery.RelativeOnly
                    ? "This battery does not report watt-hours, so a before/after measurement is not possible on this laptop."
                    : "Unplug the charger and wait a few seconds. Then pick a change here and measure what it really saves.");
            // A kept run, even a finished one, blocks a new start until it is cleared.
            startButton.Enabled = run == null;
            RefreshSaved();
            if (run != null) RefreshRun();
        }

        /// <summary>
        /// Rebuilds the saved list only when the set of record ids or the mode changes.
        /// </summary>
        private void RefreshSaved()
        {
            string key = demo + "|" + string.Join(",", store.Records.Select(r => r.Id));
            if (key == savedKey) return;
            savedKey = key;
            // Counts distinct kind and label pairs among savings, so the same change measured
            // twice counts once.
            int savings = store.Records.Where(r => r.Status == ResultStatus.Saves)
                .Select(r => r.Kind + "|" + r.Label).Distinct().Count();
            savedCard.Title = savings > 0 ? "Measured on this laptop: " + Fmt.Plural(savings, "proven saving", "proven savings")
                : "Measured on this laptop";
            // Savings first, larger savings before smaller, then newest first.
            savedCard.SetItems(store.Records
                .OrderByDescending(r => r.Status == ResultStatus.Saves)
                .ThenByDescending(r => r.Status == ResultStatus.Saves ? r.SavedW : 0)
                .ThenByDescending(r => r.When)
                .Select(r =>
                {
                    Item it = new Item(r.Status == ResultStatus.Saves ? Tone.Good
                        : r.Status == ResultStatus.CostsMore ? Tone.Bad : Tone.Neutral, r.Title, null);
                    it.Glyph = ChangeInfo.Of(r.Kind).Glyph;
                    bool noClearDifference = r.Status == ResultStatus.NoClearDifference;
                    // A saving shows a minus sign and a cost a plus, with the absolute watts.
                    it.Value = noClearDifference ? "No clear difference"
                        : (r.SavedW > 0 ? "−" : "+") + ExperimentCard.W(Math.Abs(r.SavedW));
                    // Minutes per charge appear only for a clear result.
                    if (!noClearDifference && r.MinutesPerCharge != null)
                        it.Chip(ExperimentCard.Minutes(r.MinutesPerCharge.Value) + " per full charge",
                            r.SavedW > 0 ? Tone.Good : Tone.Bad);
                    it.Detail = r.When.ToString("d MMM yyyy, HH:mm", Inv) + " · " + ExperimentCard.W(r.BeforeW) + " → " + ExperimentCard.W(r.AfterW)
                        + (noClearDifference ? " · within the noise of ±" : " · clearly above the noise of ±") + ExperimentCard.W(r.MarginW)
                        + " · " + r.PhaseSeconds.ToString(Inv) + " s each";
                    // Removal is deferred, so the card is not rebuilt from inside its own button
                    // handler.
                    return it.WithAction("Remove", "\uE74D", delegate { Defer(() => RemoveRecord(r)); });
                }));
            // Only a visible card needs a new layout.
            if (savedCard.Visible) Relayout();
        }

        private void RemoveRecord(ExperimentRecord r)
        {
            // In demo mode records are removed without asking.
            if (!demo && MessageBox.Show(this, "Remove \"" + r.Title + "\" from the list?",
                AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            store.Remove(r);
            RefreshSaved();
        }

        /// <summary>
        /// Demo runs follow the simulated clock, so their timestamps match the simulated ticks.
        /// </summary>
        private DateTime Now { get { return demoSource != null ? demoSource.Clock : DateTime.Now; } }

        private void StartRun()
        {
            ChangeInfo c = Picked;
            // Free-form and close-app changes take the typed label and fall back to the change
            // name when the box is empty.
            string label = c.Kind == ChangeKind.Other || c.Kind == ChangeKind.CloseApp ? startCard.BoxText : c.Name;
            if (String.IsNullOrEmpty(label)) label = c.Name;
            // The run is created with the chosen phase length and is not a baseline.
            Begin(new ExperimentRun(c.Kind, label, PhaseChoices[phaseChoice], false, Now));
        }

        /// <summary>
        /// Repeats the last run with the same kind, label, phase length and baseline flag.
        /// </summary>
        private void MeasureAgain()
        {
            if (run == null) return;
            ExperimentRun last = run;
            // ClearRun drops the old run and restores the demo settings before the new one starts.
            ClearRun();
            // In the demo, a repeated baseline runs with the programs quieted, like StartBaseline.
            if (demoSource != null) demoSource.Quiet = last.OnlyBefore;
            Begin(new ExperimentRun(last.Kind, last.Label, last.PhaseSeconds, last.OnlyBefore, Now));
        }

        /// <summary>
        /// A baseline is a 45-second run of only the before phase, labelled "Baseline".
        /// </summary>
        private void StartBaseline()
        {
            // Refused off battery or while another run is active.
            if (!OnBattery || (run != null && run.Active)) return;
            ClearRun();
            if (demoSource != null) demoSource.Quiet = true;
            Begin(new ExperimentRun(ChangeKind.Other, "Baseline", 45, true, Now));
        }

        /// <summary>
        /// Refused off battery. Otherwise it makes r the current run, resets the outcome fields and
        /// shows the measuring page.
        /// </summary>
        private void Begin(ExperimentRun r)
        {
            if (!OnBattery) return;
            run = r;
            result = null;
            baselineOutcome = null;
            shownState = RunState.Lead;
            // Measuring mode is switched off again in ClearRun or when the run stops being active.
            if (sampler != null) sampler.Measuring = true;
            // The settings before the change come from the demo directly or from a quick read. The
            // callback checks run == r, so a late read never attaches to a newer run.
            if (demo) run.SettingsBefore = demoSource.Settings;
            else ReadQuick(s => { if (run == r) run.SettingsBefore = s; });
            ShowView(View.Measure);
        }

        /// <summary>Reads the quick subset of the settings, used during a measurement.</summary>
        private void ReadQuick(Action<SettingsState> done)
        {
            // Without machine info (demo mode, or before the load) done gets null at once.
            if (machine == null) { done(null); return; }
            int build = machine.OsBuild;
            // On an exception done gets null as well, after the error is logged.
            RunAsync(() => SettingsProbe.ReadQuick(build, true), done,
                delegate(Exception ex) { KitProgram.LogError(ex); done(null); }, true);
        }

        /// <summary>The button that tells the app the user has made the change.</summary>
        private void ChangeMade()
        {
            // The user confirms the change. In demo mode the simulated change is applied first and
            // the settings follow it.
            if (run == null) return;
            if (demo)
            {
                demoSource.ChangeMade(run.Kind);
                monitor.Brightness = demoSource.Settings.Brightness;
                settings = demoSource.Settings;
            }
            if (fake != null) fake.Saving = 2.5; // the real world would do this on its own
            // The run leaves the change step, and RunChanged updates the card.
            run.ChangeMade();
            RunChanged();
        }

        private void FeedRun(Tick t)
        {
            // Only an active run takes readings.
            if (run == null || !run.Active) return;
            run.Feed(t.T, t.Battery, t.Activity);
            // A state change is handled by RunChanged, which also redraws; otherwise the tick only
            // feeds the run.
            if (run.State != shownState) { RunChanged(); return; }
            // While the user makes the change, read the setting so its new value can be shown;
            // it is read again at the end.
            if (run.State == RunState.Change && !demo && !readingQuick && ChangeInfo.Of(run.Kind).Uri != null)
            {
                // Cleared in the callback, so one read at a time runs during the change step.
                readingQuick = true;
                ReadQuick(s => { readingQuick = false; quickNow = s; });
            }
        }

        private void RunChanged()
        {
            if (run == null) return;
            // Recorded first, so FeedRun does not report the same state again.
            shownState = run.State;
            // Once the run ends, stopped or done, the sampler leaves measuring mode.
            if (!run.Active && sampler != null) sampler.Measuring = false;
            // A system sound asks for the change, and another marks the end, unless in capture or
            // background mode.
            if (run.State == RunState.Change && !Quiet) System.Media.SystemSounds.Asterisk.Play();
            // Handles done only once: not while the after read is pending, nor once a result or
            // baseline outcome exists.
            if (run.State == RunState.Done && !finishing && result == null && baselineOutcome == null)
            {
                if (!Quiet) System.Media.SystemSounds.Asterisk.Play();
                // A baseline finishes at once; a demo run takes its after settings from the
                // source; a run on this PC first reads the settings again.
                if (run.OnlyBefore) FinishBaseline();
                else if (demo) { run.SettingsAfter = demoSource.Settings; FinishRun(run); }
                else
                {
                    finishing = true;
                    ExperimentRun r = run;
                    ReadQuick(s =>
                    {
                        // Finishes only if the same run is still current; after ClearRun or a new
                        // run the read is ignored.
                        if (run == r) { finishing = false; run.SettingsAfter = s; FinishRun(r); }
                    });
                }
            }
            // Redraws the measuring page, if shown, for the new state.
            if (view == View.Measure) ShowView(View.Measure, false);
            // The rest drives unattended runs only.
            if (!autoRun) return;
            // In an unattended run the change button is pressed automatically; done or stopped
            // signals ContentReady.
            if (run.State == RunState.Change) Defer(ChangeMade);
            else if (run.State == RunState.Done || run.State == RunState.Stopped) ContentReady();
        }

        /// <summary>
        /// True during a capture or a background run; no sounds are played then.
        /// </summary>
        private static bool Quiet { get { return KitProgram.CaptureDir != null || KitProgram.Background; } }

        /// <summary>Turns the run into a result and keeps it in the list when the setting changed cleanly.</summary>
        private void FinishRun(ExperimentRun r)
        {
            // A null result leaves the card on "Comparing the two phases…".
            result = r.Result();
            if (result == null) return;
            // A side-effect text or an unchanged setting keeps the result out of the list;
            // ShowResult explains why.
            string side = SettingsChange.SideEffect(r.Kind, r.SettingsBefore, r.SettingsAfter);
            bool unchanged = SettingsChange.Unchanged(r.Kind, r.SettingsBefore, r.SettingsAfter);
            // "Saves", "costs more" and "no clear difference" belong on the list; the rest is only shown.
            bool keep = result.Status == ResultStatus.Saves || result.Status == ResultStatus.CostsMore
                || result.Status == ResultStatus.NoClearDifference;
            // Stores the record with the described change. Demo records get the real time instead
            // of the simulated start.
            if (keep && side == null && !unchanged) store.Add(ExperimentRecord.From(r, result,
                SettingsChange.Describe(r.Kind, r.SettingsBefore, r.SettingsAfter), demo ? DateTime.Now : r.Started));
            if (view == View.Measure) ShowView(View.Measure, false);
            // Reread afterwards, since the change may have altered other settings shown on the
            // settings page.
            RereadSettings();
        }

        private void FinishBaseline()
        {
            string why;
            // A null value comes with the reason in why, which becomes the warning text.
            double? w = run.BaselineWatts(out why);
            if (w != null)
            {
                // The brightness at measuring time is kept, so the program page can later warn
                // when it has moved.
                int? b = settings != null ? settings.Brightness : null;
                // Saved at once; from then on the monitor splits against this measured baseline.
                store.Baseline = new Baseline(w.Value, BaselineSource.Measured) { When = DateTime.Now, Brightness = b };
                store.Save();
                monitor.Saved = store.Baseline;
                baselineTone = Tone.Good;
                baselineOutcome = "Baseline: " + N(w.Value, "0.0") + " W"
                    + (b != null ? " at " + b.Value.ToString(Inv) + "% brightness" : "")
                    + ". This is what the laptop draws with the screen on and nothing busy. The split on the first page uses it from now on.";
            }
            else { baselineTone = Tone.Warn; baselineOutcome = why; }
        }

        /// <summary>
        /// Fills the experiment card for the current run state; the chart is added for before/after
        /// runs.
        /// </summary>
        private void RefreshRun()
        {
            // The live reading is the battery's own draw, not the monitor's averaged value.
            string draw = monitor.Battery == null || monitor.Battery.DrawW == null ? "…" : N(monitor.Battery.DrawW.Value, "0.0") + " W";
            ChangeInfo change = ChangeInfo.Of(run.Kind);
            // Rounded up, so 12.2 seconds left shows "13 s left".
            string countdown = Math.Ceiling(run.SecondsLeft).ToString("0", Inv) + " s left";
            // A baseline has three steps and an experiment four; the step index given to
            // SetRunning below follows these lists.
            expCard.SetSteps(run.OnlyBefore
                ? new[] { "Get ready", "Measure", "Baseline" }
                : new[] { "Before", "Make the change", "After", "Result" });
            expCard.Title = run.OnlyBefore ? "Measuring the baseline" : run.Label;
            // The demo note appears only while the run is active.
            expCard.TitleNote = run.Active && demo ? "demo: " + 10.ToString(Inv) + " times faster" : null;
            switch (run.State)
            {
                case RunState.Lead:
                    // The lead text for a baseline asks to close programs; in the demo they are
                    // closed for the user.
                    expCard.SetRunning(0, "Get ready: measuring starts in " + Math.Ceiling(run.SecondsLeft).ToString("0", Inv) + " s",
                        run.OnlyBefore ? "Close or pause your programs now, then leave the laptop alone with the screen on."
                            + (demo ? " In the demo they are closed for you." : "")
                            : "Keep your hands off the laptop and leave the same programs open.", run.Progress, draw, "now");
                    // Only Stop is offered until the change step.
                    expCard.ShowOnly(stopButton);
                    break;
                case RunState.Before:
                    expCard.SetRunning(run.OnlyBefore ? 1 : 0, (run.OnlyBefore ? "Measuring the quiet laptop" : "Measuring the draw before the change") + ", " + countdown,
                        "Keep your hands off the laptop and leave the same programs open.", run.Progress, draw, "now");
                    expCard.ShowOnly(stopButton);
                    break;
                case RunState.Change:
                    // Shows what the latest quick read reports as changed, once one has arrived.
                    string changed = quickNow == null ? null : SettingsChange.Describe(run.Kind, run.SettingsBefore, quickNow);
                    expCard.SetRunning(1, "Make the change now",
                        change.Todo + " Change nothing else. Then click the button."
                        + (changed != null ? " Windows reports: " + changed + "." : "")
                        + (demo ? " In the demo the button makes the change for you." : ""), 1, draw, "now");
                    // Open Settings appears only for changes with a Settings page, and never in
                    // the demo.
                    if (change.Uri != null && !demo) expCard.ShowOnly(doneButton, openButton, stopButton);
                    else expCard.ShowOnly(doneButton, stopButton);
                    break;
                case RunState.Settle:
                    // The settle step covers batteries that report a moving average; its seconds
                    // are not counted.
                    expCard.SetRunning(2, "Waiting for the battery's reading to follow, " + countdown,
                        "Many batteries report a moving average, so the first seconds after a change are not counted. " +
                        "Keep your hands off the laptop and leave the same programs open.", run.Progress, draw, "now");
                    expCard.ShowOnly(stopButton);
                    break;
                case RunState.After:
                    expCard.SetRunning(2, "Measuring the draw after the change, " + countdown,
                        "Keep your hands off the laptop and leave the same programs open.", run.Progress, draw, "now");
                    expCard.ShowOnly(stopButton);
                    break;
                case RunState.Stopped:
                    expCard.SetRunning(0, "Measurement stopped", run.StopReason);
                    // Measuring again needs battery power; baselines go back to the programs,
                    // experiments offer a new change.
                    if (OnBattery) expCard.ShowOnly(againButton, run.OnlyBefore ? backButton : newButton);
                    else expCard.ShowOnly(run.OnlyBefore ? backButton : newButton);
                    break;
                default:                                   // Done
                    // A finished baseline shows its outcome from FinishBaseline.
                    if (run.OnlyBefore)
                    {
                        expCard.SetRunning(2, baselineTone == Tone.Good ? "Baseline measured" : "No usable baseline",
                            baselineOutcome);
                        expCard.ShowOnly(backButton, againButton);
                    }
                    else if (result == null)
                    {
                        // Shown while the after-settings read is pending and FinishRun has not run
                        // yet.
                        expCard.SetRunning(3, "Comparing the two phases…", null, 1);
                        expCard.ShowOnly();
                    }
                    else ShowResult(change);
                    break;
            }
            // Baselines have no before/after chart.
            if (!run.OnlyBefore) RefreshRunChart();
        }

        /// <summary>
        /// Chooses a headline and body for the result status, then a caption about the energy
        /// fallback, side effects, an unchanged setting or the stored record.
        /// </summary>
        private void ShowResult(ChangeInfo c)
        {
            ExperimentResult r = result;
            // Same checks as FinishRun, so the caption agrees with whether the record was stored.
            string side = SettingsChange.SideEffect(run.Kind, run.SettingsBefore, run.SettingsAfter);
            bool unchanged = SettingsChange.Unchanged(run.Kind, run.SettingsBefore, run.SettingsAfter);
            string changed = SettingsChange.Describe(run.Kind, run.SettingsBefore, run.SettingsAfter);
            string headline, body;
            switch (r.Status)
            {
                case ResultStatus.Saves:
                    // Minutes per charge are rounded to whole minutes when known.
                    headline = "Saves " + ExperimentCard.W(r.SavedW) + (r.MinutesPerCharge != null
                        ? ", about " + Math.Round(r.MinutesPerCharge.Value).ToString("0", Inv) + " minutes more per full charge" : "");
                    body = "The draw was clearly lower after the change" + (changed != null ? " (" + changed + ")" : "")
                        + ": the difference is larger than the ups and downs of both phases.";
                    break;
                case ResultStatus.CostsMore:
                    // SavedW is negative when the change costs more, so it is negated for display.
                    headline = "Costs " + ExperimentCard.W(-r.SavedW) + " more";
                    body = "The draw was clearly higher after the change" + (changed != null ? " (" + changed + ")" : "") + ". You may want to switch it back.";
                    break;
                case ResultStatus.NoClearDifference:
                    headline = "No clear difference";
                    // The margin is the smallest difference this run could have shown.
                    body = r.Note + " Whatever it saves, it is less than about " + ExperimentCard.W(r.MarginW) + " at this use. A longer measurement can find smaller savings.";
                    break;
                case ResultStatus.ActivityChanged:
                    headline = "Not comparable"; body = r.Note; break;
                default:
                    headline = "Not enough readings"; body = r.Note; break;
            }
            // The "saved" sentence is left out for ActivityChanged, NeedsLonger, side effects and
            // unchanged settings; Trim drops the trailing space of the joined parts.
            string caption = (r.FromEnergy ? "This battery gives too few power readings, so the watts come from the remaining energy. " : "")
                + (side != null ? side + " The result was not saved. " : "")
                + (unchanged ? "Windows reports the same setting before and after (was the change made?). The result was not saved. " : "")
                + (side == null && !unchanged && r.Status != ResultStatus.ActivityChanged && r.Status != ResultStatus.NeedsLonger
                    ? "Saved in your list. \"Counts above\" is the smallest difference this measurement can prove, at about 95% confidence. " +
                      "It holds for this use: with other programs open the saving can differ." : "");
            // Both next steps are offered with any result.
            expCard.SetResult(r, headline, body, caption.Trim());
            expCard.ShowOnly(newButton, againButton);
        }

        /// <summary>
        /// Draws the before and after phases on a shared axis of seconds since the start of each
        /// phase.
        /// </summary>
        private void RefreshRunChart()
        {
            // One point per 2 seconds, or more if a phase has more: a 60 s phase with 25 before
            // points and none after gives 30.
            int n = (int)Math.Max(run.PhaseSeconds / 2.0, Math.Max(run.Before.Count, run.After.Count));
            // Missing or null readings become NaN, so the line has a gap instead of a drop to
            // zero.
            Func<List<PhasePoint>, List<double>> pts = p => Enumerable.Range(0, n).Select(i => i < p.Count && p[i].Watts != null ? p[i].Watts.Value : double.NaN).ToList();
            // Labels every n/6th point in seconds: with n = 30 that is every fifth, "2 s", "12 s",
            // "22 s" and so on.
            List<string> labels = Enumerable.Range(0, n).Select(i => i % Math.Max(1, n / 6) == 0 ? ((i + 1) * 2).ToString(Inv) + " s" : null).ToList();
            expChart.YUnit = " W"; expChart.YFormat = "0.#";
            expChart.EmptyText = "The readings appear here while the app measures.";
            // The scale fits the two lines: the difference is a small part of the laptop's draw,
            // and from zero they would look flat.
            List<double> plotted = run.Before.Concat(run.After).Where(p => p.Watts != null).Select(p => p.Watts.Value).ToList();
            // The scale fits the plotted watts with some headroom; with no readings it starts at
            // zero with no top.
            if (plotted.Count > 0)
            {
                double lo = plotted.Min(), hi = plotted.Max();
                // At least 1 W of headroom: readings from 8.2 to 9.0 W give a headroom of 1, so
                // the scale runs from 7 to 10 W.
                double headroom = Math.Max(1.0, (hi - lo) * 0.25);
                expChart.YMin = Math.Max(0, Math.Floor(lo - headroom));
                expChart.YMax = Math.Ceiling(hi + headroom);
            }
            else { expChart.YMin = 0; expChart.YMax = null; }
            // The note warns that the scale is not from zero, since YMin is usually above it.
            expChart.TitleNote = "seconds since the start of each phase; the scale does not start at zero";
            // The after line is added only once it has readings.
            List<ChartSeries> series = new List<ChartSeries> { new ChartSeries("Before", Palette.Muted, pts(run.Before)) };
            if (run.After.Count > 0) series.Add(new ChartSeries("After", Palette.Green, pts(run.After)));
            expChart.SetData(series, labels);
        }

        /// <summary>A brightness measurement on the simulated laptop, already under way or finished.</summary>
        private void DemoRun(bool finished)
        {
            // Set here because StartDemo calls this before it sets ready itself, and FinishRun
            // shows the page.
            ready = true;
            // Selects the first tile, so the choice card matches the run when it is cleared.
            choice.Selected = 0;
            // A 60-second brightness run starting at the simulated clock.
            run = new ExperimentRun(ChangeKind.Brightness, ChangeInfo.Of(ChangeKind.Brightness).Name, 60, false, demoSource.Clock);
            run.SettingsBefore = demoSource.Settings;
            // Feeds up to 400 simulated ticks until the run is no longer active.
            for (int i = 0; i < 400 && run.Active; i++)
            {
                Tick t = demoSource.Next();
                monitor.Add(t);
                run.Feed(t.T, t.Battery, t.Activity);
                // The change step is passed at once, with the simulated brightness change applied.
                if (run.State == RunState.Change) { demoSource.ChangeMade(run.Kind); run.ChangeMade(); }
                // An unfinished run stops just past 45% of the after phase, so it shows as
                // running.
                if (!finished && run.State == RunState.After && run.Progress > 0.45) break;
            }
            // The monitor and settings follow the changed simulated brightness.
            monitor.Brightness = demoSource.Settings.Brightness;
            settings = demoSource.Settings;
            shownState = run.State;
            // shownState is set above, so the first RunChanged does not treat the state as new.
            if (finished)
            {
                run.SettingsAfter = demoSource.Settings;
                // Earlier sample brightness records are removed, so the list holds just this run's
                // result.
                store.Records.RemoveAll(r => r.Kind == ChangeKind.Brightness);
                FinishRun(run);
            }
        }

        // --------------------------------------------------------------- wear

        private void CreateWearCards()
        {
            // Spans 7 beside the pack card's 5.
            runtimeCard = new BarsCard(T, "A full charge lasts");
            runtimeCard.Span = 7;
            packCard = new KeyValueCard(T, "Your battery");
            packCard.Span = 5;
            packCard.AllowTwoColumns = false;
            verdictCard = new ItemsCard(T, "Wear or programs?");
            moreCard = new ItemsCard(T, "Other reasons a battery drains fast");
            batteryCta = new CtaCard(T);
            bankCta = new CtaCard(T);
            bankCta.Accent = Palette.Amber;
            // Fixed items with links, built once; RefreshWear never changes them.
            moreCard.SetItems(new[]
            {
                new Item(Tone.Info, "It drains with the lid closed",
                    "Sleep Drain Analyzer shows what happens between closing and opening the lid.")
                    { Glyph = "\uE708" }.WithAction("Sleep Drain Analyzer", "\uE774",
                    delegate { Links.Open(this, AppInfo.SiteUrl("/apps/sleep-drain-analyzer")); }),
                new Item(Tone.Info, "You want the real runtime from full to empty",
                    "Battery Life Test runs a fixed workload and compares the result with a new battery.")
                    { Glyph = "\uE916" }.WithAction("Battery Life Test", "\uE774",
                    delegate { Links.Open(this, AppInfo.SiteUrl("/apps/battery-life-test")); }),
                new Item(Tone.Info, "The percentage jumps or the laptop shuts down early",
                    "Battery Analyzer shows the health, cycles and capacity history of the pack.")
                    { Glyph = "\uE850" }.WithAction("Battery Analyzer", "\uE774",
                    delegate { Links.Open(this, AppInfo.SiteUrl("/battery-analyzer")); }),
            });
        }

        /// <summary>
        /// Without a battery only the verdict and the fixed links are shown.
        /// </summary>
        private void AddWearCards(List<CardBase> cards)
        {
            WearResult w = CurrentWear();
            if (!HasBattery) { cards.Add(verdictCard); cards.Add(moreCard); return; }
            // The runtime bars need hours at the current draw; without them the pack card takes
            // the full row.
            if (w.HoursNow != null) { cards.Add(runtimeCard); cards.Add(packCard); packCard.Span = 5; }
            else { packCard.Span = 12; cards.Add(packCard); }
            cards.Add(verdictCard);
            // The battery card is added when wear dominates or health is below 80%; the power-bank
            // card is always added.
            if (w.WearDominates || (w.Known && w.HealthPercent < 80)) { cards.Add(batteryCta); cards.Add(bankCta); }
            else cards.Add(bankCta);
            cards.Add(moreCard);
        }

        /// <summary>
        /// Wear maths gets the battery reading, the current draw and a "calm" draw.
        /// </summary>
        private WearResult CurrentWear()
        {
            SplitResult sp = monitor.Split(false);
            BatteryReading b = monitor.Battery;
            // The split's total draw when known, else the monitor's draw.
            double? draw = sp.TotalW ?? monitor.DrawW;
            // Baseline plus unexplained watts, the draw without the program share; null without a
            // split total.
            double? calm = sp.TotalW != null ? sp.BaselineW + sp.UnexplainedW : (double?)null;
            return WearMath.Compute(b, draw, calm);
        }

        /// <summary>
        /// Fills the pack facts, runtime bars, verdict and both link cards for the wear page.
        /// </summary>
        private void RefreshWear()
        {
            BatteryReading b = monitor.Battery;
            WearResult w = CurrentWear();
            // Cleared first, so facts a battery no longer reports disappear.
            packCard.Clear();
            if (b != null && b.Found)
            {
                packCard.Add("Holds now", b.FullMWh != null ? Fmt.WattHours(b.FullMWh.Value / 1000.0) : "not reported");
                packCard.Add("When new", b.DesignMWh != null ? Fmt.WattHours(b.DesignMWh.Value / 1000.0) : "not reported");
                // Health below 60% is bad and below 80% a warning.
                packCard.Add("Health", w.Known ? N(w.HealthPercent, "0") + "%" : "not reported",
                    !w.Known ? Tone.Neutral : w.HealthPercent < 60 ? Tone.Bad : w.HealthPercent < 80 ? Tone.Warn : Tone.Good);
                packCard.Add("Lost to wear", w.Known ? Fmt.WattHours(w.LostWh) : "not reported");
                packCard.Add("Charge cycles", b.Cycles != null ? b.Cycles.Value.ToString(Inv) : "not reported");
                // Multiple packs are listed as one added total.
                if (b.Packs > 1) packCard.Add("Packs", b.Packs.ToString(Inv) + " (added together)");
            }
            // Bars only with a runtime at the current draw: new battery, this battery, and, when
            // estimated, with programs quiet.
            if (w.HoursNow != null)
            {
                List<BarsCard.Bar> bars = new List<BarsCard.Bar>();
                bars.Add(new BarsCard.Bar { Label = "New battery, your use", Detail = "design capacity",
                    Value = w.HoursNew.Value, Text = Hours(w.HoursNew.Value), Color = AppColors.BaselineColor });
                // The draw behind the bar is full energy over hours: 45000 mWh over 5 h gives "at
                // 9.0 W".
                bars.Add(new BarsCard.Bar { Label = "Your battery, your use",
                    Detail = "at " + N((b.FullMWh ?? 0) / 1000.0 / w.HoursNow.Value, "0.0") + " W",
                    Value = w.HoursNow.Value, Text = Hours(w.HoursNow.Value), Color = Palette.Indigo });
                // The quiet bar is optional and marked as an estimate.
                if (w.HoursQuiet != null) bars.Add(new BarsCard.Bar { Label = "Your battery, programs quiet", Detail = "estimate",
                    Value = w.HoursQuiet.Value, Text = Hours(w.HoursQuiet.Value), Color = Palette.Green });
                runtimeCard.Set(bars,
                    "From 100% to empty at the draw of the last minute. Windows usually puts the laptop " +
                    "to sleep a few percent before empty.");
            }
            RefreshVerdict(b, w);
            Dictionary<string, string> machineParams = SiteLinks.Machine(machine);
            // Rounded design capacity in Wh for the battery link; null when not reported.
            string wh = b != null && b.DesignMWh != null ? SiteLinks.Num(Math.Round(b.DesignMWh.Value / 1000.0)) : null;
            // Text follows whether wear dominates, with the health figure when known.
            batteryCta.Set(w.WearDominates ? "A new battery would help most" : "The battery has lost some of its capacity",
                w.Known ? "It holds " + N(w.HealthPercent, "0") + "% of what it held when new. A replacement brings "
                    + "the rest back, whatever you run." : "See batteries that fit this laptop.",
                "Find a compatible battery", "Battery Analyzer");
            batteryCta.PrimaryAction = delegate
            {
                Links.Open(this, SiteLinks.Go("battery", SiteLinks.With(machineParams, "wh", wh)));
            };
            batteryCta.SecondaryAction = delegate { Links.Open(this, AppInfo.SiteUrl("/battery-analyzer")); };
            // The power-bank link and text use the output BankWatts picks for the current draw.
            int watts = BankWatts(monitor.DrawW);
            bankCta.Set("More hours away from a socket", "A USB-C power bank with at least " + watts.ToString(Inv)
                + " W output can run this laptop, if it charges over USB-C (it came with a USB-C charger, "
                + "or the port has a PD or lightning bolt mark).", "See USB-C power banks", null);
            bankCta.PrimaryAction = delegate
            {
                Links.Open(this, SiteLinks.Go("power-bank", SiteLinks.P("watts", watts.ToString(Inv))));
            };
        }

        /// <summary>
        /// Picks a power-bank output for a draw: the smallest of 45, 65 and 100 W covering draw ×
        /// 1.6 + 15, else 140; with no draw, 65.
        /// </summary>
        public static int BankWatts(double? draw)
        {
            if (draw == null) return 65;
            // 12 W gives 34.2, so 45 W; 40 W gives 79, so 100 W.
            double need = draw.Value * 1.6 + 15;
            // 60 W needs 111, which none covers, so the result is 140.
            foreach (int w in new[] { 45, 65, 100 }) if (need <= w) return w;
            return 140;
        }

        /// <summary>
        /// Builds the wear verdict items; the card is refilled only when their key changes.
        /// </summary>
        private void RefreshVerdict(BatteryReading b, WearResult w)
        {
            List<Item> items = new List<Item>();
            if (b == null || !b.Found)
                items.Add(new Item(Tone.Info, "No laptop battery here", "Windows reports no battery in this PC, so there is no wear to compare. The demo shows this page for a worn laptop battery.")
                    { Glyph = "\uE850" }.WithAction("Show demo", "\uE768", ShowDemo));
            else if (!w.Known)
                items.Add(new Item(Tone.Info, "This battery does not report its capacity", "Without the design and full-charge capacity the app can't tell how much runtime wear takes.")
                    { Glyph = "\uE850" });
            else
            {
                // Wear minutes under 15 are good; above that, health under 60% is bad and
                // otherwise a warning.
                if (w.MinutesLostToWear != null)
                    items.Add(new Item(w.MinutesLostToWear.Value < 15 ? Tone.Good : w.HealthPercent < 60 ? Tone.Bad : Tone.Warn,
                        "Wear takes about " + Minutes(w.MinutesLostToWear.Value) + " per full charge",
                        "The battery holds " + Fmt.WattHours(w.LostWh) + " less than when new. At this draw that is the time you lose, with any setting.")
                        { Glyph = "\uE850" });
                else
                    items.Add(new Item(w.HealthPercent < 60 ? Tone.Bad : w.HealthPercent < 80 ? Tone.Warn : Tone.Good,
                        "The battery holds " + N(w.HealthPercent, "0") + "% of its design capacity", "Unplug the charger to see how many minutes of runtime that is at your use.")
                        { Glyph = "\uE850" });
                // Programs costing more than 45 minutes per charge are a warning.
                if (w.MinutesLostToApps != null)
                    items.Add(new Item(w.MinutesLostToApps.Value > 45 ? Tone.Warn : Tone.Good,
                        "Busy programs take about " + Minutes(w.MinutesLostToApps.Value) + " per full charge",
                        "Compared with the same laptop doing nothing with the screen on. An estimate, based on the " +
                        "baseline. Nobody works on an idle laptop, so only a part of it can be won back.") { Glyph = "\uE945" }
                        .WithAction("See the programs", null, delegate { Defer(delegate { ShowView(View.Apps); }); }));
                // The verdict needs wear minutes: wear dominating, programs taking 20 minutes or
                // more, or nothing big.
                if (w.MinutesLostToWear != null)
                {
                    // With programs ahead, health under 80% still suggests a replacement as a
                    // second step.
                    items.Add(w.WearDominates
                        ? new Item(Tone.Warn, "Verdict: the battery is the bigger problem", "Settings and closed programs help a little. The missing capacity costs more, and only a new battery brings it back.") { Glyph = "\uE946" }
                        : w.MinutesLostToApps != null && w.MinutesLostToApps.Value >= 20
                            ? new Item(Tone.Info, "Verdict: start with the programs and settings", w.HealthPercent < 80 ? "They take more than the wear does. The worn battery still costs you time, so a replacement is a fair second step." : "They take more than the wear does. The battery itself is in fair shape.") { Glyph = "\uE946" }
                            : new Item(Tone.Good, "Verdict: nothing big stands out", "The programs are quiet and the battery is in fair shape. Measure single changes to find the rest.") { Glyph = "\uE946" });
                }
            }
            // Mode plus every title and detail.
            string key = demo + "|" + string.Join("|", items.Select(i => i.Title + i.Detail));
            if (key == verdictKey) return;
            verdictKey = key;
            verdictCard.SetItems(items);
        }

        // ---------------------------------------------------------------------

        private sealed class Loaded
        {
            /// <summary>
            /// Filled by the load delegate in Start and read only in its success delegate.
            /// </summary>
            public MachineInfo Machine;
            public SettingsState Settings;
            public Store Store;
        }
    }
}
