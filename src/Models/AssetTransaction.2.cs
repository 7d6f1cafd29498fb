using System;

namespace CynoVo.Models;

/// <summary>One buy or sale of a holding.</summary>
public class AssetTransaction
{
    /// <summary>
    /// Zero until the row is stored; the database assigns it.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// Stored as the enum's name, so renaming a StatementScope member orphans existing rows.
    /// </summary>
    public string Scope { get; set; } = nameof(StatementScope.Personal);
    public string AssetClass { get; set; } = "Stock";
    public string Symbol { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The sector a stock belongs to. Blank is fine.</summary>
    public string Sector { get; set; } = "";
    /// <summary>
    /// Defaults to one unit, so a lot keyed with only a price is worth that price.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    /// <summary>Price per unit.</summary>
    public decimal Price { get; set; }
    public decimal Fees { get; set; }
    /// <summary>
    /// Free text rather than an enum; only "Buy" is given here.
    /// </summary>
    public string Action { get; set; } = "Buy";
    public DateTime At { get; set; } = DateTime.Now;
    public string Notes { get; set; } = "";

    /// <summary>The money the lot stands for, ignoring fees: quantity × price.</summary>
    public decimal GrossValue => Quantity * Price;

    /// <summary>Set when this lot came from a statement rather than being keyed in.
    /// Null means manual.</summary>
    public long? StatementId { get; set; }

    /// <summary>The source's own reference for the lot.</summary>
    public string? SourceRef { get; set; }
}
