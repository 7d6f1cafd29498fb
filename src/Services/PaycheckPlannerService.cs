using System;
using System.Linq;

namespace CynoVo.Services;

/// <summary>One bill's share of a purse — a named, iconed slice of a paycheck.</summary>
public sealed record PaycheckSlice(
    CynoVo.Models.PaycheckAllocation Allocation, string Label, string Icon, decimal Amount)
{
    /// <summary>Rendered money, for the split row.</summary>
    public string AmountDisplay => Amount.ToString("C0");

    /// <summary>How the amount was figured — the purse's rule, echoed back plainly.</summary>
    public string RuleDisplay => Allocation.Mode == CynoVo.Models.AllocationMode.Percent
        ? $"{Allocation.Value:0.#}% of the pay"
        : "a fixed amount";
}

/// <summary>
/// One payday on the plan: what it brings in, where it goes, and what is left over.
/// </summary>
public sealed record Paycheck(
    DateTime On,
    string Source,
    decimal Expected,
    bool AmountKnown,                       // false when there is no number to size the cheque
    System.Collections.Generic.IReadOnlyList<PaycheckSlice> Slices,
    decimal Allocated,                      // sum of the slices
    decimal BillsBefore,                    // bills due between this payday and the next
    DateTime CoversUntil)
{
    /// <summary>
    /// Can go negative: a 2000 pay with 1500 allocated and 700 in bills leaves -200. The flags
    /// below ignore it when the amount is unknown.
    /// </summary>
    public decimal LeftToSpend => Expected - Allocated - BillsBefore;

    /// <summary>The plan asks for more than the cheque holds — surface this, always.</summary>
    public bool IsOverAllocated => AmountKnown && Allocated > Expected;

    /// <summary>Less is left than the bills need between this payday and the next.</summary>
    public bool IsShort => AmountKnown && LeftToSpend < 0;

    /// <summary>
    /// Only dates are compared, so the time of day never shifts the count, and past paydays come
    /// out negative.
    /// </summary>
    public int DaysAway => (On.Date - DateTime.Today).Days;

    /// <summary>
    /// 0 and 1 are matched before &lt; 0, and past dates drop the "in N days" tail.
    /// </summary>
    public string WhenDisplay => DaysAway switch
    {
        0 => "today",
        1 => "tomorrow",
        < 0 => On.ToString("ddd d MMM"),
        _ => $"{On:ddd d MMM} · in {DaysAway} days",
    };

    public string ExpectedDisplay => AmountKnown ? Expected.ToString("C0") : "amount unknown";
}

public sealed record PaycheckPlan(
    System.Collections.Generic.IReadOnlyList<Paycheck> Paychecks,
    System.Collections.Generic.IReadOnlyList<CynoVo.Models.PaycheckAllocation> Allocations,
    bool HasSchedules,
    string Basis)                           // one plain sentence: what the maths stands on
{
    /// <summary>
    /// An empty plan with no schedules; the reason travels in Basis.
    /// </summary>
    public static PaycheckPlan None(string why) =>
        new(System.Array.Empty<Paycheck>(), System.Array.Empty<CynoVo.Models.PaycheckAllocation>(),
            false, why);

    /// <summary>
    /// Returns the first non-past payday in list order, so this relies on Paychecks being in date
    /// order. Today counts, and it is null when every payday is past.
    /// </summary>
    public Paycheck? Next => Paychecks.FirstOrDefault(p => p.On >= DateTime.Today);
}
