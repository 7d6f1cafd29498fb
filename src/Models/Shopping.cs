/*
 * Holds shopping list entries, gas stations with a posted price and discount, and errand stops
 * with optional coordinates.
 */
using System;

namespace CynoVo.Models;

public class ShoppingItem
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; } = 1m;
    public bool Done { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class GasStation
{
    public long Id { get; set; }
    public string Brand { get; set; } = "";
    public string Name { get; set; } = "";
    public string Zip { get; set; } = "";
    public string Program { get; set; } = "";
    public string Notes { get; set; } = "";
    public decimal PricePerGal { get; set; }
    public DateTime? PriceUpdatedAt { get; set; }
    /// <summary>
    /// Stored in cents, not dollars.
    /// </summary>
    public decimal DiscountCents { get; set; }

    /// <summary>
    /// Converts the cents discount to dollars before subtracting, and clamps at zero: 3.50 with 10
    /// cents gives 3.40, and a discount above the price gives 0.
    /// </summary>
    public decimal EffectivePrice => Math.Max(0, PricePerGal - DiscountCents / 100m);
}

public class ErrandStop
{
    public long Id { get; set; }
    public string Label { get; set; } = "";
    public string Address { get; set; } = "";
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public int SortOrder { get; set; }
    public bool Done { get; set; }
}
