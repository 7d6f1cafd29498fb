namespace CynoVo.Services.Calculators;

/// <summary>What a dividend projection produced: the months, and where the holding ended up.</summary>
public sealed record DividendRun(
    IReadOnlyList<CalcMonth> Months,
    decimal FinalShares,
    decimal FinalPrice,
    decimal FinalValue,
    decimal TotalDividends,
    decimal TotalTax,
    decimal TotalReinvested,
    decimal TotalNewMoney,
    decimal FinalDividendPerShare)
{
    /// <summary>An empty run: no months, nothing held and nothing paid.</summary>
    public static readonly DividendRun Nothing = new(Array.Empty<CalcMonth>(), 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m);

    /// <summary>What a year pays, before tax, on the shares held at the end at the final dividend per share.</summary>
    public decimal ForwardAnnualIncome => Money.Round(FinalShares * FinalDividendPerShare);
}
