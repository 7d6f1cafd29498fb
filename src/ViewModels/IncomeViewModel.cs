/*
 * Loads income records from the database as tiles, keeps them in a full list, and shows only those
 * whose search text contains the trimmed, lower-cased query. Each filter pass rebuilds the visible
 * tiles, the empty flag and the count-and-net summary, and opening a tile hands its income to the
 * supplied callback.
 */
using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>Income returns display as searchable tiles.</summary>
public partial class IncomeViewModel : ObservableObject
{
    private readonly Db _db;
    private readonly Action<Income> _openDetail;
    /// <summary>
    /// Unfiltered tiles; Refresh replaces this list, then ApplyFilter copies the matches into
    /// Tiles.
    /// </summary>
    private List<DocTile> _all = new();

    public ObservableCollection<DocTile> Tiles { get; } = new();
    public DocumentViewOptions View { get; }

    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _summary = "";

    public IncomeViewModel(Db db, Action<Income> openDetail)
    {
        _db = db;
        _openDetail = openDetail;
        View = new DocumentViewOptions(db, "Income", DocLayout.MediumTiles);
        Refresh();
    }

    public void Refresh()
    {
        _all = _db.GetIncomes(null, null).Select(DocTile.From).ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // An empty or whitespace-only query matches every tile.
        var q = SearchText.Trim().ToLowerInvariant();
        Tiles.Clear();
        foreach (var t in _all)
            if (q.Length == 0 || t.SearchText.Contains(q)) Tiles.Add(t);
        IsEmpty = Tiles.Count == 0;
        // Sums only the visible tiles; for example, two matches of 100 and 50 give 150.
        var net = Tiles.Sum(t => t.Amount);
        Summary = Tiles.Count == 0 ? "" : $"{Tiles.Count} record(s) · {net:C} net total";
    }

    /// <summary>
    /// Runs on every SearchText change, so the tiles refilter at once.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Ignores tiles whose record is not an Income.
    /// </summary>
    [RelayCommand] private void Open(DocTile tile)
    { if (tile.Record is Income i) _openDetail(i); }
}
