using System.Collections.Generic;

namespace CynoVo.Services;

/// <summary>
/// One waypoint-to-waypoint leg of a route: miles and minutes as the service
/// returned them, and the leg's own slice of the drawn geometry so the
/// estimated stops are allocated per leg with the same arithmetic. All of it
/// feeds the receipt's disclosed-estimate lines; none of it is a measured
/// position.
/// </summary>
public record RouteLeg(
    double Miles,
    double Minutes,
    List<(double Lat, double Lng)> Geometry);
