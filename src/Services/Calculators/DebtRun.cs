using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Services.Calculators;

/// <summary>What one debt-payoff method produced.</summary>
public sealed record DebtRun(
    string Method,
    IReadOnlyList<DebtOutcome> Outcomes,
    IReadOnlyList<CalcMonth> Months,
    IReadOnlyDictionary<string, IReadOnlyList<CalcPoint>> BalanceByDebt,
    decimal MonthlyPayment,
    decimal TotalMinimums,
    decimal TotalInterest,
    decimal TotalPaid,
    int PayoffMonths,
    DateTime? DebtFreeOn,
    bool Feasible)
{
    /// <summary>An empty, zero run.</summary>
    public static DebtRun Nothing(string method) => new(
        method,
        Array.Empty<DebtOutcome>(),
        Array.Empty<CalcMonth>(),
        new Dictionary<string, IReadOnlyList<CalcPoint>>(),
        0m, 0m, 0m, 0m, 0, null, true);

    /// <summary>True when at least one debt could never be paid off.</summary>
    public bool AnyNeverClears => Outcomes.Any(o => o.NeverClears);

    /// <summary>True when there is any debt to pay off at all.</summary>
    public bool HasDebt => Outcomes.Count > 0;
}
