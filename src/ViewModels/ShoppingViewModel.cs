using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// The shopping list: the Db's shopping items, each with its prices from the receipts
/// (<see cref="PriceBook"/>) and a product picture (<see cref="ProductImageService"/>).
/// </summary>
public partial class ShoppingViewModel : ObservableObject
{
    private readonly Db _db;
    private ProductImageService? _products;

    public ObservableCollection<ShoppingRow> Rows { get; } = new();

    [ObservableProperty] private string _newItem = "";
    [ObservableProperty] private bool _isEmpty = true;

    public ShoppingViewModel(Db db)
    {
        _db = db;
        _ = RefreshAsync();
    }

    /// <summary>Reads the list and the price log again, then looks up the products' pictures.</summary>
    public async Task RefreshAsync()
    {
        var prices = new PriceBook(_db);
        Rows.Clear();
        foreach (var item in _db.GetShoppingItems())
        {
            var row = new ShoppingRow { Item = item, Done = item.Done, Offers = prices.OffersFor(item.Name) };
            // Ticking Done saves at once.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(ShoppingRow.Done)) return;
                row.Item.Done = row.Done;
                _db.SaveShoppingItem(row.Item);
            };
            Rows.Add(row);
        }
        IsEmpty = Rows.Count == 0;

        // The search and the pictures are cached, so only a new item goes to the network.
        foreach (var row in Rows.ToList())
        {
            var found = (await (_products ??= new ProductImageService(_db)).SearchAsync(row.Name)).FirstOrDefault();
            if (found == null) continue;
            row.Product = found.Brand.Length > 0 ? $"{found.Name} · {found.Brand}" : found.Name;
            row.Picture = found.ImagePath;
        }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var name = NewItem.Trim();
        if (name.Length == 0) return;
        _db.SaveShoppingItem(new ShoppingItem { Name = name });
        NewItem = "";
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RemoveAsync(ShoppingRow row)
    {
        _db.DeleteShoppingItem(row.Item.Id);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task ClearDoneAsync()
    {
        foreach (var row in Rows.Where(r => r.Done).ToList()) _db.DeleteShoppingItem(row.Item.Id);
        await RefreshAsync();
    }
}
