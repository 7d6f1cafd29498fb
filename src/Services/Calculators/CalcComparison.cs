namespace CynoVo.Services.Calculators;

/// <summary>
/// Two solved scenarios set side by side, so the difference between them is spelled out rather than
/// left for the reader to subtract across two columns of numbers.
/// </summary>
public sealed record CalcComparison(
    string Name,
    CalcResult Baseline,
    CalcResult Scenario,
    IReadOnlyList<CalcDelta> Deltas)
{
    /// <summary>
    /// Lines two solved scenarios up and works the difference out for every metric they share. A metric
    /// named in <paramref name="lowerIsBetter"/> that changed also says whether the change is better.
    /// </summary>
    public static CalcComparison Between(string name, CalcResult baseline, CalcResult scenario, IReadOnlyCollection<string>? lowerIsBetter = null)
    {
        // Null means no metric is judged; labels match ignoring case.
        var better = new HashSet<string>(lowerIsBetter ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        var deltas = new List<CalcDelta>();
        foreach (var figure in baseline.Summary.Figures)
        {
            // Baseline figures drive the list, so a figure found only in the scenario gets no
            // delta.
            var other = scenario.Summary[figure.Label];
            if (other is null) continue;

            // Null when unchanged or unlisted; otherwise a lower scenario value counts as better.
            bool? isBetter = other.Value == figure.Value ? null
                : better.Contains(figure.Label) ? other.Value < figure.Value
                : null;

            deltas.Add(new CalcDelta(figure.Label, figure, other, isBetter));
        }

        return new CalcComparison(name, baseline, scenario, deltas);
    }
}
