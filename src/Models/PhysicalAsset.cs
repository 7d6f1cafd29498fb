namespace CynoVo.Models;

/// <summary>An item you own that isn't a stock or a coin: guitar, watch, camera; a car, boat, collectible…</summary>
public class PhysicalAsset
{
    public long Id { get; set; }
    public string Scope { get; set; } = "Personal";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";        // Guitar, Watch, Car, Boat, Coin, Other…
    /// <summary>
    /// Only the price new is kept; there is no current or resale value on the item.
    /// </summary>
    public decimal RetailPrice { get; set; }            // what it cost new
    /// <summary>
    /// Local time by default.
    /// </summary>
    public DateTime PurchasedAt { get; set; } = DateTime.Now;
    public string PurchasedFrom { get; set; } = "";
    public string Notes { get; set; } = "";
}
