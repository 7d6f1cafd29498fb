using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// One holding, shaped for display. Held separately from `Holding` because the view wants
/// formatted money and percentages.
/// </summary>
public class HoldingRow : ObservableObject
{
    public string Symbol { get; init; } = "";
    public string Name { get; init; } = "";
    public string AssetClass { get; init; } = "";
    public string Sector { get; init; } = "";
    public decimal Shares { get; init; }
    public decimal AvgCost { get; init; }

    /// <summary>What was paid for it.</summary>
    public decimal BookValue { get; init; }

    public double Percent { get; init; }

    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 12.5000 shows as "12.5".
    /// </summary>
    public string SharesText => Shares.ToString("0.####");
    /// <summary>
    /// "C" uses the current culture's currency symbol and rounding.
    /// </summary>
    public string AvgCostText => AvgCost.ToString("C");
    public string BookValueText => BookValue.ToString("C");
    /// <summary>
    /// Percent is already scaled to 0–100, and "%" is appended as text. 12.34 shows as "12.3%".
    /// </summary>
    public string PercentText => Percent.ToString("0.#") + "%";
    public string Icon { get; init; } = "•";
}

/// <summary>
/// A physical asset as the view reads it — money and dates already formatted, and a dash
/// where the category or seller is blank.
/// </summary>
public class PhysicalRow : ObservableObject
{
    public string Name => Item.Name;
    /// <summary>
    /// A whitespace-only category also shows the dash.
    /// </summary>
    public string Category => string.IsNullOrWhiteSpace(Item.Category) ? "—" : Item.Category;
    public string PriceText => Item.RetailPrice.ToString("C");
    /// <summary>
    /// Short month name, day, then four-digit year.
    /// </summary>
    public string WhenText => Item.PurchasedAt.ToString("MMM d, yyyy");
    public string FromText => string.IsNullOrWhiteSpace(Item.PurchasedFrom) ? "—" : Item.PurchasedFrom;
    /// <summary>
    /// Defaults to an empty asset so the getters above have an object to read.
    /// </summary>
    public PhysicalAsset Item { get; init; } = new();
}

/// <summary>One account with its net-worth toggle, for the "which accounts are excluded" list.</summary>
public partial class AccountExclusion : ObservableObject
{
    public long AccountId { get; init; }
    public string Label { get; init; } = "";

    /// <summary>
    /// The generated IsExcluded property raises change notifications, so the toggle binds two-way.
    /// </summary>
    [ObservableProperty]
    private bool _isExcluded;
}
