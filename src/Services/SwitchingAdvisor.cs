using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// What money costs three ways: a week, a month and a year.
/// </summary>
public sealed record MoneyRate(decimal Weekly, decimal Monthly, decimal Yearly)
{
    /// <summary>
    /// FromMonthly(130) gives 30 a week (130 × 12 / 52) and 1,560 a year. The weekly figure is not
    /// rounded, so 100 a month gives 23.0769… a week.
    /// </summary>
    public static readonly MoneyRate Zero = new(0, 0, 0);

    /// <summary>From a monthly figure: month × 12 / 52 a week, month × 12 a year.</summary>
    public static MoneyRate FromMonthly(decimal monthly) =>
        new(monthly * 12m / 52m, monthly, monthly * 12m);
}

/// <summary>One spending category, measured from the months it was actually spent in.</summary>
public sealed record CategoryAllowance(
    string Category,
    decimal Monthly,
    decimal ObservedMonthly,
    bool IsCommitted,
    string Basis)
{
    /// <summary>Spending faster than the allowance set for it. Commitments are never flagged.</summary>
    public bool IsOverspending => !IsCommitted && ObservedMonthly > Monthly && Monthly > 0;
}

/// <summary>
/// Where money taken from leisure spending would go, and how much of it a month.
/// </summary>
public sealed record LeisureRedirect(string Target, decimal Monthly);
