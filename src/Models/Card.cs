/*
 * Holds one payment card's details and per-category reward rates, plus a label for showing it in
 * lists.
 */
using System;

namespace CynoVo.Models;

public class Card
{
    public long Id { get; set; }
    public string Nickname { get; set; } = "";
    public string Bank { get; set; } = "";
    public string Network { get; set; } = "VISA";
    public string CardType { get; set; } = "Credit";
    public string Last4 { get; set; } = "";
    public string RewardsProgram { get; set; } = "";
    public decimal BaseRate { get; set; } = 1m;
    public decimal? CreditLimit { get; set; }
    public decimal? DiningRate { get; set; }
    public decimal? GroceryRate { get; set; }
    public decimal? GasRate { get; set; }
    public decimal? TravelRate { get; set; }
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Uses the nickname unless it is blank or whitespace, in which case it builds bank, network
    /// and last four digits, e.g. "X VISA •••• 1234".
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Nickname) ? $"{Bank} {Network} •••• {Last4}" : Nickname;
}
