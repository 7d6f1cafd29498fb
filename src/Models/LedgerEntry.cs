namespace CynoVo.Models;

// The universal ledger: one row per movement of money, across every scope and every account.

public class LedgerEntry
{
    public long Id { get; set; }

    /// <summary>Set when the entry came from a statement the system recognizes as belonging to an account.</summary>
    public long? AccountId { get; set; }

    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless set, unlike CreatedAt.
    /// </summary>
    public DateTime PostedAt { get; set; }
    public string Description { get; set; } = "";
    public string Merchant { get; set; } = "";

    /// <summary>Positive increases the account's balance; negative decreases it.</summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// The lock check ignores case in KindSource, so "User" also counts as locked.
    /// </summary>
    public MoneyKind Kind { get; set; }

    /// <summary>0–1: how sure the classifier is about Kind, so ambiguity is visible.</summary>
    public double KindConfidence { get; set; }

    /// <summary>Human-readable rule behind the classification — shown on hover/tap.</summary>
    public string KindReason { get; set; } = "";

    /// <summary>"auto" or "user".</summary>
    public string KindSource { get; set; } = "auto";

    public string Category { get; set; } = "";

    public string Scope { get; set; } = "Personal";

    /// <summary>Rows linked by one group move money between accounts (bill payment, sweep, savings contribution, refund).</summary>
    public string? TransferGroup { get; set; }

    public bool IsPending { get; set; }

    public LedgerSource SourceKind { get; set; }
    public long? SourceId { get; set; }

    /// <summary>
    /// Key identifying the entry's line on its source statement.
    /// Null on every non-statement row.
    /// </summary>
    public string? SourceRef { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;

    // Computed, never stored:

    public bool IsMoneyOut => Amount < 0;
    public bool IsMoneyIn => Amount > 0;
    public decimal Magnitude => Math.Abs(Amount);

    /// <summary>True when the classification is locked by the user.</summary>
    public bool IsUserClassified => string.Equals(KindSource, "user", StringComparison.OrdinalIgnoreCase);

    /// <summary>Money out that is classified as an expense.</summary>
    public bool CountsAsSpending => Kind == MoneyKind.Expense && Amount < 0;
}
