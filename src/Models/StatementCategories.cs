namespace CynoVo.Models;

/// <summary>Whispers-app.md §3.11A — the part of the sheet a statement belongs under. It is thin on
/// purpose: the kind already says what the file was, and the category only answers "what does the
/// money counted from this file stand for?" — so a bank, card, loan or tax statement and all the
/// documents go under Other, and any of them is free to be promoted to its own grouping later without
/// the screen having to anticipate one here.
///
/// <para>Choosing one here decides where the portfolio puts the account each statement names
/// (<c>WatchlistScanner.SeedPortfolioAsync</c>) and where the Assets page groups it — except Real
/// estate and Physical assets, which are entries of their own and which no statement feeds.</para>
/// </summary>
public static class StatementCategories
{
    /// <summary>
    /// Its exact spelling is compared in FeedsAssets and returned by StatementKinds.CategoryOf, so
    /// renaming it would separate stored rows from both.
    /// </summary>
    public const string InvestmentBrokerage = "Investment Brokerage";
    public const string Bank = "Bank";
    public const string CreditCard = "Credit card";
    public const string Loan = "Loan";
    public const string Tax = "Tax";
    public const string Other = "Other";

    /// <summary>
    /// The picker's options, in display order.
    /// </summary>
    public static readonly string[] All =
        { InvestmentBrokerage, Bank, CreditCard, Loan, Tax, Other };

    /// <summary>The only category whose statements the app reads holdings out of and moves into the
    /// portfolio.</summary>
    public static bool FeedsAssets(string? category) => category == InvestmentBrokerage;

    /// <summary>
    /// Any unlisted text, Other included, gets the generic document icon.
    /// </summary>
    public static string Icon(string category) => category switch
    {
        InvestmentBrokerage => "📈",
        Bank => "🏦",
        CreditCard => "💳",
        Loan => "🏷",
        Tax => "🧾",
        _ => "📄"
    };
}
