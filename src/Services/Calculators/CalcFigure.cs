namespace CynoVo.Services.Calculators;

/// <summary>One headline number a calculator produces, ready to display.</summary>
public sealed record CalcFigure(string Label, decimal Value, FigureFormat Format = FigureFormat.Money,
                                string Note = "", DateTime? When = null)
{
    /// <summary>Money, rounded once at the boundary.</summary>
    public static CalcFigure Money(string label, decimal value, string note = "") =>
        new(label, Calculators.Money.Round(value), FigureFormat.Money, note);

    /// <summary>
    /// Three decimals are kept here to match the "0.###" display format.
    /// </summary>
    public static CalcFigure Percent(string label, decimal value, string note = "") =>
        new(label, Calculators.Money.Round(value, 3), FigureFormat.Percent, note);

    public static CalcFigure Months(string label, int months, string note = "") =>
        new(label, months, FigureFormat.Months, note);

    /// <summary>
    /// Count is stored unrounded; only its display trims it to two decimals.
    /// </summary>
    public static CalcFigure Count(string label, decimal value, string note = "") =>
        new(label, value, FigureFormat.Count, note);

    public static CalcFigure Units(string label, decimal value, string note = "") =>
        new(label, Calculators.Money.RoundShares(value), FigureFormat.Units, note);

    /// <summary>A future calendar date — a break-even, a debt-free date — shown as "June 2028".
    /// Carries the month count too as its value.</summary>
    public static CalcFigure Date(string label, DateTime? on, int months, string note = "") =>
        new(label, months, FigureFormat.Date, note, on);

    /// <summary>How this figure reads — the dialog shows this, the comparison table uses it too.</summary>
    public string Display => Format switch
    {
        FigureFormat.Money   => Value.ToString("C2"),
        FigureFormat.Percent => Value.ToString("0.###") + "%",
        FigureFormat.Months  => Months(Value),
        FigureFormat.Years   => Value.ToString("0.#") + (Value == 1 ? " year" : " years"),
        FigureFormat.Date    => When?.ToString("MMMM yyyy") ?? "never at this rate",
        FigureFormat.Units   => Value.ToString("0.######"),
        _                    => Value.ToString("0.##"),
    };

    private static string Months(decimal months)
    {
        // Halves round away from zero, so 11.5 months becomes 12 and reads "1 year".
        var m = (int)Math.Round(months, MidpointRounding.AwayFromZero);
        // Anything under 12, including zero and negatives, stays in months, e.g. "0 months".
        if (m < 12) return m + (m == 1 ? " month" : " months");
        var y = m / 12;
        var rest = m % 12;
        var years = y + (y == 1 ? " year" : " years");
        // 27 months splits into 2 years with 3 left over and reads "2 years, 3 mo". An exact
        // multiple of 12 drops the remainder.
        return rest == 0 ? years : $"{years}, {rest} mo";
    }
}
