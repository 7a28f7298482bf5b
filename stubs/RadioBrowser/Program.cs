// Stand-in for the Radio Browser directory server (api.radio-browser.info), which can't be
// reached here. It serves the one call that Torsalix makes, GET /json/stations/search, from the
// made-up stations in stations.tsv beside it, on 127.0.0.1 at the port given:
//   mono RadioBrowser.exe 8931
// and the player is pointed at it with TORSALIX_DIRECTORY=http://127.0.0.1:8931.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RadioBrowser
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string[] lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stations.tsv"));
            string[] fields = lines[0].Split('\t');
            // Each station is a map from the header's field names to its values.
            List<Dictionary<string, string>> stations = lines.Skip(1).Where(line => line.Length > 0)
                .Select(line => line.Split('\t').Select((value, index) => new { Key = fields[index], value })
                    .ToDictionary(pair => pair.Key, pair => pair.value))
                .OrderBy(station => station["name"], StringComparer.OrdinalIgnoreCase)
                .ToList();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Radio Browser stand-in: http://127.0.0.1:" + args[0] + "/json/stations/search, " + stations.Count + " stations");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Answer(context, stations); }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
                finally { context.Response.Close(); }
            }
        }

        private static void Answer(HttpListenerContext context, List<Dictionary<string, string>> stations)
        {
            if (context.Request.Url.AbsolutePath != "/json/stations/search") { context.Response.StatusCode = 404; return; }
            var query = context.Request.QueryString;
            Func<string, string, bool> contains = (value, part) => string.IsNullOrEmpty(part) || value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
            IEnumerable<Dictionary<string, string>> found = stations.Where(station =>
                contains(station["name"], query["name"]) &&
                (string.IsNullOrEmpty(query["countrycode"]) || string.Equals(station["countrycode"], query["countrycode"], StringComparison.OrdinalIgnoreCase)) &&
                contains(station["tags"], query["tag"]) &&
                contains(station["language"], query["language"]));
            found = found.Skip(int.Parse(query["offset"] ?? "0"));
            if (query["limit"] != null) found = found.Take(int.Parse(query["limit"]));
            // The JSON writer takes the array as a root element of type array, one item element of
            // type object per station.
            var body = new XElement("root", new XAttribute("type", "array"),
                found.Select(station => new XElement("item", new XAttribute("type", "object"),
                    station.Select(field => new XElement(field.Key, field.Value)))));
            context.Response.ContentType = "application/json; charset=utf-8";
            using (var buffer = new MemoryStream())
            {
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(buffer, Encoding.UTF8, false))
                    body.WriteTo(writer);
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer.ToArray(), 0, (int)buffer.Length);
            }
        }
    }
}
