using System;

namespace CynoVo.Models;

/// <summary>One line of "where does this paycheck go", reported against a real pay amount to
/// show whether the paycheck covers it. A line takes a fixed amount or a percentage.</summary>
public class PaycheckAllocation
{
    /// <summary>
    /// Assigned when the row is stored.
    /// </summary>
    public long Id { get; set; }

    /// <summary>A personal paycheck and a business pay run are answered differently.</summary>
    public string Scope { get; set; } = nameof(StatementScope.Personal);

    /// <summary>
    /// Employer or client whose pay this line splits.
    /// </summary>
    public string Source { get; set; } = "";

    /// <summary>What kind of thing the line pays into.</summary>
    public AllocationTarget TargetKind { get; set; }

    /// <summary>The name — a category, a goal, or what the line was called.</summary>
    public string Target { get; set; } = "";

    /// <summary>
    /// Decides whether Value is dollars or a percent.
    /// </summary>
    public AllocationMode Mode { get; set; }

    /// <summary>The dollars, or the 0–100 percent, depending on <see cref="Mode"/>.</summary>
    public decimal Value { get; set; }
    /// <summary>
    /// Display order.
    /// </summary>
    public int SortOrder { get; set; }
    /// <summary>
    /// Local time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>What this line takes out of <paramref name="pay"/>.</summary>
    public decimal AmountOf(decimal pay) =>
        Mode == AllocationMode.Percent ? Math.Round(pay * Value / 100m, 2) : Value;

    /// <summary>How the line reads back, so the numbers below it can be traced to it.</summary>
    public string TargetDisplay => TargetKind switch
    {
        AllocationTarget.Savings => "Savings",
        AllocationTarget.Goal => Target,
        AllocationTarget.Debt => Target,
        _ => Target,
    };
}
