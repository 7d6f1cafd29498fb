using System;

namespace CynoVo.Services.Calculators;

/// <summary>Money maths: roundings and the small arithmetic the tools share.</summary>
public static class Money
{
    public static readonly decimal Cent = 0.01m;
    public static readonly decimal Settled = 0.005m;

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35, not the banker's 2.34.
    /// </summary>
    public static decimal Round(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Math.Round on a decimal throws for places outside 0 to 28, so the count is clamped first.
    /// </summary>
    public static decimal Round(decimal amount, int places) =>
        Math.Round(amount, Math.Clamp(places, 0, 28), MidpointRounding.AwayFromZero);

    /// <summary>Shares keep six decimal places.</summary>
    public static decimal RoundShares(decimal shares) => Round(shares, 6);

    /// <summary>
    /// A balance counts as settled at or below half a cent, so any negative balance also counts.
    /// </summary>
    public static bool IsSettled(decimal balance) => balance <= Settled;

    /// <summary>Annual percentage rate to that rate per month.</summary>
    public static decimal MonthlyRate(decimal annualPercent) => annualPercent / 100m / 12m;

    /// <summary>Annual percentage rate to that rate per day.</summary>
    public static decimal DailyRate(decimal annualPercent) => annualPercent / 100m / 365m;

    /// <summary>A rate per period a given number of times a year.</summary>
    public static decimal PeriodicRate(decimal annualPercent, int periods) =>
        periods > 0 ? annualPercent / 100m / periods : 0m;

    public static decimal MonthlyInterest(decimal balance, decimal annualPercent) =>
        Round(balance * MonthlyRate(annualPercent));

    /// <summary>
    /// For example, 5% of 19.99 is 0.9995, which rounds to 1.00.
    /// </summary>
    public static decimal PercentOf(decimal amount, decimal percent) => Round(amount * percent / 100m);

    /// <summary>Whole-number power for a discount factor over whole years.</summary>
    public static decimal Pow(decimal value, int exponent)
    {
        if (exponent == 0) return 1m;
        // Zero raised to a negative power returns 0 instead of dividing by zero.
        if (exponent < 0) return value == 0m ? 0m : 1m / Pow(value, -exponent);
        decimal result = 1m, power = value;
        int e = exponent;
        while (e > 0)
        {
            if ((e & 1) == 1) result *= power;
            e >>= 1;
            // Squaring is skipped after the last bit so the result doesn't overflow needlessly.
            if (e > 0) power *= power;
        }

        return result;
    }

    /// <summary>What a future amount is worth in today's money.</summary>
    public static decimal Discount(decimal amount, decimal annualInflationPercent, int years)
    {
        // With no inflation or no years the amount comes back unchanged and unrounded.
        if (annualInflationPercent <= 0m || years <= 0) return amount;
        // For example, 1000 at 10% over 2 years gives 1000 / 1.21 = 826.45.
        return Round(amount / Pow(1m + annualInflationPercent / 100m, years));
    }

    /// <summary>
    /// Splits a total across <paramref name="parts"/>, whole pennies only: every part
    /// gets the truncated share, the odd penny goes to the front, so the pieces add
    /// back to the total exactly.
    /// </summary>
    public static decimal[] Split(decimal amount, int parts)
    {
        if (parts <= 0) return Array.Empty<decimal>();
        var result = new decimal[parts];
        // Truncation moves toward zero, so negative totals take their odd pennies as negatives
        // too.
        decimal each = Math.Truncate(amount / parts * 100m) / 100m;
        for (int i = 0; i < parts; i++) result[i] = each;
        // For 10.00 over 3 parts, each is 3.33 and one penny is left over, giving 3.34, 3.33,
        // 3.33.
        int pennies = (int)Math.Round((amount - each * parts) / Cent, MidpointRounding.AwayFromZero);
        for (int i = 0; i < Math.Abs(pennies); i++) result[i % parts] += pennies > 0 ? Cent : -Cent;
        return result;
    }

    public static decimal AtLeastZero(decimal value) => value < 0m ? 0m : value;

    public static decimal Clamp(decimal value, decimal low, decimal high) =>
        value < low ? low : value > high ? high : value;
}

/// <summary>
/// One holding as the calculator sees it: an amount of a fund and its value.
/// </summary>
public sealed record PortfolioHolding(
    string Symbol,
    decimal Shares,
    decimal Price,
    decimal TargetPercent = 0m,
    decimal ShockPercent = 0m)
{
    /// <summary>
    /// Rounded to cents: 1.5 shares at 10.333 is 15.4995, which becomes 15.50.
    /// </summary>
    public decimal Value => Money.Round(Shares * Price);
}
