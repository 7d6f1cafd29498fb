using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CynoVo.Services.Import;

/// <summary>Detecting the header of a bank statement and reading its rows. Offline and deterministic.</summary>
public static class StatementReader
{
    // Header words a statement export uses. Matched whole-cell first, then as a substring.
    private static readonly string[] DateKeys =
    {
        "date", "transaction date", "trans date", "posted", "post date", "posting date",
        "date posted", "activity date", "value date", "effective date", "completed date",
        "booking date", "run date", "settlement date", "trade date", "when"
    };

    private static readonly string[] DescriptionKeys =
    {
        "description", "details", "detail", "memo", "name", "merchant", "payee", "transaction",
        "narrative", "particulars", "reference", "note", "notes", "original description",
        "transaction description", "merchant name", "payee name", "vendor", "title", "what"
    };

    private static readonly string[] AmountKeys =
    {
        "amount", "transaction amount", "amount (usd)", "value", "total", "sum", "net amount", "amount ($)",
        "gross amount"
    };

    private static readonly string[] DebitKeys =
    {
        "debit", "debits", "withdrawal", "withdrawals", "money out", "paid out", "outflow",
        "charge", "charges", "spent", "debit amount", "withdrawal amount", "payment"
    };

    private static readonly string[] CreditKeys =
    {
        "credit", "credits", "deposit", "deposits", "money in", "paid in", "inflow",
        "credit amount", "deposit amount", "received"
    };

    private static readonly string[] TypeKeys =
    {
        "type", "transaction type", "trans type", "dr/cr", "debit/credit", "direction", "indicator",
        "cr/dr", "trans code", "activity", "kind"
    };

    private static readonly string[] CategoryKeys =
    {
        "category", "categories", "class", "classification"
    };

    private static readonly string[] BalanceKeys =
    {
        "balance", "running balance", "ending balance", "balance ($)"
    };

