using System.Collections.ObjectModel;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// The generic widget container: the saved tiles for one page. It owns the
/// customise behaviour (add, remove, resize, reorder, restyle).
/// </summary>
public partial class WidgetsViewModel : ObservableObject
{
    private readonly Db _db;

    /// <summary>Named prefab groups for the catalogue.</summary>
    public ObservableCollection<PrefabGroup> PrefabGroups { get; } = [];

    [ObservableProperty] private string _pageKey;
    [ObservableProperty] private string _scope;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CustomiseLabel))] private bool _isCustomising;
    [ObservableProperty] private bool _isPickerOpen;
    [ObservableProperty] private bool _isEmpty;

    public ObservableCollection<ContentWidget> PageSections { get; } = [];

    public ObservableCollection<WidgetTileViewModel> Tiles { get; } = [];

    [ObservableProperty] private string _status = "";

    public WidgetsViewModel(Db db, string pageKey, object? host = null)
    {
        _db = db;
        _pageKey = pageKey;
        // New tiles take whatever Scope holds at the time they are created, so a later SetScope
        // only affects tiles added after it.
        _scope = PageLayouts.ScopeFor(pageKey);
        Host = host;

        var catalogue = WidgetCatalog.Prefabs.ToList();
        // GroupBy keeps the catalogue order, both for the groups and for the prefabs within each.
        foreach (var group in catalogue.GroupBy(p => p.Group))
        {
            PrefabGroups.Add(new PrefabGroup(group.Key, group.ToList()));
        }

        foreach (var piece in PageLayouts.ContentFor(pageKey))
        {
            PageSections.Add(piece);
        }

        Reload();
    }

    /// <summary>The page we draw into.</summary>
    public object? Host { get; }

    /// <summary>An overridden title takes precedence over the page's own name.</summary>
    private string _customTitle = "";

    public string PageTitle => _customTitle.Length > 0 ? _customTitle : PageLayouts.TitleFor(PageKey);

    /// <summary>Overrides the page's title; an empty one falls back to the page's own name.</summary>
    public void SetTitle(string title)
    {
        _customTitle = title ?? "";
        OnPropertyChanged(nameof(PageTitle));
    }

    /// <summary>The page's own writes go under this scope.</summary>
    public void SetScope(string scope) => Scope = scope;

    /// <summary>Whether the page has journal sections to show above the tiles.</summary>
    public bool HasPageSections => PageSections.Count > 0;

    /// <summary>What the toggle button says — "Customise" as the default action, "Done" while it's on.</summary>
    public string CustomiseLabel => IsCustomising ? "✓  Done" : "✎  Customise";

    public void Reload()
    {
        var saved = _db.GetWidgetTiles(PageKey);

        // Seed this page's default layout the first time it's opened. The flag, not an
        // emptiness check, is what stops it: "remove them all" must not resurrect the
        // defaults, and an empty list can't tell that apart from "never seeded".
        if (saved.Count == 0 && _db.GetSetting(SeededKey, "").Length == 0)
        {
            SeedDefaults();
            // The flag is set only after the defaults are saved, and it is kept per page through
            // SeededKey.
            _db.SetSetting(SeededKey, "yes");
            saved = _db.GetWidgetTiles(PageKey);
        }

        Tiles.Clear();
        foreach (var tile in saved)
        {
            Tiles.Add(new WidgetTileViewModel(tile, Build(tile), Host));
        }
        IsEmpty = Tiles.Count == 0;
    }

    private string SeededKey => "WidgetsSeeded:" + PageKey;

    /// <summary>Content sections carry no data of their own, so don't build any for them.</summary>
    private WidgetData Build(WidgetTile tile) =>
        tile.Kind == WidgetKind.Content ? WidgetData.Empty("") : WidgetDataService.Build(_db, tile);

    private void SeedDefaults()
    {
        foreach (var tile in PageLayouts.DefaultsFor(PageKey))
        {
            _db.SaveWidgetTile(tile);
        }
    }

    /// <summary>
    /// Recalculates every tile's data but deliberately leaves the layout alone.
    /// </summary>
    public void RefreshData()
    {
        foreach (var tile in Tiles)
        {
            tile.Data = WidgetDataService.Build(_db, tile.Tile);
            tile.Changed();
        }
    }

    private WidgetTile FromPrefab(PrefabWidget prefab, int order) => new()
    {
        PageKey = PageKey,
        Scope = Scope,
        Kind = WidgetKind.Metric,
        PrefabId = prefab.Id,
        Title = prefab.Name,
        Visual = prefab.Visual,
        MetricId = prefab.MetricId,
        Timeframe = prefab.Timeframe,
        Width = prefab.Width,
        Height = prefab.Height,
        SortOrder = order
    };

    [RelayCommand]
    private void ToggleCustomise()
    {
        IsCustomising = !IsCustomising;
        // Leaving customise mode also closes the picker, so it can't stay open outside that mode.
        if (!IsCustomising)
        {
            IsPickerOpen = false;
        }

        Status = IsCustomising
            ? "Drag a tile to move it. Use the controls on each one to resize it or change how it draws."
            : "";
    }

    [RelayCommand]
    private void TogglePicker() => IsPickerOpen = !IsPickerOpen;

    [RelayCommand]
    private void AddSection(ContentWidget section)
    {
        var tile = new WidgetTile
        {
            PageKey = PageKey,
            Scope = Scope,
            Kind = WidgetKind.Content,
            ContentKey = section.Key,
            Title = section.Name,
            Width = section.Width,
            Height = section.Height,
            SortOrder = Tiles.Count
        };

        _db.SaveWidgetTile(tile);
        Tiles.Add(new WidgetTileViewModel(tile, WidgetData.Empty(""), Host));
        IsEmpty = false;
        IsPickerOpen = false;
        Status = $"Added {section.Name}.";
    }

    [RelayCommand]
    private void AddPrefab(PrefabWidget prefab)
    {
        // Like sections, a new prefab takes the next sort order after the existing tiles.
        var tile = FromPrefab(prefab, Tiles.Count);
        _db.SaveWidgetTile(tile);
        Tiles.Add(new WidgetTileViewModel(tile, WidgetDataService.Build(_db, tile), null));
        IsEmpty = false;
        IsPickerOpen = false;
        Status = $"Added {prefab.Name}.";
    }

    [RelayCommand]
    private void RemoveTile(WidgetTileViewModel tile)
    {
        _db.DeleteWidgetTile(tile.Tile.Id);
        Tiles.Remove(tile);
        IsEmpty = Tiles.Count == 0;
        // Re-saves the order of the tiles that remain, after the removed one is gone from both the
        // database and the list.
        Persist();
        Status = $"Removed {tile.Title}.";
    }

    [RelayCommand]
    private void CycleWidth(WidgetTileViewModel tile)
    {
        // The order is Small, Medium, Wide, Full and back to Small; any other value also restarts
        // at Small.
        tile.Tile.Width = tile.Tile.Width switch
        {
            TileWidth.Small => TileWidth.Medium,
            TileWidth.Medium => TileWidth.Wide,
            TileWidth.Wide => TileWidth.Full,
            _ => TileWidth.Small
        };
        Save(tile);
    }

    [RelayCommand]
    private void CycleHeight(WidgetTileViewModel tile)
    {
        // Only two heights: Short turns Tall, and anything else turns Short.
        tile.Tile.Height = tile.Tile.Height == TileHeight.Short ? TileHeight.Tall : TileHeight.Short;
        Save(tile);
    }

    [RelayCommand]
    private void CycleVisual(WidgetTileViewModel tile)
    {
        var metric = WidgetCatalog.Find(tile.Tile.MetricId);
        // With no catalogue metric the list is one default VisualType, so the tile always ends up
        // on that.
        var visuals = metric is not null ? WidgetCatalog.VisualsFor(metric) : new VisualType[1];
        var next = Array.IndexOf(visuals, tile.Tile.Visual) + 1;
        // IndexOf gives -1 when the current visual isn't in the list, so the next is the first;
        // the last wraps round to the first. With three visuals: index 2 gives 3, and (3 + 3) % 3
        // = 0.
        tile.Tile.Visual = visuals[(next + visuals.Length) % visuals.Length];
        Save(tile);
    }

    [RelayCommand]
    private void CycleTimeframe(WidgetTileViewModel tile)
    {
        var index = Array.IndexOf(Timeframes.All, tile.Tile.Timeframe);
        // Same wrap as the visual cycle: an unknown timeframe (index -1) moves to the first entry,
        // and the last moves back to the first.
        tile.Tile.Timeframe = Timeframes.All[(index + 1 + Timeframes.All.Length) % Timeframes.All.Length];
        Save(tile);
    }

    [RelayCommand]
    private void ToggleNumbersOnly(WidgetTileViewModel tile)
    {
        tile.Tile.NumbersOnly = !tile.Tile.NumbersOnly;
        Save(tile);
    }

    /// <summary>
    /// Move a tile to where it was dropped. Called by the grid's drag handling with the
    /// index of the slot under the drop point. Persists straight away — a drag is deliberate,
    /// so there's no save step to miss.
    /// </summary>
    public void Move(WidgetTileViewModel tile, int toIndex)
    {
        // A tile that isn't on this page is ignored.
        var from = Tiles.IndexOf(tile);
        if (from < 0)
        {
            return;
        }

        // Removing the tile before inserting shifts everything after it down one, so a
        // drop *after* its own slot lands one further along than the target suggests.
        if (toIndex > from)
        {
            toIndex--;
        }

        // A drop past the end lands in the last slot. With 5 tiles and the tile at 1, a target of
        // 5 becomes 4 after the shift and stays 4. Tiles can't be empty here, because the tile was
        // found above.
        toIndex = Math.Clamp(toIndex, 0, Tiles.Count - 1);
        if (toIndex == from)
        {
            return;
        }

        Tiles.Move(from, toIndex);
        Persist();
    }

    [RelayCommand]
    private void ResetLayout()
    {
        _db.DeleteWidgetTilesFor(PageKey);
        // The seeded flag is already set, so Reload won't seed on its own; the defaults have to be
        // written here, after the old tiles are deleted.
        SeedDefaults();
        Reload();
        Status = "Back to this page's default layout.";
    }

    private void Save(WidgetTileViewModel tile)
    {
        // Save first, then rebuild the data, since visual, timeframe and numbers-only can change
        // what the tile shows; Changed tells the view to redraw.
        _db.SaveWidgetTile(tile.Tile);
        tile.Data = WidgetDataService.Build(_db, tile.Tile);
        tile.Changed();
    }

    private void Persist() => _db.SaveWidgetOrder(Tiles.Select(t => t.Tile));

    /// <summary>A named run of prefabs for the catalogue.</summary>
    public sealed record PrefabGroup(string Name, IReadOnlyList<PrefabWidget> Items);
}
