namespace CynoVo.Models;

/// <summary>
/// A ready-made widget: which metric it shows, drawn how, at what size and over what timeframe.
/// </summary>
public sealed record PrefabWidget(
    string Id,
    string Name,
    string Blurb,
    string MetricId,
    VisualType Visual,
    TileWidth Width,
    TileHeight Height,
    string Timeframe,
    string Group);
