namespace CynoVo.Services;

/// <summary>What-if adjustments to a forecast, applied on top of the pessimistic
///  baseline. Each one is something the user might actually want to know: "if I
///  stop the second job", "if Mum loses a carer", "if something at home needs
///  repairing".</summary>
public sealed record CashflowAssumptions(
    decimal ExtraMonthlyIncome = 0m,
    decimal OneOffAmount = 0m,
    DateTime? OneOffOn = null,
    decimal SpendingChangePercent = 0m)
{
    public static readonly CashflowAssumptions AsThingsAre = new();

    /// <summary>
    /// OneOffOn is not checked, so a date with a zero amount still counts as unchanged and Describe
    /// returns "As things are."
    /// </summary>
    public bool IsUnchanged =>
        ExtraMonthlyIncome == 0m && OneOffAmount == 0m && SpendingChangePercent == 0m;

    /// <summary>A sentence the screen can echo back — the proof that “as things are”
    ///  isn't the only question that can be asked of this.</summary>
    public string Describe()
    {
        if (IsUnchanged) return "As things are.";

        var parts = new List<string>();
        if (ExtraMonthlyIncome != 0m)
            parts.Add($"{ExtraMonthlyIncome:C0} more a month coming in");
        if (OneOffAmount != 0m)
            parts.Add($"a one-off {Math.Abs(OneOffAmount):C0} " +
                      $"{(OneOffAmount < 0m ? "going out" : "coming in")}" +
                      $"{(OneOffOn is { } d ? $" on {d:d MMM}" : "")}");
        if (SpendingChangePercent != 0m)
            parts.Add($"everyday spending {(SpendingChangePercent < 0m ? "down" : "up")} " +
                      $"{Math.Abs(SpendingChangePercent):0.#}%");

        return "If " + string.Join(", and ", parts) + ".";
    }
}

/// <summary>Where the money is going on a given day, and where it ends up.</summary>
public sealed record CashflowDay(DateTime On, decimal Balance, decimal In, decimal Out)
{
    /// <summary>
    /// A balance of exactly zero is not a shortfall.
    /// </summary>
    public bool IsShortfall => Balance < 0m;
}
