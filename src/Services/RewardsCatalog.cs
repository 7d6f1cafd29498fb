using System.Collections.Generic;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Published rewards structures for the cards a typical wallet holds, used
/// to seed the card form so the operator is not typing rates by hand. Each
/// record is a categorised-rate card: the earn rate that applies when the
/// spend falls in its category plus the card's base rate everywhere
/// else. Figures are the issuers' published standard offers; promotional
/// periods and signup bonuses are deliberately not modelled. Cards with no
/// rotating or elevated-category structure (flat, fixed-points, debit) carry
/// their rate in the base column and leave the four category columns null.
/// </summary>
public static class RewardsCatalog
{
    /// <summary>
    /// Columns follow the Preset parameter order: base, then dining, grocery, gas, travel. A null
    /// means the card has no elevated rate in that category.
    /// </summary>
    public static readonly Preset[] Presets =
    {
        new("Chase Freedom Unlimited", "Chase",             "VISA",       1.5m,  3m, null, null, 5m),
        new("Chase Freedom Flex",      "Chase",             "MASTERCARD", 1m,    3m, null, null, 5m),
        new("Chase Sapphire Preferred","Chase",             "VISA",       1m,  3m, 3m,  null, 5m),
        new("Amex Blue Cash Everyday", "American Express",  "AMEX",       1m,  null, 3m, 3m, null),
        new("Amex Blue Cash Preferred","American Express",  "AMEX",       1m,  null, 6m, 3m, null),
        new("Amex Gold",               "American Express",  "AMEX",       1m,  4m, 4m, null, 3m),
        new("Capital One Quicksilver", "Capital One",       "MASTERCARD", 1.5m,  null, null, null, 5m),
        new("Capital One Savor",       "Capital One",       "MASTERCARD", 1m,  3m, 3m, null, null),
        new("Capital One Venture",     "Capital One",       "VISA",       2m,  null, null, null, 5m),
        new("Citi Double Cash",        "Citi",              "MASTERCARD", 2m,  null, null, null, null),
        new("Citi Custom Cash",        "Citi",              "MASTERCARD", 1m,  5m, 5m, 5m, 5m),
        new("Discover it Cash Back",   "Discover",          "DISCOVER",   1m,  5m, 5m, 5m, null),
        new("Bank of America Customized Cash","Bank of America","VISA",  1m,  null, 2m, 3m, null),
        new("Wells Fargo Active Cash",  "Wells Fargo",       "VISA",      2m,  null, null, null, null),
        new("Wells Fargo Autograph",    "Wells Fargo",       "VISA",      1m,  3m, null, 3m, 3m),
        new("TD Double Up",             "TD Bank",           "VISA",      2m,  null, null, null, null),
        new("U.S. Bank Cash+",          "U.S. Bank",         "VISA",      1m,  null, 2m, null, null),
        new("Chase Ink Business Unlimited","Chase",          "VISA",      1.5m,  null, null, null, null),
        new("Amex Blue Business Plus",  "American Express",  "AMEX",       2m,  null, null, null, null),
        new("Generic debit card (no rewards)", "",          "VISA",       0m,   null, null, null, null),
    };

    /// <summary>
    /// The same category keys the budget categoriser uses, plus a catch-all:
    /// the spend shape the picker audits a wallet against.
    /// </summary>
    public static readonly string[] SpendCategories =
        { "Dining", "Groceries", "Gas", "Travel", "Everything else" };

    /// <summary>
    /// The earn rate that applies to a card for spend in a category, with
    /// "Everything else" resolving to the base rate rather than a category.
    /// </summary>
    public static decimal RateFor(Card c, string category) => category switch
    {
        "Dining" => c.DiningRate ?? c.BaseRate,
        "Groceries" => c.GroceryRate ?? c.BaseRate,
        "Gas" => c.GasRate ?? c.BaseRate,
        "Travel" => c.TravelRate ?? c.BaseRate,
        _ => c.BaseRate,
    };

    /// <summary>
    /// For each spend category, the card in a wallet that earns the most on
    /// it. Ties keep the earliest card, so a wallet with no better answer in
    /// a category reports its base card rather than flipping between equals.
    /// </summary>
    public static List<(string Category, Card Card, decimal Rate)> BestPerCategory(
        IList<Card> cards)
    {
        var result = new List<(string Category, Card Card, decimal Rate)>();
        // An empty wallet yields an empty list rather than one entry per category with no card.
        if (cards.Count == 0) return result;
        foreach (var category in SpendCategories)
        {
            // Seeding with the first card makes it the winner whenever no later card strictly
            // beats it.
            var best = cards[0];
            var bestRate = RateFor(best, category);
            foreach (var c in cards)
            {
                var rate = RateFor(c, category);
                // Strict greater-than keeps the earlier card on a tie. For example, with Citi
                // Double Cash (2 base) and Citi Custom Cash (1 base, 5 dining) in that order,
                // Dining goes to Custom Cash at 5 and Everything else to Double Cash at 2.
                if (rate > bestRate) { best = c; bestRate = rate; }
            }
            // The rate recorded is the resolved one, so a missing category rate reports the
            // winner's base rate.
            result.Add((category, best, bestRate));
        }
        return result;
    }

    /// <summary>
    /// The four category rates share one type, so reordering these parameters would silently remap
    /// every catalog row rather than fail to compile.
    /// </summary>
    public record Preset(
        string Name,
        string Bank,
        string Network,
        decimal Base,
        decimal? Dining,
        decimal? Grocery,
        decimal? Gas,
        decimal? Travel);
}
