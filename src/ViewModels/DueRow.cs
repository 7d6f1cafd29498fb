using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>
/// One row in the bills calendar's due list.
/// </summary>
public sealed partial class DueRow
{
    /// <summary>The underlying item.</summary>
    public required DueItem Item { get; init; }

    /// <summary>Bill name.</summary>
    public string Name => Item.Name;

    /// <summary>Due day and when, e.g. "Tue 3 Jun · 9 days".</summary>
    public string When
        => $"{Item.On:ddd d MMM} · {Item.WhenDisplay}";

    /// <summary>The amount as displayed.</summary>
    public string Amount => Item.AmountDisplay;

    /// <summary>The bill's category (for the category dot).</summary>
    public string Category => Item.Category;

    /// <summary>True when the amount is an estimate.</summary>
    public bool IsEstimated => Item.IsEstimated;

    /// <summary>True when this is money in.</summary>
    public bool IsIncome => Item.IsIncome;

    /// <summary>True when the bill is on autopay.</summary>
    public bool IsAutoPay => Item.IsAutoPay;

    /// <summary>The underlying bill's id.</summary>
    public long BillId => Item.BillId;

    /// <summary>Small marker under a row's amount.</summary>
    public string Note => Item.IsIncome
        ? "expected pay"
        : Item.IsAutoPay
            ? "on autopay"
            : Item.IsEstimated ? "found in your history" : "";
}
