using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    /// <summary>One line of the settings check: the value, how it is judged and why.</summary>
    internal sealed class SettingAdvice
    {
        public Tone Tone { get; set; }
        public string Title { get; set; }
        public string Value { get; set; }
        public string Why { get; set; }
        public string Glyph { get; set; }
        /// <summary>The Settings page that changes it, one of SettingsPages' list.</summary>
        public string Uri { get; set; }
        public string ButtonText { get; set; }
        /// <summary>The experiment that measures this setting, or null.</summary>
        public ChangeKind? Try { get; set; }
    }

    /// <summary>
    /// Judges the seven settings that matter most on battery. A value that was not reported is
    /// never judged, and on a PC without a battery nothing is.
    /// </summary>
    internal static class SettingsAdvisor
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const string NotReported = "Not reported";
        const string NoValue = "Windows did not report this setting, so it is not judged.";

        public static List<SettingAdvice> Build(SettingsState s, bool laptop)
        {
            List<SettingAdvice> list = new List<SettingAdvice>
            {
                Brightness(s), Refresh(s), Mode(s),
                Timeout("Turn off the screen after", s.ScreenOffSec, 300, 900, "\uE7F4",
                    "A screen that stays on while nobody looks at it is the biggest waste on a laptop.",
                    "The screen turns off soon after you stop using the laptop."),
                Timeout("Sleep after", s.SleepSec, 900, 1800, "\uE708",
                    "A laptop that never sleeps drains its battery while you are away.",
                    "The laptop sleeps soon after you stop using it."),
                Saver(s), Startup(s),
            };
            if (!laptop) foreach (SettingAdvice a in list) a.Tone = Tone.Neutral;
            return list;
        }

        static SettingAdvice Line(string title, string glyph, string uri, string button, ChangeKind? measure)
        {
            return new SettingAdvice { Tone = Tone.Neutral, Title = title, Value = NotReported, Why = NoValue,
                Glyph = glyph, Uri = uri, ButtonText = button, Try = measure };
        }

        static SettingAdvice Brightness(SettingsState s)
        {
            SettingAdvice a = Line("Screen brightness", "\uE706", "ms-settings:display", "Open display settings", ChangeKind.Brightness);
            if (s.Brightness == null) return a;
            int b = s.Brightness.Value;
            a.Value = b.ToString(Inv) + "%";
            a.Tone = b <= 50 ? Tone.Good : b <= 70 ? Tone.Info : b < 90 ? Tone.Warn : Tone.Bad;
            a.Why = b <= 50 ? "A moderate brightness is one of the biggest savings on a laptop."
                : "The screen is often the largest single draw. Every step down saves power; measure how much.";
            return a;
        }

        static SettingAdvice Refresh(SettingsState s)
        {
            SettingAdvice a = Line("Refresh rate", "\uE7F4", "ms-settings:display-advanced", "Open advanced display", ChangeKind.RefreshRate);
            if (s.RefreshHz == null) return a;
            int hz = s.RefreshHz.Value, lower = LowerRate(hz, s.OtherRates ?? new List<int>());
            a.Value = hz.ToString(Inv) + " Hz";
            if (hz <= 60) { a.Tone = Tone.Good; a.Why = "60 Hz is the most economical rate."; }
            else if (lower > 0) { a.Tone = Tone.Warn; a.Why = "The screen also offers " + lower.ToString(Inv) + " Hz, which draws less on battery."; }
            else { a.Tone = Tone.Info; a.Why = "The screen offers no lower rate."; }
            return a;
        }

        static SettingAdvice Mode(SettingsState s)
        {
            SettingAdvice a = Line("Power mode", "\uE7E8", "ms-settings:powersleep", "Open power settings", ChangeKind.PowerMode);
            if (s.Mode == PowerMode.Unknown && s.Plan == PowerPlan.Unknown) return a;
            string plan = s.Plan == PowerPlan.HighPerformance ? "High performance plan"
                : s.Plan == PowerPlan.PowerSaver ? "Power saver plan" : s.Plan == PowerPlan.Other ? "Custom plan" : null;
            a.Value = s.Mode == PowerMode.Unknown ? plan ?? "Balanced plan"
                : ModeName(s.Mode, s.OsBuild) + (plan != null ? " (" + plan + ")" : "");
            if (s.Plan == PowerPlan.HighPerformance) { a.Tone = Tone.Bad; a.Why = "The high performance plan keeps the processor fast even when nothing needs it."; }
            else if (s.Mode == PowerMode.BestEfficiency || s.Plan == PowerPlan.PowerSaver) { a.Tone = Tone.Good; a.Why = "The processor saves power where it can."; }
            else if (s.Mode == PowerMode.BestPerformance) { a.Tone = Tone.Warn; a.Why = "Best performance lets the processor draw more on battery."; }
            else { a.Tone = Tone.Info; a.Why = "The power efficiency mode can save more; measure it on this laptop."; }
            return a;
        }

        static SettingAdvice Timeout(string title, int? seconds, int good, int fair, string glyph, string never, string ok)
        {
            SettingAdvice a = Line(title, glyph, "ms-settings:powersleep", "Open power settings", null);
            if (seconds == null) return a;
            int t = seconds.Value;
            a.Value = Time(t);
            a.Tone = t == 0 ? Tone.Bad : t <= good ? Tone.Good : t <= fair ? Tone.Warn : Tone.Bad;
            a.Why = t == 0 ? never : t <= good ? ok : "A shorter time saves the power used while nobody is at the laptop.";
            return a;
        }

        static SettingAdvice Saver(SettingsState s)
        {
            SettingAdvice a = Line("Battery saver", "\uE850", "ms-settings:batterysaver", "Open battery saver", ChangeKind.BatterySaver);
            if (s.SaverPercent == null) return a;
            int p = s.SaverPercent.Value;
            a.Value = p == 0 ? "Off" : "Turns on at " + p.ToString(Inv) + "%";
            a.Tone = p == 0 ? Tone.Warn : p >= 20 ? Tone.Good : Tone.Info;
            a.Why = p == 0 ? "Battery saver never turns on by itself, so a low battery runs out sooner."
                : p >= 20 ? "Battery saver stretches the last part of a charge." : "Turning it on earlier stretches the last part of a charge.";
            return a;
        }

        static SettingAdvice Startup(SettingsState s)
        {
            SettingAdvice a = Line("Startup apps", "\uE71D", "ms-settings:startupapps", "Open startup apps", null);
            if (s.StartupEnabled == null) return a;
            int on = s.StartupEnabled.Value;
            a.Value = on.ToString(Inv) + (s.StartupTotal != null ? " of " + s.StartupTotal.Value.ToString(Inv) : "") + " start with Windows";
            a.Tone = on <= 5 ? Tone.Good : on <= 10 ? Tone.Info : Tone.Warn;
            a.Why = on <= 5 ? "Few apps run in the background from the start."
                : "Apps that start with Windows keep running in the background and use the battery.";
            return a;
        }

        /// <summary>The mode's name as that Windows build calls it.</summary>
        public static string ModeName(PowerMode m, int osBuild)
        {
            bool win11 = osBuild >= 22000;
            switch (m)
            {
                case PowerMode.BestEfficiency: return win11 ? "Best power efficiency" : "Better battery";
                case PowerMode.Balanced: return win11 ? "Balanced" : "Better performance";
                case PowerMode.BestPerformance: return "Best performance";
                default: return NotReported;
            }
        }

        /// <summary>The lowest of the other rates that is at least 60 Hz and below the current one, else 0.</summary>
        public static int LowerRate(int current, IEnumerable<int> others)
        {
            List<int> lower = others.Where(r => r >= 60 && r < current).ToList();
            return lower.Count == 0 ? 0 : lower.Min();
        }

        /// <summary>0 is "Never", 300 is "5 min", 7200 is "2 h 0 min".</summary>
        public static string Time(int seconds)
        {
            return seconds == 0 ? "Never" : Fmt.Duration(TimeSpan.FromSeconds(seconds));
        }
    }
}
