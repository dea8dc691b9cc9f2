/*
 * Turns a finished run and its comparison result into a flat record, writes it as a JsonObject and
 * reads it back. From copies the figures out of ExperimentRun and ExperimentResult and stamps the
 * record with its time. ToJson rounds the stored numbers, and FromJson rejects any entry without
 * positive watts, a known status and a readable time, then fills defaults for everything else.
 */
using System;
using System.Globalization;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    // One finished measurement as it is kept between runs, so a change you already know about can be
    // skipped (or re-shown) without measuring it again.
    internal sealed class ExperimentRecord
    {
        public string Id { get; set; }
        public DateTime When { get; set; }
        public ChangeKind Kind { get; set; }
        public string Label { get; set; }
        public string Change { get; set; }
        public ResultStatus Status { get; set; }
        public double BeforeW { get; set; }
        public double AfterW { get; set; }
        public double MarginW { get; set; }
        public double? MinutesPerCharge { get; set; }
        public int PhaseSeconds { get; set; }

        /// <summary>
        /// Derived rather than stored, so it is recomputed after loading; positive means the draw
        /// fell, e.g. 8.0 W before and 7.2 W after gives 0.8 W saved.
        /// </summary>
        public double SavedW { get { return BeforeW - AfterW; } }

        public string Title
        {
            // An empty label falls back to the kind's name, and ": " plus the change is appended
            // only when a change was given.
            get { return (string.IsNullOrEmpty(Label) ? ChangeInfo.Of(Kind).Name : Label) + (string.IsNullOrEmpty(Change) ? "" : ": " + Change); }
        }

        public static ExperimentRecord From(ExperimentRun run, ExperimentResult r, string change, DateTime when)
        {
            // The Id is the time to the second in invariant digits, so Ids sort as text in time
            // order; PhaseSeconds is truncated to whole seconds.
            return new ExperimentRecord
            {
                Id = when.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                When = when,
                Kind = run.Kind,
                Label = run.Label,
                Change = change,
                Status = r.Status,
                BeforeW = r.BeforeW,
                AfterW = r.AfterW,
                MarginW = r.MarginW,
                MinutesPerCharge = r.MinutesPerCharge,
                PhaseSeconds = (int)run.PhaseSeconds
            };
        }

        public JsonObject ToJson()
        {
            JsonObject o = new JsonObject();
            o.Add("id", Id);
            // The sortable "s" format keeps no time zone and is read back by FromJson with the
            // invariant culture.
            o.Add("when", When.ToString("s", CultureInfo.InvariantCulture));
            o.Add("kind", Kind.ToString());
            o.Add("label", Label);
            o.Add("change", Change);
            o.Add("status", Status.ToString());
            // Watts are kept to the milliwatt, so a loaded record can differ slightly from the one
            // in memory.
            o.Add("beforeW", Math.Round(BeforeW, 3));
            o.Add("afterW", Math.Round(AfterW, 3));
            o.Add("marginW", Math.Round(MarginW, 3));
            // The key is left out when no minutes were known, and FromJson then reads
            // MinutesPerCharge back as null.
            if (MinutesPerCharge.HasValue) o.Add("minutes", Math.Round(MinutesPerCharge.Value, 1));
            o.Add("phaseSeconds", PhaseSeconds);
            return o;
        }

        public static ExperimentRecord FromJson(object o)
        {
            double? before = Json.Num(o, "beforeW"), after = Json.Num(o, "afterW");
            ResultStatus status;
            DateTime when;
            // A record with nothing in it is refused rather than shown as a saving of 0 W.
            if (!before.HasValue || !after.HasValue || before.Value <= 0 || after.Value <= 0
                || !Enum.TryParse<ResultStatus>(Json.Str(o, "status"), out status)
                || !DateTime.TryParse(Json.Str(o, "when"), CultureInfo.InvariantCulture, DateTimeStyles.None, out when)) return null;
            // A missing Id is rebuilt from the time, a missing margin becomes 0 and a missing
            // phase length becomes 60 seconds.
            return new ExperimentRecord
            {
                When = when,
                Id = Json.Str(o, "id") ?? when.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                Kind = ChangeInfo.Parse(Json.Str(o, "kind")),
                Label = Json.Str(o, "label"),
                Change = Json.Str(o, "change"),
                Status = status,
                BeforeW = before.Value,
                AfterW = after.Value,
                MarginW = Json.Num(o, "marginW") ?? 0,
                MinutesPerCharge = Json.Num(o, "minutes"),
                PhaseSeconds = (int)(Json.Num(o, "phaseSeconds") ?? 60)
            };
        }
    }
}
