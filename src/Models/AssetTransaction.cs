namespace CynoVo.Models;

/// <summary>
/// One trade of a holding in the brokerage-style lists (stocks, crypto, metals, collectibles…):
/// a buy or a sell. Scoped like everything else.
/// </summary>
public class AssetTransaction
{
    public long Id { get; set; }
    public string Scope { get; set; } = "Personal";

    /// <summary>
    /// Which of the asset pages the trade belongs to — Stock, Crypto, Metal, Other.
    /// </summary>
    public string AssetClass { get; set; } = "Stock";

    public string Symbol { get; set; } = "";       // ticker, coin, or a short code for the metals
    public string Name { get; set; } = "";         // what the investor calls it
    public string Sector { get; set; } = "";       // "Technology", "Tokens & NFTs", "Gold", … per page

    public string Action { get; set; } = "Buy";       // "Buy" or "Sell"
    /// <summary>
    /// Defaults to one unit, so a new trade's GrossValue equals its Price until a quantity is
    /// entered.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;        // units of the symbol
    public decimal Price { get; set; }                 // price per unit
    /// <summary>
    /// Fees are kept out of GrossValue: 10 units at 5.00 with 1.00 fees gives a gross of 50.00, and
    /// fees are handled separately.
    /// </summary>
    public decimal Fees { get; set; }
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime At { get; set; } = DateTime.Now;
    public string Notes { get; set; } = "";

    /// <summary>The brokerage statement this trade came from; null = manual entry.</summary>
    public long? StatementId { get; set; }

    /// <summary>Key identifying the trade's line on its source statement.</summary>
    public string? SourceRef { get; set; }

    /// <summary>Quantity × price, before fees.</summary>
    public decimal GrossValue => Quantity * Price;
}