    // How a Type cell reads when a statement signs the money by the Type column instead —
    // e.g. "Debit" + 42.10, or "CR" + 1500.
    private static readonly Regex DebitWords = new(
        @"^\s*(d|dr|debit|withdrawal|withdraw|purchase|payment|charge|sale|fee|out|w/?d)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex CreditWords = new(
        @"^\s*(c|cr|credit|deposit|refund|reversal|interest|in|payment received)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Find the header row by scoring the first rows against known header words.</summary>
    public static ColumnMap DetectColumns(TableData table)
    {
        int bestRow = -1, bestScore = 0;
        List<string> best = new();

        // Only the first 30 rows are scored, so a header placed lower than that is not found.
        int limit = Math.Min(table.Rows.Count, 30); // a real header is never farther down
        for (int r = 0; r < limit; r++)
        {
            List<string> cells = table.Rows[r].Select(Norm).ToList();
            int score = 0;
            // Date and amount score 3 and description, debit and credit score 2. Category is not
            // scored; it is only looked up once the header row is chosen.
            if (Find(cells, DateKeys) >= 0) score += 3;
            if (Find(cells, DescriptionKeys) >= 0) score += 2;
            if (Find(cells, AmountKeys) >= 0) score += 3;
            if (Find(cells, DebitKeys) >= 0) score += 2;
            if (Find(cells, CreditKeys) >= 0) score += 2;
            if (Find(cells, TypeKeys) >= 0) score += 1;
            if (Find(cells, BalanceKeys) >= 0) score += 1;
            // The comparison is strictly greater, so the earliest row with the top score wins a
            // tie.
            if (score > bestScore) { bestScore = score; bestRow = r; best = cells; }
        }

        // A score of at least 5 needs two strong hits, e.g. date (3) plus description (2). A bare
        // "amount" (3) is not enough on its own.
        if (bestRow < 0 || bestScore < 5) return new ColumnMap();

        // One combined indicator column ("debit/credit") is a type column, not a debit and a credit column.
        int debitColumn = Find(best, DebitKeys), creditColumn = Find(best, CreditKeys);
        if (debitColumn == creditColumn) { debitColumn = -1; creditColumn = -1; }

        var map = new ColumnMap
        {
            HeaderRow = bestRow,
            Date = Find(best, DateKeys),
            Description = Find(best, DescriptionKeys),
            Amount = Find(best, AmountKeys),
            Debit = debitColumn,
            Credit = creditColumn,
            Type = Find(best, TypeKeys),
            Category = Find(best, CategoryKeys),
            Balance = Find(best, BalanceKeys)
        };
        map.Convention = DecideConvention(table, map);
        return map;
    }

    /// <summary>
    /// Decides how a row's direction is read: from debit/credit columns, from the sign of the
    /// amount, from a type column, or not at all.
    /// </summary>
    private static AmountConvention DecideConvention(TableData table, ColumnMap map)
    {
        // With a debit or credit column present, the columns win when both exist or when there is
        // no amount column. A lone debit or credit column next to an amount column falls through
        // to the sign check.
        if (map.Debit >= 0 || map.Credit >= 0)
        {
            if (map.Debit >= 0 && map.Credit >= 0) return AmountConvention.DebitCreditColumns;
            if (map.Amount < 0) return AmountConvention.DebitCreditColumns;
        }

        // A single column: does it already carry sign? Check a sample of real values.
        bool hasNegative = false;
        // Stops after 200 parsed values or at the first negative one. Blank cells and cells that
        // don't parse as money don't count toward the 200.
        for (int r = map.HeaderRow + 1, checkedRows = 0; r < table.Rows.Count && checkedRows < 200; r++)
        {
            string cell = table.Cell(r, map.Amount);
            if (cell.Length == 0) continue;
            decimal? v = ParseMoney(cell);
            if (v is null) continue;
            checkedRows++;
            if (v < 0) { hasNegative = true; break; }
        }

        // One negative value in the sample is enough to treat the whole column as signed.
        // Otherwise a type column is preferred, and failing that the direction is ambiguous.
        if (hasNegative) return AmountConvention.SignedAmount;
        if (map.Type >= 0) return AmountConvention.TypeColumn;
        return AmountConvention.Ambiguous;
    }

    /// <summary>Turn a detected table into reviewable rows, reporting the ones that don't fit.</summary>
    public static StatementRead Read(TableData table, ColumnMap map, string accountKey = "")
    {
        var parsed = new List<ParsedRow>();
        var rejected = new List<RejectedRow>();
        var seenKeys = new Dictionary<string, int>();

        if (!map.IsUsable)
            return new StatementRead(map, parsed, rejected);

        for (int r = map.HeaderRow + 1; r < table.Rows.Count; r++)
        {
            List<string> cells = table.Rows[r];
            if (cells.All(c => c.Trim().Length == 0)) continue;

            string preview = string.Join(" | ", cells);
            string dateText = table.Cell(r, map.Date);
            string description = Clean(table.Cell(r, map.Description));

            // Footers, running balances and stray totals have no date — skip quietly.
            if (dateText.Length == 0) continue;

            DateTime? date = ParseDate(dateText);
            if (date is null)
            {
                // Row numbers in rejections are 1-based, while r is 0-based.
                rejected.Add(new RejectedRow(r + 1, $"Couldn't read \"{Shorten(dateText)}\" as a date.", preview));
                continue;
            }

            (decimal? amount, double confidence, string note) = ReadAmount(table, r, map, description);
            if (amount is null)
            {
                rejected.Add(new RejectedRow(r + 1, "No amount on this row.", preview));
                continue;
            }
            // Zero amounts are rejected, not kept. This also covers a signed column that holds
            // "0.00".
            if (amount == 0)
            {
                rejected.Add(new RejectedRow(r + 1, "Amount is zero.", preview));
                continue;
            }

            if (description.Length == 0) description = "(no description)";

            // Identical rows on the same day ("two coffees, same price") must both survive,
            // so the ordinal is part of the source key rather than an afterthought.
            string baseKey = $"{accountKey}|{date:yyyy-MM-dd}|{amount}|{Norm(description)}";
            seenKeys.TryGetValue(baseKey, out int ordinal);
            seenKeys[baseKey] = ordinal + 1;
            string sourceKey = "file:" + Hash($"{baseKey}#{ordinal}");

            parsed.Add(new ParsedRow(
                PostedAt: date.Value,
                Description: description,
                Amount: amount.Value,
                Category: map.Category >= 0 ? Clean(table.Cell(r, map.Category)) : "",
                SourceRef: sourceKey,
                DirectionConfidence: confidence,
                DirectionReason: note));
        }

        return new StatementRead(map, parsed, rejected);
    }

    /// <summary>The signed amount of one row, and how much to trust it.</summary>
    private static (decimal? Amount, double Confidence, string Note) ReadAmount(
        TableData table, int row, ColumnMap map, string description)
    {
        switch (map.Convention)
        {
            case AmountConvention.DebitCreditColumns:
            {
                decimal? debit = map.Debit < 0 ? null : ParseMoney(table.Cell(row, map.Debit));
                decimal? credit = map.Credit < 0 ? null : ParseMoney(table.Cell(row, map.Credit));
                // Debit is checked before credit, so a row with both filled in counts as money
                // out. The sign written in either cell is dropped; the column alone sets the
                // direction.
                if (debit is { } d && d != 0)
                    return (-Math.Abs(d), 0.97, "In the debit column, so money out.");
                if (credit is { } c && c != 0)
                    return (Math.Abs(c), 0.97, "In the credit column, so money in.");
                decimal? single = map.Amount < 0 ? null : ParseMoney(table.Cell(row, map.Amount));
                // The fallback keeps whatever sign the amount cell carries. This gives lower
                // confidence because no column confirmed it.
                if (single is { } s && s != 0)
                    return (s, 0.7, "Taken from the amount column; neither debit nor credit was filled in.");
                return (null, 0, "");
            }

            case AmountConvention.SignedAmount:
            {
                decimal? v = ParseMoney(table.Cell(row, map.Amount));
                if (v is null) return (null, 0, "");
                return (v.Value, 0.95, v < 0 ? "The amount is negative, so money out." : "The amount is positive, so money in.");
            }

            case AmountConvention.TypeColumn:
            {
                decimal? magnitude = ParseMoney(table.Cell(row, map.Amount));
                if (magnitude is null) return (null, 0, "");
                string type = table.Cell(row, map.Type);
                // The credit pattern is tried first, so "payment received" is read as money in
                // even though it also starts with the debit word "payment".
                if (CreditWords.IsMatch(type))
                    return (Math.Abs(magnitude.Value), 0.93, $"The type column says “{Shorten(type, 40)}”, so money in.");
                if (DebitWords.IsMatch(type))
                    return (-Math.Abs(magnitude.Value), 0.93, $"The type column says “{Shorten(type, 40)}”, so money out.");
                return Guess(magnitude.Value, description, $"The type column says “{Shorten(type, 40)}”, which doesn't clearly mean in or out.");
            }

            default:
            {
                decimal? magnitude = ParseMoney(table.Cell(row, map.Amount));
                if (magnitude is null) return (null, 0, "");
                return Guess(magnitude.Value, description,
                    "The file gives no direction — every amount is positive and there is no debit/credit column.");
            }
        }
    }

    /// <summary>
    /// With no sign and no second column there is nothing reliable to read. Assume money out,
    /// since nearly every line of a spending statement is a purchase — and let the user fix it.
    /// </summary>
    private static (decimal?, double, string) Guess(decimal value, string description, string why)
    {
        // Matching is whole-word and case-insensitive against the description. Only the sign is
        // guessed, and both outcomes stay below 0.6 confidence so they are flagged for review.
        bool looksLikeInflow = Regex.IsMatch(description,
            @"\b(payroll|salary|wages|paycheck|direct\s*dep(osit)?|dividend|interest|refund|rebate|reimburse\w*|deposit|transfer\s+in|received|invoice\s+paid|payout)\b",
            RegexOptions.IgnoreCase);

        return looksLikeInflow
            ? (Math.Abs(value), 0.55, $"{why} “{Shorten(description, 40)}” reads like money coming in — check this.")
            : (-Math.Abs(value), 0.45, $"{why} Assumed money out, which is what most statement rows are — check this.");
    }

    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd", "yyyy/MM/dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss",
        "MM/dd/yyyy", "M/d/yyyy", "MM-dd-yyyy", "M-d-yyyy", "MM/dd/yy", "M/d/yy",
        "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "d.M.yyyy",
        "dd MMM yyyy", "d MMM yyyy", "dd-MMM-yyyy", "d-MMM-yyyy",
        "MMM d, yyyy", "MMM dd, yyyy", "yyyyMMdd", "MMM d yyyy", "d MMMM yyyy", "MMMM d, yyyy"
    };

