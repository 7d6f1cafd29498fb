using System.Globalization;
using System.IO;
using System.Text;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Imports a generic one-line-per-trade CSV (the format most exchanges and
/// brokerages can export in. Coinbase, Kraken, Binance, and statement CSVs all
/// share this shape) into the asset ledger.
///
/// We deliberately refuse to try to guess the format of a CSV we can't parse
/// confidently. If no trade rows can be made out, the result says so and stops,
/// instead of importing something misaligned.
/// </summary>
public static class BrokerageCsvImporter
{
    // Columns we know how to find, matched case-insensitively. Several aliases
    // per concept because every exchange names these things differently.
    static readonly string[] SymbolKeys = { "symbol", "ticker", "instrument", "asset", "product", "coin" };
    /// <summary>
    /// "description" is in both the action and name aliases, so one column can fill both and its
    /// text is scanned twice for trade words.
    /// </summary>
    static readonly string[] ActionKeys = { "side", "action", "type", "transaction type", "trans code", "activity", "description" };
    static readonly string[] QtyKeys = { "quantity", "qty", "shares", "units", "amount of shares", "no. of shares" };
    static readonly string[] PriceKeys = { "price", "unit price", "avg price", "average price", "fill price", "price ($)", "share price", "execution price" };
    static readonly string[] DateKeys = { "date", "trade date", "activity date", "run date", "settled", "settlement date", "created at", "time", "timestamp" };
    static readonly string[] FeeKeys = { "fee", "fees", "commission", "commission/fees" };
    /// <summary>
    /// "amount" is a value alias here, not a quantity, so a column titled "amount" is read as
    /// money.
    /// </summary>
    static readonly string[] AmountKeys = { "amount", "value", "total", "notional", "total value", "cost" };
    static readonly string[] NameKeys = { "name", "description", "instrument name", "security" };

    /// <summary>
    /// Cheaply sniffs whether this looks like a brokerage/exchange export. It
    /// requires a recognisable symbol/ticker column.
    /// </summary>
    public static bool LooksImportable(string path)
    {
        try
        {
            using var reader = new StreamReader(path);
            // Only the first 15 lines are sniffed, matching the header search in Import.
            for (var i = 0; i < 15; i++)
            {
                var line = reader.ReadLine();
                if (line is null) break;
                if (LooksLikeHeader(SplitCsvLine(line))) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// True when a row's cells look like a brokerage header: a symbol/ticker
    /// column, plus something to trade or price it with. Pure and file-free so it
    /// can be tested directly.
    /// </summary>
    public static bool LooksLikeHeader(IEnumerable<string> headerCells)
    {
        var norm = headerCells.Select(Norm).ToList();
        // The sniff needs a quantity, price or value column, but Import accepts any row with a
        // symbol column alone.
        return norm.Any(c => SymbolKeys.Contains(c))
            && norm.Any(c => QtyKeys.Contains(c) || PriceKeys.Contains(c) || AmountKeys.Contains(c));
    }

    /// <summary>
    /// Imports every parseable row into <paramref name="scope"/>'s transaction
    /// ledger. Skips non-trade rows.
    /// </summary>
    public static CsvImportResult Import(string path, string scope, Db db)
    {
        // Blank lines are dropped first, so header positions count only non-empty lines.
        var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count < 2) return new CsvImportResult(0, 0, "The CSV has no data rows.");

        // Find the header row within the first 15 lines. Some exports start with
        // a couple of metadata lines above the real header.
        int headerIdx = -1;
        var headers = new List<string>();
        for (var i = 0; i < Math.Min(15, lines.Count); i++)
        {
            var cells = SplitCsvLine(lines[i]);
            var normalized = cells.Select(Norm).ToList();
            if (normalized.Any(c => SymbolKeys.Contains(c)))
            {
                headerIdx = i;
                headers = cells;
                break;
            }
        }
        if (headerIdx < 0) return new CsvImportResult(0, 0, "Couldn't find a symbol/ticker column in this CSV.");

        // Each concept takes the first matching column, left to right; -1 means absent and Get
        // returns "".
        int Col(string[] keys) => headers.FindIndex(dt => keys.Contains(Norm(dt)));
        var symIdx = Col(SymbolKeys);
        var actIdx = Col(ActionKeys);
        var qtyIdx = Col(QtyKeys);
        var priceIdx = Col(PriceKeys);
        var dateIdx = Col(DateKeys);
        var feeIdx = Col(FeeKeys);
        var amountIdx = Col(AmountKeys);
        var nameIdx = Col(NameKeys);

        var imported = 0;
        var skipped = 0;
        for (var i = headerIdx + 1; i < lines.Count; i++)
        {
            var cells = SplitCsvLine(lines[i]);
            string Get(int idx) => idx >= 0 && idx < cells.Count ? cells[idx].Trim() : "";

            // "$" is stripped so "$AAPL" and "AAPL" are the same symbol.
            var symbol = Get(symIdx).ToUpperInvariant().Replace("$", "").Trim();
            // Anything longer than 12 characters is almost certainly a description
            // ("PAYMENT RECEIVED - THANK YOU") rather than a ticker.
            if (symbol.Length == 0 || symbol.Length > 12) { skipped++; continue; }

            // Action and name text are joined, so a trade word in either column decides the row.
            var action = (Get(actIdx) + " " + Get(nameIdx)).ToLowerInvariant();
            // Skip obviously non-trade rows, dividends, interest, deposits, and so on.
            if (action.Contains("dividend") || action.Contains("interest") || action.Contains("transfer")
                || action.Contains("deposit") || action.Contains("withdrawal") || (action.Contains("reinvest") && !action.Contains("buy")))
            { skipped++; continue; }

            // Anything not marked as a sale is saved as a buy.
            var isSell = action.Contains("sell") || action.Contains("sold") || action.Contains("sale");
            var qty = ParseDecimal(Get(qtyIdx));
            var price = ParseDecimal(Get(priceIdx));
            var amount = ParseDecimal(Get(amountIdx));

            // Some CSVs give "value" and price but no quantity. Derive it.
            if (qty <= 0 && amount > 0 && price > 0) qty = Math.Round(amount / price, 6);
            else if (qty <= 0) { skipped++; continue; }

            // Derive the missing side of "qty x price = value" from the other two.
            if (price <= 0 && amount > 0 && qty > 0) price = Math.Round(amount / qty, 4);
            // A negative price, as in "(12.50)", is stored as its size; direction comes from the
            // action text.
            if (price < 0) price = Math.Abs(price);

            // Dates that can't be read become today, so such a trade lands on the import date.
            var when = ParseDate(Get(dateIdx));
            var fee = ParseDecimal(Get(feeIdx));
            if (fee < 0) fee = Math.Abs(fee);

            db.SaveAssetTransaction(new AssetTransaction
            {
                Scope = scope,
                AssetClass = AssetCatalog.GuessClass(symbol),
                Symbol = symbol,
                Name = AssetCatalog.NameFor(symbol),
                Sector = AssetCatalog.SectorFor(symbol),
                Action = isSell ? "Sell" : "Buy",
                Quantity = qty,
                Price = price,
                Fees = fee,
                At = when,
                Notes = "Imported from CSV"
            });
            imported++;
        }

        var lead = imported > 0 ? $"Imported {imported} transaction(s) into {scope} assets" +
            (skipped > 0 ? $" ({skipped} non-trade row(s) skipped)." : ".") : "No buy/sell rows found to import.";
        return new CsvImportResult(imported, skipped, lead);
    }

    static string Norm(string s) => s.Trim().Trim('"').ToLowerInvariant();

    /// <summary>Parses "1,234.56" / "$1,234.56" / "(123.45)" / "-$99" style cells.</summary>
    static decimal ParseDecimal(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // Parentheses mean negative: "(123.45)" becomes -123.45. Commas are removed as thousands
        // separators, so "1,5" reads as 15.
        s = s.Replace("$", "").Replace(",", "").Replace("(", "-").Replace(")", "").Trim();
        // Unparsable text reads as 0, which the quantity and price rules treat as missing.
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    static DateTime ParseDate(string s)
    {
        s = s.Trim().Trim('"');
        // Try the few formats exchange CSVs use. Fall back to today, never a crash.
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        // The invariant culture parse runs first and takes US month-first order, so these formats
        // only add the ones it can't read.
        foreach (var f in new[] { "MM/dd/yyyy", "yyyy-MM-dd", "M/d/yyyy", "dd-MMM-yyyy", "yyyyMMdd", "MM/dd/yy" })
            if (DateTime.TryParseExact(s, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var e)) return e;
        return DateTime.Today;
    }

    /// <summary>Minimal CSV row splitter handling quoted cells with embedded commas.</summary>
    static List<string> SplitCsvLine(string line)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                // A doubled quote inside a quoted cell is one literal quote. Quotes are kept out
                // of the cell text, and newlines inside quotes aren't supported since input is
                // read line by line.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes) { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last cell is always added, so a trailing comma makes an empty final cell and an
        // empty line gives one empty cell.
        cells.Add(sb.ToString());
        return cells;
    }
}
