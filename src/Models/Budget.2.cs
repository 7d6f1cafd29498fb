namespace CynoVo.Models;

/// <summary>
/// A monthly spending cap for a category, which is what turns the spend filters into a
/// plan.
/// </summary>
public class Budget
{
    /// <summary>
    /// Assigned when the row is stored.
    /// </summary>
    public long Id { get; set; }
    public string Scope { get; set; } = nameof(StatementScope.Personal);
    /// <summary>
    /// Matched against spend categories by name, so renaming a category detaches its budget.
    /// </summary>
    public string Category { get; set; } = "";
    public decimal MonthlyLimit { get; set; }

    /// <summary>When on, money left in a category rolls into the next month's budget instead
    /// of lapsing.</summary>
    public bool Rollover { get; set; }
}
