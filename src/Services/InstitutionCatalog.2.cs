/*
 * Holds a fixed table of financial institutions. Each entry has a display name, the statement kind
 * it usually issues, and lowercase aliases for recognising its letterhead. All exposes the table
 * as is, and Names builds a new case-insensitively sorted name list on every read. Find trims its
 * input and matches names ignoring case; it returns null for null input or no match. ByAlias pairs
 * every alias with its owner, longest first, and the stable sort keeps equal-length aliases in
 * table order. It relies on Entries being declared above it, because static initializers run in
 * textual order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Services;

/// <summary>
/// Brokerages, banks, exchanges and lenders a collector is likely to hoard statements from.
///
/// Used two ways: as a <b>name</b> (with the kind of statement it usually issues) and as a
/// <b>detection alias</b> (so a statement's letterhead can be recognised). Keeping those in one
/// list means an institution the app can name is also one it can recognise.
/// </summary>
public static class InstitutionCatalog
{
    /// <summary>
    /// Aliases must stay lowercase and are compared as raw substrings, so spaces and punctuation
    /// inside an alias count. For example, "citi " only matches where a space follows. Name is the
    /// value Find compares against, and DefaultKind is one of the statement-kind strings used in
    /// the table.
    /// </summary>
    public sealed record Institution(string Name, string DefaultKind, string[] Aliases);

    /// <summary>Every institution the app knows by name.</summary>
    public static IReadOnlyList<Institution> All => Entries;

    /// <summary>Names only, for hint lists and assignment.</summary>
    public static IReadOnlyList<string> Names => Entries
        .Select(e => e.Name)
        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Case-insensitive lookup by institution name, used to resolve the hint the scan UI passes in.
    /// </summary>
    public static Institution Find(string name)
        => name == null
            ? null
            : Entries.FirstOrDefault(e => e.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    // ---- Detection data ---------------------------------------------------------------------
    // Aliases are lowercase and matched as substrings of each lowercased line of a document;
    // the earliest matching line wins, and within a line the longest alias wins.
    // ---- Brokerages → "Brokerage statement" -------------------------------------------------
    private static readonly Institution[] Entries =
    {
        new("Robinhood", "Brokerage statement",
            new[] { "robinhood", "robinhood securities", "robinhood financial" }),
        new("Fidelity", "Brokerage statement",
            new[] { "fidelity", "fidelity investments", "fmr llc", "national financial services" }),
        new("Charles Schwab", "Brokerage statement",
            new[] { "charles schwab", "schwab", "schwab one" }),
        new("Vanguard", "Brokerage statement",
            new[] { "vanguard", "the vanguard group" }),
        new("E*TRADE", "Brokerage statement",
            new[] { "e*trade", "etrade", "e-trade", "morgan stanley smith barney" }),
        new("TD Ameritrade", "Brokerage statement",
            new[] { "td ameritrade", "thinkorswim" }),
        new("Interactive Brokers", "Brokerage statement",
            new[] { "interactive brokers", "ibkr" }),
        new("M1 Finance", "Brokerage statement",
            new[] { "m1 finance", "m1 holdings", "apex clearing" }),
        new("Webull", "Brokerage statement",
            new[] { "webull" }),
        new("SoFi", "Brokerage statement",
            new[] { "sofi", "sofi securities", "social finance" }),
        new("Public", "Brokerage statement",
            new[] { "public.com", "public holdings" }),
        new("Tastytrade", "Brokerage statement",
            new[] { "tastytrade", "tastyworks" }),
        new("Stash", "Brokerage statement",
            new[] { "stash financial" }),
        new("Acorns", "Brokerage statement",
            new[] { "acorns" }),
        new("Betterment", "Brokerage statement",
            new[] { "betterment" }),
        new("Wealthfront", "Brokerage statement",
            new[] { "wealthfront" }),
        new("Merrill", "Brokerage statement",
            new[] { "merrill", "merrill lynch", "merrill edge" }),
        new("Morgan Stanley", "Brokerage statement",
            new[] { "morgan stanley" }),
        new("Edward Jones", "Brokerage statement",
            new[] { "edward jones" }),
        new("T. Rowe Price", "Brokerage statement",
            new[] { "t. rowe price", "t rowe price", "troweprice" }),
        new("Empower", "Brokerage statement",
            new[] { "empower retirement", "personal capital" }),

        // ---- Crypto exchanges → "Crypto statement" ---------------------------------------
        new("Coinbase", "Crypto statement",
            new[] { "coinbase", "coinbase pro", "coinbase inc", "coinbase global" }),
        new("Kraken", "Crypto statement",
            new[] { "kraken", "payward" }),
        new("Gemini", "Crypto statement",
            new[] { "gemini trust", "gemini" }),
        new("Binance.US", "Crypto statement",
            new[] { "binance.us", "binance us", "bam trading" }),
        new("Crypto.com", "Crypto statement",
            new[] { "crypto.com", "foris dax" }),
        new("Bitstamp", "Crypto statement",
            new[] { "bitstamp" }),
        new("KuCoin", "Crypto statement",
            new[] { "kucoin" }),
        new("Strike", "Crypto statement",
            new[] { "strike", "zap solutions" }),
        new("Cash App", "Crypto statement",
            new[] { "cash app", "block, inc", "square, inc" }),
        new("River", "Crypto statement",
            new[] { "river financial" }),
        new("Swan Bitcoin", "Crypto statement",
            new[] { "swan bitcoin" }),

        // ---- Banks → "Bank statement" --------------------------------------------------
        new("Chase", "Bank statement",
            new[] { "chase", "jpmorgan chase", "jpmorgan", "j.p. morgan" }),
        new("Bank of America", "Bank statement",
            new[] { "bank of america", "bankofamerica", "bofa" }),
        new("Wells Fargo", "Bank statement",
            new[] { "wells fargo", "wellsfargo" }),
        new("Citi", "Bank statement",
            new[] { "citibank", "citi ", "citigroup" }),
        new("U.S. Bank", "Bank statement",
            new[] { "u.s. bank", "us bank", "usbank", "u s bancorp" }),
        new("PNC", "Bank statement",
            new[] { "pnc bank", "pnc financial" }),
        new("Truist", "Bank statement",
            new[] { "truist", "bb&t", "suntrust" }),
        new("TD Bank", "Bank statement",
            new[] { "td bank" }),
        new("Ally", "Bank statement",
            new[] { "ally bank", "ally financial" }),
        new("Chime", "Bank statement",
            new[] { "chime", "bancorp bank" }),
        new("Marcus", "Bank statement",
            new[] { "marcus by goldman", "marcus" }),
        new("USAA", "Bank statement",
            new[] { "usaa" }),
        new("Navy Federal", "Bank statement",
            new[] { "navy federal" }),
        new("Regions", "Bank statement",
            new[] { "regions bank" }),
        new("Fifth Third", "Bank statement",
            new[] { "fifth third" }),
        new("Huntington", "Bank statement",
            new[] { "huntington national", "huntington bank" }),
        new("KeyBank", "Bank statement",
            new[] { "keybank", "key bank" }),
        new("Citizens", "Bank statement",
            new[] { "citizens bank" }),
        new("M&T Bank", "Bank statement",
            new[] { "m&t bank" }),
        new("First Republic", "Bank statement",
            new[] { "first republic" }),
        new("Santander", "Bank statement",
            new[] { "santander" }),
        new("HSBC", "Bank statement",
            new[] { "hsbc" }),
        new("Varo", "Bank statement",
            new[] { "varo bank" }),
        new("Current", "Bank statement",
            new[] { "current, a financial" }),
        new("PayPal", "Bank statement",
            new[] { "paypal" }),
        new("Venmo", "Bank statement",
            new[] { "venmo" }),
        new("Wise", "Bank statement",
            new[] { "wise payments", "transferwise" }),

        // ---- Credit cards → "Credit card statement" ------------------------------------
        new("American Express", "Credit card statement",
            new[] { "american express", "amex" }),
        new("Discover", "Credit card statement",
            new[] { "discover bank", "discover card", "discover financial" }),
        new("Capital One", "Credit card statement",
            new[] { "capital one", "capitalone" }),
        new("Synchrony", "Credit card statement",
            new[] { "synchrony bank", "synchrony financial" }),
        new("Barclays", "Credit card statement",
            new[] { "barclays", "barclaycard" }),
        new("Apple Card", "Credit card statement",
            new[] { "apple card", "goldman sachs bank usa" }),

        // ---- Lenders → "Loan statement" ------------------------------------------------
        new("Nelnet", "Loan statement",
            new[] { "nelnet" }),
        new("Navient", "Loan statement",
            new[] { "navient" }),
        new("MOHELA", "Loan statement",
            new[] { "mohela" }),
        new("Sallie Mae", "Loan statement",
            new[] { "sallie mae" }),
        new("Rocket Mortgage", "Loan statement",
            new[] { "rocket mortgage", "quicken loans" }),
        new("Carvana", "Loan statement",
            new[] { "carvana", "bridgecrest" }),
    };

    /// <summary>
    /// Every alias of every institution, longest first, so that a longer alias on a line
    /// wins over a shorter one it contains.
    /// </summary>
    public static readonly IReadOnlyList<(string Alias, Institution Institution)> ByAlias = Entries
        .SelectMany(e => e.Aliases.Select(a => (Alias: a, Institution: e)))
        .OrderByDescending(x => x.Alias.Length)
        .ToList();
}
