using System.Text.RegularExpressions;
using CynoVo.Data;

namespace CynoVo.Services;

/// <summary>
/// Decides what kind of document a block of text is — receipt, pay stub, bank statement, brokerage
/// statement, or crypto statement — by a naive-Bayes model over key tokens (e.g. GROSS PAY, NET PAY).
/// Seeded with covering keywords; every confirmed (or corrected) classification feeds back into the token
/// counts, so the model adapts to the user's own documents.
/// </summary>
public class DocumentClassifier
{
    /// <summary>
    /// Learned counts are keyed by these exact strings, and counts under any other label are
    /// ignored when scoring, so renaming one drops what was learned for it.
    /// </summary>
    public const string Receipt = "Receipt";
    public const string PayStub = "Pay stub";
    public const string BankStatement = "Bank statement";
    public const string Brokerage = "Brokerage statement";
    public const string Crypto = "Crypto statement";

    /// <summary>True for any statement-shaped kind (bank, brokerage, crypto) — the files Folder Import sweeps up.</summary>
    public static bool IsStatement(string docType) =>
        docType == BankStatement || docType == Brokerage || docType == Crypto;

    /// <summary>The statement kind to file a classified document under.</summary>
    public static string ToStatementKind(string docType) => docType switch
    {
        Brokerage => Brokerage,
        Crypto => Crypto,
        _ => BankStatement
    };

    private readonly Db _db;
    /// <summary>
    /// Order matters here. Ties go to the earlier kind, so a document that scores the same for
    /// every kind comes out as Receipt.
    /// </summary>
    private static readonly string[] Types = { Receipt, PayStub, BankStatement, Brokerage, Crypto };

    private static readonly Dictionary<string, string[]> SeedKeywords = new()
    {
        [Receipt] = new[] { "SUBTOTAL", "CASHIER", "CHANGE DUE", "TENDER", "RECEIPT", "STORE #", "ITEMS SOLD", "THANK YOU", "REGISTER", "COUPON", "SALE" },
        [PayStub] = new[] { "GROSS PAY", "NET PAY", "PAY PERIOD", "EARNINGS", "DEDUCTIONS", "YTD", "FEDERAL", "MEDICARE", "SOCIAL SECURITY", "OASDI", "EMPLOYEE", "EMPLOYER", "DIRECT DEPOSIT", "WITHHOLDING", "RATE", "HOURS", "SALARY", "PAY DATE", "FICA", "TAKE HOME", "CHECK NO", "PAYROLL" },
        [BankStatement] = new[] { "STATEMENT", "BEGINNING BALANCE", "ENDING BALANCE", "ACCOUNT SUMMARY", "WITHDRAWALS", "DEPOSITS", "ACCOUNT NUMBER", "STATEMENT PERIOD", "AVAILABLE BALANCE", "OVERDRAFT", "ROUTING", "INTEREST EARNED", "TRANSACTION HISTORY", "MEMBER FDIC" },
        [Brokerage] = new[] { "SHARES", "SYMBOL", "TICKER", "COST BASIS", "UNREALIZED", "REALIZED GAIN", "PORTFOLIO", "HOLDINGS", "POSITIONS", "DIVIDEND", "REINVEST", "SECURITIES", "TRADE DATE", "SETTLEMENT DATE", "EQUITY", "MUTUAL FUND", "BROKERAGE", "PRICE PER SHARE", "QUANTITY", "MARKET VALUE", "CUSIP", "SIPC", "ACCOUNT VALUE" },
        [Crypto] = new[] { "CRYPTO", "BITCOIN", "ETHEREUM", "BTC", "ETH", "WALLET", "COINBASE", "SPOT PRICE", "ASSET AMOUNT", "TRANSACTION HASH", "USDC", "STAKING", "BLOCKCHAIN", "EXCHANGE RATE", "QUANTITY TRANSACTED", "SUBTOTAL IN USD", "DIGITAL ASSET", "NETWORK FEE" },
    };

    public DocumentClassifier(Db db) => _db = db;

    public string Classify(string text)
    {
        // Keywords are matched as substrings of this text. Each keyword counts once however often
        // it appears, even when it sits inside a longer word.
        var upper = text.ToUpperInvariant();
        var tokens = Tokenize(text);
        var stats = _db.GetTokenStats();
        // Per-kind total of all learned token counts; labels outside Types are skipped.
        var classTotals = Types.ToDictionary(t => t, _ => 0);
        foreach (var counts in stats.Values)
            foreach (var (type, n) in counts)
                if (classTotals.ContainsKey(type)) classTotals[type] += n;

        var best = Receipt;
        var bestScore = double.MinValue;
        foreach (var type in Types)
        {
            // Seed keywords are high-signal: a modest flat bonus.
            var score = SeedKeywords[type].Count(kw => upper.Contains(kw)) * 2.0;

            // Learned token statistics (Laplace-smoothed log-likelihood).
            foreach (var tok in tokens)
            {
                // Each learned term is 0.05·log((count+1)/(total+500)), which is always
                // negative, plus 0.15 when the token has been seen for this kind. With a total
                // of 500, an unseen token gives about −0.35 and one seen 10 times about −0.08.
                // Every kind takes these terms, one with no learned counts about −0.31 a token,
                // so a token learned for a kind counts for it.
                stats.TryGetValue(tok, out var counts);
                var count = counts != null && counts.TryGetValue(type, out var c) ? c : 0;
                score += Math.Log((count + 1.0) / (classTotals[type] + 500.0)) * 0.05
                       + (count > 0 ? 0.15 : 0);
            }

            if (score > bestScore) { bestScore = score; best = type; }
        }
        return best;
    }

    public void Learn(string text, string confirmedType)
    {
        // Failures are swallowed, so a failed write leaves the counts as they were and the caller
        // is not told.
        try { _db.LearnTokens(Tokenize(text), confirmedType); } catch { /* best effort */ }
    }

    /// <summary>
    /// Distinct runs of three or more A–Z letters, in order of first appearance and capped at 220.
    /// Digits, accented letters and shorter words never become tokens.
    /// </summary>
    private static List<string> Tokenize(string text) =>
        Regex.Matches(text.ToUpperInvariant(), @"[A-Z]{3,}")
             .Select(m => m.Value).Distinct().Take(220).ToList();
}
