using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Extender
{
    /// <summary>
    /// The measurements and the baseline, kept between runs in data.json in the app's folder.
    /// A demo store lives in memory only.
    /// </summary>
    internal sealed class Store
    {
        readonly string dir;
        readonly bool demo;

        /// <summary>A null folder means the app's own folder under the local app data folder.</summary>
        public Store(string dir, bool demo)
        {
            this.dir = dir ?? AppInfo.DataFolder;
            this.demo = demo;
            Records = new List<ExperimentRecord>();
        }

        /// <summary>Newest first by When.</summary>
        public List<ExperimentRecord> Records { get; private set; }
        public Baseline Baseline { get; set; }

        string FilePath { get { return Path.Combine(dir, "data.json"); } }

        /// <summary>Reads data.json. No file gives an empty store; a damaged one is set aside and the store starts empty.</summary>
        public void Load()
        {
            if (demo || !File.Exists(FilePath)) return;
            try { Read(File.ReadAllText(FilePath, Encoding.UTF8)); }
            // The serializer throws ArgumentException on damaged text, and Mono's throws
            // InvalidOperationException.
            catch (ArgumentException) { SetAside(); }
            catch (InvalidOperationException) { SetAside(); }
        }

        void SetAside()
        {
            Records.Clear();
            Baseline = null;
            File.Copy(FilePath, FilePath + ".damaged", true);
            File.Delete(FilePath);
        }

        /// <summary>Takes the records and baseline from {"experiments":[…],"baseline":{…}}, skipping what can't be read.</summary>
        public void Read(string json)
        {
            object root = Json.Parse(json);
            IDictionary<string, object> d = root as IDictionary<string, object>;
            object experiments;
            Records.Clear();
            Baseline = null;
            if (d != null && d.TryGetValue("experiments", out experiments) && experiments is IEnumerable && !(experiments is string))
                foreach (object e in (IEnumerable)experiments)
                {
                    ExperimentRecord r = e is IDictionary<string, object> ? ExperimentRecord.FromJson(e) : null;
                    if (r != null) Records.Add(r);
                }
            Sort();
            object b;
            if (d == null || !d.TryGetValue("baseline", out b)) return;
            double? watts = Json.Num(b, "watts");
            if (watts == null || watts.Value <= 0) return;
            BaselineSource source;
            if (!Enum.TryParse(Json.Str(b, "source"), out source)) source = BaselineSource.Measured;
            DateTime when;
            double? brightness = Json.Num(b, "brightness");
            Baseline = new Baseline(watts.Value, source)
            {
                When = DateTime.TryParse(Json.Str(b, "when"), CultureInfo.InvariantCulture, DateTimeStyles.None, out when) ? when : DateTime.MinValue,
                Brightness = brightness == null ? (int?)null : (int)brightness.Value,
            };
        }

        /// <summary>Writes the records and the baseline. A demo store never writes.</summary>
        public void Save()
        {
            if (demo) return;
            JsonObject root = new JsonObject();
            root.Add("experiments", Records.Select(r => r.ToJson()).ToList());
            if (Baseline != null)
            {
                JsonObject b = new JsonObject();
                b.Add("watts", Math.Round(Baseline.Watts, 3));
                b.Add("source", Baseline.Source.ToString());
                b.Add("when", Baseline.When.ToString("s", CultureInfo.InvariantCulture));
                if (Baseline.Brightness != null) b.Add("brightness", Baseline.Brightness.Value);
                root.Add("baseline", b);
            }
            Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, Json.Write(root), new UTF8Encoding(false));
        }

        /// <summary>Adds a record in its place by time, and writes at once.</summary>
        public void Add(ExperimentRecord r)
        {
            Records.Add(r);
            Sort();
            Save();
        }

        public void Remove(ExperimentRecord r)
        {
            Records.Remove(r);
            Save();
        }

        void Sort()
        {
            List<ExperimentRecord> sorted = Records.OrderByDescending(r => r.When).ToList();
            Records.Clear();
            Records.AddRange(sorted);
        }
    }
}
