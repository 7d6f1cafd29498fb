using System.Globalization;
using System.IO;
using System.Text;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Turns a trade-history CSV — the kind Robinhood, Fidelity, Schwab, E*TRADE, TD
/// Ameritrade, Vanguard, Webull, Coinbase, Interactive Brokers, etc. produce — into local
/// asset transactions. A statement's positions table is missing the cost basis we need to
/// compute gain/loss, but the trade history is exactly what those apps download for
/// taxes (Tax Center → Tax Documents → Export).
///
/// Column names differ wildly per broker ("Symbol" vs "Ticker" vs "Instrument"; "Side" vs
/// "Action" vs "Trans Code"; "Quantity" vs "Amount of Shares"), so we match headers against
/// a set of known aliases rather than assuming a fixed format.
/// </summary>
public static class BrokerageCsvImporter
{
    /// <summary>
    /// Headers go through Norm before matching, so every alias must be lowercase and unquoted.
    /// "description" is in both ActionKeys and NameKeys, so one column can fill both roles.
    /// </summary>
    static readonly string[] SymbolKeys = { "symbol", "ticker", "instrument", "asset", "product", "coin" };
    static readonly string[] ActionKeys = { "side", "action", "type", "transaction type", "trans code", "activity", "description" };
    static readonly string[] QtyKeys = { "quantity", "qty", "shares", "units", "amount of shares", "no. of shares" };
    static readonly string[] PriceKeys = { "price", "unit price", "avg price", "average price", "fill price", "price ($)", "share price", "execution price" };
    static readonly string[] DateKeys = { "date", "trade date", "activity date", "run date", "settled", "settlement date", "created at", "time", "timestamp" };
    static readonly string[] FeeKeys = { "fee", "fees", "commission", "commission/fees" };
    static readonly string[] AmountKeys = { "amount", "value", "total", "notional", "total value", "cost" };
    static readonly string[] NameKeys = { "name", "description", "instrument name", "security" };

