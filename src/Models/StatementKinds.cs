namespace CynoVo.Models;

/// <summary>The kinds of statement Whispers-app.md §3.9A distinguishes — each one needs different
/// fields once it has been imported into the ledger. Kept a flat string property elsewhere, like
/// <see cref="GoalKinds"/>.</summary>
public static class StatementKinds
{
    /// <summary>
    /// These strings are what get stored as Kind; renaming one orphans the rows already saved under
    /// it.
    /// </summary>
    public const string Bank = "Bank statement";
    public const string Brokerage = "Brokerage statement";
    public const string Crypto = "Crypto statement";
    public const string Card = "Credit card statement";
    public const string Loan = "Loan statement";
    public const string Tax = "Tax document";
    public const string Other = "Other statement";

    /// <summary>
    /// The order the kind picker shows them in.
    /// </summary>
    public static readonly string[] All =
        { Bank, Brokerage, Crypto, Card, Loan, Tax, Other };

    /// <summary>
    /// Any unlisted kind, Other included, gets the generic document icon.
    /// </summary>
    public static string Icon(string kind) => kind switch
    {
        Brokerage => "📈",
        Crypto => "🪙",
        Card => "💳",
        Loan => "🏷",
        Tax => "🧾",
        Bank => "🏦",
        _ => "📄"
    };

    /// <summary>Whether a statement of this kind carries <see cref="Trade"/> rows at all — a bank,
    /// card or loan statement has no trades to speak of, so the Watchlist tab is not built for one of
    /// these and the import path skips that step.</summary>
    public static bool HoldsTrades(string kind) => kind is Brokerage or Crypto;

    /// <summary>The category a kind belongs under when the kind itself is what speaks for the file —
    /// that is, when the user has not picked a category.</summary>
    public static string CategoryOf(string kind) => kind switch
    {
        Brokerage or Crypto => StatementCategories.InvestmentBrokerage,
        Card => StatementCategories.CreditCard,
        Loan => StatementCategories.Loan,
        Tax => StatementCategories.Tax,
        Bank => StatementCategories.Bank,
        _ => StatementCategories.Other
    };

    /// <summary>The kind a statement should be saved as, given the category its user chose in the
    /// picker. A statement that is already that category keeps its kind — a brokerage file stays a
    /// brokerage file — so the kind's spelling survives; one moved by hand takes the most specific
    /// kind the category names.</summary>
    public static string KindFor(string category, string currentKind) => CategoryOf(currentKind) == category
        ? currentKind
        : category switch
        {
            StatementCategories.InvestmentBrokerage => Brokerage,
            StatementCategories.Bank => Bank,
            StatementCategories.CreditCard => Card,
            StatementCategories.Loan => Loan,
            StatementCategories.Tax => Tax,
            _ => Other
        };
}
