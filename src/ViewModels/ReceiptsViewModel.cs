/*
 * Loads receipts into tiles, keeps the full list, and rebuilds the visible Tiles on Refresh or any
 * search change, also updating the empty flag and a count-and-total summary. Opening a tile passes
 * its receipt to the constructor's callback.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.ViewModels;

public partial class ReceiptsViewModel : ObservableObject
{
    public ObservableCollection<DocTile> Tiles { get; } = new();

    public DocumentViewOptions View { get; }

    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _summary = "";

    private readonly Db _db;
    private readonly Action<Receipt> _openDetail;
    /// <summary>
    /// Unfiltered tiles; ApplyFilter rebuilds Tiles from this, so a new search needs no database
    /// read.
    /// </summary>
    private List<DocTile> _all = new();

    public ReceiptsViewModel(Db db, Action<Receipt> openDetail)
    {
        _db = db;
        _openDetail = openDetail;
        View = new DocumentViewOptions(db, "Receipts", DocLayout.MediumTiles);
        Refresh();
    }

    public void Refresh()
    {
        _all = _db.GetReceipts().Select(DocTile.From).ToList();
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        var q = SearchText.Trim().ToLowerInvariant();
        Tiles.Clear();
        foreach (var t in _all)
        {
            // A blank query keeps every tile; otherwise the trimmed, lowercased query must be a
            // substring of the tile's SearchText.
            if (q.Length > 0 && !t.SearchText.Contains(q)) continue;
            Tiles.Add(t);
        }
        IsEmpty = Tiles.Count == 0;
        var total = Tiles.Sum(t => t.Amount);
        // Tiles of 5 and 7.5 give "2 receipt(s) · " plus 12.5 as current-culture currency.
        Summary = Tiles.Count == 0 ? "" : $"{Tiles.Count} receipt(s) · {total:C} total";
    }

    [RelayCommand]
    private void Open(DocTile tile)
    {
        // Tiles whose Record isn't a Receipt do nothing.
        if (tile.Record is Receipt r) _openDetail(r);
    }
}
