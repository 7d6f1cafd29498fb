/*
 * Provides fixed, offline lookup tables for asset classes, well-known tickers and physical-asset
 * categories, with small query helpers over them. ClassIcon scans the ordered Classes array.
 * NameFor and SectorFor trim the symbol and look it up in Known. GuessClass checks CryptoSymbols
 * and a "-USD" suffix first, then turns a Known sector into a class, and otherwise falls back to
 * "Stock". All state is static and read-only after type initialization, so callers need no setup
 * and calls can come in any order. Every symbol-taking helper calls Trim on its argument, so
 * symbol must not be null.
 */
using System;
using System.Collections.Generic;

namespace CynoVo.Services;

/// <summary>
/// Lightweight, offline reference data: asset classes (with emoji icons) and a
/// curated list of well-known symbols with names and sectors. Symbols not in the
/// list fall back to the upper-cased symbol as name and "Other" as sector.
/// </summary>
public static class AssetCatalog
{
    /// <summary>Asset classes in display order, each with an emoji icon.</summary>
    public static readonly (string Class, string Icon)[] Classes =
    {
        ("Stock", "📈"),
        ("ETF", "🧺"),
        ("Mutual Fund", "🏦"),
        ("Bond", "📜"),
        ("Crypto", "🪙"),
        ("REIT", "🏢"),
        ("Options", "🎯"),
        ("Cash", "💵"),
        ("Money Market", "💰"),
        ("Retirement", "🪺"),
        ("Precious Metal", "🥇"),
        ("Other", "•"),
    };

    /// <summary>Icon for an asset class (falls back to a plain bullet).</summary>
    public static string ClassIcon(string cls)
    {
        // This is a linear, case-insensitive scan in display order, and the first match wins, so
        // "etf" returns 🧺. A null cls never equals any entry, so it falls through to the bullet.
        foreach (var (c, icon) in Classes)
            if (c.Equals(cls, StringComparison.OrdinalIgnoreCase)) return icon;
        // Unmatched classes get the same bullet that the "Other" entry uses, so unknown and
        // "Other" look alike in the UI.
        return "•";
    }

    /// <summary>Company/asset name for a symbol, or the upper-cased symbol if unknown.</summary>
    public static string NameFor(string symbol)
        => Known.TryGetValue(symbol.Trim(), out var e) ? e.Name : symbol.Trim().ToUpperInvariant();

    /// <summary>Sector for a symbol; "Other" when unknown.</summary>
    public static string SectorFor(string symbol)
        => Known.TryGetValue(symbol.Trim(), out var e) ? e.Sector : "Other";

    /// <summary>Best-effort asset-class guess from a symbol (defaults to Stock).</summary>
    public static string GuessClass(string symbol)
    {
        // The symbol is trimmed so that " btc " still matches. Both collections it is checked
        // against compare case-insensitively, so casing does not need normalizing here.
        var s = symbol.Trim();
        // The crypto test runs before the Known lookup. Pair-style tickers such as "ETH-USD" or
        // "doge-usd" are classed as Crypto even though Known has no entry for them. Set-only
        // tickers such as "LTC" are also classed as Crypto.
        if (CryptoSymbols.Contains(s) || s.EndsWith("-USD", StringComparison.OrdinalIgnoreCase)) return "Crypto";
        // When a ticker is in Known, its sector label decides the class. Only the labels listed in
        // the switch map to something other than Stock.
        if (Known.TryGetValue(s, out var e))
        {
            // Worked cases: "SPY" has sector "Index Fund", giving "ETF". "TLT" has "Fixed Income",
            // giving "Bond". "GLD" gives "Precious Metal". "JPM" has "Financials", which falls to
            // "Stock". Renaming a sector label in Known changes these results.
            return e.Sector switch
            {
                "Index Fund" => "ETF",
                "Fixed Income" => "Bond",
                "Crypto" => "Crypto",
                "Precious Metal" => "Precious Metal",
                _ => "Stock",
            };
        }
        // Any symbol that is neither crypto-like nor in Known is assumed to be a stock.
        return "Stock";
    }

