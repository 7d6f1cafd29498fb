using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.Services;

/// <summary>
/// Geocoding via OpenStreetMap Nominatim, nearby POI search via Overpass. Free, no key — but
/// Nominatim's usage policy requires a User-Agent AND no more than ~1 request/sec
/// and absolutely no automated bulk (that gets an IP blocked). So: every query is
/// cached (30 days) keyed by the search text, calls are rate-limited
/// to ~1/sec, and we only ever geocode things that are explicitly named (home stop,
/// Add-stop field) or the specific stores along the chosen route.
/// </summary>
public class GeoService
{
    /// <summary>
    /// One client for the whole process, shared by every GeoService instance, so all map calls go
    /// through the same gated connector and User-Agent.
    /// </summary>
    static readonly HttpClient Http = MakeClient();

    static HttpClient MakeClient()
    {
        // Gated through the security egress controls; the User-Agent is what the
        // Nominatim usage policy requires.
        return GatedHttp.Client(Connector.Maps, TimeSpan.FromSeconds(20), "CynoVo/1.0 (CynoVo desktop)");
    }

    private readonly Db _db;
    public GeoService(Db db) { _db = db; }

    /// <summary>The geocoder's and the area search's addresses: the GeocoderUrl and OverpassUrl settings,
    /// by default the public hosts.</summary>
    string Nominatim => _db.GetSetting("GeocoderUrl", "https://nominatim.openstreetmap.org").TrimEnd('/');
    string Overpass => _db.GetSetting("OverpassUrl", "https://overpass-api.de").TrimEnd('/');

    /// <summary>
    /// Static, so the one-request-per-interval spacing holds across every GeoService instance, not
    /// per instance.
    /// </summary>
    static DateTime _lastCall = DateTime.MinValue;

    public async Task<GeoPoint?> GeocodeAsync(string query)
    {
        // format=json gives us a simple array with lat/lon/display_name.
        // No viewbox constraint — that was straight-jacketing "home stop" searches
        // into exact name matches inside a bounding box and failing.
        var url = Nominatim + "/search?format=json&limit=1&q=" + Uri.EscapeDataString(query);
        // The cache key is lowercased so "Harmons" and "harmons" share one entry, while the URL
        // keeps the text as typed.
        return Parse(await FetchCachedAsync("geo:" + query.ToLowerInvariant(), url));
    }

    /// The user-specified-stop bit: geocode "Harmons" / "Chick-fil-A" / "Starbucks" / etc. so the map
    /// plots them too, but bias the ranking toward the ones near the user. We pull the top
    /// 20 matches inside a box of radiusMiles around the center and pick the one closest to it.
    /// If nothing's there we drop bounded=1 (the viewbox then only biases the ranking) and
    /// again take the closest; failing that, a plain geocode of "query near center".
    public async Task<GeoPoint?> SearchNearAsync(string query, GeoPoint center, double radiusMiles)
    {
        // ~69 miles per degree of latitude; longitude per degree shrinks with cos(lat).
        var dLat = radiusMiles / 69.0;
        // The 0.2 floor caps the longitude span at 5x the latitude span near the poles. At lat 40,
        // cos is about 0.766, so 10 miles gives dLat about 0.145 and dLon about 0.189.
        var dLon = radiusMiles / (69.0 * Math.Max(0.2, Math.Cos(center.Lat * Math.PI / 180.0)));
        // viewbox = left,top,right,bottom = minLon,maxLat,maxLon,minLat (Nominatim wants lon,lat order)
        var viewbox = FormattableString.Invariant($"{center.Lon - dLon},{center.Lat + dLat},{center.Lon + dLon},{center.Lat - dLat}");
        var near = Nominatim + "/search?format=json&limit=20&bounded=1" +
                   "&viewbox=" + viewbox + "&q=" + Uri.EscapeDataString(query);
        // The center is rounded to 0.01 degree (about 0.7 mile of latitude), so nearby centers
        // reuse one cached answer.
        var nearKey = $"near20:{query.ToLowerInvariant()}:{center.Lat:0.00},{center.Lon:0.00}:{radiusMiles}";
        var all = ParseAll(await FetchCachedAsync(nearKey, near));
        var best = Nearest(all, center);
        if (best is not null) return best;

        // wider — same limit, no bounded=1
        var widerUrl = Nominatim + "/search?format=json&limit=20" +
                       "&viewbox=" + viewbox + "&q=" + Uri.EscapeDataString(query);
        var widerKey = $"wide20:{query.ToLowerInvariant()}:{center.Lat:0.00},{center.Lon:0.00}";
        best = Nearest(ParseAll(await FetchCachedAsync(widerKey, widerUrl)), center);
        // This last fallback is a single-result geocode and depends on center.Label being a usable
        // place name.
        return best ?? await GeocodeAsync(query + " near " + center.Label);
    }

