using System.Text.RegularExpressions;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Price intelligence for shopping items — pure local logic, no network.
/// The shopping list never carries prices, so this joins it against the price
/// observations stored in the database.
/// </summary>
public class PriceBook
{
    /// <summary>One store's best recent price for the item being looked up.</summary>
    public record Offer(string Store, decimal Price, DateTime Seen, string MatchedItem);

    private readonly List<PriceObservation> _observations;

    /// <summary>
    /// Observations are loaded once here, so prices recorded after construction are not seen until
    /// a new PriceBook is built.
    /// </summary>
    public PriceBook(Db db) => _observations = db.GetPriceObservations();

    /// <summary>
    /// Offers for a shopping item, cheapest first — at most one per store, and
    /// stale only if nothing fresher exists. An item matches an observation when
    /// its normalized words all appear there, e.g. "Eggs" matches
    /// "Eggs, Large Cage Free 12Ct Publix".
    /// </summary>
    public List<Offer> OffersFor(string shoppingItem)
    {
        string query = Normalize(shoppingItem);
        // An item made only of size tokens, digits or punctuation normalizes to empty and gets no
        // offers rather than matching every observation.
        if (query.Length == 0) return new List<Offer>();
        string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _observations
            .Where(o =>
            {
                string item = Normalize(o.Item);
                // Any one test is enough: all query words present, the whole query present, or the
                // observation contained in the query, e.g. "EGGS LARGE" still matches an
                // observation normalized to "EGGS".
                return words.All(item.Contains) || item.Contains(query)
                    || (item.Length > 0 && query.Contains(item));
            })
            .GroupBy(o => o.Store)
            .Select(g =>
            {
                // Newest date wins outright; price only breaks ties within the same day and time,
                // so an older cheaper price never beats a fresher one.
                PriceObservation best = g.OrderByDescending(o => o.Seen).ThenBy(o => o.Price).First();
                return new Offer(g.Key, best.Price, best.Seen, best.Item);
            })
            .OrderBy(o => o.Price)
            .ToList();
    }

    /// <summary>The cheapest recent offer, or null when nothing has been priced.</summary>
    public Offer? Cheapest(string shoppingItem) => OffersFor(shoppingItem).FirstOrDefault();

    private static string Normalize(string s)
    {
        string t = s.ToUpperInvariant();
        // Strip size/count tokens — they differ by source and would only hurt the match.
        t = Regex.Replace(t, @"\b\d+(\.\d+)?\s*(OZ|LB|LBS|CT|PK|GAL|QT|ML|L|G|KG)\b", " ");
        // Leftover digits and punctuation become spaces, so "12-PACK" turns into "PACK".
        t = Regex.Replace(t, @"[^A-Z ]", " ");
        return Regex.Replace(t, @"\s+", " ").Trim();
    }
}