    public static DateTime? ParseDate(string text)
    {
        text = (text ?? "").Trim().Trim('"', '\'');
        if (text.Length == 0) return null;

        // Formats are tried in order, so month-first wins for ambiguous dates. "03/04/2024" reads
        // as March 4, and the day-first formats only catch cases like "25/04/2024".
        foreach (string fmt in DateFormats)
            if (DateTime.TryParseExact(text, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                return dt;

        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime loose))
            return loose;

        // Unix epoch seconds show up in some API exports too.
        if (long.TryParse(text, out long seconds) && seconds > 946_684_800L && seconds < 4_102_444_800L)
            return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;

        return null;
    }

    /// <summary>Handles the formats real statements use for money.</summary>
    public static decimal? ParseMoney(string text)
    {
        text = (text ?? "").Trim().Trim('"');
        if (text.Length == 0) return null;

        // Parentheses, a trailing minus and a DR suffix all reuse this one flag to mean
        // "negative". "(42.10)", "42.10-" and "42.10DR" all come out as -42.10.
        bool parentheses = text.StartsWith('(') && text.EndsWith(')');
        if (parentheses) text = text[1..^1];

        // Trailing sign convention used by some banks: "42.10-" or "100.00-"
        bool trailingMinus = text.EndsWith("-", StringComparison.Ordinal);
        if (trailingMinus) { parentheses = true; text = text[..^1]; }

        // A trailing DR/CR marker: "250.00DR" or "1,000.00 CR". DR is money out.
        Match drCr = Regex.Match(text, @"\s*(DR|CR)\s*$", RegexOptions.IgnoreCase);
        if (drCr.Success)
        {
            if (drCr.Groups[1].Value.Equals("DR", StringComparison.OrdinalIgnoreCase)) parentheses = true;
            text = text[..drCr.Index];
        }

        // Currency symbols, codes and spaces — but keep both separators and the leading minus.
        text = Regex.Replace(text, @"[^\d,.\-+]", "").Trim();
        if (text.Length == 0) return null;

        // A leading minus flips the flag rather than setting it. "-(42.10)" therefore ends up
        // positive, and "-42.10DR" does too.
        if (text.StartsWith('-')) { parentheses = !parentheses; text = text[1..]; }
        text = text.TrimStart('+');

        text = NormalizeSeparators(text);

        if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v))
            return null;

        // A value with no negative marker keeps its parsed sign, which is positive at this point.
        return parentheses ? -Math.Abs(v) : v;
    }

    /// <summary>
    /// Decides which separator is the decimal point when both are present ("1,234.56" vs
    /// "1.234,56"), and strips the other. Only commas with exactly three trailing digits and no
    /// dot look like thousands separators; "12,3" does not.
    /// </summary>
    private static string NormalizeSeparators(string text)
    {
        int lastComma = text.LastIndexOf(',');
        int lastDot = text.LastIndexOf('.');

        if (lastComma < 0) return text.Replace(",", "");
        if (lastDot < 0)
        {
            // With a comma and no dot, exactly three digits after the last comma means thousands.
            // "1,234" gives 1234, while "12,5" and "12,50" give 12.5 and 12.50.
            int tail = text.Length - lastComma - 1;
            bool thousands = tail == 3 && text.Count(c => c == ',') >= 1 && text.Length - 1 != lastComma;
            return thousands ? text.Replace(",", "") : text.Replace(',', '.');
        }
        // Whichever separator comes last is taken as the decimal point.
        return lastComma > lastDot
            ? text.Replace(".", "").Replace(',', '.')  // 1.234,56 → 1234.56
            : text.Replace(",", "");                   // 1,234.56 → 1234.56
    }

    // ---------------------------------------------------------------- helpers

    private static int Find(List<string> cells, string[] keys)
    {
        // Whole-cell matches are tried across every cell first. An exact "date" column then beats
        // an earlier cell like "update notes" that only contains a key.
        for (int i = 0; i < cells.Count; i++)
            if (keys.Contains(cells[i])) return i;

        // Substring pass: "transaction date (est.)" still means date.
        for (int i = 0; i < cells.Count; i++)
            if (cells[i].Length > 2 && keys.Any(k => k.Length > 3 && cells[i].Contains(k, StringComparison.Ordinal)))
                return i;

        return -1;
    }

    private static string Norm(string s) =>
        Regex.Replace((s ?? "").Trim().Trim('"').ToLowerInvariant(), @"\s+", " ");

    private static string Clean(string s) =>
        Regex.Replace((s ?? "").Trim().Trim('"'), @"\s+", " ");

    private static string Shorten(string s, int max = 40)
    {
        s = (s ?? "").Trim();
        // The result is cut to max-1 characters plus an ellipsis, so it never exceeds max.
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }

    private static string Hash(string input) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)))[..24].ToLowerInvariant();
}
