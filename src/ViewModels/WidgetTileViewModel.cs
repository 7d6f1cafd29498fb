using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

/// <summary>
/// One tile on the widget grid — its size, which metric over which timeframe, how it's shown, and
/// its data (loaded by the editor, not here).
/// </summary>
public partial class WidgetTileViewModel : ObservableObject
{
    /// <summary>
    /// The data comes in ready-made. This class never loads it.
    /// </summary>
    public WidgetTileViewModel(WidgetTile tile, WidgetData data, object? host = null)
    {
        Tile = tile;
        _data = data;
        Host = host;
    }

    public WidgetTile Tile { get; }

    /// <summary>The ViewModel that owns this grid.</summary>
    public object? Host { get; }

    /// <summary>A content tile rather than a metric tile.</summary>
    public bool IsContent => Tile.Kind == WidgetKind.Content;

    /// <summary>Which DataTemplate draws a content tile.</summary>
    public string ContentTemplateKey => IsContent
        ? (PageLayouts.FindContent(Tile.ContentKey)?.TemplateKey ?? "")
        : "";

    [ObservableProperty] private WidgetData _data;

    /// <summary>
    /// An empty title falls back to the metric's catalog name, then to "Widget".
    /// </summary>
    public string Title => Tile.Title.Length > 0 ? Tile.Title : (WidgetCatalog.Find(Tile.MetricId)?.Name ?? "Widget");
    public string TimeframeLabel => Timeframes.Label(Tile.Timeframe);
    /// <summary>
    /// The enum's numeric value is used as the grid span, so TileWidth and TileHeight values must
    /// equal their column and row counts.
    /// </summary>
    public int ColumnSpan => (int)Tile.Width;
    public int RowSpan => (int)Tile.Height;

    public bool ShowVisual => !Tile.NumbersOnly && Data.HasData;
    public bool IsStatCard => Tile.Visual == VisualType.StatCard;
    public bool IsDonut => Tile.Visual == VisualType.Donut;
    public bool IsGauge => Tile.Visual == VisualType.Gauge;
    public bool IsBars => Tile.Visual == VisualType.Bars;
    public bool IsTrend => Tile.Visual == VisualType.Trend;
    public bool IsPictograph => Tile.Visual == VisualType.Pictograph;
    public bool IsSplit => Tile.Visual == VisualType.Split;
    public bool IsRanking => Tile.Visual == VisualType.Ranking;
    /// <summary>
    /// Relies on enum order: Columns and every VisualType declared after it count as library
    /// charts.
    /// </summary>
    public bool IsLibraryChart => Tile.Visual >= VisualType.Columns;

    /// <summary>
    /// Shows at most the first six slices.
    /// </summary>
    public IReadOnlyList<Slice> Legend => Data.Slices.Take(6).ToList();
    /// <summary>
    /// A single slice shows no legend.
    /// </summary>
    public bool ShowLegend => IsDonut && ShowVisual && Data.Slices.Count > 1;

    public string WidthLabel => Tile.Width.ToString();
    /// <summary>
    /// Any height other than Tall reads as Short.
    /// </summary>
    public string HeightLabel => Tile.Height == TileHeight.Tall ? "Tall" : "Short";
    public string VisualLabel => Visuals.Name(Tile.Visual);

    /// <summary>Called after the editor changes a tile's size/visual/timeframe, so bindings refresh.</summary>
    public void Changed()
    {
        // The chart binds Tile.Visual, which is read again only when Tile is raised.
        OnPropertyChanged(nameof(Tile));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(TimeframeLabel));
        OnPropertyChanged(nameof(ColumnSpan));
        OnPropertyChanged(nameof(RowSpan));
        OnPropertyChanged(nameof(ShowVisual));
        OnPropertyChanged(nameof(IsStatCard));
        OnPropertyChanged(nameof(IsDonut));
        OnPropertyChanged(nameof(IsGauge));
        OnPropertyChanged(nameof(IsBars));
        OnPropertyChanged(nameof(IsTrend));
        OnPropertyChanged(nameof(IsPictograph));
        OnPropertyChanged(nameof(IsSplit));
        OnPropertyChanged(nameof(IsRanking));
        OnPropertyChanged(nameof(IsLibraryChart));
        OnPropertyChanged(nameof(Legend));
        OnPropertyChanged(nameof(ShowLegend));
        OnPropertyChanged(nameof(WidthLabel));
        OnPropertyChanged(nameof(HeightLabel));
        OnPropertyChanged(nameof(VisualLabel));
    }
}