    /// <summary>
    /// Returns null on an empty list, which is what sends SearchNearAsync to its next fallback.
    /// </summary>
    static GeoPoint? Nearest(List<GeoPoint> candidates, GeoPoint home) =>
        candidates.OrderBy(p => RouteService.HaversineMiles(home, p)).FirstOrDefault();

    /// Finds specific locations of a named brand with Overpass — returns EVERY match
    /// within the radius (not just the closest, as SearchNearAsync does). This is how a
    /// "Find a store or location" pick gets plotted on the map as every Topgolf/Harmons/etc.
    /// it could find — the user picks the brand to search for and
    /// the map shows pins for all matches nearby so they can choose the right one.
    public async Task<List<GeoPoint>> FindBrandNearAsync(string name, GeoPoint center, double radiusMiles)
    {
        var inv = CultureInfo.InvariantCulture;
        // Radius is at least 1 mile, converted to metres. For example, 5 miles becomes 8046.7,
        // which is sent as "8047".
        var radius = Math.Max(1, radiusMiles) * 1609.34;
        // Invariant culture keeps '.' as the decimal separator inside the Overpass query whatever
        // the user's locale.
        var lat = center.Lat.ToString("0.#####", inv);
        var lon = center.Lon.ToString("0.#####", inv);
        var around = $"(around:{radius.ToString("0", inv)},{lat},{lon})";
        // Overpass "~" is a regex match, so metacharacters in the typed name are escaped to match
        // literally.
        var safe = Regex.Escape(name.Trim());

        // Matches either the name or the brand tag, case-insensitively (",i"), across nodes, ways
        // and relations. "out center 40" caps the answer at 40 elements and gives ways and
        // relations a center point.
        var query =
            "[out:json][timeout:25];(" +
            $"nwr[\"name\"~\"{safe}\",i]{around};" +
            $"nwr[\"brand\"~\"{safe}\",i]{around};" +
            ");out center 40;";

        var url = Overpass + "/api/interpreter?data=" + Uri.EscapeDataString(query);
        // The radius is rounded to whole miles in the key, so 4.6 and 5.4 share an entry.
        var cacheKey = $"brand:{name.ToLowerInvariant()}:{center.Lat:0.00},{center.Lon:0.00}:{radiusMiles:0}";
        var results = new List<GeoPoint>();
        var json = await FetchCachedAsync(cacheKey, url);
        if (string.IsNullOrWhiteSpace(json)) return results;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("elements", out var arr)) return results;
            foreach (var el in arr.EnumerateArray())
            {
                double lat2, lon2;
                // Nodes carry lat/lon directly. Ways and relations only have the "center" object
                // that "out center" adds. Elements with neither are skipped.
                if (el.TryGetProperty("lat", out var elat) && el.TryGetProperty("lon", out var elon))
                {
                    lat2 = elat.GetDouble(); lon2 = elon.GetDouble();
                }
                else if (el.TryGetProperty("center", out var centerEl))
                {
                    lat2 = centerEl.GetProperty("lat").GetDouble();
                    lon2 = centerEl.GetProperty("lon").GetDouble();
                }
                else continue;

                // Falls back to the searched name when the element has no name tag.
                var label = name;
                if (el.TryGetProperty("tags", out var tags) && tags.TryGetProperty("name", out var n))
                    label = n.GetString() ?? name;
                results.Add(new GeoPoint(lat2, lon2, label));
            }
        }
        catch { /* ignore — return whatever was parsed */ }
        return results;
    }

    /// Stores of one or more categories within ~radiusMiles of a point, via OpenStreetMap
    /// Overpass — Overpass was built for this kind of area query, unlike Nominatim.
    /// Per-category Overpass clauses are OR'd in one round trip, so stacking categories
    /// doesn't multiply the requests. Results are deduped by name + coordinates so a place
    /// tagged under two categories doesn't plot twice. Empty if the query fails — no
    /// stand-in location is ever invented. Cached, so a given area is only asked once.
    public async Task<List<GroceryStore>> FindStoresAsync(GeoPoint center, double radiusMiles, IReadOnlyList<StoreCategory> categories)
    {
        var stores = new List<GroceryStore>();
        // No categories means no request at all.
        if (categories.Count == 0) return stores;
        var inv = CultureInfo.InvariantCulture;
        var radius = Math.Max(1, radiusMiles) * 1609.34;
        var lat = center.Lat.ToString("0.#####", inv);
        var lon = center.Lon.ToString("0.#####", inv);
        var around = $"(around:{radius.ToString("0", inv)},{lat},{lon})";
        var q = new System.Text.StringBuilder();
        // Each category adds a node clause and a way clause. All of them sit in one union, so any
        // number of categories costs a single request.
        foreach (var cat in categories) { q.Append($"node{cat.OverpassClause}{around};"); q.Append($"way{cat.OverpassClause}{around};"); }
        var query = $"[out:json][timeout:25];({q});out center 160;";
        var url = Overpass + "/api/interpreter?data=" + Uri.EscapeDataString(query);
        // The key uses the first word of each category name, in the order given. Reordering the
        // same categories makes a new cache entry.
        var catCache = string.Join("+", categories.Select(c => c.Name.Split(' ')[0]));
        var cacheKey = $"stores:{catCache}:{center.Lat:0.00},{center.Lon:0.00}:{radiusMiles:0}";
        var json = await FetchCachedAsync(cacheKey, url);
        if (string.IsNullOrWhiteSpace(json)) return stores;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("elements", out var arr)) return stores;
            var seen = new HashSet<string>();
            foreach (var el in arr.EnumerateArray())
            {
                double slat, slon;
                if (el.TryGetProperty("lat", out var elat) && el.TryGetProperty("lon", out var elon))
                { slat = elat.GetDouble(); slon = elon.GetDouble(); }
                else if (el.TryGetProperty("center", out var centerEl))
                { slat = centerEl.GetProperty("lat").GetDouble(); slon = centerEl.GetProperty("lon").GetDouble(); }
                else continue;

                var label = "Store";
                var brand = "";
                if (el.TryGetProperty("tags", out var tags))
                {
                    if (tags.TryGetProperty("brand", out var brandEl))  brand = brandEl.GetString() ?? "";
                    if (tags.TryGetProperty("name",  out var nameEl))  label = nameEl.GetString() ?? label;
                    else if (brand.Length > 0)                          label = brand;
                }
                // brand is never left empty, so anything downstream that keys off the brand always
                // has a string.
                if (string.IsNullOrWhiteSpace(brand)) brand = label;   // fall back so CompactStore(brand) can still pick a glyph
                // The id rounds to 3 decimals (about 0.07 mile of latitude). The same label within
                // that grid cell counts as one store even when it came from two categories.
                var id = $"{label}|{slat:0.###},{slon:0.###}";
                if (!seen.Add(id)) continue;
                stores.Add(new GroceryStore(slat, slon, label, brand));
            }
        }
        catch { /* ignore — return whatever was parsed */ }
        return stores;
    }

    /// <summary>Cache-then-network fetch. Any failure (bad request, network error) returns
    /// null, so callers fall back instead of crashing.</summary>
    private async Task<string?> FetchCachedAsync(string cacheKey, string url)
    {
        try
        {
            // Any cached entry younger than 30 days is returned without touching the network or
            // the rate limiter.
            var cached = _db.GetCache(cacheKey, TimeSpan.FromDays(30));
            if (cached is not null) return cached;

            // rate-limit (Nominatim/Overpass have per-IP rate limits)
            var wait = _lastCall.AddSeconds(1.1) - DateTime.Now;
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            // Stamped before the request, so the spacing is measured between request starts, not
            // completions.
            _lastCall = DateTime.Now;

            // GetStringAsync throws on a non-success status, so only good responses reach
            // SetCache. Failures are never cached and get retried next time.
            var json = await Http.GetStringAsync(url);
            _db.SetCache(cacheKey, json);
            return json;
        }
        catch { return null; }
    }

    static GeoPoint? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var arr = doc.RootElement;
            // GetArrayLength throws if the root is not an array (for example, an error object).
            // The catch turns that into null.
            if (arr.GetArrayLength() == 0) return null;
            var first = arr[0];
            return new GeoPoint(
                double.Parse(first.GetProperty("lat").GetString()!, CultureInfo.InvariantCulture),
                double.Parse(first.GetProperty("lon").GetString()!, CultureInfo.InvariantCulture),
                first.TryGetProperty("display_name", out var dn) ? dn.GetString() ?? "" : "");
        }
        catch { return null; }
    }

    static List<GeoPoint> ParseAll(string? json)
    {
        var list = new List<GeoPoint>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // A per-item try lets one malformed entry be skipped without losing the rest.
                try
                {
                    list.Add(new GeoPoint(
                        double.Parse(item.GetProperty("lat").GetString()!, CultureInfo.InvariantCulture),
                        double.Parse(item.GetProperty("lon").GetString()!, CultureInfo.InvariantCulture),
                        item.TryGetProperty("display_name", out var dn) ? dn.GetString() ?? "" : ""));
                }
                catch { /* skip malformed */ }
            }
        }
        catch { }
        return list;
    }
}
