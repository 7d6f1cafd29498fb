using System;

namespace CynoVo.Models;

/// <summary>
/// One dated amount in a category, for the planner.
/// </summary>
public class PlannerEntry
{
    /// <summary>
    /// Assigned when the row is stored.
    /// </summary>
    public long Id { get; set; }
    public string Scope { get; set; } = nameof(StatementScope.Personal);
    /// <summary>
    /// A calendar day with no time part.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;

    public string Category { get; set; } = "";

    /// <summary>
    /// Sign is not constrained here.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Local time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
