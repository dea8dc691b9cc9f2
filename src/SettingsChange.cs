using System;

namespace LanmeLio.Extender
{
    /// <summary>How the settings moved during a measurement, for the summary screen.</summary>
    static class SettingsChange
    {
        /// <summary>A line for the three settings, or null when this change is not one of them.</summary>
        public static string Describe(ChangeKind kind, SettingsState a, SettingsState b)
        {
            if (a == null || b == null) return null;
            if (kind == ChangeKind.Brightness && a.Brightness != null && b.Brightness != null && a.Brightness != b.Brightness)
                return a.Brightness + "% → " + b.Brightness + "%";
            if (kind == ChangeKind.RefreshRate && a.RefreshHz != null && b.RefreshHz != null && a.RefreshHz != b.RefreshHz)
                return a.RefreshHz + " → " + b.RefreshHz + " Hz";
            if (kind == ChangeKind.PowerMode && a.Mode != PowerMode.Unknown && b.Mode != PowerMode.Unknown && a.Mode != b.Mode)
                return SettingsAdvisor.ModeName(a.Mode, a.OsBuild) + " → " + SettingsAdvisor.ModeName(b.Mode, b.OsBuild);
            return null;
        }

        /// <summary>True when the one setting the card asked for is exactly where it was before.</summary>
        public static bool Unchanged(ChangeKind kind, SettingsState a, SettingsState b)
        {
            if (a == null || b == null) return false;
            // An unknown earlier value never counts as unchanged, and neither does a later value
            // that is unknown when the earlier one is known.
            if (kind == ChangeKind.Brightness) return a.Brightness != null && a.Brightness == b.Brightness;
            if (kind == ChangeKind.RefreshRate) return a.RefreshHz != null && a.RefreshHz == b.RefreshHz;
            // A switch of power plan counts as a change even when the mode is the same.
            if (kind == ChangeKind.PowerMode) return a.Mode != PowerMode.Unknown && a.Mode == b.Mode && a.Plan == b.Plan;
            return false;
        }

        /// <summary>An unrelated setting that moved during the measurement, which makes the comparison only partly about this change.</summary>
        public static string SideEffect(ChangeKind kind, SettingsState a, SettingsState b)
        {
            // Battery saver dims the screen by itself, so no side effect is reported for it.
            if (a == null || b == null || kind == ChangeKind.BatterySaver) return null;
            // Moves smaller than 5 points are not reported. When both settings moved, only the
            // brightness line is returned.
            if (kind != ChangeKind.Brightness && a.Brightness != null && b.Brightness != null && Math.Abs(a.Brightness.Value - b.Brightness.Value) >= 5)
                return "The screen brightness also went from " + a.Brightness + "% to " + b.Brightness + "% during the measurement.";
            // A refresh-rate change is not reported while the refresh rate or the power mode is
            // the change being measured.
            if (kind != ChangeKind.RefreshRate && kind != ChangeKind.PowerMode && a.RefreshHz != null && b.RefreshHz != null && a.RefreshHz != b.RefreshHz)
                return "The refresh rate also went from " + a.RefreshHz + " to " + b.RefreshHz + " Hz during the measurement.";
            return null;
        }
    }
}
