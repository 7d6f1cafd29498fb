namespace CynoVo.Models;

/// <summary>
/// A station with its last-known price per gallon and when that price was updated.
/// </summary>
public class GasStation
{
    public long Id { get; set; }

    public string Brand { get; set; } = "";
    public string Name { get; set; } = "";
    public string Zip { get; set; } = "";

    /// <summary>
    /// EffectivePrice never goes below zero: a price of 3.10 with 15 cents off gives 2.95, and 10
    /// cents off a 0.05 price gives 0.
    /// </summary>
    public decimal PricePerGal { get; set; }
    public DateTime? PriceUpdatedAt { get; set; }

    public string Program { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>
    /// What the pump will ring up after any cashback on the card — the real
    /// decision number, since a "cheaper" station with no program is not.
    /// </summary>
    public decimal EffectivePrice => Math.Max(0m, PricePerGal - DiscountCents / 100m);
    /// <summary>
    /// Cents per gallon, divided by 100 before it is subtracted.
    /// </summary>
    public decimal DiscountCents { get; set; }
}
