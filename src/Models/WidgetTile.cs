namespace CynoVo.Models;

/// <summary>
/// One pinned tile: a whole cell from a widget's built-in page, or one metric.
/// </summary>
public class WidgetTile
{
    public long Id { get; set; }

    /// <summary>Which widget's built-in page this tile sits on.</summary>
    public string PageKey { get; set; } = "";

    /// <summary>Personal, or another scope the tile belongs to.</summary>
    public string Scope { get; set; } = "Personal";

    /// <summary>
    /// Kind decides which fields apply. ContentKey and PrefabId are for a content tile, MetricId is
    /// for a metric tile, and the unused ones stay empty strings.
    /// </summary>
    public WidgetKind Kind { get; set; }

    /// <summary>The built-in cell, for a Content tile.</summary>
    public string ContentKey { get; set; } = "";

    /// <summary>The prebuilt a content tile was made from.</summary>
    public string PrefabId { get; set; } = "";

    public string Title { get; set; } = "";

    /// <summary>Which metric a metric tile reports.</summary>
    public string MetricId { get; set; } = "";

    /// <summary>Which timeframe the figures a tile shows are summed over.</summary>
    public string Timeframe { get; set; } = Timeframes.Days30;

    public VisualType Visual { get; set; }

    /// <summary>
    /// A tile made without a size starts at the smallest, Small by Short.
    /// </summary>
    public TileWidth  Width  { get; set; } = TileWidth.Small;
    public TileHeight Height { get; set; } = TileHeight.Short;
    /// <summary>
    /// The default is zero, so tiles made without an order all tie.
    /// </summary>
    public int        SortOrder { get; set; }

    /// <summary>Whether the tile shows only the numbers.</summary>
    public bool NumbersOnly { get; set; }

    /// <summary>A shallow copy, so a tile on screen can be replaced without touching the row.</summary>
    public WidgetTile Copy() => (WidgetTile)MemberwiseClone();
}
