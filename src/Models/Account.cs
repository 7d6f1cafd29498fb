/*
 * Holds one account's identity, manual balance snapshot and credit terms, and derives card
 * utilization and depository or debt grouping from its kind.
 */
namespace CynoVo.Models;

public class Account
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public AccountKind Kind { get; set; }
    public string Institution { get; set; } = "";
    public string? Last4 { get; set; }
    public string Scope { get; set; } = "Personal";
    public string Currency { get; set; } = "USD";
    public decimal Balance { get; set; }            // manual snapshot for non-ledger-able accounts
    public decimal? CreditLimit { get; set; }
    public decimal? AprPercent { get; set; }        // credit cards and debts: purchase APR
    public decimal? MinPayment { get; set; }        // credit cards and debts
    /// <summary>
    /// Balance over limit, only for credit cards with a positive limit; for example, 500 against
    /// 2000 gives 0.25. A null or zero limit makes the comparison false, so the result is null.
    /// </summary>
    public decimal? Utilization => Kind == AccountKind.CreditCard && CreditLimit > 0 ? Balance / CreditLimit : null;
    public bool IsDepository => Kind is AccountKind.Checking or AccountKind.Savings or AccountKind.Cash;
    public bool IsDebt => Kind is AccountKind.CreditCard or AccountKind.Loan;
    public long? CardId { get; set; }
    /// <summary>Closed accounts drop out of live lists.</summary>
    public bool IsClosed { get; set; }
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
