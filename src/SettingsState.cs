using System.Collections.Generic;

namespace LanmeLio.Extender
{
    /// <summary>
    /// The power and display settings as read at one moment. A null value, or Unknown, was not
    /// reported; a new SettingsState means "nothing known".
    /// </summary>
    internal sealed class SettingsState
    {
        public SettingsState() { OtherRates = new List<int>(); }

        public int OsBuild { get; set; }
        /// <summary>The power source the timeouts were read for.</summary>
        public bool OnBattery { get; set; }
        public PowerPlan Plan { get; set; }
        public PowerMode Mode { get; set; }
        /// <summary>Screen brightness in percent.</summary>
        public int? Brightness { get; set; }
        public int? RefreshHz { get; set; }
        /// <summary>The other refresh rates offered at the current resolution.</summary>
        public List<int> OtherRates { get; set; }
        public bool? InternalScreen { get; set; }
        /// <summary>Seconds until the screen turns off; 0 is never.</summary>
        public int? ScreenOffSec { get; set; }
        /// <summary>Seconds until sleep; 0 is never.</summary>
        public int? SleepSec { get; set; }
        /// <summary>The charge in percent at which battery saver turns on; 0 is off.</summary>
        public int? SaverPercent { get; set; }
        public int? StartupEnabled { get; set; }
        public int? StartupTotal { get; set; }

        public SettingsState Clone()
        {
            SettingsState c = (SettingsState)MemberwiseClone();
            c.OtherRates = new List<int>(OtherRates ?? new List<int>());
            return c;
        }
    }
}
