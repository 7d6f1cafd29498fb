/*
 * Catalogues the widget visuals. It lists every VisualType, takes from their enum order the subset
 * the widget builder offers, and maps each type to the shape of values it takes and to a display
 * name. Shape sends any type it does not name, such as the bar, pie and line charts, to
 * Categories. Nothing here holds mutable state.
 */
using System;
using System.Linq;

namespace CynoVo.Models;

/// <summary>Names and data shapes of the widget visuals.</summary>
public static class Visuals
{
    /// <summary>
    /// ChartLibrary is built from this array, so it must stay declared first, because static
    /// initializers run in textual order. The builder's filter compares numeric enum values, so
    /// renumbering or reordering VisualType members changes which visuals are offered: every member
    /// numbered at or above Columns is included.
    /// </summary>
    public static readonly VisualType[] All = Enum.GetValues<VisualType>();

    /// <summary>The visuals offered by the widget builder: every type from
    /// Columns onward, except WeekPlanner.</summary>
    public static readonly VisualType[] ChartLibrary = All
        .Where(v =>
            (int)v >= (int)VisualType.Columns
            && v != VisualType.WeekPlanner)
        .ToArray();

    /// <summary>The kind of values each visual takes.</summary>
    public static VisualShape Shape(VisualType visual) => visual switch
    {
        VisualType.StatCard or VisualType.Gauge
            or VisualType.Pictograph or VisualType.PictorialFraction => VisualShape.Single,
        VisualType.GroupedColumns or VisualType.StackedColumns
            or VisualType.Combination or VisualType.WeekPlanner => VisualShape.Series,
        VisualType.Timeline => VisualShape.Dated,
        VisualType.RegionMap => VisualShape.Regions,
        _ => VisualShape.Categories,
    };

    /// <summary>
    /// A value with no arm, for example an integer cast to VisualType that names no member, falls
    /// back to ToString, which returns the member identifier or the bare number.
    /// </summary>
    public static string Name(VisualType visual) => visual switch
    {
        VisualType.StatCard => "Stat card",
        VisualType.Donut => "Donut chart",
        VisualType.Gauge => "Speedometer chart",
        VisualType.Bars => "Bar chart",
        VisualType.Trend => "Area trend",
        VisualType.Pictograph => "Pictograph",
        VisualType.Split => "Split bar",
        VisualType.Ranking => "Ranking",
        VisualType.Columns => "Column chart",
        VisualType.GroupedColumns => "Grouped bar chart",
        VisualType.StackedColumns => "Stacked column chart",
        VisualType.Combination => "Combination chart",
        VisualType.CurvedBars => "Curved bar chart",
        VisualType.TriangleBars => "Triangle bar chart",
        VisualType.CircularBars => "Circular bar chart",
        VisualType.RadialHistogram => "Radial histogram",
        VisualType.Histogram => "Histogram",
        VisualType.Tornado => "Tornado chart",
        VisualType.Pyramid => "Pyramid chart",
        VisualType.Pie => "Pie chart",
        VisualType.HalfCircles => "Half circle chart",
        VisualType.Bubbles => "Bubbles chart",
        VisualType.ProportionalArea => "Proportional area chart",
        VisualType.LineChart => "Line chart",
        VisualType.SteppedLine => "Stepped line graph",
        VisualType.Spline => "Spline graph",
        VisualType.Timeline => "Timeline",
        VisualType.ProcessCycle => "Process cycle",
        VisualType.PictorialFraction => "Pictorial fraction chart",
        VisualType.RegionMap => "Region map",
        VisualType.WeekPlanner => "Week planner",
        _ => visual.ToString()
    };
}
