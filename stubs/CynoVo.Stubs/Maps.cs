// Stand-in for the map and product hosts: the Nominatim geocoder (/search), the Overpass area search
// (/api/interpreter), the OSRM router (/route/v1/driving/...) and the Open Food Facts product search
// (/cgi/search.pl) with its pictures (/images/CODE.png). Each searches data/maps.json (places around
// Raleigh, NC, and a few grocery products) and answers in the shape the real host does.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CynoVo.Stubs;

public static class Maps
{
    record Place(long Id, string Type, double Lat, double Lon, string Address, Dictionary<string, string> Tags)
    {
        public string DisplayName => Tags.TryGetValue("name", out var n) ? n + ", " + Address : Address;
    }
    record Product(string Code, string Name, string Brands, bool Picture);
    record MapsData(List<Place> Places, List<Product> Products);

    static readonly Regex Clause = new(@"(node|way|nwr)((?:\[[^\]]*\])+)\(around:([\d.]+),(-?[\d.]+),(-?[\d.]+)\)");
    static readonly Regex Filter = new(@"\[""([^""]+)""(=|~)""((?:[^""\\]|\\.)*)""(,i)?\]");

    public static void MapMaps(this WebApplication app)
    {
        var data = JsonSerializer.Deserialize<MapsData>(File.ReadAllText(Path.Combine(StubServer.DataFolder, "maps.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var picture = File.ReadAllBytes(Path.Combine(StubServer.DataFolder, "product.png"));

        // Places whose name and address hold every word of the text.
        IEnumerable<Place> Find(string text) =>
            data.Places.Where(p => Words(text).All(Words(p.DisplayName).Contains));

        // Nominatim: q may read "WHAT near WHERE"; viewbox is minLon,maxLat,maxLon,minLat, and bounded=1 keeps to it.
        app.MapGet("/search", (string q, int? limit, string? viewbox, int? bounded) =>
        {
            var parts = q.Split(" near ", 2, StringSplitOptions.TrimEntries);
            var hits = Find(parts[0]);
            // Only the first place that matches the text after near is used as the anchor, and
            // results are sorted by distance from it. If nothing matches that text, the near part
            // is dropped without any notice, unlike Nominatim, which treats the whole of q as a
            // free-text query.
            if (parts.Length == 2 && Find(parts[1]).FirstOrDefault() is { } anchor)
                hits = hits.OrderBy(p => Meters(anchor.Lat, anchor.Lon, p.Lat, p.Lon));
            // The corners must come in exactly this order: with any other order inside() matches
            // nothing. Nominatim accepts the two corners of a viewbox in either order.
            if (viewbox?.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray() is [var minLon, var maxLat, var maxLon, var minLat])
            {
                bool inside(Place p) => p.Lon >= minLon && p.Lon <= maxLon && p.Lat >= minLat && p.Lat <= maxLat;
                hits = bounded == 1 ? hits.Where(inside) : hits.OrderBy(p => inside(p) ? 0 : 1);
            }
            return Results.Json(hits.Take(limit ?? 10).Select(p => new
            {
                place_id = p.Id,
                lat = p.Lat.ToString(CultureInfo.InvariantCulture),
                lon = p.Lon.ToString(CultureInfo.InvariantCulture),
                display_name = p.DisplayName,
            }));
        });

        // Overpass: the union of node/way/nwr clauses, each tag filters (= exact, ~ regex, ,i any case)
        // around a point; ways answer with their center.
        app.MapGet("/api/interpreter", (HttpRequest req) =>
        {
            var query = req.Query["data"].ToString();
            var found = new List<Place>();
            foreach (Match c in Clause.Matches(query))
            {
                var (type, radius) = (c.Groups[1].Value, double.Parse(c.Groups[3].Value, CultureInfo.InvariantCulture));
                var (lat, lon) = (double.Parse(c.Groups[4].Value, CultureInfo.InvariantCulture), double.Parse(c.Groups[5].Value, CultureInfo.InvariantCulture));
                var filters = Filter.Matches(c.Groups[2].Value);
                found.AddRange(data.Places.Where(p =>
                    (type == "nwr" || type == p.Type) && Meters(lat, lon, p.Lat, p.Lon) <= radius &&
                    filters.All(f => p.Tags.TryGetValue(f.Groups[1].Value, out var v) && (f.Groups[2].Value == "="
                        ? v == f.Groups[3].Value
                        : Regex.IsMatch(v, f.Groups[3].Value, f.Groups[4].Success ? RegexOptions.IgnoreCase : RegexOptions.None)))));
            }
            var max = Regex.Match(query, @"out center (\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : int.MaxValue;
            return Results.Json(new
            {
                elements = found.DistinctBy(p => p.Id).Take(max).Select(p => p.Type == "node"
                    ? (object)new { type = p.Type, id = p.Id, lat = p.Lat, lon = p.Lon, tags = p.Tags }
                    : new { type = p.Type, id = p.Id, center = new { lat = p.Lat, lon = p.Lon }, tags = p.Tags }),
            });
        });

        // OSRM: each leg drives along the street grid, first north or south, then east or west.
        app.MapGet("/route/v1/driving/{coords}", (string coords) =>
        {
            // Routes are L-shaped paths at a fixed 15.6 m/s, and the response always carries steps
            // and GeoJSON geometry. Query options are ignored, unlike OSRM, which returns an
            // encoded polyline and no steps unless they are asked for.
            var points = coords.Split(';').Select(pair => pair.Split(','))
                .Select(ll => (Lon: double.Parse(ll[0], CultureInfo.InvariantCulture), Lat: double.Parse(ll[1], CultureInfo.InvariantCulture))).ToList();
            if (points.Count < 2) return Results.BadRequest(new { code = "InvalidQuery" });
            const double metersPerSecond = 15.6;   // 35 mph
            var legs = points.Zip(points.Skip(1), (a, b) =>
            {
                var line = new[] { new[] { a.Lon, a.Lat }, new[] { a.Lon, b.Lat }, new[] { b.Lon, b.Lat } };
                var meters = Meters(a.Lat, a.Lon, b.Lat, a.Lon) + Meters(b.Lat, a.Lon, b.Lat, b.Lon);
                var geometry = new { type = "LineString", coordinates = line };
                return new { distance = meters, duration = meters / metersPerSecond, steps = new[] { new { distance = meters, geometry } } };
            }).ToList();
            return Results.Json(new
            {
                code = "Ok",
                routes = new[] { new
                {
                    distance = legs.Sum(l => l.distance),
                    duration = legs.Sum(l => l.duration),
                    geometry = new { type = "LineString", coordinates = legs.SelectMany((l, i) => l.steps[0].geometry.coordinates.Skip(i == 0 ? 0 : 1)) },
                    legs,
                } },
                waypoints = points.Select(p => new { location = new[] { p.Lon, p.Lat } }),
            });
        });

        // Open Food Facts: products whose name and brands hold every searched word.
        app.MapGet("/cgi/search.pl", (HttpRequest req, string search_terms, int? page_size) =>
        {
            // The answer is always JSON and always the first page. Open Food Facts gives JSON only
            // when asked with json=1 and pages its results.
            var hits = data.Products.Where(p => Words(search_terms).All(Words(p.Name + " " + p.Brands).Contains)).ToList();
            return Results.Json(new
            {
                count = hits.Count,
                products = hits.Take(page_size ?? 24).Select(p => new
                {
                    product_name = p.Name,
                    brands = p.Brands,
                    image_front_small_url = p.Picture ? $"{req.Scheme}://{req.Host}/images/{p.Code}.png" : null,
                }),
            });
        });

        // Every product that has a picture gets the same image file.
        app.MapGet("/images/{code}.png", (string code) =>
            data.Products.Any(p => p.Code == code && p.Picture) ? Results.File(picture, "image/png") : Results.NotFound());
    }

    static string[] Words(string text) =>
        Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length > 0).ToArray();

    /// <summary>Great-circle distance in metres.</summary>
    static double Meters(double lat1, double lon1, double lat2, double lon2)
    {
        const double rad = Math.PI / 180;
        var h = Math.Pow(Math.Sin((lat2 - lat1) * rad / 2), 2) +
                Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Pow(Math.Sin((lon2 - lon1) * rad / 2), 2);
        return 2 * 6371008.8 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
}
