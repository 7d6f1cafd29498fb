using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVo.Services;

/// <summary>
///     The two ways to retire debt when there is more than the minimums to spend:
///     pay the highest rate first, or the smallest balance first.
/// </summary>
public static class DebtMethod
{
    public const string Avalanche = "avalanche";
    public const string Snowball = "snowball";

    public static readonly string[] All = { Avalanche, Snowball };

    /// <summary>
    /// Any value other than Snowball, including null or an unrecognised string, gets the Avalanche
    /// label.
    /// </summary>
    public static string Label(string method) => method switch
    {
        Snowball => "Snowball — smallest balance first",
        _ => "Avalanche — highest rate first"
    };
}

/// <summary>One debt, as the planner sees it.</summary>
public sealed record DebtLine(
    long AccountId,
    string Name,
    string Institution,
    decimal Balance,
    decimal AprPercent,
    decimal MinPayment)
{
    /// <summary>Interest accrued this month on the balance.</summary>
    public decimal MonthlyInterest =>
        decimal.Round(Balance * AprPercent / 100m / 12m, 2);
}

/// <summary>When one debt clears, and how it got there.</summary>
public sealed record DebtPayoff(
    long AccountId,
    string Name,
    decimal StartingBalance,
    decimal InterestPaid,
    int Months,
    DateTime? ClearedOn,
    bool NeverClears)
{
    /// <summary>
    /// NeverClears is checked first, and otherwise a null ClearedOn means the debt was already
    /// clear at the start.
    /// </summary>
    public string ClearedDisplay => NeverClears
        ? "never at this rate"
        : ClearedOn?.ToString("MMM yyyy") ?? "already clear";
}

/// <summary>A complete plan, under one method.</summary>
/// <param name="Basis">What the plan was built on.</param>
public sealed record DebtPlan(
    string Method,
    IReadOnlyList<DebtPayoff> Payoffs,
    decimal MonthlyPayment,
    decimal TotalMinimums,
    decimal TotalInterest,
    int Months,
    DateTime? DebtFreeOn,
    bool Feasible,
    string Basis)
{
    /// <summary>
    /// With no payoffs, AnyNeverClears is false and DebtFreeOn is null, so DebtFreeDisplay reads
    /// "you have no debt".
    /// </summary>
    public static DebtPlan None(string method, string why) =>
        new(method, System.Array.Empty<DebtPayoff>(), 0m, 0m, 0m, 0, default, true, why);

    public bool HasDebt => Payoffs.Count > 0;

    public bool AnyNeverClears => Payoffs.Any(p => p.NeverClears);

    public string DebtFreeDisplay => AnyNeverClears
        ? "not at this payment"
        : DebtFreeOn?.ToString("MMMM yyyy") ?? "you have no debt";
}

public sealed record DebtComparison(
    DebtPlan Avalanche,
    DebtPlan Snowball,
    DebtPlan MinimumsOnly,
    decimal InterestSaved,
    int MonthsSaved)
{
    /// <summary>
    /// Clamped at zero, so this is 0 rather than negative when snowball costs no more interest than
    /// avalanche.
    /// </summary>
    public decimal AvalancheAdvantage => decimal.Max(0, Snowball.TotalInterest - Avalanche.TotalInterest);
}
