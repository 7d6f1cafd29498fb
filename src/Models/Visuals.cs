/*
 * Gives each VisualType a display name and the shape of data it must carry, and keeps the arrays
 * of types offered. Name and Shape are independent switches: Name falls back to the member's
 * identifier, and Shape treats any member it doesn't list as Categories. ChartLibrary is built
 * from All, so both arrays are filled once, when the class is first used.
 */
namespace CynoVo.Models;

public static class Visuals
{
    /// <summary>
    /// Any member without a case returns visual.ToString(), so a newly added VisualType still shows
    /// a label, just its raw identifier, until a case is written for it.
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

    /// <summary>
    /// Holds every declared VisualType, ordered by underlying value as Enum.GetValues returns them.
    /// </summary>
    public static readonly VisualType[] All = Enum.GetValues<VisualType>();
    /// <summary>
    /// Selects by the members' integer values, so renumbering the enum moves members into or out of
    /// this list; WeekPlanner is excluded by name whatever its value.
    /// </summary>
    public static readonly VisualType[] ChartLibrary = All.Where(v => (int)v >= 8 && v != VisualType.WeekPlanner).ToArray();

    /// <summary>What a kind of visual needs to carry: one figure, a set of figures, or something dated.</summary>
    public static VisualShape Shape(VisualType visual) => visual switch
    {
        VisualType.StatCard or VisualType.Gauge or VisualType.Pictograph or VisualType.PictorialFraction
            => VisualShape.Single,

        VisualType.GroupedColumns or VisualType.StackedColumns
            or VisualType.Combination or VisualType.WeekPlanner
            => VisualShape.Series,

        VisualType.Timeline => VisualShape.Dated,

        VisualType.RegionMap => VisualShape.Regions,

        _ => VisualShape.Categories,
    };

}
