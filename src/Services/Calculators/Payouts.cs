namespace CynoVo.Services.Calculators;

/// <summary>
/// How often a dividend is paid inside one year, and the conversions the dividend calculator needs,
/// the same way <see cref="Compoundings"/> does it for interest.
/// </summary>
public static class Payouts
{
    /// <summary>Every choice, in the order the form offers them.</summary>
    public static readonly PayoutFrequency[] All =
    {
        PayoutFrequency.Monthly, PayoutFrequency.Quarterly, PayoutFrequency.SemiAnnual, PayoutFrequency.Annual,
    };

    /// <summary>How many payments fall in one year. Yearly, and anything unknown, is 1.</summary>
    public static int PerYear(PayoutFrequency frequency) => frequency switch
    {
        PayoutFrequency.Monthly => 12,
        PayoutFrequency.Quarterly => 4,
        PayoutFrequency.SemiAnnual => 2,
        _ => 1,
    };

    /// <summary>The name shown to the user.</summary>
    public static string Label(PayoutFrequency frequency) => frequency switch
    {
        PayoutFrequency.Monthly => "Monthly",
        PayoutFrequency.Quarterly => "Quarterly",
        PayoutFrequency.SemiAnnual => "Twice a year",
        _ => "Yearly",
    };

    /// <summary>
    /// Whether a payment lands in 1-based <paramref name="month"/>: the last month of each period, so a
    /// quarterly payer pays in months 3, 6, 9 and 12, and a yearly one in month 12.
    /// </summary>
    public static bool PaysIn(PayoutFrequency frequency, int month) => month > 0 && month % (12 / PerYear(frequency)) == 0;
}
