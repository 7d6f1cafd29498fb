namespace CynoVo.Models;

/// <summary>
/// One thing to get on the shopping list.
/// </summary>
public class ShoppingItem
{
    public long Id { get; set; }

    public string Name { get; set; } = "";

    /// <summary>
    /// Decimal, so fractional amounts such as weights fit.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;

    public bool Done { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
