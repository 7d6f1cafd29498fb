namespace CynoVo.Models;

/// <summary>
/// Whispers-app.md §3.9A — a statement file: bank, brokerage, crypto or card. A brokerage or crypto
/// statement's trades live in <see cref="Trade"/>, tied back by <see cref="Trade.StatementId"/>.
/// <see cref="Scope"/> keeps a family account's statements out of a personal session, like
/// every other non-room data row.
/// </summary>
public class Statement
{
    /// <summary>
    /// Zero until the row is first saved.
    /// </summary>
    public long Id { get; set; }
    public string Institution { get; set; } = "Unknown institution";
    /// <summary>
    /// One of StatementKinds; it decides the category until the user picks one.
    /// </summary>
    public string Kind { get; set; } = StatementKinds.Bank;
    /// <summary>Whispers-app.md §3.11A — <c>StatementCategories</c>: what part of the sheet this
    /// statement belongs under. Empty until the user picks one; until then the kind decides
    /// (<see cref="EffectiveCategory"/>).</summary>
    public string Category { get; set; } = "";
    /// <summary>A name the user gave this account, e.g. "Low-cost index account".</summary>
    public string AccountLabel { get; set; } = "";
    /// <summary>
    /// Null when no account number could be read.
    /// </summary>
    public string? AccountLast4 { get; set; }
    /// <summary>
    /// When no period was read, this date is what PeriodDisplay shows.
    /// </summary>
    public DateTime StatementDate { get; set; } = DateTime.Now;
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    /// <summary>
    /// Usually null on brokerage and crypto statements, which carry PortfolioValue instead.
    /// </summary>
    public decimal? OpeningBalance { get; set; }
    public decimal? ClosingBalance { get; set; }
    /// <summary>A brokerage or crypto statement's own reported total — what the account was worth on
    /// the statement date, as opposed to summing the trades it contains. Null when the file did not
    /// print one (or when it is a bank/card statement, which has a Closing balance instead).</summary>
    public decimal? PortfolioValue { get; set; }
    /// <summary>
    /// Defaults to USD when the file names no currency.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public string Scope { get; set; } = ScopeNames.Personal;
    /// <summary>
    /// Empty when the statement was not imported from a file.
    /// </summary>
    public string SourceFile { get; set; } = "";
    public string? ImagePath { get; set; }
    public string? RawText { get; set; }
    /// <summary>The user's own tags, displayed and filterable but never parsed — the same shape as
    /// <c>Document.Tags</c> and <see cref="Receipt.Tags"/>.</summary>
    public string Tags { get; set; } = "";
    /// <summary>
    /// Stored as a single string; nothing in this class reads its contents.
    /// </summary>
    public string CustomFields { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>How many ledger transactions were imported from this statement — filled in by
    /// <c>IStatementRepository.ListAsync</c>, not persisted here.</summary>
    public int LedgerCount { get; set; }
    /// <summary>How many trades were imported from this statement — filled in by
    /// <c>IStatementRepository.ListAsync</c>, not persisted here.</summary>
    public int TradeCount { get; set; }

    /// <summary>The category the user chose, or the one the kind implies when none was chosen.</summary>
    public string EffectiveCategory => string.IsNullOrWhiteSpace(Category)
        ? StatementKinds.CategoryOf(Kind)
        : Category;

    /// <summary>Whether this statement's holdings are read into the portfolio.</summary>
    public bool FeedsAssets => StatementCategories.FeedsAssets(EffectiveCategory);

    // Presentation.
    public string PeriodDisplay
    {
        // Falls through from a full period, to the end month only, to the statement date.
        get
        {
            // When both ends are in the same year it is printed once: "Mar 1 – Mar 31, 2024";
            // across years both are shown.
            if (PeriodStart is DateTime start && PeriodEnd is DateTime end)
                return start.Year == end.Year ? $"{start:MMM d} – {end:MMM d, yyyy}" : $"{start:MMM d, yyyy} – {end:MMM d, yyyy}";
            // With only the end known, the month and year stand in for the period.
            if (PeriodEnd is DateTime only) return only.ToString("MMM yyyy");
            return StatementDate.ToString("MMM d, yyyy");
        }
    }

    /// <summary>
    /// The closing balance wins when a statement has both figures.
    /// </summary>
    public decimal? HeadlineValue => ClosingBalance ?? PortfolioValue;
    /// <summary>
    /// Follows the same order as HeadlineValue; empty when neither figure is present.
    /// </summary>
    public string HeadlineLabel => ClosingBalance is not null
        ? "Closing balance"
        : PortfolioValue is not null ? "Portfolio value" : "";

    /// <summary>The Statements list's "this is what it holds" line — how many transactions and trades
    /// the import to the ledger and the portfolio actually produced, rather than a generic "tap to
    /// open and it becomes searchable" that is true of every row.</summary>
    public string ContentsSummary
    {
        // Both counts are filled in when the list is loaded, so on a statement built any other way
        // this reads "No transactions imported".
        get
        {
            // The four cases cover every combination of zero and non-zero counts.
            return (LedgerCount, TradeCount) switch
            {
                (0, 0) => "No transactions imported from it",
                (> 0, 0) => $"{LedgerCount} transaction(s) imported",
                (0, > 0) => $"{TradeCount} trade(s) imported",
                _ => $"{LedgerCount} transaction(s) and {TradeCount} trade(s) imported"
            };
        }
    }
}
