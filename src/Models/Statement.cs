namespace CynoVo.Models;

/// <summary>
/// One statement the person has filed away: a bank statement, a brokerage
/// statement, an invoice.
/// </summary>
/// <remarks>
/// A statement and the transactions parsed out of it are kept separate: the
/// statement is what arrived and when, the transactions are what was read
/// from it. One statement can yield many transactions.
/// </remarks>
public class Statement
{
    public long Id { get; set; }
    public string Institution { get; set; } = "Unknown institution";
    /// <summary>
    /// Defaults to the bank kind, so a new statement with no Category files under Bank through
    /// EffectiveCategory.
    /// </summary>
    public string Kind { get; set; } = StatementKinds.Bank;

    /// <summary>
    /// The chart Category this statement files under. Empty on rows saved
    /// before categories could be chosen; <see cref="EffectiveCategory"/>
    /// derives theirs from <see cref="Kind"/>.
    /// </summary>
    public string Category { get; set; } = "";

    /// <summary>The account number's last four digits.</summary>
    public string AccountLast4 { get; set; }
    public string AccountLabel { get; set; } = "";
    /// <summary>
    /// Both timestamps default to the local time at construction, not to any date read from the
    /// file.
    /// </summary>
    public DateTime StatementDate { get; set; } = DateTime.Now;
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public decimal? OpeningBalance { get; set; }
    /// <summary>
    /// Null means the balance was not read, which is not the same as zero. HeadlineValue falls back
    /// to PortfolioValue only on a null ClosingBalance, so a closing balance read as zero still
    /// wins.
    /// </summary>
    public decimal? ClosingBalance { get; set; }

    /// <summary>
    /// An investment account's value: what its positions were worth.
    /// <see cref="HeadlineValue"/> falls back to it when there is no closing balance.
    /// </summary>
    public decimal? PortfolioValue { get; set; }
    public string Currency { get; set; } = "USD";
    public string Scope { get; set; } = "Personal";
    public string SourceFile { get; set; } = "";
    public string ImagePath { get; set; }

    /// <summary>The local file of <see cref="ImagePath"/> (sync stores bare names), for the detail's picture.</summary>
    public string? ImageFile => CynoVo.Services.AppPaths.ResolveImage(ImagePath);

    public string RawText { get; set; }
    public string Tags { get; set; } = "";
    public string CustomFields { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>The transactions this statement produced. Denormalized count.</summary>
    public int LedgerCount { get; set; }

    /// <summary>The positions this statement produced. Denormalized count.</summary>
    public int TradeCount { get; set; }

    /// <summary>
    /// Where this statement files: <see cref="Category"/> when set, else the
    /// category derived from <see cref="Kind"/>.
    /// </summary>
    public string EffectiveCategory =>
        !string.IsNullOrWhiteSpace(Category) ? Category : StatementKinds.CategoryOf(Kind);

    /// <summary>True if it files under Investment Brokerage.</summary>
    public bool FeedsAssets => StatementCategories.FeedsAssets(EffectiveCategory);

    /// <summary>
    /// "Mar 1 – Mar 31, 2026" when both ends are known, the end's month when
    /// only the end is known, and <see cref="StatementDate"/> otherwise.
    /// </summary>
    public string PeriodDisplay
    {
        get
        {
            // A range needs both ends. A start with no end is never shown and falls through to
            // StatementDate below.
            if (PeriodStart is DateTime from && PeriodEnd is DateTime to)
            {
                // Within one year the year is printed once, after the end. Across a year boundary
                // both ends carry their year. Month names follow the current culture, since no
                // format provider is passed.
                return from.Year == to.Year
                    ? $"{from:MMM d} – {to:MMM d, yyyy}"
                    : $"{from:MMM d, yyyy} – {to:MMM d, yyyy}";
            }

            // With only the end known, this shows the end's month and year but no day.
            return PeriodEnd is DateTime end ? end.ToString("MMM yyyy") : StatementDate.ToString("MMM d, yyyy");
        }
    }

    /// <summary>
    /// The one balance worth reading off a statement: the closing balance,
    /// else the <see cref="PortfolioValue"/>. Null when nothing was read.
    /// </summary>
    public decimal? HeadlineValue => ClosingBalance ?? PortfolioValue;

    /// <summary>What <see cref="HeadlineValue"/> is, for the tile that shows it.</summary>
    public string HeadlineLabel => ClosingBalance.HasValue ? "Closing balance"
        : PortfolioValue.HasValue ? "Portfolio value" : "";

    /// <summary>A one-clause summary of what was imported from this file, for the library card.</summary>
    public string ContentsSummary => (LedgerCount, TradeCount) switch
    {
        (0, 0) => "No transactions imported from it",
        (> 0, 0) => $"{LedgerCount} transaction(s) imported",
        (0, > 0) => $"{TradeCount} trade(s) imported",
        _ => $"{LedgerCount} transaction(s) and {TradeCount} trade(s) imported"
    };
}

/// <summary>
/// Chart categories a statement files under.
/// </summary>
/// <remarks>
/// Constants rather than an enum: the value is stored as a string.
/// </remarks>
public static class StatementCategories
{
    /// <summary>
    /// These strings are what gets stored and compared, with exact, case-sensitive equality.
    /// Editing one leaves saved rows carrying the old text. That text then matches no arm, so
    /// FeedsAssets returns false and Icon gives the generic glyph.
    /// </summary>
    public const string InvestmentBrokerage = "Investment Brokerage";
    public const string Bank = "Bank";
    public const string CreditCard = "Credit card";
    public const string Loan = "Loan";
    public const string Tax = "Tax";
    public const string Other = "Other";

