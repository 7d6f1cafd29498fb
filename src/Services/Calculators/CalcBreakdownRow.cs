namespace CynoVo.Services.Calculators;

/// <summary>One line of a calculator's working-out: "Employer match", "Fees" — its own number,
/// labelled and sourced. A summary says what it came to; these rows are the method.</summary>
public sealed record CalcBreakdownRow(string Label, decimal Amount,
                                      string Note = "", bool IsSubtotal = false,
                                      FigureFormat Format = FigureFormat.Money)
{
    /// <summary>A duration in whole months — how long the payoff takes, what a strategy saves
    /// in time. Lives beside the money rows because the breakdown is one list of lines whose
    /// meaning depends on their format.</summary>
    public static CalcBreakdownRow Months(string label, int months, string note = "") =>
        new(label, months, note, false, FigureFormat.Months);

    /// <summary>How the line's amount reads, by its format — the same switch
    /// <see cref="CalcFigure.Display"/> uses.</summary>
    public string Display => new CalcFigure(Label, Amount, Format).Display;
}
