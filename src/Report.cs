/*
 * Builds the plain-text battery summary from a power monitor, settings state, experiment records
 * and machine info. It covers battery state and measured draw, the estimated split of the last
 * minute's power, the busiest programs, settings advice and before/after results. BaselineText and
 * Outcome turn an enum value and an experiment record into the phrases used in those lines.
 * Numbers and dates are formatted with the invariant culture, so the text does not change with the
 * user's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    /// <summary>The plain-text summary of readings, settings and measurements.</summary>
    static class Report
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string BaselineText(BaselineSource s)
        {
            if (s == BaselineSource.Measured) return "measured by you";
            if (s == BaselineSource.QuietMoments) return "from quiet moments";
            return "rule of thumb";
        }

        public static string Text(PowerMonitor m, SettingsState s, IList<ExperimentRecord> records,
            MachineInfo machine, bool demo, AppNames names)
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("Battery life summary" + (demo ? " (DEMO DATA)" : ""));
            b.AppendLine("====================");
            b.AppendLine("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv));
            // In demo mode the PC line is left out even when machine info is given.
            if (machine != null && !demo) b.AppendLine("PC: " + machine.DisplayName + ", " + machine.OsName + " " + machine.OsDisplayVersion);

            BatteryReading bat = m.Battery;
            if (bat != null && bat.Found)
            {
                // HealthFullMWh and DesignMWh are read with .Value whenever HealthPercent is set,
                // so both must have values then. Dividing by 1000 turns milliwatt-hours into
                // watt-hours, for example 45000 becomes 45.
                b.AppendLine("Battery: " + (bat.Percent == null ? "charge unknown" : bat.Percent.Value.ToString("0", Inv) + "%")
                    + (bat.OnBattery ? ", on battery" : ", plugged in")
                    + (bat.Packs > 1 ? ", " + bat.Packs + " packs" : "")
                    + (bat.HealthPercent == null ? "" : ", holds " + bat.HealthPercent.Value.ToString("0", Inv) + "% of its design capacity ("
                        + Fmt.WattHours(bat.HealthFullMWh.Value / 1000.0) + " of " + Fmt.WattHours(bat.DesignMWh.Value / 1000.0) + ")"));
                if (m.DrawW != null) b.AppendLine("Power draw now (measured): " + m.DrawW.Value.ToString("0.0", Inv) + " W");
                if (m.TimeLeft != null) b.AppendLine("Time left at this draw: " + Fmt.Duration(m.TimeLeft.Value));
            }
            else b.AppendLine("No laptop battery reported by Windows: relative activity only, no watts.");

            // The split is computed even without a battery because its Rows feed the
            // busiest-programs list; only the watts section waits for TotalW.
            SplitResult sp = m.Split(false);
            if (sp.TotalW != null)
            {
                b.AppendLine();
                b.AppendLine("Where the power goes, last minute (ESTIMATE, only the total is measured):");
                b.AppendLine(string.Format(Inv, "  Screen and idle laptop ({0}): {1:0.0} W", BaselineText(sp.BaselineSource), sp.BaselineW));
                b.AppendLine(string.Format(Inv, "  Programs: {0:0.0} W", sp.AppsW));
                b.AppendLine(string.Format(Inv, "  Not explained by app activity: {0:0.0} W", sp.UnexplainedW));
            }

            b.AppendLine();
            b.AppendLine("Busiest programs, last minute:");
            // Names are applied to the same first eight rows the loop below can print.
            if (names != null) names.Apply(sp.Rows.Take(8));
            // Only rows among the first eight with Points above 0.02 print, so fewer than eight
            // lines, or none, may follow the heading. Without watts, Share is shown as a
            // percentage, for example 0.25 gives 25%.
            foreach (var r in sp.Rows.Take(8).Where(delegate(AppRow x) { return x.Points > 0.02; }))
                b.AppendLine(string.Format(Inv, "  {0}: CPU {1:0.0}%, graphics {2:0.0}%{3}", r.Name ?? r.Exe, r.Cpu, r.Gpu,
                    r.Watts == null ? string.Format(Inv, ", {0:0}% of the activity", r.Share * 100)
                                    : string.Format(Inv, ", about {0:0.0} W (estimate)", r.Watts.Value)));

            if (s != null)
            {
                b.AppendLine();
                b.AppendLine("Settings:");
                // Warn and Bad advice gets a "! " marker, and the rest gets two spaces, so the
                // titles stay aligned.
                foreach (SettingAdvice a in SettingsAdvisor.Build(s, bat != null && bat.Found))
                    b.AppendLine("  " + (a.Tone == Tone.Warn || a.Tone == Tone.Bad ? "! " : "  ") + a.Title + ": " + a.Value);
            }

            b.AppendLine();
            b.AppendLine("Measured on this laptop (before / after):");
            // At most the first 20 records are listed, in the order the list holds them.
            if (records == null || records.Count == 0) b.AppendLine("  nothing yet");
            else
                foreach (ExperimentRecord r in records.Take(20))
                    b.AppendLine("  " + r.When.ToString("yyyy-MM-dd", Inv) + "  " + r.Title + ": " + Outcome(r));
            b.AppendLine();
            b.AppendLine("Made with " + AppInfo.ProductName + " " + AppInfo.Version + ", a free tool from tools.example");
            return b.ToString();
        }

        public static string Outcome(ExperimentRecord r)
        {
            // For CostsMore, SavedW is negated so a negative saving prints as a positive cost, for
            // example -1.5 is passed as 1.5. Any status other than Saves and CostsMore reports no
            // clear difference within MarginW.
            string detail = ExperimentCard.W(r.BeforeW) + " → " + ExperimentCard.W(r.AfterW);
            string life = r.MinutesPerCharge == null ? "" : ", " + ExperimentCard.Minutes(r.MinutesPerCharge.Value) + " per full charge";
            switch (r.Status)
            {
                case ResultStatus.Saves: return "saves " + ExperimentCard.W(r.SavedW) + life + " (" + detail + ")";
                case ResultStatus.CostsMore: return "costs " + ExperimentCard.W(-r.SavedW) + " more" + life + " (" + detail + ")";
                default: return "no clear difference (" + detail + ", within ±" + ExperimentCard.W(r.MarginW) + ")";
            }
        }
    }
}
