using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CynoVo.Data;

namespace CynoVo.Services.Watchdog;

/// <summary>
/// What the Watchdog is allowed to send. Built as an allowlist: the payload
/// has a small, fixed shape and the code below can only put things into it.
///
/// The fields it may contain: a salted item key, the chain name, a
/// three-digit ZIP and a state, the purchase date (optionally the hour), and
/// the item itself — a scrubbed name, a quantity, a size, and the price.
/// </summary>
public static class WatchdogDeidentifier
{
    // ordered longest first so "FL OZ" is not read as "OZ" with a stray "FL"
    private static readonly Regex Size = new(
        @"(?<![\d/])(\d+(?:\.\d+)?(?:/\d+)?)\s*(FL\.?\s?OZ|OZ|LBS?|CT|PK|PACK|GAL|QT|PT|ML|KG|G|L)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Whole words only; any line naming a pharmacy term anywhere is withheld.
    /// </summary>
    private static readonly Regex Health = new(
        @"\b(RX|RX#|PRESCRIPTION|PHARMACY|PHARM|COPAY|CO-PAY|REFILL)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Word boundaries keep "COFFEE" from matching FEE, but a product whose name holds one of these
    /// words is withheld.
    /// </summary>
    private static readonly Regex NotAnItem = new(
        @"\b(SUB\s*TOTAL|SUBTOTAL|TOTAL|TAX|CHANGE|CASH|TENDER(ED)?|VISA|MASTERCARD|MASTER CARD|AMEX|DISCOVER|DEBIT|CREDIT|BALANCE|COUPON|DISCOUNT|SAVINGS|YOU SAVED|MEMBERSHIP|MEMBER ID|MEMBER #|LOYALTY|REWARDS?|POINTS|GIFT\s*CARD|REFUND|RETURN|VOID|DEPOSIT|BOTTLE DEP|CASHBACK|CASH BACK|TIP|GRATUITY|FEE|SURCHARGE|DONATION|ROUND\s*UP)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Every line of a receipt, either ready to send or with the reason it
    /// stays on the member's side.
    /// </summary>
    public static IReadOnlyList<WatchdogPrepared> Prepare(WatchdogReceipt receipt, WatchdogArea area, string lineSalt)
    {
        if (!area.IsValid)
            throw new ArgumentException("The member's area is not a three-digit ZIP and a US state.", nameof(area));
        if (string.IsNullOrWhiteSpace(lineSalt))
            throw new ArgumentException("No line salt: join the program first.", nameof(lineSalt));

        // Chain, date, hour and state are computed once because every line of the receipt shares
        // them.
        var chain = ChainOf(receipt.Store);
        var boughtOn = receipt.PurchasedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Only an exact midnight counts as "no time", so a date-only purchase sends no hour, and
        // so does a real purchase at 00:00:00.
        int? boughtHour = receipt.PurchasedAt.TimeOfDay != TimeSpan.Zero ? receipt.PurchasedAt.Hour : null;
        var state = area.State.ToUpperInvariant();

        var prepared = new List<WatchdogPrepared>(receipt.Items.Count);
        foreach (var item in receipt.Items)
        {
            // Withholding is decided on the raw name; the scrubbed text comes back only when the
            // line may go.
            var why = WithholdReason(item, out var text, out var qty, out var unitPrice);
            if (why is not null)
            {
                // A withheld line keeps its item id and a null Line, so every input item yields
                // exactly one result.
                prepared.Add(new WatchdogPrepared(item.Uuid, null, why));
                continue;
            }

            // Size is read from the original name, not the scrubbed text, so both can disagree.
            var (sizeValue, sizeUnit) = SizeOf(item.Name);
            prepared.Add(new WatchdogPrepared(item.Uuid, new WatchdogLine
            {
                LineKey = LineKey(lineSalt, item.Uuid),
                Chain = chain,
                StoreOsm = null,
                Zip3 = area.Zip3,
                State = state,
                BoughtOn = boughtOn,
                BoughtHour = boughtHour,
                ItemText = text,
                Qty = qty,
                SizeValue = sizeValue,
                SizeUnit = sizeUnit,
                UnitPrice = unitPrice,
                ListPrice = null,
                OnSale = false,
            }, null));
        }

        return prepared;
    }

    /// <summary>
    /// The store's chain, matched on whole words against the catalog's aliases.
    /// </summary>
    public static string? ChainOf(string? store)
    {
        // Padded so "RITE AID" matches inside "RITE AID #2384" and " CVS" never
        // matches "CVSRX".
        var padded = " " + Regex.Replace((store ?? "").ToLowerInvariant().Replace("’", "'"), @"[^a-z0-9'&\-*]+", " ") + " ";
        // Catalog order decides: the first chain with a matching alias wins.
        foreach (var chain in StoreCatalog.Chains)
        {
            foreach (var alias in chain.Aliases)
            {
                // Aliases under three characters are never tried.
                if (alias.Length < 3) continue;
                // The padded text is lowercased and compared ordinally, so only lowercase aliases
                // can match.
                if (padded.Contains(" " + alias + " ", StringComparison.Ordinal)) return chain.Name;
            }
        }

        // A store the catalog does not carry.
        return null;
    }

    /// <summary>
    /// Why a line must stay on the member's side, or null if it is clear to go.
    ///
    /// Deliberately conservative on pharmacy merchandise — an ibuprofen bottle
    /// withheld is a retailer we learn nothing from, while an opaque
    /// prescription line could be anybody's condition.
    /// </summary>
    private static string? WithholdReason(WatchdogItem item, out string text, out decimal qty, out decimal unitPrice)
    {
        // The out values must be set before any early return.
        text = ""; qty = 0; unitPrice = 0;

        // Health is tested before NotAnItem, so a copay line reports as pharmacy.
        if (item.HasChildren) return "split into sub-lines";
        if (Health.IsMatch(item.Name)) return "pharmacy or prescription";
        if (NotAnItem.IsMatch(item.Name)) return "not a product line";
        if (item.LineTotal <= 0) return "no positive price";

        text = Scrub(item.Name);
        // Fewer than two letters left after scrubbing counts as unreadable.
        if (Regex.Matches(text, "[A-Za-z]").Count < 2) return "no readable item name";

        // A zero or negative quantity is taken as 1.
        qty = item.Quantity > 0 ? item.Quantity : 1m;
        if (qty > 1000) return "quantity out of range";
        // For example 1.23456 becomes 1.235.
        qty = Math.Round(qty, 3, MidpointRounding.AwayFromZero);

        // A positive stated unit price wins; otherwise 5.00 over quantity 3 gives 1.6667, rounded
        // to 1.67.
        var per = item.UnitPrice is { } u && u > 0 ? u : item.LineTotal / qty;
        unitPrice = Math.Round(per, 2, MidpointRounding.AwayFromZero);
        // Rounding can bring a tiny price to 0.00, which is refused here.
        if (unitPrice <= 0 || unitPrice > 100_000m) return "price out of range";

        return null;
    }

    /// <summary>
    /// Deletes email addresses, "#" numbers and long runs of digits from an
    /// item name, and caps it at 120 characters.
    /// </summary>
    public static string Scrub(string? name)
    {
        var s = name ?? "";
        // Emails go first so their digits are not half-removed by the later patterns.
        s = Regex.Replace(s, @"[^\s@]+@[^\s@]+\.[^\s@]+", " ");
        s = Regex.Replace(s, @"#\s*\d+", " ");
        // Seven or more digits, each optionally followed by one space or hyphen: "555-123-4567"
        // goes, a six-digit code stays.
        s = Regex.Replace(s, @"(?:\d[\s\-]?){7,}", " ");
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // The trim after cutting can leave fewer than 120 characters.
        return s.Length > 120 ? s[..120].TrimEnd() : s;
    }

    /// <summary>
    /// Net contents carried in the name itself ("WHOLE MILK 1/2 GAL",
    /// "EQ CALCIUM 500MG 50 CT"). Nothing is converted; the unit is
    /// normalised and an unrecognised one is left out.
    /// </summary>
    public static (decimal? value, string? unit) SizeOf(string? name)
    {
        // Only the first size in the name is read.
        var m = Size.Match(name ?? "");
        if (!m.Success) return (null, null);

        var num = m.Groups[1].Value;
        var slash = num.IndexOf('/');
        decimal v;
        if (slash >= 0)
        {
            if (!decimal.TryParse(num[..slash], NumberStyles.Number, CultureInfo.InvariantCulture, out var n)
                || !decimal.TryParse(num[(slash + 1)..], NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                || d == 0) return (null, null);
            v = n / d;
        }
        else if (!decimal.TryParse(num, NumberStyles.Number, CultureInfo.InvariantCulture, out v)) return (null, null);
        if (v <= 0 || v > 100_000m) return (null, null);

        // Spaces and dots are dropped so "FL. OZ" and "fl oz" both become FLOZ.
        var unit = Regex.Replace(m.Groups[2].Value.ToUpperInvariant(), @"[\s\.]", "") switch
        {
            "FLOZ" => "floz",
            "OZ" => "oz",
            "LB" or "LBS" => "lb",
            "PACK" or "CT" or "PK" => "ct",
            "GAL" => "gal",
            "QT" => "qt",
            "PT" => "pt",
            "ML" => "ml",
            "KG" => "kg",
            "G" => "g",
            "L" => "l",
            _ => null,
        };

        return unit is null ? (null, null) : (v, unit);
    }

    /// <summary>
    /// HMAC-SHA256 of the item id under the machine's line salt, as lowercase hex.
    /// </summary>
    public static string LineKey(string lineSalt, string itemUuid)
        => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(lineSalt), Encoding.UTF8.GetBytes(itemUuid))).ToLowerInvariant();
}