    /// <summary>
    /// Ticker to (Name, Sector) table with an OrdinalIgnoreCase comparer, so "aapl" and "AAPL" both
    /// resolve to Apple. Its sector strings are the exact inputs to the GuessClass switch, and
    /// SectorFor returns them verbatim.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string Sector)> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        // Technology
        ["AAPL"] = ("Apple", "Technology"), ["MSFT"] = ("Microsoft", "Technology"),
        ["GOOGL"] = ("Alphabet", "Communication"), ["GOOG"] = ("Alphabet", "Communication"),
        ["META"] = ("Meta Platforms", "Communication"), ["NVDA"] = ("NVIDIA", "Technology"),
        ["AMD"] = ("AMD", "Technology"), ["INTC"] = ("Intel", "Technology"),
        ["CRM"] = ("Salesforce", "Technology"), ["ORCL"] = ("Oracle", "Technology"),
        ["ADBE"] = ("Adobe", "Technology"), ["CSCO"] = ("Cisco", "Technology"),
        ["AVGO"] = ("Broadcom", "Technology"), ["QCOM"] = ("Qualcomm", "Technology"),
        ["TXN"] = ("Texas Instruments", "Technology"), ["PLTR"] = ("Palantir", "Technology"),
        // Consumer
        ["AMZN"] = ("Amazon", "Consumer Discretionary"), ["TSLA"] = ("Tesla", "Consumer Discretionary"),
        ["HD"] = ("Home Depot", "Consumer Discretionary"), ["LOW"] = ("Lowe's", "Consumer Discretionary"),
        ["NKE"] = ("Nike", "Consumer Discretionary"), ["MCD"] = ("McDonald's", "Consumer Discretionary"),
        ["SBUX"] = ("Starbucks", "Consumer Discretionary"),
        ["WMT"] = ("Walmart", "Consumer Staples"), ["COST"] = ("Costco", "Consumer Staples"),
        ["TGT"] = ("Target", "Consumer Staples"), ["PG"] = ("Procter & Gamble", "Consumer Staples"),
        ["KO"] = ("Coca-Cola", "Consumer Staples"), ["PEP"] = ("PepsiCo", "Consumer Staples"),
        // Financials
        ["JPM"] = ("JPMorgan Chase", "Financials"), ["BAC"] = ("Bank of America", "Financials"),
        ["WFC"] = ("Wells Fargo", "Financials"), ["GS"] = ("Goldman Sachs", "Financials"),
        ["MS"] = ("Morgan Stanley", "Financials"), ["V"] = ("Visa", "Financials"),
        ["MA"] = ("Mastercard", "Financials"), ["AXP"] = ("American Express", "Financials"),
        ["BRK.B"] = ("Berkshire Hathaway", "Financials"), ["SCHW"] = ("Charles Schwab", "Financials"),
        // Healthcare
        ["UNH"] = ("UnitedHealth", "Healthcare"), ["JNJ"] = ("Johnson & Johnson", "Healthcare"),
        ["LLY"] = ("Eli Lilly", "Healthcare"), ["PFE"] = ("Pfizer", "Healthcare"),
        ["MRK"] = ("Merck", "Healthcare"), ["ABBV"] = ("AbbVie", "Healthcare"),
        ["TMO"] = ("Thermo Fisher", "Healthcare"),
        // Energy / Industrials / Comm
        ["XOM"] = ("ExxonMobil", "Energy"), ["CVX"] = ("Chevron", "Energy"),
        ["BA"] = ("Boeing", "Industrials"), ["CAT"] = ("Caterpillar", "Industrials"),
        ["GE"] = ("GE Aerospace", "Industrials"), ["UPS"] = ("UPS", "Industrials"),
        ["DE"] = ("John Deere", "Industrials"),
        ["NFLX"] = ("Netflix", "Communication"), ["DIS"] = ("Disney", "Communication"),
        ["T"] = ("AT&T", "Communication"), ["VZ"] = ("Verizon", "Communication"),
        // ETFs
        ["SPY"] = ("S&P 500 ETF", "Index Fund"), ["VOO"] = ("Vanguard S&P 500", "Index Fund"),
        ["VTI"] = ("Vanguard Total Market", "Index Fund"), ["QQQ"] = ("Nasdaq 100 ETF", "Index Fund"),
        ["IVV"] = ("iShares S&P 500", "Index Fund"), ["VXUS"] = ("Vanguard Intl", "Index Fund"),
        ["VEA"] = ("Vanguard Developed", "Index Fund"), ["VWO"] = ("Vanguard Emerging", "Index Fund"),
        ["SCHD"] = ("Schwab Dividend", "Index Fund"), ["ARKK"] = ("ARK Innovation", "Index Fund"),
        ["VYM"] = ("Vanguard High Dividend", "Index Fund"),
        ["BND"] = ("Vanguard Total Bond", "Fixed Income"), ["AGG"] = ("iShares Core Bond", "Fixed Income"),
        ["TLT"] = ("20+ Yr Treasury", "Fixed Income"),
        // Crypto
        ["BTC"] = ("Bitcoin", "Crypto"), ["ETH"] = ("Ethereum", "Crypto"), ["SOL"] = ("Solana", "Crypto"),
        ["ADA"] = ("Cardano", "Crypto"), ["XRP"] = ("XRP", "Crypto"), ["DOGE"] = ("Dogecoin", "Crypto"),
        ["USDC"] = ("USD Coin", "Crypto"), ["USDT"] = ("Tether", "Crypto"), ["AVAX"] = ("Avalanche", "Crypto"),
        ["LINK"] = ("Chainlink", "Crypto"), ["MATIC"] = ("Polygon", "Crypto"), ["DOT"] = ("Polkadot", "Crypto"),
        // Precious metals
        ["GLD"] = ("Gold Trust", "Precious Metal"), ["SLV"] = ("Silver Trust", "Precious Metal"),
        ["IAU"] = ("Gold Mini Trust", "Precious Metal"),
    };

    /// <summary>
    /// A separate crypto ticker set that goes beyond Known. For example, "LTC" is classed as Crypto
    /// by GuessClass, yet NameFor returns "LTC" and SectorFor returns "Other" because Known has no
    /// entry for it.
    /// </summary>
    private static readonly HashSet<string> CryptoSymbols = new(StringComparer.OrdinalIgnoreCase)
    {
        "BTC","ETH","SOL","ADA","XRP","DOGE","USDC","USDT","AVAX","LINK","MATIC","DOT","LTC","BCH","SHIB","TRX","UNI","ATOM"
    };

    /// <summary>Categories for physical assets shipped with the app.</summary>
    public static readonly string[] PhysicalCategories =
    {
        "Electronics", "Tools", "3D Printing", "Furniture", "Appliances",
        "Vehicles", "Jewelry", "Collectibles", "Musical Instruments", "Sporting Goods",
        "Office Equipment", "Home Improvement", "Other",
    };
}
