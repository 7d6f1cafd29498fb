using CynoVo.Models;

namespace CynoVo.ViewModels;

/// <summary>
/// One station on the question's terms, not the station's: the screen shows both
/// the pump price and what <i>you</i> end up paying, and labels the gap rather
/// than making the reader subtract.
/// </summary>
public class GasRow
{
    public GasStation Station { get; init; } = new();
    public string PriceDisplay => Station.PricePerGal.ToString("C3");
    public string EffectiveDisplay => Station.EffectivePrice.ToString("C3");
    /// <summary>
    /// Shown only for a positive discount, and "0.#" gives 10.5 → "−10.5¢" and 10 → "−10¢".
    /// </summary>
    public string DiscountDisplay => Station.DiscountCents > 0
        ? $"−{Station.DiscountCents:0.#}¢/gal via {Station.Program}"
        : "no rewards discount";
    /// <summary>
    /// A null timestamp reads as never logged, not as a stale date.
    /// </summary>
    public string UpdatedDisplay => Station.PriceUpdatedAt is { } t
        ? $"logged {t:MMM d}" : "price never logged";
    public bool IsCheapest { get; set; }
}
