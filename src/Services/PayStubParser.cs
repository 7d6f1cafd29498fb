using System.Globalization;
using System.Text.RegularExpressions;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Reads a pay stub or bank statement out of the text the OCR produced and turns it into an <see cref="Income"/>.
///
/// Regex, and deliberately nothing cleverer. Every stub differs, but the numbers that matter on one carry a label beside them
/// (GROSS, NET, FEDERAL...), so a labelled number is found on the same line as its label.
/// </summary>
public static class PayStubParser
{
    /// <summary>
    /// A number only counts as money with exactly two decimals, written either with comma grouping
    /// (1,234.56) or as up to seven plain digits (1234.56). A bare integer is never an amount.
    /// </summary>
    private static readonly Regex MoneyRx = new(@"\$?\s*(\d{1,3}(?:,\d{3})+|\d{1,7})\.(\d{2})\b", RegexOptions.Compiled);
    private static readonly Regex DateRx = new(@"\b(\d{1,2})[\/\-.](\d{1,2})[\/\-.](\d{2,4})\b", RegexOptions.Compiled);
    private static readonly Regex TimeRx = new(@"\b(\d{1,2}):(\d{2})\s*([AP]M)?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly (string Field, Regex Pattern)[] FieldPatterns =
    {
        ("Gross", new Regex(@"\b(GROSS\s*(PAY|EARNINGS|WAGES)?|TOTAL\s*EARNINGS)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)),
        ("Net", new Regex(@"\b(NET\s*(PAY|CHECK|AMOUNT)|TAKE\s*HOME|CHECK\s*AMOUNT|THIS\s*CHECK)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)),
        ("Fed", new Regex(@"\b(FED(ERAL)?\s*(INCOME|WITHHOLDING|W/?H|TAX)|FIT\b|FED\s*W)", RegexOptions.IgnoreCase | RegexOptions.Compiled)),
        ("State", new Regex(@"\b(STATE\s*(INCOME|TAX|W/?H)|SIT\b|ST\s*TAX)", RegexOptions.IgnoreCase | RegexOptions.Compiled)),
        ("SS", new Regex(@"\b(SOC(IAL)?\s*SEC(URITY)?|OASDI|SS\s*TAX|FICA\s*SS)", RegexOptions.IgnoreCase | RegexOptions.Compiled)),
        ("Med", new Regex(@"\b(MEDICARE|FICA\s*MED|MED\s*TAX)", RegexOptions.IgnoreCase | RegexOptions.Compiled)),
        ("Other", new Regex(@"\b(LOCAL\s*TAX|CITY\s*TAX|SDI|SUI|DISABILITY)", RegexOptions.IgnoreCase | RegexOptions.Compiled)),
    };

    public static Income Parse(string rawText, string docType)
    {
        var lines = rawText.Replace("\r", "").Split('\n')
                           .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var income = new Income { RawText = rawText, DocType = docType };

        // Labelled amounts first, keeping the first occurrence of each field. "YTD" / year-to-date lines describe the year so far,
        // not this cheque, and are excluded explicitly so they never overwrite the per-period value.
        var fields = new Dictionary<string, decimal>();
        foreach (var line in lines)
        {
            foreach (var (field, pat) in FieldPatterns)
            {
                // The first labelled amount for each field wins. A label line with no money amount
                // on it is passed over, so a later line with the same label can still fill that
                // field.
                if (fields.ContainsKey(field) || !pat.IsMatch(line)) continue;
                // This only drops lines that begin with YTD; a line with YTD later in the text can
                // still be picked up.
                if (Regex.IsMatch(line, @"^\s*(YTD|YEAR\s*TO\s*DATE)", RegexOptions.IgnoreCase)) continue;
                var m = MoneyRx.Match(line);
                if (m.Success) fields[field] = ParseMoney(m);
            }
        }

        income.Gross = fields.TryGetValue("Gross", out var g) ? g : null;
        // Net defaults to 0 rather than null, because 0 is what triggers the two fallbacks below.
        income.Net = fields.TryGetValue("Net", out var n) ? n : 0m;
        income.TaxFederal = fields.TryGetValue("Fed", out var fed) ? fed : null;
        income.TaxState = fields.TryGetValue("State", out var state) ? state : null;
        income.TaxSocialSecurity = fields.TryGetValue("SS", out var ss) ? ss : null;
        income.TaxMedicare = fields.TryGetValue("Med", out var med) ? med : null;
        income.TaxOther = fields.TryGetValue("Other", out var other) ? other : null;

        // No labelled net - derive it from gross less the taxes when gross exists.
        if (income.Net == 0m && income.Gross != null) income.Net = Math.Max(0m, income.Gross.Value - income.TaxTotal);

        // Still nothing: fall back to the largest amount on the page.
        if (income.Net == 0m)
            income.Net = lines.SelectMany(l => MoneyRx.Matches(l).Select(ParseMoney)).DefaultIfEmpty(0m).Max();

        // The first valid date on the stub, plus a time if one follows it.
        var best = DateTime.Today;
        var found = false;
        foreach (var line in lines)
        {
            var dm = DateRx.Match(line);
            if (dm.Success && !found)
            {
                var mo = int.Parse(dm.Groups[1].Value); var da = int.Parse(dm.Groups[2].Value); var yr = int.Parse(dm.Groups[3].Value);
                // Two-digit years are read as 20xx. The date is read month first, so 03/04/2024
                // becomes March 4.
                if (yr < 100) yr += 2000;
                if (yr is >= 2000 and <= 2100 && mo is >= 1 and <= 12 && da is >= 1 and <= 31)
                {
                    // Day 31 passes the range check but can still be invalid for the month, for
                    // example 2/31. The constructor throws, and the loop moves on to the next
                    // date.
                    try { best = new DateTime(yr, mo, da); found = true; } catch { }
                }
            }
            var tm = TimeRx.Match(line);
            // The time may sit on the same line as the date or on a later one. The first time
            // found after the date ends the search, even if that time is invalid.
            if (found && tm.Success)
            {
                var h = int.Parse(tm.Groups[1].Value); var mi = int.Parse(tm.Groups[2].Value);
                // 12 AM is kept as hour 12, not 0.
                if (tm.Groups[3].Value.ToUpperInvariant() == "PM" && h < 12) h += 12;
                if (h >= 24 || mi >= 60) break;
                best = best.Date + new TimeSpan(h, mi, 0); break;
            }
        }
        income.ReceivedAt = best;

        // Top-of-stub lines are usually the employer/payer; skip ones carrying an amount, a date or an obvious field label.
        foreach (var line in lines.Take(6))
        {
            var up = line.ToUpperInvariant();
            if (MoneyRx.IsMatch(line) || DateRx.IsMatch(line)) continue;
            if (SourceNoise.Any(up.Contains)) continue;
            var cleaned = Regex.Replace(line, @"[^A-Za-z0-9&'\-,. ]", "").Trim();
            if (Regex.IsMatch(cleaned, @"[A-Za-z]{3,}")) { income.Source = cleaned; break; }
        }
        return income;
    }

    private static readonly string[] SourceNoise = { "PAY", "EARNINGS", "STATEMENT", "PERIOD", "CHECK", "DATE", "EMPLOYEE", "DEPOSIT", "ADVICE", "STUB", "PAYROLL", "VOUCHER" };

    private static decimal ParseMoney(Match m) => decimal.Parse(m.Groups[1].Value.Replace(",", "") + "." + m.Groups[2].Value, CultureInfo.InvariantCulture);
}
