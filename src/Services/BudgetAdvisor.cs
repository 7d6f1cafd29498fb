using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// One category's suggested monthly limit, and how it compares to what's already there.
/// </summary>
public sealed record BudgetSuggestion(
    string Category,
    decimal Suggested,
    decimal TypicalMonth,
    decimal HighestMonth,
    int MonthsSeen,
    decimal CurrentLimit,
    bool HasLimit,
    string Basis)
{
    /// <summary>True when the suggestion meaningfully differs from the existing limit.</summary>
    public bool IsChange => !HasLimit || Math.Abs(Suggested - CurrentLimit) >= Math.Max(5m, CurrentLimit * 0.1m);

    /// <summary>"$150 → $180 (raise)" / "no limit set — suggest $180".</summary>
    public string ChangeDisplay
    {
        get
        {
            if (!HasLimit) return $"no limit set — suggest {Suggested:C0}";
            // A suggestion equal to the current limit gets the "(lower)" label. C0 rounds to whole
            // currency units.
            return Suggested > CurrentLimit ? $"{CurrentLimit:C0} → {Suggested:C0} (raise)" : $"{CurrentLimit:C0} → {Suggested:C0} (lower)";
        }
    }
}

/// <summary>
/// "What can I safely spend today?" — money received, minus what's already gone this
/// period, minus what's still committed by real charges (subscriptions, bills), minus set
/// aside for later.
/// </summary>
public sealed record SafeToSpend(
    decimal Amount,
    decimal PerDay,
    int DaysLeft,
    decimal Income,
    decimal Spent,
    decimal Committed,
    decimal SetAside,
    bool HasEnoughData,
    string Basis)
{
    public bool IsNegative => Amount < 0;
    /// <summary>
    /// A negative amount is shown as a shortfall, so -42 reads "($42 short)" in the current
    /// culture's currency.
    /// </summary>
    public string AmountDisplay => Amount >= 0 ? Amount.ToString("C0") : $"({-Amount:C0} short)";
}

public sealed record BudgetAdvice(
    IReadOnlyList<BudgetSuggestion> Suggestions,
    SafeToSpend Safe,
    int MonthsObserved,
    string Basis);
