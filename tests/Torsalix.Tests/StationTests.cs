/*
 * Checks how Station reads, adds to and removes from a favorites XML file with a Favorites element
 * that holds Item-N entries. Load drops entries that are not http or https and throws on a DTD or
 * a missing Favorites element. Add and Remove rewrite the file and return the saved list through
 * an out parameter.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace Torsalix.Tests
{
    public class StationTests
    {
        /// <summary>
        /// Writes the given item elements inside Favorites and returns the file path.
        /// </summary>
        private static string Favorites(string items)
        {
            string path = Path.Combine(Helpers.TempFolder(), "Favorites.xml");
            File.WriteAllText(path, "<XMLConfigSettings><Favorites>" + items + "</Favorites></XMLConfigSettings>");
            return path;
        }

        [Fact]
        public void Load_keeps_http_entries_and_refuses_a_dtd()
        {
            // The ftp entry is dropped, and Item-3 has no Title, so its Source becomes the title.
            string path = Favorites(
                "<Item-1><Source>http://a.test/live</Source><Title>Alpha</Title><Country>Greece</Country><RadioBrowserId>id-1</RadioBrowserId></Item-1>" +
                "<Item-2><Source>ftp://b.test/live</Source><Title>Ftp</Title></Item-2>" +
                "<Item-3><Source>https://c.test/live</Source></Item-3>");
            List<Station> stations = Station.Load(path);
            Assert.Equal(new[] { "Alpha", "https://c.test/live" }, stations.Select(s => s.Title));
            Assert.Equal("Greece", stations[0].Country);
            Assert.Equal("id-1", stations[0].DirectoryId);
            // FavoriteKey is the entry's element name.
            Assert.Equal("Item-3", stations[1].FavoriteKey);

            // A document type declaration makes Load throw XmlException before the external entity
            // is used.
            File.WriteAllText(path, "<!DOCTYPE x [<!ENTITY e SYSTEM 'file:///etc/hostname'>]><XMLConfigSettings><Favorites>&e;</Favorites></XMLConfigSettings>");
            Assert.Throws<XmlException>(() => Station.Load(path));
            // A root without a Favorites element is refused as invalid data.
            File.WriteAllText(path, "<XMLConfigSettings />");
            Assert.Throws<InvalidDataException>(() => Station.Load(path));
        }

        [Fact]
        public void Add_takes_the_first_free_key_and_refuses_duplicates()
        {
            // Item-2 is left free between Item-1 and Item-3.
            string path = Favorites(
                "<Item-1><Source>http://a.test/live</Source><Title>Alpha</Title></Item-1>" +
                "<Item-3><Source>http://c.test/live</Source><Title>Gamma</Title><RadioBrowserId>ABC</RadioBrowserId></Item-3>");
            List<Station> saved;
            var added = new Station { Title = "Beta", Source = "http://b.test/resolved", OriginalSource = "http://b.test/live", DirectoryId = "def", Country = "Cyprus" };
            Assert.True(Station.Add(path, added, out saved));
            // The lowest unused number is taken, so the new entry fills the gap as Item-2.
            Assert.Equal("Item-2", added.FavoriteKey);
            Assert.Equal(3, saved.Count);
            XElement entry = XDocument.Load(path).Descendants("Item-2").Single();
            Assert.Equal("http://b.test/resolved", (string)entry.Element("Source"));
            // Both addresses are stored: Source holds the resolved one and OriginalSource the one
            // the directory listed.
            Assert.Equal("http://b.test/live", (string)entry.Element("OriginalSource"));
            Assert.Equal("def", (string)entry.Element("RadioBrowserId"));

            // The same directory id in another case, or a URL that stands on either side, is the same station.
            Assert.False(Station.Add(path, new Station { Title = "Gamma 2", Source = "http://other.test/", DirectoryId = "abc" }, out saved));
            // This URL matches Beta's OriginalSource apart from the host's case, so Add counts it
            // as a duplicate.
            Assert.False(Station.Add(path, new Station { Title = "Beta 2", Source = "http://B.TEST/live" }, out saved));
            Assert.Equal(3, Station.Load(path).Count);
            // Add refuses a non-http source with an exception instead of returning false.
            Assert.Throws<InvalidDataException>(() => Station.Add(path, new Station { Title = "Ftp", Source = "ftp://d.test/" }, out saved));
        }

        [Fact]
        public void Remove_deletes_only_the_matching_entry()
        {
            // Both entries share one Source, so Remove cannot be matching on Source alone.
            string path = Favorites(
                "<Item-1><Source>http://a.test/live</Source><Title>Alpha</Title></Item-1>" +
                "<Item-2><Source>http://a.test/live</Source><Title>Alpha again</Title></Item-2>");
            Station second = Station.Load(path)[1];
            List<Station> saved;
            // Remove deletes Item-2 only and leaves Item-1 in place.
            Assert.True(Station.Remove(path, second, out saved));
            Assert.Equal(new[] { "Alpha" }, saved.Select(s => s.Title));
            Assert.Equal(new[] { "Item-1" }, XDocument.Load(path).Descendants("Favorites").Elements().Select(e => e.Name.LocalName));
            // Once the entry is gone, removing it again returns false.
            Assert.False(Station.Remove(path, second, out saved));
        }
    }
}
