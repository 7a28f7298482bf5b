using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Torsalix
{
    /// <summary>
    /// Search criteria; an empty field does not narrow the search. CountryCode is two letters.
    /// </summary>
    internal sealed class StationQuery
    {
        public string Name = "", CountryCode = "", Genre = "", Language = "";
    }

    internal sealed class StationPage
    {
        public List<Station> Stations = new List<Station>();
        /// <summary>
        /// A full page came back, so another one may follow.
        /// </summary>
        public bool HasMore;
    }

    /// <summary>
    /// The Radio Browser directory (api.radio-browser.info). The environment variable
    /// TORSALIX_DIRECTORY replaces its address, for example with a local stand-in.
    /// </summary>
    internal sealed class StationDirectory : IStationDirectory
    {
        /// <summary>
        /// The panel moves its offset by this much a page.
        /// </summary>
        private const int PageSize = 100;
        private readonly HttpClient http = new HttpClient();
        private readonly string address;

        public StationDirectory()
        {
            string configured = Environment.GetEnvironmentVariable("TORSALIX_DIRECTORY");
            address = (string.IsNullOrEmpty(configured) ? "https://all.api.radio-browser.info" : configured).TrimEnd('/');
        }

        public async Task<StationPage> SearchAsync(StationQuery query, int offset, CancellationToken cancellation)
        {
            var parameters = new List<string>();
            foreach (var criterion in new[] { Tuple.Create("name", query.Name), Tuple.Create("countrycode", query.CountryCode), Tuple.Create("tag", query.Genre), Tuple.Create("language", query.Language) })
                if (!string.IsNullOrEmpty(criterion.Item2)) parameters.Add(criterion.Item1 + "=" + Uri.EscapeDataString(criterion.Item2));
            parameters.Add("offset=" + offset);
            parameters.Add("limit=" + PageSize);
            using (HttpResponseMessage response = await http.GetAsync(address + "/json/stations/search?" + string.Join("&", parameters), cancellation))
            {
                response.EnsureSuccessStatusCode();
                byte[] body = await response.Content.ReadAsByteArrayAsync();
                XElement entries;
                // The JSON reader presents the array as a root element with one item element per
                // station, whose children are named after the JSON fields.
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(body, XmlDictionaryReaderQuotas.Max))
                    entries = XElement.Load(reader);
                List<Station> stations = entries.Elements().Select(entry => new Station
                {
                    DirectoryId = (string)entry.Element("stationuuid") ?? "",
                    Title = (string)entry.Element("name") ?? "",
                    Source = string.IsNullOrEmpty((string)entry.Element("url_resolved")) ? (string)entry.Element("url") ?? "" : (string)entry.Element("url_resolved"),
                    OriginalSource = (string)entry.Element("url") ?? "",
                    Country = (string)entry.Element("country") ?? "",
                    Genre = (string)entry.Element("tags") ?? "",
                    Language = (string)entry.Element("language") ?? ""
                }).ToList();
                return new StationPage { Stations = stations, HasMore = stations.Count == PageSize };
            }
        }

        public void Dispose() { http.Dispose(); }
    }
}
