/*
 * Turns a brokerage or exchange table into trades, cash rows and rejected rows. DetectColumns
 * finds the header row by matching normalized cells against the key lists. Read then needs that
 * map and walks every row below the header. For each row it reads the date, decides between cash
 * and trade, checks the symbol, lets ActionOf name the trade, fills in a missing quantity or
 * price, and builds a key. A key hashes the account, scope and row fields together with an
 * ordinal, so identical rows in one read get different keys, and reading the same table again
 * yields the same keys.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CynoVo.Services.Import;

/// <summary>
/// Reads a brokerage or exchange trade table into <see cref="ParsedTrade"/> rows, offline. Buys,
/// sells, splits and shares received become trades; dividends, interest, deposits, withdrawals
/// and fees in the same table become cash rows for the ledger.
/// </summary>
public static class TradeReader
{
    /// <summary>
    /// These keys are compared whole against normalized header text, so "Trade  Date" matches
    /// "trade date" but "Trade Date (UTC)" matches nothing.
    /// </summary>
    private static readonly string[] SymbolKeys = { "symbol", "ticker", "instrument", "asset", "product", "coin" };
    private static readonly string[] NameKeys = { "name", "description", "instrument name", "security", "security description" };
    private static readonly string[] ActionKeys = { "action", "side", "type", "transaction type", "trans code", "activity", "activity type", "transaction" };
    private static readonly string[] QuantityKeys = { "quantity", "qty", "shares", "units", "amount of shares", "no. of shares", "quantity transacted" };
    private static readonly string[] PriceKeys = { "price", "unit price", "avg price", "average price", "fill price", "price ($)", "share price", "execution price", "spot price at transaction" };
    private static readonly string[] AmountKeys = { "amount", "value", "total", "notional", "total value", "net amount", "amount ($)", "proceeds", "cost", "subtotal", "total (inclusive of fees and/or spread)" };
    private static readonly string[] DateKeys = { "date", "trade date", "activity date", "run date", "settlement date", "transaction date", "created at", "time", "timestamp", "process date" };
    private static readonly string[] FeeKeys = { "fee", "fees", "commission", "commissions", "commission/fees", "sec fee", "fees and/or spread", "regulatory fee" };

    private static readonly Regex SplitWords = new(@"\bsplit\b", RegexOptions.IgnoreCase);
    private static readonly Regex ReceiveWords = new(@"\b(receiv\w*|shares?\s+in|transfer\s+of\s+securities|journal(ed)?\s+shares?|spin-?off|stock\s+dividend)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// The anchored alternative matches a cell holding only "S"; BuyWords does the same for "B".
    /// </summary>
    private static readonly Regex SellWords = new(@"\b(sell|sold|sale|sld)\b|^\s*s\s*$", RegexOptions.IgnoreCase);
    private static readonly Regex BuyWords = new(@"\b(buy|bought|purchase\w*|bot|reinvest\w*)\b|^\s*b\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// CashDirection tests money-out words before money-in words, so "margin interest", which
    /// matches both lists, counts as money out.
    /// </summary>
    private static readonly Regex CashInWords = new(@"\b(dividend|div|interest|int|deposit|credit|ach\s+in|wire\s+in|rewards?|staking\s+income)\b", RegexOptions.IgnoreCase);
    private static readonly Regex CashOutWords = new(@"\b(withdrawal|fee|charge|ach\s+out|wire\s+out|tax\s+withheld|margin\s+interest)\b", RegexOptions.IgnoreCase);

    /// <summary>The header row and its columns: the first row among the first 30 naming a symbol and a quantity, price or amount.</summary>
    public static TradeMap DetectColumns(TableData table)
    {
        // Only the first 30 rows are searched. When none qualifies, the empty TradeMap is
        // returned, and Read treats it as unusable.
        var limit = Math.Min(table.Rows.Count, 30);
        for (var r = 0; r < limit; r++)
        {
            var cells = table.Rows[r].Select(Norm).ToList();
            var symbol = Find(cells, SymbolKeys);
            var quantity = Find(cells, QuantityKeys);
            var price = Find(cells, PriceKeys);
            var amount = Find(cells, AmountKeys);
            // A header row needs a symbol column plus at least one of quantity, price or amount.
            if (symbol < 0 || (quantity < 0 && price < 0 && amount < 0)) continue;

            var action = Find(cells, ActionKeys);
            return new TradeMap
            {
                HeaderRow = r,
                Symbol = symbol,
                Name = Find(cells, NameKeys, except: action),
                Action = action,
                Quantity = quantity,
                Price = price,
                Amount = amount,
                Date = Find(cells, DateKeys),
                FeeColumns = Enumerable.Range(0, cells.Count).Where(i => FeeKeys.Contains(cells[i])).ToArray(),
            };
        }
        return new TradeMap();
    }

    /// <summary>The table's trades and cash movements, and the rows that are neither.</summary>
    public static TradeRead Read(TableData table, TradeMap map, string scope, string accountKey = "")
    {
        var trades = new List<ParsedTrade>();
        var cash = new List<ParsedRow>();
        var rejected = new List<RejectedRow>();
        if (!map.IsUsable) return new TradeRead(map, trades, rejected, cash);

        var seen = new Dictionary<string, int>();
        // Ordinals count repeats of the same base key within this call. The first copy hashes
        // "…#0" and the second "…#1". The SHA-256 hex is cut to 24 lowercase characters.
        string Key(string baseKey)
        {
            seen.TryGetValue(baseKey, out var ordinal);
            seen[baseKey] = ordinal + 1;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{baseKey}#{ordinal}")))[..24].ToLowerInvariant();
        }

        for (var r = map.HeaderRow + 1; r < table.Rows.Count; r++)
        {
            var preview = string.Join(" | ", table.Rows[r]);
            if (table.Rows[r].All(c => c.Trim().Length == 0)) continue;

            var dateText = table.Cell(r, map.Date);
            // When there is no date column, every row is dated today.
            var date = map.Date < 0 ? DateTime.Today : StatementReader.ParseDate(dateText);
            if (date is null)
            {
                // Footers and totals carry no date at all and are passed over quietly.
                if (dateText.Length > 0) rejected.Add(new RejectedRow(r + 1, $"Couldn't read “{dateText}” as a date.", preview));
                continue;
            }

            // Example: "$aapl " becomes "AAPL".
            var symbol = table.Cell(r, map.Symbol).ToUpperInvariant().Replace("$", "").Trim();
            var name = table.Cell(r, map.Name);
            // Words in the name cell count towards the action too, unless the name and action
            // columns are the same column.
            var actionText = (table.Cell(r, map.Action) + " " + (map.Name == map.Action ? "" : name)).Trim();
            var quantity = StatementReader.ParseMoney(table.Cell(r, map.Quantity)) ?? 0m;
            // Price is made positive, but quantity and amount keep their signs, because ActionOf
            // and CashDirection read those signs.
            var price = Math.Abs(StatementReader.ParseMoney(table.Cell(r, map.Price)) ?? 0m);
            var amount = StatementReader.ParseMoney(table.Cell(r, map.Amount)) ?? 0m;
            // Every fee column adds its absolute value, so fees written as negatives still add up.
            var fees = map.FeeColumns.Sum(c => Math.Abs(StatementReader.ParseMoney(table.Cell(r, c)) ?? 0m));

            // Money with no shares is a cash movement, not a trade.
            var isCash = quantity == 0 && (CashInWords.IsMatch(actionText) || CashOutWords.IsMatch(actionText) || symbol.Length == 0);
            if (isCash)
            {
                if (amount == 0)
                {
                    rejected.Add(new RejectedRow(r + 1, "Neither a trade nor an amount of money.", preview));
                    continue;
                }
                var (signed, confidence, why) = CashDirection(actionText, amount);
                var description = string.Join(" ", new[] { actionText, symbol }.Where(s => s.Length > 0));
                // The key includes the signed amount and the lowercased description.
                cash.Add(new ParsedRow(date.Value, description.Length == 0 ? "(no description)" : description, signed, "",
                    "file:" + Key($"{accountKey}|{scope}|{date:yyyy-MM-dd}|{signed}|{description.ToLowerInvariant()}"), confidence, why));
                continue;
            }

            if (symbol.Length == 0 || symbol.Length > 12)
            {
                rejected.Add(new RejectedRow(r + 1, "No symbol on this row.", preview));
                continue;
            }

            // A one-letter side ("B", "S") is read from the action cell alone.
            var (action, sure, reason) = ActionOf(table.Cell(r, map.Action).Length == 1 ? table.Cell(r, map.Action) : actionText, quantity, amount);
            // Only a split keeps a negative quantity.
            if (action != TradeActions.Split) quantity = Math.Abs(quantity);

            // "Quantity × price = value": the missing side is worked out from the other two.
            if (quantity == 0 && price > 0 && amount != 0) quantity = Math.Round(Math.Abs(amount) / price, 6);
            // Price is derived only when TradeActions.MovesMoney says so for the action. Example:
            // 1500 ÷ 10 = 150, rounded to four places.
            if (price == 0 && quantity != 0 && amount != 0 && TradeActions.MovesMoney(action)) price = Math.Round(Math.Abs(amount) / Math.Abs(quantity), 4);
            if (quantity == 0)
            {
                rejected.Add(new RejectedRow(r + 1, "No quantity, and nothing to work it out from.", preview));
                continue;
            }

            // The name cell is used only when it is filled and isn't the action column; otherwise
            // AssetCatalog supplies the name.
            trades.Add(new ParsedTrade(date.Value, symbol, name.Length > 0 && map.Name != map.Action ? name : AssetCatalog.NameFor(symbol),
                AssetCatalog.GuessClass(symbol), action, quantity, price, fees,
                "trade:" + Key($"{accountKey}|{scope}|{date:yyyy-MM-dd}|{symbol}|{action}|{quantity}|{price}"), sure, reason));
        }

        return new TradeRead(map, trades, rejected, cash);
    }

    /// <summary>Which kind of trade a row is, how sure that is, and why.</summary>
    private static (string Action, double Confidence, string Reason) ActionOf(string text, decimal quantity, decimal amount)
    {
        // Text longer than 40 characters is quoted as its first 39 characters plus "…".
        var said = text.Length == 0 ? "" : $"“{(text.Length > 40 ? text[..39] + "…" : text)}”";
        // Order matters here: "stock split" is read as a split before any other test, and "stock
        // dividend" is read as Receive before the buy or cash words are checked.
        if (SplitWords.IsMatch(text)) return (TradeActions.Split, 0.9, $"The row says {said}, so it's a split.");
        if (ReceiveWords.IsMatch(text)) return (TradeActions.Receive, 0.85, $"The row says {said}, so shares came in with no money.");
        if (SellWords.IsMatch(text)) return (TradeActions.Sell, 0.95, $"The row says {said}, so it's a sale.");
        if (BuyWords.IsMatch(text)) return (TradeActions.Buy, 0.95, $"The row says {said}, so it's a purchase.");
        // No word for it: the signs are all there is to go on.
        if (quantity < 0 || amount > 0) return (TradeActions.Sell, 0.5, "Nothing says buy or sell; the signs read like a sale — check this.");
        return (TradeActions.Buy, 0.45, "Nothing says buy or sell; assumed a purchase — check this.");
    }

    private static (decimal, double, string) CashDirection(string text, decimal amount)
    {
        // A negative amount stays as it is. Money-out words flip a positive amount. Anything left
        // over counts as money in, either at 0.9 when money-in words match or at 0.5 with no words
        // at all.
        if (amount < 0) return (amount, 0.95, "The amount is negative, so money out.");
        if (CashOutWords.IsMatch(text)) return (-amount, 0.9, "It reads like a withdrawal or a fee, so money out.");
        if (CashInWords.IsMatch(text)) return (amount, 0.9, "It reads like a dividend, interest or a deposit, so money in.");
        return (amount, 0.5, "Nothing says which way this went; taken as money in — check this.");
    }

    /// <summary>
    /// Returns the first exact match, skipping the column given as except, or −1 when no cell
    /// matches.
    /// </summary>
    private static int Find(List<string> cells, string[] keys, int except = -1)
    {
        for (var i = 0; i < cells.Count; i++)
            if (i != except && keys.Contains(cells[i])) return i;
        return -1;
    }

    /// <summary>
    /// Trims, removes surrounding quotes, lowercases, and collapses runs of whitespace to one
    /// space.
    /// </summary>
    private static string Norm(string s) => Regex.Replace((s ?? "").Trim().Trim('"').ToLowerInvariant(), @"\s+", " ");
}
