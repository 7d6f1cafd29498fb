/*
 * Defines the period codes a widget can cover with their display labels, and the WidgetTile
 * settings record that stores one of those codes alongside its page, scope, content, visual and
 * layout. The codes are plain strings, so a tile can hold a value that is not in All.
 */
namespace CynoVo.Models;

/// <summary>The periods a widget can cover.</summary>
public static class Timeframes
{
    public const string ThisWeek = "week";
    public const string Days30 = "30d";
    public const string Days90 = "90d";
    public const string Months12 = "12m";
    public const string YearToDate = "YTD";

    public static readonly string[] All = { ThisWeek, Days30, Days90, Months12, YearToDate };

    /// <summary>
    /// Days30 has no arm of its own. It falls to the discard along with any unrecognised code,
    /// including null, and all of these read Last 30 days.
    /// </summary>
    public static string Label(string timeframe) => timeframe switch
    {
        ThisWeek => "This week",
        Days90 => "Last 90 days",
        Months12 => "Last 12 months",
        YearToDate => "This year so far",
        _ => "Last 30 days",
    };
}

public enum WidgetKind { Data, Transaction }

public class WidgetTile
{
    public long Id { get; set; }
    public string PageKey { get; set; } = "";
    public string Scope { get; set; } = "Personal";
    public WidgetKind Kind { get; set; }
    public string ContentKey { get; set; } = "";
    public string PrefabId { get; set; } = "";
    public string Title { get; set; } = "";
    public string MetricId { get; set; } = "";
    public string Timeframe { get; set; } = "30d";
    public VisualType Visual { get; set; }
    public TileWidth Width { get; set; } = TileWidth.Small;
    public TileHeight Height { get; set; } = TileHeight.Short;
    public int SortOrder { get; set; }
    public bool NumbersOnly { get; set; }

    public WidgetTile Copy() => (WidgetTile)MemberwiseClone();
}
