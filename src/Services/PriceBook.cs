using System.Text.RegularExpressions;
using CynoVo.Data;

namespace CynoVo.Services;

/// <summary>
/// Turns the receipt-derived price log into "where is it cheapest?" answers. Deterministic and
/// local: no network, so a price lookup is instant. Matching is
/// word-based — the query and every logged item are upper-cased, stripped of punctuation and
/// unit sizes, then compared as substrings.
/// </summary>
public class PriceBook
{
    private readonly List<Models.PriceObservation> _observations;

    /// <summary>
    /// Observations are read once here, so prices logged later need a new PriceBook.
    /// </summary>
    public PriceBook(Db db) => _observations = db.GetPriceObservations();

    public record Offer(string Store, decimal Price, DateTime Seen, string MatchedItem);

    /// <summary>
    /// Every store with a known price for the item, cheapest first, one row per store (its most
    /// recent price). Empty means nobody in the household has bought it yet.
    /// </summary>
    public List<Offer> OffersFor(string shoppingItem)
    {
        var query = Normalize(shoppingItem);
        // Input that is only digits, units or punctuation normalizes to empty, and an empty query
        // would match every item, so it returns nothing instead.
        if (query.Length == 0) return new();
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return _observations
            .Where(o =>
            {
                var item = Normalize(o.Item);
                // Match if every query word appears in the item, or either string contains the
                // other. These are substring tests, so "MILK" also matches inside "BUTTERMILK".
                return words.All(item.Contains) || item.Contains(query)
                    || (item.Length > 0 && query.Contains(item));
            })
            .GroupBy(o => o.Store)
            .Select(g =>
            {
                // Newest price per store wins; two prices seen at the same moment resolve to the
                // lower one.
                var latest = g.OrderByDescending(o => o.Seen).ThenBy(o => o.Price).First();
                return new Offer(g.Key, latest.Price, latest.Seen, latest.Item);
            })
            .OrderBy(o => o.Price)
            .ToList();
    }

    /// <summary>The single cheapest known price for the item, or null.</summary>
    public Offer? Cheapest(string shoppingItem) => OffersFor(shoppingItem).FirstOrDefault();

    private static string Normalize(string s)
    {
        s = s.ToUpperInvariant();
        // Must run before the non-letter strip, or "1.5 GAL" would leave a stray "GAL" word.
        // Example: "MILK 1.5 GAL" becomes "MILK".
        s = Regex.Replace(s, @"\b\d+(\.\d+)?\s*(OZ|LB|LBS|CT|PK|GAL|QT|ML|L|G|KG)\b", " ");
        s = Regex.Replace(s, @"[^A-Z ]", " ");
        return Regex.Replace(s, @"\s+", " ").Trim();
    }
}
