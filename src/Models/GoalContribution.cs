using System;

namespace CynoVo.Models;

/// <summary>One amount put toward a goal.</summary>
public class GoalContribution
{
    public long Id { get; set; }
    /// <summary>
    /// Points at Goal.Id; no cascade is declared here.
    /// </summary>
    public long GoalId { get; set; }
    /// <summary>
    /// Sign is not checked here.
    /// </summary>
    public decimal Amount { get; set; }
    public DateTime At { get; set; } = DateTime.Now;
}
