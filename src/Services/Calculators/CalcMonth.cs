namespace CynoVo.Services.Calculators;

/// <summary>
/// One month of a calculator's timeline, in the one shape every calculator fills: what the balance
/// opened at, what went in (new spending, a contribution), what went out (a payment), the interest or
/// growth, the part that moved the balance, where it closed, and the running totals.
/// </summary>
public sealed record CalcMonth(
    int Index,
    DateTime On,
    decimal Opening,
    decimal In,
    decimal Out,
    decimal Interest,
    decimal Principal,
    decimal Closing,
    decimal CumulativeIn,
    decimal CumulativeOut,
    decimal CumulativeInterest)
{
    /// <summary>Month 0: the balance as it stands before anything happens, with nothing in or out.</summary>
    public static CalcMonth Start(DateTime on, decimal balance) => new(0, on, balance, 0m, 0m, 0m, 0m, balance, 0m, 0m, 0m);
}

/// <summary>One dated value on a chart line.</summary>
public sealed record CalcPoint(DateTime On, decimal Value);

/// <summary>A named chart line; its format decides which chart it is drawn on.</summary>
public sealed record CalcSeries(string Name, IReadOnlyList<CalcPoint> Points, FigureFormat Format);

/// <summary>A titled block of breakdown lines, with a note shown under it.</summary>
public sealed record CalcBreakdown(string Title, IReadOnlyList<CalcBreakdownRow> Rows, string Note = "");

/// <summary>A change to a regular contribution: from <paramref name="FromMonth"/> (1-based) on, it is <paramref name="Amount"/>.</summary>
public sealed record ContributionStep(int FromMonth, decimal Amount);
