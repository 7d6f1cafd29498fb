using System.Collections.Generic;

namespace CynoVo.Services;

/// <summary>
/// The routing response reduced to what the receipt needs: the drawn path as
/// lat/lng pairs (reused as the line, the estimated stops, and the view
/// bounds) plus the per-leg mileage and time behind the disclosed figures.
/// </summary>
public record RouteResult(
    List<(double Lat, double Lng)> Geometry,
    List<RouteLeg> Legs);