    /// <summary>Whether the file's first few lines look like a header row worth trying to import.</summary>
    public static bool LooksImportable(string path)
    {
        try
        {
            using var reader = new StreamReader(path);
            // Uses the same 15-line window that Import uses when it looks for the header row.
            for (var i = 0; i < 15; i++)
            {
                var line = reader.ReadLine(); if (line is null) break;
                // This check needs a symbol column plus a qty, price or amount column. Import's
                // own header search needs only the symbol column.
                if (LooksLikeHeader(SplitCsvLine(line))) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>True when a row looks like a real header — has a symbol-ish column plus at
    /// least one of qty/price/amount, normalised to lowercase.</summary>
    public static bool LooksLikeHeader(IEnumerable<string> headerCells)
    {
        var h = headerCells.Select(Norm).ToList();
        var hasSymbol = h.Any(c => SymbolKeys.Contains(c));
        var hasValue = h.Any(c => QtyKeys.Contains(c) || PriceKeys.Contains(c) || AmountKeys.Contains(c));
        return hasSymbol && hasValue;
    }

    /// <summary>Import buys/sells from a trade-history CSV. <paramref name="scope"/> is
    /// "Portfolio" or "Crypto" — where the new transactions should land. Returns a small
    /// summary the caller can show in a toast.</summary>
    public static CsvImportResult Import(string path, string scope, Data.Db db)
    {
        // Blank lines are dropped first, so the 15-line header window counts only non-blank lines.
        // At least a header and one row must remain.
        var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count < 2) return new CsvImportResult(0, 0, "The CSV has no data rows.");

        // Find the real header row within the first 15 lines — brokers don't all start at
        // line 0, and some exports open with a disclaimer line before the column headers,
        // which would trip up a naive "line 0" header check.
        var headerIndex = -1;
        var headers = new List<string>();
        for (var i = 0; i < Math.Min(15, lines.Count); i++)
        {
            var cells = SplitCsvLine(lines[i]);
            if (cells.Any(c => SymbolKeys.Contains(Norm(c))))
            {
                headerIndex = i;
                headers = cells;
                break;
            }
        }
        if (headerIndex < 0)
            return new CsvImportResult(0, 0, "Couldn't find a symbol/ticker column in this CSV.");

        // Returns the first matching column, or -1 when none matches. Get then turns -1 into an
        // empty string.
        int Col(string[] keys) => headers.FindIndex(h => keys.Contains(Norm(h)));
        var iSym = Col(SymbolKeys);
        var iAct = Col(ActionKeys);
        var iQty = Col(QtyKeys);
        var iPrice = Col(PriceKeys);
        var iDate = Col(DateKeys);
        var iFee = Col(FeeKeys);
        var iAmt = Col(AmountKeys);
        var iName = Col(NameKeys);

        var imported = 0;
        var skipped = 0;
        for (var r = headerIndex + 1; r < lines.Count; r++)
        {
            var cells = SplitCsvLine(lines[r]);
            // A row shorter than the header yields "" for its missing cells, and those parse as 0.
            string Get(int idx) => idx >= 0 && idx < cells.Count ? cells[idx].Trim() : "";

            // A leading "$" is removed, so "$AAPL" becomes "AAPL". Symbols longer than 12
            // characters are treated as free text, not a ticker.
            var symbol = Get(iSym).ToUpperInvariant().Replace("$", "").Trim();
            if (symbol.Length == 0 || symbol.Length > 12)
            {
                skipped++;
                continue;
            }

            // Keywords are searched in the action and name columns together. A reinvest row is
            // kept only when it also says "buy".
            var action = (Get(iAct) + " " + Get(iName)).ToLowerInvariant();
            if (action.Contains("dividend") || action.Contains("interest") || action.Contains("transfer") ||
                action.Contains("deposit") || action.Contains("withdrawal") || (action.Contains("reinvest") && !action.Contains("buy")))
            {
                skipped++;
                continue;
            }

            // Any row without a sell keyword is stored as a Buy.
            var isSell = action.Contains("sell") || action.Contains("sold") || action.Contains("sale");
            var quantity = ParseDecimal(Get(iQty));
            var price = ParseDecimal(Get(iPrice));
            var amount = ParseDecimal(Get(iAmt));      // total proceeds/cost when present
            // A negative quantity is treated as missing, like zero. It is derived from
            // amount/price when both are positive. For example, 1500 / 150 gives 10, rounded to 6
            // places.
            if (quantity <= 0)
            {
                if (price > 0 && amount > 0) quantity = Math.Round(amount / price, 6);
                else { skipped++; continue; }
            }
            // Price is derived the same way. For example, 1000 / 3 gives 333.3333, rounded to 4
            // places.
            if (price <= 0 && amount > 0 && quantity > 0) price = Math.Round(amount / quantity, 4);
            // Accounting parentheses parse as negative, so price and fees are stored as
            // magnitudes.
            if (price < 0) price = Math.Abs(price);

            // An unparseable or empty date falls back to today.
            var when = ParseDate(Get(iDate));
            var fees = ParseDecimal(Get(iFee));
            if (fees < 0) fees = Math.Abs(fees);

            db.SaveAssetTransaction(new AssetTransaction
            {
                Scope = scope,
                AssetClass = AssetCatalog.GuessClass(symbol),
                Symbol = symbol,
                Name = AssetCatalog.NameFor(symbol),
                Sector = AssetCatalog.SectorFor(symbol),
                Action = isSell ? "Sell" : "Buy",
                Quantity = quantity,
                Price = price,
                Fees = fees,
                At = when,
                Notes = "Imported from CSV"
            });
            imported++;
        }
        var detail = imported > 0
            ? $"Imported {imported} transaction(s) into {scope} assets" + (skipped > 0 ? $" ({skipped} non-trade row(s) skipped)." : ".")
            : "No buy/sell rows found to import.";
        return new CsvImportResult(imported, skipped, detail);
    }

    static string Norm(string s) => s.Trim().Trim('"').ToLowerInvariant();

    static decimal ParseDecimal(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // "(1,234.50)" becomes -1234.50. Text that doesn't parse gives 0, which callers read as
        // missing.
        s = s.Replace("$", "").Replace(",", "").Replace("(", "-").Replace(")", "").Trim();
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    static DateTime ParseDate(string s)
    {
        s = s.Trim().Trim('"');
        // The invariant-culture parse runs first and reads slash dates month-first. The exact
        // formats are tried only when it fails.
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        foreach (var fmt in new[] { "MM/dd/yyyy", "yyyy-MM-dd", "M/d/yyyy", "dd-MMM-yyyy", "yyyyMMdd", "MM/dd/yy" })
            if (DateTime.TryParseExact(s, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
        return DateTime.Today;
    }

    /// <summary>Quote-aware CSV split — handles fields with embedded commas like "1,234.56"
    /// or descriptions such as "Apple Computer- Dec. 2025".</summary>
    static List<string> SplitCsvLine(string line)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                // Inside quotes, a doubled quote is a literal quote, so "a""b" becomes a"b. Other
                // quote characters are not kept.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes) { result.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last field is always added, so "a,b," gives three cells, the last one empty.
        result.Add(sb.ToString());
        return result;
    }
}
