namespace CynoVo.Models;

/// <summary>
/// One card in the wallet, with its base and category earn rates.
/// </summary>
public class Card
{
    public long Id { get; set; }

    public string Nickname { get; set; } = "";
    public string Bank { get; set; } = "";

    /// <summary>
    /// Defaults for a new card before the user edits it.
    /// </summary>
    public string Network { get; set; } = "VISA";
    public string CardType { get; set; } = "Credit";
    public string Last4 { get; set; } = "";

    public decimal? CreditLimit { get; set; }
    public string RewardsProgram { get; set; } = "";

    /// <summary>The rate on anything the category rules leave uncovered.</summary>
    public decimal BaseRate { get; set; } = 1m;

    /// <summary>
    /// Null means the card has no rate for that category and BaseRate applies.
    /// </summary>
    public decimal? DiningRate { get; set; }
    public decimal? GroceryRate { get; set; }
    public decimal? GasRate { get; set; }
    public decimal? TravelRate { get; set; }

    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Falls back to bank, network and last four digits when the nickname is blank.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(Nickname)
        ? Nickname
        : $"{Bank} {Network} •••• {Last4}";
}
