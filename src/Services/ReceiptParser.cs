using System.Globalization;
using System.Text.RegularExpressions;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Reads a receipt out of the text the OCR produced: the store, when, the line items, and the
/// subtotal, tax and total, plus how it was paid.
///
/// Regex, as with pay stubs: the figures that matter carry a label (TOTAL, TAX, SUBTOTAL) on
/// their line, and an item is a line of words that ends in an amount above those figures.
/// </summary>
public static class ReceiptParser
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled;

    // An amount at the end of a line, perhaps followed by a tax flag such as "T", "N" or "F".
    private static readonly Regex TrailingMoneyRx = new(@"(?<neg>-)?\$?\s*(?<amount>\d{1,3}(?:,\d{3})*\.\d{2}|\d+\.\d{2})(?<neg2>-)?(?:\s+[A-Z]{1,2})?\s*$", Options);
    private static readonly Regex DateRx = new(@"\b(\d{1,2})[/\-.](\d{1,2})[/\-.](\d{2,4})\b", Options);
    private static readonly Regex TimeRx = new(@"\b(\d{1,2}):(\d{2})(?::\d{2})?\s*([AP]M)?\b", Options);
    private static readonly Regex QuantityRx = new(@"^(?<q>\d+(?:\.\d+)?)\s*(?:@|x|×)\s*\$?(?<each>\d+\.\d{2})\b", Options);
    private static readonly Regex LeadingQuantityRx = new(@"^(?<q>\d{1,3})\s*(?:x|×)?\s+(?=[A-Za-z])", Options);

    private static readonly Regex SubtotalRx = new(@"\bSUB\s*-?\s*TOTAL\b", Options);
    private static readonly Regex TaxRx = new(@"\b(SALES\s+)?TAX\b|\bHST\b|\bGST\b|\bVAT\b", Options);
    private static readonly Regex TotalRx = new(@"\b(GRAND\s+)?TOTAL\b|\bAMOUNT\s+DUE\b|\bBALANCE\s+DUE\b", Options);
    private static readonly Regex CardRx = new(@"\b(VISA|MASTERCARD|MASTER\s*CARD|MC|AMEX|AMERICAN\s+EXPRESS|DISCOVER|DEBIT|CREDIT)\b", Options);
    private static readonly Regex Last4Rx = new(@"(?:[X*•#]{2,}[\s\-]*|ending\s+(?:in\s+)?|acct\s*#?\s*)(?<d>\d{4})\b", Options);

    // Lines that carry an amount but are not something bought.
    private static readonly Regex NotAnItemRx = new(
        @"\b(TOTAL|TAX|CHANGE|CASH|TENDER\w*|VISA|MASTERCARD|AMEX|DISCOVER|DEBIT|CREDIT|BALANCE|PAYMENT|SAVINGS|YOU\s+SAVED|POINTS|REWARDS?|AUTH\w*|APPROV\w*|ITEMS\s+SOLD|CARD)\b", Options);

    private static readonly string[] HeaderNoise =
    {
        "RECEIPT", "WELCOME", "THANK", "STORE #", "STORE#", "TEL", "PHONE", "WWW.", ".COM", "CASHIER", "REGISTER", "OPEN ", "HOURS", "MANAGER",
    };

    public static Receipt Parse(string rawText)
    {
        rawText ??= "";
        var lines = rawText.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var receipt = new Receipt { RawText = rawText };

        // The summary figures: the first labelled amount of each, SUBTOTAL before TOTAL since
        // "SUBTOTAL" also holds the word TOTAL.
        int firstSummary = lines.Count;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (Amount(line) is not { } amount) continue;
            if (SubtotalRx.IsMatch(line))
            {
                receipt.Subtotal ??= amount;
                firstSummary = Math.Min(firstSummary, i);
            }
            else if (TaxRx.IsMatch(line) && !TotalRx.IsMatch(line))
            {
                receipt.Tax ??= amount;
                firstSummary = Math.Min(firstSummary, i);
            }
            else if (TotalRx.IsMatch(line) && !Regex.IsMatch(line, @"\b(SAVINGS|SAVED|DISCOUNT)\b", RegexOptions.IgnoreCase))
            {
                if (receipt.Total == 0m) receipt.Total = amount;
                firstSummary = Math.Min(firstSummary, i);
            }
        }

        // The items: lines above the first summary figure that end in an amount.
        for (var i = 0; i < firstSummary; i++)
        {
            var line = lines[i];
            var money = TrailingMoneyRx.Match(line);
            if (!money.Success || NotAnItemRx.IsMatch(line)) continue;
            var name = line[..money.Index].Trim();
            if (!Regex.IsMatch(name, "[A-Za-z]{2,}")) continue;

            var lineTotal = Amount(line)!.Value;
            var item = new ReceiptItem { LineTotal = lineTotal };

            // "2 @ 1.50" on the line itself, or on the line under the name.
            var each = QuantityRx.Match(name);
            if (each.Success)
            {
                item.Quantity = decimal.Parse(each.Groups["q"].Value, CultureInfo.InvariantCulture);
                item.UnitPrice = decimal.Parse(each.Groups["each"].Value, CultureInfo.InvariantCulture);
                name = name[each.Length..].Trim();
            }
            else if (LeadingQuantityRx.Match(name) is { Success: true } lead && int.Parse(lead.Groups["q"].Value) is > 1 and < 100)
            {
                item.Quantity = int.Parse(lead.Groups["q"].Value);
                item.UnitPrice = Math.Round(lineTotal / item.Quantity, 2);
                name = name[lead.Length..].Trim();
            }

            // Product codes (UPC / PLU) printed before or after the name are not part of it.
            name = Regex.Replace(name, @"^\d{4,}\s+|\s+\d{4,}$", "").Trim();
            if (name.Length == 0) continue;
            item.Name = name;
            item.UnitPrice ??= item.Quantity == 1m ? lineTotal : null;
            item.Category = Categorizer.Categorize(name);
            receipt.Items.Add(item);
        }

        // No TOTAL label: the subtotal plus tax, else the items, else the largest amount.
        if (receipt.Total == 0m)
        {
            receipt.Total = receipt.Subtotal is { } sub ? sub + (receipt.Tax ?? 0m)
                : receipt.Items.Count > 0 ? receipt.Items.Sum(i => i.LineTotal) + (receipt.Tax ?? 0m)
                : lines.Select(Amount).Where(a => a is not null).Select(a => a!.Value).DefaultIfEmpty(0m).Max();
        }

        receipt.PurchasedAt = DateOf(lines);

        var card = lines.Select(l => CardRx.Match(l)).FirstOrDefault(m => m.Success);
        if (card is not null)
        {
            var word = Regex.Replace(card.Value.ToUpperInvariant(), @"\s+", " ");
            receipt.PaymentMethod = word switch
            {
                "MC" or "MASTERCARD" or "MASTER CARD" => "Mastercard",
                "AMEX" or "AMERICAN EXPRESS" => "American Express",
                "VISA" => "Visa",
                _ => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word.ToLowerInvariant()),
            };
        }
        else if (lines.Any(l => Regex.IsMatch(l, @"\bCASH\b", RegexOptions.IgnoreCase)))
        {
            receipt.PaymentMethod = "Cash";
        }
        receipt.CardLast4 = lines.Select(l => Last4Rx.Match(l)).FirstOrDefault(m => m.Success)?.Groups["d"].Value;

        // The store is the first line at the top that reads like a name.
        foreach (var line in lines.Take(5))
        {
            var up = line.ToUpperInvariant();
            if (TrailingMoneyRx.IsMatch(line) || DateRx.IsMatch(line) || HeaderNoise.Any(up.Contains)) continue;
            if (Regex.IsMatch(line, @"^\d+\s+\S") || Regex.IsMatch(line, @"\b[A-Z]{2}\s+\d{5}\b")) continue; // a street or city line
            var cleaned = Regex.Replace(line, @"[^A-Za-z0-9&'\-,. ]", "").Trim();
            if (Regex.IsMatch(cleaned, "[A-Za-z]{3,}")) { receipt.Store = cleaned; break; }
        }
        return receipt;
    }

    private static decimal? Amount(string line)
    {
        var m = TrailingMoneyRx.Match(line);
        if (!m.Success) return null;
        var value = decimal.Parse(m.Groups["amount"].Value.Replace(",", ""), CultureInfo.InvariantCulture);
        return m.Groups["neg"].Success || m.Groups["neg2"].Success ? -value : value;
    }

    /// <summary>The first valid date on the receipt, month first, with a time printed after it; today if none.</summary>
    private static DateTime DateOf(List<string> lines)
    {
        foreach (var line in lines)
        {
            var dm = DateRx.Match(line);
            if (!dm.Success) continue;
            int mo = int.Parse(dm.Groups[1].Value), da = int.Parse(dm.Groups[2].Value), yr = int.Parse(dm.Groups[3].Value);
            if (yr < 100) yr += 2000;
            if (mo is < 1 or > 12 || da is < 1 or > 31 || yr is < 2000 or > 2100 || da > DateTime.DaysInMonth(yr, mo)) continue;
            var date = new DateTime(yr, mo, da);
            var tm = TimeRx.Match(line, dm.Index + dm.Length);
            if (tm.Success)
            {
                int h = int.Parse(tm.Groups[1].Value), mi = int.Parse(tm.Groups[2].Value);
                if (tm.Groups[3].Value.Equals("PM", StringComparison.OrdinalIgnoreCase) && h < 12) h += 12;
                if (h < 24 && mi < 60) date += new TimeSpan(h, mi, 0);
            }
            return date;
        }
        return DateTime.Today;
    }
}
