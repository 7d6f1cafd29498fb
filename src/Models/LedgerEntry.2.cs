using System;

namespace CynoVo.Models;

/// <summary>One line of money moving in or out of an account. Negative is money out.</summary>
public class LedgerEntry
{
    public long Id { get; set; }
    /// <summary>
    /// Null when the line is not tied to an account.
    /// </summary>
    public long? AccountId { get; set; }
    public DateTime PostedAt { get; set; }
    public decimal Amount { get; set; }
    public string Description { get; set; } = "";
    public string Merchant { get; set; } = "";
    public string Category { get; set; } = "";
    public string Scope { get; set; } = nameof(StatementScope.Personal);

    /// <summary>What kind of money movement this is, how sure the classifier was, and why.</summary>
    public MoneyKind Kind { get; set; }
    /// <summary>
    /// The classifier's certainty in Kind; a user-set kind keeps whatever value was stored.
    /// </summary>
    public double KindConfidence { get; set; }
    public string KindReason { get; set; } = "";

    /// <summary>"auto" or "user" — who decided the kind.</summary>
    public string KindSource { get; set; } = "auto";

    /// <summary>Ties the two halves of a transfer together.</summary>
    public string? TransferGroup { get; set; }

    /// <summary>Where the line came from.</summary>
    public LedgerSource SourceKind { get; set; }
    /// <summary>
    /// The row this line came from within SourceKind, with SourceRef the source's own reference;
    /// both null for manual lines.
    /// </summary>
    public long? SourceId { get; set; }
    public string? SourceRef { get; set; }

    /// <summary>
    /// Pending lines can still change or vanish at the source.
    /// </summary>
    public bool IsPending { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public bool IsMoneyOut => Amount < 0;
    public bool IsMoneyIn => Amount > 0;
    /// <summary>
    /// Always non-negative; the sign lives in Amount.
    /// </summary>
    public decimal Magnitude => Math.Abs(Amount);
    /// <summary>
    /// Any casing of "user" counts; anything else, including blank, is treated as automatic.
    /// </summary>
    public bool IsUserClassified => KindSource.Equals("user", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A refund filed as Expense has a positive Amount and so is not counted as spending.
    /// </summary>
    public bool CountsAsSpending => Kind == MoneyKind.Expense && Amount < 0;
}
