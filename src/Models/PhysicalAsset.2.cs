using System;

namespace CynoVo.Models;

/// <summary>Property and valuables that aren't a listed holding — valued by hand.</summary>
public class PhysicalAsset
{
    /// <summary>
    /// Assigned when the row is stored.
    /// </summary>
    public long Id { get; set; }
    public string Scope { get; set; } = nameof(StatementScope.Personal);
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>
    /// A hand-entered figure, never refreshed from a market.
    /// </summary>
    public decimal RetailPrice { get; set; }
    public DateTime PurchasedAt { get; set; } = DateTime.Now;
    public string PurchasedFrom { get; set; } = "";
    public string Notes { get; set; } = "";
}
