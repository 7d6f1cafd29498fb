namespace CynoVo.Services.Calculators;

/// <summary>
/// How interest or investment return is added up inside one year, and the conversions every
/// calculator that depends on it otherwise writes itself.
/// </summary>
public static class Compoundings
{
    /// <summary>Every choice, in the order the form offers them.</summary>
    public static readonly Compounding[] All =
    {
        Compounding.Daily, Compounding.Monthly, Compounding.Quarterly, Compounding.SemiAnnual, Compounding.Annual,
    };

    /// <summary>How many times the sum is added up in one year. Yearly, and anything unknown, is 1.</summary>
    public static int PerYear(Compounding compounding) => compounding switch
    {
        Compounding.Daily => 365,
        Compounding.Monthly => 12,
        Compounding.Quarterly => 4,
        Compounding.SemiAnnual => 2,
        _ => 1,
    };

    /// <summary>The name shown to the user. Round-trips through <see cref="FromLabel"/>.</summary>
    public static string Label(Compounding compounding) => compounding switch
    {
        Compounding.Daily => "Daily",
        Compounding.Monthly => "Monthly",
        Compounding.Quarterly => "Quarterly",
        Compounding.SemiAnnual => "Twice a year",
        _ => "Yearly",
    };

    /// <summary>
    /// Turns a label back into the enum, ignoring case. Unrecognised text becomes monthly.
    /// </summary>
    public static Compounding FromLabel(string label) =>
        All.FirstOrDefault(c => Label(c).Equals(label, StringComparison.OrdinalIgnoreCase), Compounding.Monthly);

    /// <summary>
    /// The growth factor one month adds up to when interest is added <paramref name="compounding"/>
    /// times a year at <paramref name="annualPercent"/> — what every calculator multiplies a balance
    /// by once a month.
    ///
    /// Daily compounding applies the daily rate thirty times, monthly compounding is exactly
    /// <c>1 + rate</c>, and the coarser choices take the root of one period's factor that spreads it
    /// evenly over the months in that period.
    /// </summary>
    public static decimal MonthlyFactor(decimal annualPercent, Compounding compounding)
    {
        // A zero rate skips the root search and comes back exactly 1.
        if (annualPercent == 0m) return 1m;

        var perYear = PerYear(compounding);
        var periodic = Money.PeriodicRate(annualPercent, perYear);

        // Daily treats every month as thirty days, so twelve months cover 360 days, not 365. The
        // coarser choices take root 12 / perYear: 3 for quarterly, 6 twice a year and 12 yearly. A
        // quarter factor of 1.01 gives a monthly factor of about 1.00332.
        return compounding switch
        {
            Compounding.Daily => Money.Pow(1m + periodic, 30),
            Compounding.Monthly => 1m + periodic,
            _ => NthRoot(1m + periodic, 12 / perYear),
        };
    }

    /// <summary>
    /// The <paramref name="n"/>th root of a growth factor, by bisection; 80 rounds is plenty past the
    /// point the answer stops changing.
    /// </summary>
    internal static decimal NthRoot(decimal factor, int n)
    {
        // A first root, or a factor that is not positive, comes back unchanged.
        if (n <= 1 || factor <= 0m) return factor;

        // The root of a positive factor lies between the factor and 1, so this bracket always
        // holds it. Halving works because Pow rises with a positive mid.
        var low = factor < 1m ? factor : 1m;
        var high = factor > 1m ? factor : 1m;

        for (var i = 0; i < 80; i++)
        {
            var mid = (low + high) / 2m;
            if (Money.Pow(mid, n) < factor) low = mid; else high = mid;
        }

        return (low + high) / 2m;
    }
}
