using CommunityToolkit.Mvvm.ComponentModel;
using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>One thing on the shopping list, with where the receipts say it was cheapest and the product's picture.</summary>
public partial class ShoppingRow : ObservableObject
{
    public ShoppingItem Item { get; init; } = new();
    public string Name => Item.Name;
    public string QuantityDisplay => "× " + Item.Quantity.ToString("0.##");

    /// <summary>Every store with a known price, cheapest first; empty when nobody has bought it yet.</summary>
    public IReadOnlyList<PriceBook.Offer> Offers { get; init; } = [];
    public string BestPrice => Offers.Count == 0
        ? "no price on your receipts yet"
        : $"cheapest {Offers[0].Price:C2} at {Offers[0].Store} (seen {Offers[0].Seen:MMM d})";

    [ObservableProperty] private bool _done;
    /// <summary>The product found for the item: its name and brand, and the picture's local file.</summary>
    [ObservableProperty] private string _product = "";
    [ObservableProperty] private string? _picture;
}
