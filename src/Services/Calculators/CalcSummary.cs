namespace CynoVo.Services.Calculators;

/// <summary>
/// What a calculator writes back into its dialog: one honest sentence and a few figures.
/// <c>Figures[0]</c> is the headline.
/// </summary>
public sealed record CalcSummary(string Headline, IReadOnlyList<CalcFigure> Figures)
{
    /// <summary>Shown before anything is worth saying — never a zero that could be mistaken for a result.</summary>
    public static readonly CalcSummary Empty = new("", Array.Empty<CalcFigure>());

    /// <summary>Looks up a figure by its label, because a dialog binding or a test wants one
    /// named figure and shouldn't be coupled to the order the calculator added them in.</summary>
    public CalcFigure? this[string label] =>
        Figures.FirstOrDefault(f => f.Label.Equals(label, StringComparison.OrdinalIgnoreCase));
}
