/*
 * Lists the changes a user can measure, each with its texts, a Windows Settings link where there
 * is one and whether it alters what apps do, and defines the plain data carried from a measurement
 * to the summary screen: graph points, per-phase statistics and the comparison result. Of finds a
 * change by kind and Parse turns text into one, falling back to Other.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace LanmeLio.Extender
{
    /// <summary>Which experiment to record, with what to tell the user and how to open the setting.</summary>
    sealed class ChangeInfo
    {
        public ChangeKind Kind { get; private set; }
        public string Name { get; private set; }
        public string Detail { get; private set; }
        public string Todo { get; private set; }
        public string Uri { get; private set; }
        public string Glyph { get; private set; }
        /// <summary>
        /// True only for PowerMode, BatterySaver and CloseApp among the entries in All.
        /// </summary>
        public bool ChangesActivity { get; private set; }

        ChangeInfo(ChangeKind kind, string glyph, string name, string detail, string todo, string uri, bool changesActivity)
        {
            Kind = kind;
            Glyph = glyph;
            Name = name;
            Detail = detail;
            Todo = todo;
            Uri = uri;
            ChangesActivity = changesActivity;
        }

        public static readonly ChangeInfo[] All =
        {
            new ChangeInfo(ChangeKind.Brightness, "\uE706", "Lower the screen brightness", "Often the biggest saving on a laptop.", "Lower the brightness with the keyboard keys or in Settings.", "ms-settings:display", false),
            new ChangeInfo(ChangeKind.RefreshRate, "\uE7F4", "Lower the refresh rate", "For example 120 or 144 Hz down to 60 Hz.", "Choose a lower refresh rate in the advanced display settings.", "ms-settings:display-advanced", false),
            new ChangeInfo(ChangeKind.PowerMode, "\uE7E8", "Switch the power mode", "To the best power efficiency mode.", "Choose the power efficiency mode: in Settings on Windows 11, with the battery icon in the taskbar on Windows 10.", "ms-settings:powersleep", true),
            new ChangeInfo(ChangeKind.BatterySaver, "\uE850", "Turn on battery saver", "Energy saver on newer Windows 11.", "Turn on battery saver (energy saver). It also dims the screen a little.", "ms-settings:batterysaver", true),
            new ChangeInfo(ChangeKind.CloseApp, "\uE711", "Close or pause an app", "Start with the top app in the list.", "Close the app, or pause what it is doing.", null, true),
            new ChangeInfo(ChangeKind.KeyboardLight, "\uE765", "Turn off the keyboard light", "Usually a function key.", "Turn off the keyboard backlight with its function key.", null, false),
            new ChangeInfo(ChangeKind.UsbDevice, "\uE88E", "Unplug a USB device", "Drives, receivers, docks, phones.", "Safely remove the USB device and unplug it.", null, false),
            new ChangeInfo(ChangeKind.Bluetooth, "\uE702", "Turn off Bluetooth", "If nothing needs it right now.", "Turn off Bluetooth in Settings.", "ms-settings:bluetooth", false),
            new ChangeInfo(ChangeKind.WiFi, "\uE701", "Turn off Wi-Fi", "For offline work.", "Turn off Wi-Fi in Settings.", "ms-settings:network-wifi", false),
            new ChangeInfo(ChangeKind.DarkColors, "\uE790", "Use dark colors", "Helps OLED screens, hardly any other.", "Switch Windows and your apps to dark mode.", "ms-settings:colors", false),
            new ChangeInfo(ChangeKind.Other, "\uE710", "Something else", "Any change you can make in a few seconds.", "Make your change now.", null, false),
        };

        public static ChangeInfo Of(ChangeKind k)
        {
            // First throws InvalidOperationException for a kind with no entry in All.
            return All.First(c => c.Kind == k);
        }

        public static ChangeKind Parse(string s)
        {
            ChangeKind k;
            // Case is ignored, so "brightness" gives Brightness. TryParse also accepts numbers,
            // and IsDefined rejects those naming no member, such as "999"; null, unknown text and
            // such numbers all give Other.
            return s != null && Enum.TryParse(s, true, out k) && Enum.IsDefined(typeof(ChangeKind), k) ? k : ChangeKind.Other;
        }
    }

    /// <summary>A point of the averaging window for the graph.</summary>
    sealed class PhasePoint
    {
        public double T;
        /// <summary>
        /// Nullable, so a point can lack a power or energy reading.
        /// </summary>
        public double? Watts;
        public long? MWh;
        public double Cpu;
        public double Gpu;
    }

    /// <summary>Mean power in a phase with its error, for the summary screen.</summary>
    sealed class PhaseStats
    {
        public double? MeanW { get; set; }
        public double StdError { get; set; }
        public double Df { get; set; }
        public double Trend { get; set; }
        public int Updates { get; set; }
        public bool FromEnergy { get; set; }
        public double Cpu { get; set; }
        public double Gpu { get; set; }
    }

    /// <summary>How the comparison came out, with the texts for the summary screen.</summary>
    sealed class ExperimentResult
    {
        public ResultStatus Status { get; set; }
        public double BeforeW { get; set; }
        public double AfterW { get; set; }
        public double SavedW { get; set; }
        public double MarginW { get; set; }
        public double? MinutesPerCharge { get; set; }
        public bool FromEnergy { get; set; }
        public string Note { get; set; }
        public PhaseStats Before { get; set; }
        public PhaseStats After { get; set; }
    }
}
