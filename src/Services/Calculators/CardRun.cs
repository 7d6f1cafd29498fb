using System;
using System.Collections.Generic;

namespace CynoVo.Services.Calculators;

/// <summary>
/// Such a run of a card, and whether it puts an end to the debt.
/// </summary>
public sealed record CardRun(
    IReadOnlyList<CalcMonth> Months,
    decimal TotalInterest,
    decimal TotalPaid,
    decimal FirstPayment,
    int PayoffMonths,
    DateTime? PayoffOn,
    // True if the run ran out of road with debt still standing: every month's minimum lands entirely against
    // new interest, so additions outpace repayments and nothing is ever cleared.
    bool NeverClears)
{
    /// <summary>
    /// An empty run, with no months, nothing paid, no payoff date, and NeverClears false.
    /// </summary>
    public static readonly CardRun Nothing = new(Array.Empty<CalcMonth>(), 0, 0, 0, 0, null, false);
}
