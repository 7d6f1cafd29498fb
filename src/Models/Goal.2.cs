using System;

namespace CynoVo.Models;

/// <summary>Something being saved toward.</summary>
public class Goal
{
    public long Id { get; set; }
    public string Scope { get; set; } = nameof(StatementScope.Personal);
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "🎯";
    /// <summary>
    /// Saved can exceed Target; nothing here caps it.
    /// </summary>
    public decimal Target { get; set; }
    /// <summary>
    /// A running total kept on the goal itself, separate from the GoalContribution rows.
    /// </summary>
    public decimal Saved { get; set; } = 0;

    /// <summary>When the money is needed by. Null is an open-ended goal.</summary>
    public DateTime? TargetDate { get; set; }

    /// <summary>What you've committed each month. Zero means unset.</summary>
    public decimal MonthlyPlan { get; set; }

    /// <summary>
    /// Local time, not UTC, like the other timestamps here.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>Why you want it, in as many words as you like. Optional.</summary>
    public string Why { get; set; } = "";

    /// <summary>What's at risk if you don't save it. Distinct from why you want it: a goal
    /// can be dull and still urgent.</summary>
    public string Stakes { get; set; } = "";
}
