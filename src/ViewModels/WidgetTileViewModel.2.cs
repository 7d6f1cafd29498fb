using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.ViewModels
{
    /// <summary>
    /// One tile on the dashboard. Holds its layout (the <see cref="WidgetTile"/>) plus the
    /// freshly-computed <see cref="WidgetData"/> for it, and exposes display-ready values that the
    /// tile template binds to.
    /// </summary>
    public partial class WidgetTileViewModel : ObservableObject
    {
        /// <summary>
        /// The host is optional. When it is null, tile actions have no shared view-model to reach.
        /// </summary>
        public WidgetTileViewModel(WidgetTile tile, WidgetData data, object? host = null)
        {
            Tile = tile;
            _data = data;
            Host = host;
        }

        /// <summary>
        /// The reference never changes after construction. Layout edits alter this object in place,
        /// which is why callers must follow them with Changed().
        /// </summary>
        public WidgetTile Tile { get; }

        /// <summary>The shared host view-model, so styling / content actions can reach it.</summary>
        public object? Host { get; }

        /// <summary>
        /// The toolkit generates the Data property from this field. Assigning it raises a change
        /// only for Data itself, not for ShowVisual, Legend or ShowLegend, which read it. Changed()
        /// re-raises those.
        /// </summary>
        [ObservableProperty] private WidgetData _data;

        // --- Content tiles: a fixed page block rather than a data visual.

        public bool IsContent => Tile.Kind == WidgetKind.Content;

        /// <summary>The DataTemplate key the tile resolves to for a content tile.</summary>
        public string ContentTemplateKey
            => IsContent ? PageLayouts.FindContent(Tile.ContentKey)?.TemplateKey ?? "" : "";

        /// <summary>
        /// The widget's user-facing name. A custom <see cref="WidgetTile.Title"/> wins (renaming an
        /// <i>instance</i> must not rename the generic metric its neighbours use);
        /// otherwise the catalogue name.
        /// </summary>
        public string Title
            => Tile.Title.Length > 0 ? Tile.Title
               : WidgetCatalog.Find(Tile.MetricId)?.Name ?? "Widget";

        /// <summary>A short label for the tile's shared timeframe.</summary>
        public string TimeframeLabel => Tile.Timeframe.Label();

        /// <summary>
        /// The tile's width in grid columns.
        /// </summary>
        public int ColumnSpan => (int)Tile.Width;
        /// <summary>
        /// The enum's numeric value is used directly as the grid span, so the enum values must stay
        /// equal to the row counts they stand for.
        /// </summary>
        public int RowSpan => (int)Tile.Height;

        /// <summary>Numbers-only tiles suppress their visual regardless of the chosen visual type.</summary>
        public bool ShowVisual => !Tile.NumbersOnly && Data.HasData;

        // --- Which visual to render (exactly one of these is true for a data tile).

        public bool IsStatCard => Tile.Visual == VisualType.StatCard;
        public bool IsDonut    => Tile.Visual == VisualType.Donut;
        public bool IsGauge    => Tile.Visual == VisualType.Gauge;
        public bool IsBars     => Tile.Visual == VisualType.Bars;
        public bool IsTrend    => Tile.Visual == VisualType.Trend;
        public bool IsPictograph => Tile.Visual == VisualType.Pictograph;
        public bool IsSplit    => Tile.Visual == VisualType.Split;
        public bool IsRanking  => Tile.Visual == VisualType.Ranking;
        /// <summary>A chart drawn by the chart library — every <see cref="VisualType"/> past the eight locally-drawn ones.</summary>
        public bool IsLibraryChart => (int)Tile.Visual >= 8;

        // --- Legend (first N slices). Not style-driven, so a series tile still shows which slice is which.

        public System.Collections.Generic.IReadOnlyList<Slice> Legend
            => Data.Slices.Take(6).ToList();
        /// <summary>
        /// A legend is shown only for a visible donut with at least two slices. Legend itself is
        /// still built for other tiles and is capped at six entries.
        /// </summary>
        public bool ShowLegend => IsDonut && ShowVisual && Data.Slices.Count > 1;

        // --- Size-menu labels.

        public string WidthLabel => Tile.Width.ToString();
        /// <summary>
        /// Every height other than Tall is labelled "Short".
        /// </summary>
        public string HeightLabel => Tile.Height == TileHeight.Tall ? "Tall" : "Short";
        public string VisualLabel => Visuals.Name(Tile.Visual);

        /// <summary>Call after <see cref="Tile"/> changes so the bindings re-read.</summary>
        public void Changed()
        {
            // Every property below is computed from Tile on each read rather than stored. The view
            // only re-reads the ones named here, so a new derived property must be added to this
            // list.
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
}
