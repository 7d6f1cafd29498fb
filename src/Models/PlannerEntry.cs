namespace CynoVo.Models;

/// <summary>
/// A planned cost — not from any statement. Counts as projected spending,
/// distinguishable from the actual ledger.
/// </summary>
public class PlannerEntry
{
    public long Id { get; set; }
    public string Scope { get; set; } = "Personal";
    /// <summary>
    /// Holds a date only, from DateTime.Today, while CreatedAt keeps the full local time of entry.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    public decimal Amount { get; set; }  // positive = spending
    public string Category { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
