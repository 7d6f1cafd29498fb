namespace CynoVo.Services.Calculators;

public sealed record LoanTerms(
    decimal Principal,
    decimal AprPercent,
    int TermMonths,

    /// <summary>Overpayment (£/month) added on top of the scheduled payment every month.</summary>
    decimal ExtraMonthly = 0m,

    /// <summary>One-off lump sum dropped in during a single month (e.g. a bonus).</summary>
    decimal ExtraOneOff = 0m,
    int ExtraOneOffMonth = 1,

    /// <summary>Fixed monthly payment to use. ≤ 0 derives the standard amortising payment from the term.</summary>
    decimal Payment = 0m,

    /// <summary>Calendar month the first payment falls in — lets later months resolve to real dates.</summary>
    DateTime? FirstPaymentOn = null);

/// <summary>A loan payoff schedule.</summary>
public sealed record LoanSchedule(
    IReadOnlyList<CalcMonth> Months,
    decimal ScheduledPayment,
    decimal TotalInterest,
    decimal TotalPaid,
    int PayoffMonths,
    DateTime? PayoffOn,
    bool NeverClears)
{
    /// <summary>
    /// Empty schedule: HasBalance is false and both lookups return 0.
    /// </summary>
    public static LoanSchedule Nothing => new(Array.Empty<CalcMonth>(), 0m, 0m, 0m, 0, null, false);

    /// <summary>True when the schedule has any months at all.</summary>
    public bool HasBalance => Months.Count > 0;

    /// <summary>What the borrower has handed over by the end of a given month. Months before the
    /// first payment report the first month's figure.</summary>
    public decimal PaidThrough(int month) => Months.Count == 0
        ? 0m
        : (Months.LastOrDefault(m => m.Index <= month) ?? Months[0]).CumulativeOut;

    /// <summary>What is owed at the end of a given month — the closing balance of the last payment
    /// that has been made by then. Clamped, so the whole horizon stays queryable.</summary>
    public decimal BalanceAt(int month)
    {
        // An empty schedule such as Nothing reports zero owed instead of indexing Months[0].
        if (Months.Count == 0)
            return 0m;

        // Any month at or beyond the last Index reports the final closing balance, so queries past
        // payoff still answer.
        if (month >= Months[^1].Index)
            return Months[^1].Closing;

        // Both lookups assume Months is in ascending Index order. A month before the first Index
        // falls back to Months[0].Closing, which is the balance after the first payment, not
        // Principal.
        return (Months.LastOrDefault(m => m.Index <= month) ?? Months[0]).Closing;
    }
}