    /// <summary>
    /// Every choice the library offers, in the order they are presented.
    /// </summary>
    public static readonly string[] All =
        [InvestmentBrokerage, Bank, CreditCard, Loan, Tax, Other];

    /// <summary>
    /// Whether a statement of this category holds positions an investment
    /// account owns.
    /// </summary>
    public static bool FeedsAssets(string category) => category == InvestmentBrokerage;

    /// <summary>The glyph shown for this category.</summary>
    public static string Icon(string category) => category switch
    {
        InvestmentBrokerage => "📈",
        Bank => "🏦",
        CreditCard => "💳",
        Loan => "🏷",
        Tax => "🧾",
        _ => "📄",
    };
}

/// <summary>
/// What a statement holds: the broad class of account or document.
/// </summary>
public static class StatementKinds
{
    /// <summary>
    /// These are stored as text like the categories. CategoryOf and KindFor match exactly, so a
    /// kind not listed here files under Other.
    /// </summary>
    public const string Bank = "Bank statement";
    public const string Brokerage = "Brokerage statement";
    public const string Crypto = "Crypto statement";
    public const string Card = "Credit card statement";
    public const string Loan = "Loan statement";
    public const string Tax = "Tax document";
    public const string Other = "Other statement";

    /// <summary>
    /// Every value the field is meant to hold, in the order the form shows
    /// them.
    /// </summary>
    public static readonly string[] All =
        [Bank, Brokerage, Crypto, Card, Loan, Tax, Other];

    /// <summary>
    /// Crypto has its own glyph even though it shares the brokerage category. An unknown kind gets
    /// the generic document glyph.
    /// </summary>
    public static string Icon(string kind) => kind switch
    {
        Brokerage => "📈",
        Crypto => "🪙",
        Card => "💳",
        Loan => "🏷",
        Tax => "🧾",
        Bank => "🏦",
        _ => "📄",
    };

    /// <summary>
    /// Whether a statement of this kind is expected to hold positions.
    /// </summary>
    public static bool HoldsTrades(string kind) => kind is Brokerage or Crypto;

    /// <summary>
    /// The category this kind of statement files under.
    /// </summary>
    public static string CategoryOf(string kind) => kind switch
    {
        Brokerage or Crypto => StatementCategories.InvestmentBrokerage,
        Card => StatementCategories.CreditCard,
        Loan => StatementCategories.Loan,
        Tax => StatementCategories.Tax,
        Bank => StatementCategories.Bank,
        _ => StatementCategories.Other,
    };

    /// <summary>
    /// The kind to move a statement onto when its category changes: the
    /// current kind when it already files under that category, else the
    /// category's default kind.
    /// </summary>
    public static string KindFor(string category, string currentKind) =>
        CategoryOf(currentKind) == category
            ? currentKind
            : category switch
            {
                StatementCategories.InvestmentBrokerage => Brokerage,
                StatementCategories.Bank => Bank,
                StatementCategories.CreditCard => Card,
                StatementCategories.Loan => Loan,
                StatementCategories.Tax => Tax,
                _ => Other,
            };
}
