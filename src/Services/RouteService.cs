using System.Net.Http;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.Services;

/// <summary>
/// Driving routes from an OSRM routing host (the RouterUrl setting, by default the public OSRM
/// server), through the same gated Maps connector and 30-day cache as GeoService; plus the
/// straight-line estimate and the traffic weighting the errand planner uses when it has no road route.
/// </summary>
public class RouteService
{
    static readonly HttpClient Http = GatedHttp.Client(Connector.Maps, TimeSpan.FromSeconds(20), "CynoVo/1.0 (CynoVo desktop)");

    const double EarthRadiusMiles = 3958.8;
    const double MetersPerMile = 1609.344;

    /// <summary>The average speed behind the straight-line estimate's minutes.</summary>
    const double EstimateMph = 30;

    private readonly Db _db;
    public RouteService(Db db) { _db = db; }

    /// <summary>The road route through the waypoints in their order, one leg per pair; null when the
    /// router can't be reached or finds no route. Only routable answers are cached.</summary>
    public async Task<RouteResult?> GetRouteAsync(IReadOnlyList<GeoPoint> waypoints)
    {
        if (waypoints.Count < 2) return null;
        // OSRM wants lon,lat pairs joined by ';'.
        var coords = string.Join(";", waypoints.Select(p => FormattableString.Invariant($"{p.Lon:0.######},{p.Lat:0.######}")));
        var key = "route:" + coords;
        try
        {
            var cached = _db.GetCache(key, TimeSpan.FromDays(30));
            if (cached is not null) return Parse(cached);
            var url = _db.GetSetting("RouterUrl", "https://router.project-osrm.org").TrimEnd('/') +
                      "/route/v1/driving/" + coords + "?overview=full&geometries=geojson&steps=true";
            var json = await Http.GetStringAsync(url);
            var route = Parse(json);
            if (route is not null) _db.SetCache(key, json);
            return route;
        }
        catch { return null; }
    }

    /// <summary>The first route of an OSRM answer: its drawn line, and each leg's miles, minutes and
    /// its own line (its steps' lines joined).</summary>
    static RouteResult? Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.GetProperty("code").GetString() != "Ok") return null;
        var route = doc.RootElement.GetProperty("routes")[0];
        var legs = route.GetProperty("legs").EnumerateArray().Select(leg => new RouteLeg(
            leg.GetProperty("distance").GetDouble() / MetersPerMile,
            leg.GetProperty("duration").GetDouble() / 60,
            leg.GetProperty("steps").EnumerateArray().SelectMany(s => Line(s.GetProperty("geometry"))).ToList())).ToList();
        return new RouteResult(Line(route.GetProperty("geometry")), legs);
    }

    /// <summary>A GeoJSON line's [lon, lat] coordinates as (lat, lng) pairs.</summary>
    static List<(double Lat, double Lng)> Line(JsonElement geometry) =>
        geometry.GetProperty("coordinates").EnumerateArray().Select(c => (c[1].GetDouble(), c[0].GetDouble())).ToList();

    /// <summary>Great-circle distance in miles.</summary>
    public static double HaversineMiles(GeoPoint a, GeoPoint b)
    {
        double rad = Math.PI / 180;
        double dLat = (b.Lat - a.Lat) * rad, dLon = (b.Lon - a.Lon) * rad;
        double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(a.Lat * rad) * Math.Cos(b.Lat * rad) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * EarthRadiusMiles * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <summary>The estimate shown while no road route can be had: straight legs between the
    /// waypoints, their minutes at an average town speed.</summary>
    public static RouteResult StraightLineFallback(IReadOnlyList<GeoPoint> waypoints)
    {
        var legs = new List<RouteLeg>();
        for (int i = 1; i < waypoints.Count; i++)
        {
            var (from, to) = (waypoints[i - 1], waypoints[i]);
            var miles = HaversineMiles(from, to);
            legs.Add(new RouteLeg(miles, miles / EstimateMph * 60, [(from.Lat, from.Lon), (to.Lat, to.Lon)]));
        }
        return new RouteResult(waypoints.Select(p => (p.Lat, p.Lon)).ToList(), legs);
    }

    /// <summary>How much longer than free-flow a drive takes at this time: 1.35 in the weekday rush
    /// hours, 1.15 in the rest of a weekday's daytime, 1.1 in a weekend's, 1.0 at night.</summary>
    public static double TrafficFactor(DateTime at)
    {
        double h = at.TimeOfDay.TotalHours;
        if (h < 6.0 || h >= 21.0) return 1.0;
        if (at.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return 1.1;
        return h is >= 7.0 and < 9.0 or >= 16.0 and < 18.5 ? 1.35 : 1.15;
    }
}
