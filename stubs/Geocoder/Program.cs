// Stand-in for Google's geocoding and completion services, which can't be had here. Geocoding
// (maps/api/geocode/xml), which GoogleMap's static runs call to turn location names into
// coordinates and region names: it answers the same request form (GET
// .../geocode/xml?address=...&language=..&sensor=..&key=..) with the same XML response form
// (GeocodeResponse: status, result with address_component, geometry/location and place_id), from
// the small place table it ships (places.tsv beside it, or the file named by the second argument).
// An address is read as comma-separated parts, each with a trailing "City", "country" or "zipcode"
// unit word left out: the first part names the place, and every other part must be one of its
// region names. Nothing found gives ZERO_RESULTS, no address INVALID_REQUEST. Completion
// (complete/search), which search suggestions call for a phrase that names no column: it
// answers the same request form (GET .../complete/search?output=toolbar&q=...) with the same XML
// response form (toplevel, a CompleteSuggestion with a suggestion data="..." for each completion),
// from the small completion table it ships (completions.tsv beside it, or the file named by the
// third argument). A completion is offered when each word of the query, in turn, starts its word
// or is at most two edits from it; the closest come first, none gives an empty toplevel. Both
// answer on 127.0.0.1 (port from the first argument, 5380 by default).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Geocoder
{
    internal class Place
    {
        public string[] Names;
        public string PlaceId, Lat, Lng, Locality, PostalCode, Admin2, Admin1, Country;

        /// <summary>The place's own names and its region names, lower case.</summary>
        public IEnumerable<string> AllNames
        {
            get { return Names.Concat(new[] { Locality, Admin2, Admin1, Country }.Where(n => n != "").Select(n => n.ToLowerInvariant())); }
        }
    }

    internal static class Program
    {
        private static List<Place> LoadPlaces(string fn)
        {
            var places = new List<Place>();
            foreach (string line in File.ReadAllLines(fn, Encoding.UTF8))
            {
                if (line.Trim() == "" || line.StartsWith("#"))
                {
                    continue;
                }
                string[] f = line.Split('\t');
                places.Add(new Place
                {
                    Names = f[0].Split('|').Select(n => n.Trim().ToLowerInvariant()).ToArray(),
                    PlaceId = f[1], Lat = f[2], Lng = f[3], Locality = f[4], PostalCode = f[5], Admin2 = f[6], Admin1 = f[7], Country = f[8]
                });
            }
            return places;
        }

        /// <summary>Lower case, trimmed, without a trailing unit word ("Lyon City" gives "lyon").</summary>
        private static string Normalize(string part)
        {
            string p = part.Trim().ToLowerInvariant();
            foreach (string unit in new[] { " city", " country", " zipcode" })
            {
                if (p.EndsWith(unit))
                {
                    p = p.Substring(0, p.Length - unit.Length).Trim();
                }
            }
            return p;
        }

        internal static Place Find(List<Place> places, string address)
        {
            string[] parts = address.Split(',').Select(Normalize).Where(p => p != "").ToArray();
            if (parts.Length == 0)
            {
                return null;
            }
            return places.FirstOrDefault(pl => pl.Names.Contains(parts[0]) && parts.Skip(1).All(p => pl.AllNames.Contains(p)));
        }

        private static XElement Component(string name, params string[] types)
        {
            var component = new XElement("address_component", new XElement("long_name", name), new XElement("short_name", name));
            foreach (string type in types)
            {
                component.Add(new XElement("type", type));
            }
            return component;
        }

        internal static XDocument Answer(List<Place> places, string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return new XDocument(new XElement("GeocodeResponse", new XElement("status", "INVALID_REQUEST")));
            }
            Place place = Find(places, address);
            if (place == null)
            {
                return new XDocument(new XElement("GeocodeResponse", new XElement("status", "ZERO_RESULTS")));
            }
            var result = new XElement("result",
                new XElement("type", place.Locality != "" ? "locality" : "country"),
                new XElement("formatted_address", string.Join(", ", new[] { place.Locality, place.Admin1, place.Country }.Where(n => n != ""))));
            if (place.PostalCode != "") result.Add(Component(place.PostalCode, "postal_code"));
            if (place.Locality != "") result.Add(Component(place.Locality, "locality", "political"));
            if (place.Admin2 != "") result.Add(Component(place.Admin2, "administrative_area_level_2", "political"));
            if (place.Admin1 != "") result.Add(Component(place.Admin1, "administrative_area_level_1", "political"));
            result.Add(Component(place.Country, "country", "political"));
            result.Add(new XElement("geometry",
                new XElement("location", new XElement("lat", place.Lat), new XElement("lng", place.Lng)),
                new XElement("location_type", "APPROXIMATE")));
            result.Add(new XElement("place_id", place.PlaceId));
            return new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("GeocodeResponse", new XElement("status", "OK"), result));
        }

        /// <summary>The number of letters to insert, delete or replace to turn one word into the other.</summary>
        private static int Distance(string a, string b)
        {
            int[] row = Enumerable.Range(0, b.Length + 1).ToArray();
            for (int i = 1; i <= a.Length; i++)
            {
                int diagonal = row[0];
                row[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int above = row[j];
                    row[j] = Math.Min(Math.Min(above, row[j - 1]) + 1, diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diagonal = above;
                }
            }
            return row[b.Length];
        }

        /// <summary>The edits the query's words are from the completion's first words; -1 when it is no completion of them.</summary>
        private static int Closeness(string[] words, string completion)
        {
            string[] parts = completion.Split(' ');
            if (words.Length == 0 || words.Length > parts.Length)
            {
                return -1;
            }
            int edits = 0;
            for (int i = 0; i < words.Length; i++)
            {
                int d = parts[i].StartsWith(words[i]) ? 0 : Distance(words[i], parts[i]);
                if (d > 2)
                {
                    return -1;
                }
                edits += d;
            }
            return edits;
        }

        internal static XDocument Complete(List<string> completions, string query)
        {
            string[] words = (query ?? "").ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var toplevel = new XElement("toplevel");
            foreach (string completion in completions.Where(c => Closeness(words, c) >= 0).OrderBy(c => Closeness(words, c)))
            {
                toplevel.Add(new XElement("CompleteSuggestion", new XElement("suggestion", new XAttribute("data", completion))));
            }
            return new XDocument(new XDeclaration("1.0", "UTF-8", null), toplevel);
        }

        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5380;
            string fn = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "places.tsv");
            List<Place> places = LoadPlaces(fn);
            string completionsFn = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "completions.tsv");
            List<string> completions = File.ReadAllLines(completionsFn, Encoding.UTF8).Select(l => l.Trim().ToLowerInvariant()).Where(l => l != "" && !l.StartsWith("#")).ToList();

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("Geocoding and completing on 127.0.0.1:{0}, {1} places, {2} completions", port, places.Count, completions.Count);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    string path = context.Request.Url.AbsolutePath;
                    XDocument answer = null;
                    if (path.EndsWith("/geocode/xml"))
                    {
                        string address = context.Request.QueryString["address"];
                        answer = Answer(places, address);
                        Console.WriteLine("{0} -> {1}", address, answer.Root.Element("status").Value);
                    }
                    else if (path.EndsWith("/complete/search"))
                    {
                        string q = context.Request.QueryString["q"];
                        answer = Complete(completions, q);
                        Console.WriteLine("{0} -> {1} completions", q, answer.Root.Elements().Count());
                    }
                    if (answer == null)
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        byte[] body = Encoding.UTF8.GetBytes(answer.Declaration + "\n" + answer.Root);
                        context.Response.ContentType = "application/xml; charset=UTF-8";
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }
    }
}
