/*
 * Reads and edits a favorites list stored as XML, where each child of the first Favorites element
 * is one station and its element name is kept as the station's key. Load, Add and Remove each
 * reparse the file with DTD processing prohibited and no resolver. Add and Remove return the
 * freshly read list through updated and save through a temporary file swapped in for the original.
 * SameStation decides duplicates for Add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Torsalix
{
    internal sealed class Station
    {
        public string Title, Source, Country, Genre, Language;
        public string DirectoryId = "";
        public string OriginalSource = "";
        public string FavoriteKey = "";

        public static List<Station> Load(string path)
        {
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                XDocument document = XDocument.Load(reader);
                XElement favorites = document.Descendants("Favorites").FirstOrDefault();
                if (favorites == null) throw new InvalidDataException("Δεν βρέθηκε ενότητα Favorites στο XML.");
                return ReadFavorites(favorites);
            }
        }

        private static List<Station> ReadFavorites(XElement favorites)
        {
            var result = new List<Station>();
            // File order is kept; entries whose Source is not an absolute http or https address
            // are skipped, and a missing Title falls back to the Source text.
            foreach (XElement item in favorites.Elements())
            {
                string source = (string)item.Element("Source") ?? "";
                Uri uri;
                if (!Uri.TryCreate(source, UriKind.Absolute, out uri)) continue;
                if (uri.Scheme != "http" && uri.Scheme != "https") continue;
                result.Add(new Station
                {
                    Title = (string)item.Element("Title") ?? source,
                    Source = source,
                    Country = (string)item.Element("Country") ?? "",
                    Genre = (string)item.Element("Genre") ?? "",
                    Language = (string)item.Element("Language") ?? "",
                    DirectoryId = (string)item.Element("RadioBrowserId") ?? "",
                    OriginalSource = (string)item.Element("OriginalSource") ?? "",
                    FavoriteKey = item.Name.LocalName
                });
            }
            return result;
        }

        /// <summary>
        /// Stricter than the reading filter: it also rejects addresses that carry user info before
        /// the host.
        /// </summary>
        public static bool IsStreamUrl(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
                   (uri.Scheme == "http" || uri.Scheme == "https") &&
                   string.IsNullOrEmpty(uri.UserInfo);
        }

        private static string UrlKey(string value)
        {
            // Normalizes through AbsoluteUri so textually different forms of one address compare
            // equal; invalid input gives "", which SameStation never matches.
            return IsStreamUrl(value) ? new Uri(value).AbsoluteUri : "";
        }

        /// <summary>
        /// Matches on equal directory ids, ignoring case, or when either of this station's
        /// normalized addresses equals either of the other's, so one station's Source can match the
        /// other's OriginalSource.
        /// </summary>
        public bool SameStation(Station other)
        {
            if (!string.IsNullOrEmpty(DirectoryId) &&
                string.Equals(DirectoryId, other.DirectoryId, StringComparison.OrdinalIgnoreCase))
                return true;
            string[] keys = { UrlKey(Source), UrlKey(OriginalSource) };
            string[] theirs = { UrlKey(other.Source), UrlKey(other.OriginalSource) };
            return keys.Any(a => a.Length > 0 && theirs.Contains(a, StringComparer.Ordinal));
        }

        /// <summary>
        /// Validates, then reloads from disk instead of trusting the caller's list, and returns
        /// false without writing when an equivalent station exists; updated then holds the list as
        /// read.
        /// </summary>
        public static bool Add(string path, Station station, out List<Station> updated)
        {
            if (station == null || !IsStreamUrl(station.Source) || string.IsNullOrWhiteSpace(station.Title))
                throw new InvalidDataException("Μη έγκυρος σταθμός.");
            XDocument document;
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            })) document = XDocument.Load(reader);
            XElement favorites = document.Descendants("Favorites").FirstOrDefault();
            if (favorites == null) throw new InvalidDataException("Δεν βρέθηκε ενότητα Favorites στο XML.");
            updated = ReadFavorites(favorites);
            if (updated.Any(s => s.SameStation(station))) return false;

            // Picks the lowest unused Item-N name, so with Item-1 and Item-3 present the new entry
            // becomes Item-2.
            int next = 1;
            while (favorites.Element("Item-" + next) != null) next++;
            XElement entry = new XElement("Item-" + next,
                new XElement("Source", station.Source),
                new XElement("Title", station.Title),
                new XElement("Genre", station.Genre ?? ""),
                new XElement("Language", station.Language ?? ""),
                new XElement("Country", station.Country ?? ""));
            if (!string.IsNullOrEmpty(station.DirectoryId))
                entry.Add(new XElement("RadioBrowserId", station.DirectoryId));
            if (IsStreamUrl(station.OriginalSource))
                entry.Add(new XElement("OriginalSource", station.OriginalSource));
            favorites.Add(entry);
            SaveFavorites(path, document);
            // Recording the element name lets a later Remove target exactly this entry.
            station.FavoriteKey = entry.Name.LocalName;
            updated.Add(station);
            return true;
        }

        /// <summary>
        /// Removes the first entry whose Source and Title match exactly, limited to the FavoriteKey
        /// element when one is set; a missing Title compares as the Source, as in reading. Returns
        /// false and the unchanged list when nothing matches.
        /// </summary>
        public static bool Remove(string path, Station station, out List<Station> updated)
        {
            if (station == null) throw new ArgumentNullException("station");
            XDocument document;
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            })) document = XDocument.Load(reader);
            XElement favorites = document.Descendants("Favorites").FirstOrDefault();
            if (favorites == null) throw new InvalidDataException("Δεν βρέθηκε ενότητα Favorites στο XML.");
            XElement entry = favorites.Elements().FirstOrDefault(item =>
                (string.IsNullOrEmpty(station.FavoriteKey) || item.Name.LocalName == station.FavoriteKey) &&
                string.Equals((string)item.Element("Source"), station.Source, StringComparison.Ordinal) &&
                string.Equals((string)item.Element("Title") ?? station.Source, station.Title, StringComparison.Ordinal));
            if (entry == null)
            {
                updated = ReadFavorites(favorites);
                return false;
            }
            entry.Remove();
            SaveFavorites(path, document);
            updated = ReadFavorites(favorites);
            return true;
        }

        /// <summary>
        /// Writes to a uniquely named sibling file and swaps it in with File.Replace, so the
        /// favorites file is replaced whole rather than left half-written; finally deletes the
        /// temporary file if it still exists after a failure.
        /// </summary>
        private static void SaveFavorites(string path, XDocument document)
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                document.Save(temporary);
                File.Replace(temporary, path, null);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
