/*
 * Holds player settings and stores them as one XML element per field under a single root. Load
 * starts from defaults and reads whatever elements exist. It clamps numeric ranges and keeps the
 * defaults for missing values. Save writes every field to a temporary file, then swaps that file
 * in over the target.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Torsalix {
    sealed class Preferences {
        public int Volume = 65, Cache = 1200;
        public int X = int.MinValue, Y = int.MinValue; // last-known position; MinValue = never saved
        public bool Compact = false, AlwaysOnTop = false, Loudness = false; // Loudness: off by default
        public PlayerTheme Theme;
        public double Scale = 1.0;              // display zoom
        public string LastSource = "";

        public static Preferences Load(string path) {
            var pr = new Preferences();
            if (!File.Exists(path)) return pr;
            // If a value is malformed, its cast throws. The catch then returns the object with the
            // fields already read kept and the rest left at defaults.
            try {
                // DTDs are refused and no resolver is set, so the reader fetches no external
                // entities.
                using (var xr = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) {
                    var root = XDocument.Load(xr).Root;
                    // A missing element casts to null and falls back to the default. A present
                    // value is clamped, so 150 becomes 100 and -5 becomes 0.
                    pr.Volume = Math.Max(0, Math.Min(100, (int?)root.Element("Volume") ?? 65));
                    pr.Cache = Math.Max(300, Math.Min(5000, (int?)root.Element("Cache") ?? 1200));
                    pr.Compact = (bool?)root.Element("Compact") ?? false;
                    pr.AlwaysOnTop = (bool?)root.Element("AlwaysOnTop") ?? false;
                    pr.Loudness = (bool?)root.Element("Loudness") ?? false;
                    PlayerTheme th;
                    // TryParse also accepts numeric text such as "42", so IsDefined rejects
                    // numbers that have no named member. On failure, Theme keeps its default.
                    if (Enum.TryParse<PlayerTheme>((string)root.Element("Theme"), out th) && Enum.IsDefined(typeof(PlayerTheme), th))
                        pr.Theme = th;
                    pr.Scale = Math.Max(1, Math.Min(2, (double?)root.Element("Scale") ?? 1.0));
                    pr.LastSource = (string)root.Element("LastSource") ?? "";
                    pr.X = (int?)root.Element("X") ?? int.MinValue;
                    pr.Y = (int?)root.Element("Y") ?? int.MinValue;
                }
            } catch { }
            return pr;
        }

        public void Save(string path) {
            var doc = new XDocument(
                new XElement("Torsalix",
                    new XElement("Volume", Volume),
                    new XElement("Cache", Cache),
                    new XElement("Compact", Compact),
                    new XElement("AlwaysOnTop", AlwaysOnTop),
                    new XElement("Loudness", Loudness),
                    new XElement("Theme", Theme),
                    new XElement("Scale", Scale),
                    new XElement("LastSource", LastSource),
                    new XElement("X", X),
                    new XElement("Y", Y)));
            // Writing to a side file first means the target is replaced only after the whole
            // document has been saved.
            string tmp = path + ".tmp";
            doc.Save(tmp);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
