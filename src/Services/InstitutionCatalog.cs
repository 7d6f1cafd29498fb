namespace CynoVo.Services;

/// <summary>
/// Financial institutions seen on US statements, each with the strings that turn up in the text of
/// their statements and the kind of account their statement describes. Kept as one plain list so
/// the parser's detection and the transaction form's source list cannot drift apart.
///
/// Matching is on lower-case aliases of the issuer's name. A name that on its own could just as
/// easily read as an ordinary word, such as "Current" or "Ally", is matched by its corporate alias.
/// </summary>
public static class InstitutionCatalog
{
    // Order breaks ties in detection between aliases of the same length.
    private static readonly Institution[] Entries =
    [
        // ---- Brokerages ----
        new("Robinhood", "Brokerage statement", "robinhood", "robinhood securities", "robinhood financial"),
        new("Fidelity", "Brokerage statement", "fidelity", "fidelity investments", "fmr llc", "national financial services"),
        new("Charles Schwab", "Brokerage statement", "charles schwab", "schwab", "schwab one"),
        new("Vanguard", "Brokerage statement", "vanguard", "the vanguard group"),
        new("E*TRADE", "Brokerage statement", "e*trade", "etrade", "e-trade", "morgan stanley smith barney"),
        new("TD Ameritrade", "Brokerage statement", "td ameritrade", "thinkorswim"),
        new("Interactive Brokers", "Brokerage statement", "interactive brokers", "ibkr"),
        new("M1 Finance", "Brokerage statement", "m1 finance", "m1 holdings", "apex clearing"),
        new("Webull", "Brokerage statement", "webull"),
        new("SoFi", "Brokerage statement", "sofi", "sofi securities", "social finance"),
        new("Public", "Brokerage statement", "public.com", "public holdings"),
        new("Tastytrade", "Brokerage statement", "tastytrade", "tastyworks"),
        new("Stash", "Brokerage statement", "stash financial"),
        new("Acorns", "Brokerage statement", "acorns"),
        new("Betterment", "Brokerage statement", "betterment"),
        new("Wealthfront", "Brokerage statement", "wealthfront"),
        new("Merrill", "Brokerage statement", "merrill", "merrill lynch", "merrill edge"),
        new("Morgan Stanley", "Brokerage statement", "morgan stanley"),
        new("Edward Jones", "Brokerage statement", "edward jones"),
        new("T. Rowe Price", "Brokerage statement", "t. rowe price", "t rowe price", "troweprice"),
        new("Empower", "Brokerage statement", "empower retirement", "personal capital"),

        // ---- Crypto ----
        new("Coinbase", "Crypto statement", "coinbase", "coinbase pro", "coinbase inc", "coinbase global"),
        new("Kraken", "Crypto statement", "kraken", "payward"),
        new("Gemini", "Crypto statement", "gemini trust", "gemini"),
        new("Binance.US", "Crypto statement", "binance.us", "binance us", "bam trading"),
        new("Crypto.com", "Crypto statement", "crypto.com", "foris dax"),
        new("Bitstamp", "Crypto statement", "bitstamp"),
        new("KuCoin", "Crypto statement", "kucoin"),
        new("Strike", "Crypto statement", "strike", "zap solutions"),
        new("Cash App", "Crypto statement", "cash app", "block, inc", "square, inc"),
        new("River", "Crypto statement", "river financial"),
        new("Swan Bitcoin", "Crypto statement", "swan bitcoin"),

        // ---- Deposit institutions ----
        new("Chase", "Bank statement", "chase", "jpmorgan chase", "jpmorgan", "j.p. morgan"),
        new("Bank of America", "Bank statement", "bank of america", "bankofamerica", "bofa"),
        new("Wells Fargo", "Bank statement", "wells fargo", "wellsfargo"),
        new("Citi", "Bank statement", "citibank", "citi ", "citigroup"),
        new("U.S. Bank", "Bank statement", "u.s. bank", "us bank", "usbank", "u s bancorp"),
        new("PNC", "Bank statement", "pnc bank", "pnc financial"),
        new("Truist", "Bank statement", "truist", "bb&t", "suntrust"),
        new("TD Bank", "Bank statement", "td bank"),
        new("Ally", "Bank statement", "ally bank", "ally financial"),
        new("Chime", "Bank statement", "chime", "bancorp bank"),
        new("Marcus", "Bank statement", "marcus by goldman", "marcus"),
        new("USAA", "Bank statement", "usaa"),
        new("Navy Federal", "Bank statement", "navy federal"),
        new("Regions", "Bank statement", "regions bank"),
        new("Fifth Third", "Bank statement", "fifth third"),
        new("Huntington", "Bank statement", "huntington national", "huntington bank"),
        new("KeyBank", "Bank statement", "keybank", "key bank"),
        new("Citizens", "Bank statement", "citizens bank"),
        new("M&T Bank", "Bank statement", "m&t bank"),
        new("First Republic", "Bank statement", "first republic"),
        new("Santander", "Bank statement", "santander"),
        new("HSBC", "Bank statement", "hsbc"),
        new("Varo", "Bank statement", "varo bank"),
        new("Current", "Bank statement", "current, a financial"),
        new("PayPal", "Bank statement", "paypal"),
        new("Venmo", "Bank statement", "venmo"),
        new("Wise", "Bank statement", "wise payments", "transferwise"),

        // ---- Card issuers ----
        new("American Express", "Credit card statement", "american express", "amex"),
        new("Discover", "Credit card statement", "discover bank", "discover card", "discover financial"),
        new("Capital One", "Credit card statement", "capital one", "capitalone"),
        new("Synchrony", "Credit card statement", "synchrony bank", "synchrony financial"),
        new("Barclays", "Credit card statement", "barclays", "barclaycard"),
        new("Apple Card", "Credit card statement", "apple card", "goldman sachs bank usa"),

        // ---- Lenders shown on monthly statements ----
        new("Nelnet", "Loan statement", "nelnet"),
        new("Navient", "Loan statement", "navient"),
        new("MOHELA", "Loan statement", "mohela"),
        new("Sallie Mae", "Loan statement", "sallie mae"),
        new("Rocket Mortgage", "Loan statement", "rocket mortgage", "quicken loans"),
        new("Carvana", "Loan statement", "carvana", "bridgecrest"),
    ];

    /// <summary>Every known institution, in the order declared.</summary>
    public static IReadOnlyList<Institution> All => Entries;

    /// <summary>The names alone, sorted alphabetically, for the source dropdown.</summary>
    public static IReadOnlyList<string> Names => Entries.Select(e => e.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The alias and its institution in one list, longest alias first, so the parser's detection can
    /// be one loop over a handful of pairs and a longer name is tried before anything shorter that
    /// it contains.
    /// </summary>
    public static readonly IReadOnlyList<(string Alias, Institution Institution)> ByAlias =
        Entries.SelectMany(e => e.Aliases.Select(a => (a, e)))
               .OrderByDescending(x => x.a.Length)
               .ToList();

    /// <summary>
    /// Looks up by display Name only, never by alias. The input is trimmed and compared without
    /// regard to case. A null or unknown name gives null.
    /// </summary>
    public static Institution? Find(string? name) =>
        name is null ? null : Entries.FirstOrDefault(e => e.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <param name="Name">The known name the source dropdown offers and transactions are tagged with.</param>
    /// <param name="DefaultKind">The document type to assume when an account uses this issuer and the
    /// statement did not say which kind of account it describes.</param>
    /// <param name="Aliases">Lower-case strings that name this issuer on a statement.</param>
    public sealed record Institution(string Name, string DefaultKind, params string[] Aliases);
}
