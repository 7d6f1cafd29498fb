using System;

namespace CynoVo.Models;

/// <summary>A checking, savings, or payout account.</summary>
public class Account
{
    public long Id { get; set; }

    /// <summary>Free text the user gave it — "Everyday checking".</summary>
    public string Name { get; set; } = "";

    /// <summary>Which bank or fund company it lives at.</summary>
    public string Institution { get; set; } = "";
    /// <summary>
    /// Drives IsDepository and IsDebt below; Investment-like kinds fall into neither.
    /// </summary>
    public AccountKind Kind { get; set; }

    /// <summary>Last four of the account number, as printed on the statement.</summary>
    public string? Last4 { get; set; }

    /// <summary>In <see cref="Currency"/>.</summary>
    public decimal Balance { get; set; }

    /// <summary>ISO 4217.</summary>
    public string Currency { get; set; } = "USD";

    /// <summary>
    /// Stored as the enum's name, like the other Scope fields.
    /// </summary>
    public string Scope { get; set; } = nameof(StatementScope.Personal);

    /// <summary>On a credit card, the credit limit.</summary>
    public decimal? CreditLimit { get; set; }

    /// <summary>The annual interest rate as a percent (19.99 for 19.99% APR).</summary>
    public decimal? AprPercent { get; set; }

    /// <summary>The minimum payment due each month, when you know it.</summary>
    public decimal? MinPayment { get; set; }

    /// <summary>
    /// Optional link to a card record; null for accounts with no card.
    /// </summary>
    public long? CardId { get; set; }

    /// <summary>Soft-closed rather than deleted.</summary>
    public bool IsClosed { get; set; }

    /// <summary>
    /// Depository and debt are disjoint; some kinds can be neither.
    /// </summary>
    public bool IsDepository => Kind is AccountKind.Checking or AccountKind.Savings or AccountKind.Payout;
    /// <summary>
    /// For a debt, Balance is what is owed, read as positive by Utilization.
    /// </summary>
    public bool IsDebt => Kind is AccountKind.CreditCard or AccountKind.Loan;

    /// <summary>How full a card is, 0–1+, or null when it has no limit or isn't a card.</summary>
    public decimal? Utilization =>
        Kind == AccountKind.CreditCard && CreditLimit is > 0
            ? Balance / CreditLimit.Value
            : null;

    /// <summary>
    /// Free text.
    /// </summary>
    public string Notes { get; set; } = "";

    /// <summary>
    /// Local time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
