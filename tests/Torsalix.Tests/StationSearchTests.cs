/*
 * Tests the station directory client against local HTTP servers, and the search popup that runs on
 * it. The directory address comes from the TORSALIX_DIRECTORY environment variable, so each test
 * sets it before creating a StationDirectory or a popup. The popup tests drive the real controls:
 * they find them by type or accessible name, press keys and wait through Helpers.Pump until the
 * status label shows the expected text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Torsalix.Tests
{
    public class StationSearchTests
    {
        /// <summary>
        /// Builds a JSON array of count entries: the given first entry, then count - 1 generated
        /// ones. For example, Entries(100, first) yields ids id-1 to id-99 after first.
        /// </summary>
        private static string Entries(int count, string first)
        {
            return "[" + first + string.Concat(Enumerable.Range(1, count - 1).Select(i => ",{\"stationuuid\":\"id-" + i + "\",\"name\":\"S" + i + "\",\"url\":\"http://s.test/" + i + "\",\"url_resolved\":\"http://s.test/" + i + "\"}")) + "]";
        }

        /// <summary>
        /// Sets the directory address, then blocks on .Result for one page, which disposes the
        /// directory before returning.
        /// </summary>
        private static StationPage Search(string address, StationQuery query, int offset)
        {
            Environment.SetEnvironmentVariable("TORSALIX_DIRECTORY", address);
            using (var directory = new StationDirectory())
                return directory.SearchAsync(query, offset, CancellationToken.None).Result;
        }

        [Fact]
        public void Directory_sends_only_the_criteria_given()
        {
            using (var server = new FixedServer("application/json", Encoding.UTF8.GetBytes("[]")))
            {
                // An empty query sends only offset and limit, with a limit of 100.
                Search(server.Address, new StationQuery(), 0);
                Assert.Equal("/json/stations/search?offset=0&limit=100", server.LastRequest);
                Search(server.Address, new StationQuery { Name = "Rock FM", CountryCode = "GR", Genre = "rock", Language = "greek" }, 200);
                // Each criterion maps to its own parameter, with Genre sent as tag, and the name
                // is percent-encoded with %20 for the space.
                Assert.Equal("/json/stations/search?name=Rock%20FM&countrycode=GR&tag=rock&language=greek&offset=200&limit=100", server.LastRequest);
            }
        }

        [Fact]
        public void Directory_maps_entries_and_reports_more_after_a_full_page()
        {
            // A non-ASCII name, with url and url_resolved that differ, shows which JSON field
            // feeds which Station property.
            string first = "{\"stationuuid\":\"u-0\",\"name\":\"Λάμδα FM\",\"url\":\"http://l.test/pls\",\"url_resolved\":\"http://l.test/live\",\"country\":\"Greece\",\"countrycode\":\"GR\",\"tags\":\"pop,rock\",\"language\":\"greek\"}";
            // Exactly 100 entries fill a page, which is what sets HasMore.
            using (var server = new FixedServer("application/json", Encoding.UTF8.GetBytes(Entries(100, first))))
            {
                StationPage page = Search(server.Address, new StationQuery(), 0);
                Station station = page.Stations[0];
                // Source comes from url_resolved, OriginalSource from url, and Genre from tags.
                Assert.Equal(new[] { "u-0", "Λάμδα FM", "http://l.test/live", "http://l.test/pls", "Greece", "pop,rock", "greek" },
                    new[] { station.DirectoryId, station.Title, station.Source, station.OriginalSource, station.Country, station.Genre, station.Language });
                Assert.Equal(100, page.Stations.Count);
                Assert.True(page.HasMore);
            }
            // url_resolved is empty here, so Source falls back to url.
            string unresolved = "{\"stationuuid\":\"u-0\",\"name\":\"Plain\",\"url\":\"http://p.test/live\",\"url_resolved\":\"\"}";
            // 99 entries, one short of a full page, leave HasMore false.
            using (var server = new FixedServer("application/json", Encoding.UTF8.GetBytes(Entries(99, unresolved))))
            {
                StationPage page = Search(server.Address, new StationQuery(), 0);
                Assert.Equal("http://p.test/live", page.Stations[0].Source);
                Assert.False(page.HasMore);
            }
        }

        private static Control Find(Control panel, Func<Control, bool> match)
        {
            // Single throws unless exactly one child control matches, so each lookup also proves
            // the match is unique.
            return panel.Controls.Cast<Control>().Single(match);
        }

        [Fact]
        public void Search_narrows_loads_more_and_adds_to_favorites()
        {
            string favorites = Path.Combine(Helpers.TempFolder(), "Favorites.xml");
            File.WriteAllText(favorites, "<XMLConfigSettings><Favorites /></XMLConfigSettings>");
            // A directory served by Helpers.StartDirectory on a free port supplies every search
            // the popup sends.
            Environment.SetEnvironmentVariable("TORSALIX_DIRECTORY", Helpers.StartDirectory(Helpers.FreePort()));
            // A Windows Forms synchronization context sends the popup's continuations through the
            // message loop that Helpers.Pump runs.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            List<Station> saved;
            // The callback saves to the favorites file and returns Station.Add's result, which
            // decides the status text after Enter.
            using (var popup = new StationSearchPopup(549, 365, station => Station.Add(favorites, station, out saved)))
            {
                popup.Show(new System.Drawing.Point(0, 0));
                Control panel = ((ToolStripControlHost)popup.Items[0]).Control;
                var results = (StationList)Find(panel, c => c is StationList);
                // The status label is the one label with AutoEllipsis set.
                Control status = Find(panel, c => c is Label && ((Label)c).AutoEllipsis);
                Assert.True(Helpers.Pump(() => results.Items.Count == 100));
                // A full first page shows as 100+, since more may follow.
                Assert.Equal("100+ σταθμοί · Radio Browser", status.Text);

                // Scrolled to the end, the second page comes; the entry that repeats a stream is left out.
                results.Items[99].EnsureVisible();
                // The second page brings the total to 130 only after the repeated stream is
                // dropped.
                Assert.True(Helpers.Pump(() => status.Text == "130 σταθμοί · Radio Browser"));
                // Counting distinct sources proves that all 130 rows hold different streams.
                Assert.Equal(130, results.Items.Cast<ListViewItem>().Select(i => ((Station)i.Tag).Source).Distinct().Count());

                // The country alone starts a search, picked in its open list with Down and Enter.
                var country = (ComboBox)Find(panel, c => c.AccessibleName == "Χώρα");
                country.Focus();
                country.DroppedDown = true;
                Helpers.Press(country, Keys.Down);
                Helpers.Press(country, Keys.Return);
                Assert.True(popup.Visible);
                // Enter closes the country list without closing the popup.
                Assert.False(country.DroppedDown);
                Assert.True(Helpers.Pump(() => status.Text == "26 σταθμοί · Radio Browser"));

                Find(panel, c => c.AccessibleName == "Όνομα σταθμού").Text = "echo";
                Find(panel, c => c.AccessibleName == "Είδος μουσικής").Text = "laiko";
                Find(panel, c => c.AccessibleName == "Γλώσσα").Text = "Ελληνικά";
                // Name, genre and language narrow the country results to a single station, so the
                // search follows each text change.
                Assert.True(Helpers.Pump(() => status.Text == "1 σταθμοί · Radio Browser"));
                // The row's subitems show title, country, tags and language, in that order.
                Assert.Equal(new[] { "Sunny Echo 98.4", "Greece", "laiko,greek", "greek" }, results.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));

                // Enter on the selected result adds it, and the search stays open; the pointer
                // over the popup selects its one item.
                results.Items[0].Selected = true;
                results.Focus();
                // Selecting the popup's one item stands in for the pointer passing over it.
                popup.Items[0].Select();
                Helpers.Press(results, Keys.Return);
                Assert.Equal("Προστέθηκε: Sunny Echo 98.4", status.Text);
                Assert.Equal("Sunny Echo 98.4", Station.Load(favorites).Single().Title);
                Assert.True(popup.Visible);
                Helpers.Press(results, Keys.Return);
                // The second Enter on the same station finds it already saved, so the status
                // reports a duplicate and the list still holds one entry.
                Assert.Equal("Υπάρχει ήδη στη λίστα σου: Sunny Echo 98.4", status.Text);
            }
        }

        [Fact]
        public void Search_offers_a_retry_while_the_directory_is_down()
        {
            int port = Helpers.FreePort();
            // Nothing listens on the free port, so the first search fails to connect.
            Environment.SetEnvironmentVariable("TORSALIX_DIRECTORY", "http://127.0.0.1:" + port);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The callback always returns true, since this test adds nothing.
            using (var popup = new StationSearchPopup(549, 365, station => true))
            {
                popup.Show(new System.Drawing.Point(0, 0));
                Control panel = ((ToolStripControlHost)popup.Items[0]).Control;
                Control status = Find(panel, c => c is Label && ((Label)c).AutoEllipsis);
                Assert.True(Helpers.Pump(() => status.Text == "Δεν έγινε σύνδεση στον κατάλογο. Κλικ εδώ για νέα δοκιμή."));

                Helpers.StartDirectory(port);
                // Clicking the status label after the server starts runs the search again, through
                // the protected OnClick.
                Helpers.Call(status, "OnClick", EventArgs.Empty);
                Assert.True(Helpers.Pump(() => status.Text == "100+ σταθμοί · Radio Browser"));
            }
        }
    }
}
