namespace CynoVo.Models;

/// <summary>
/// A monthly spending cap for one category within a scope.
/// </summary>
public class Budget
{
    public long Id { get; set; }
    public string Scope { get; set; } = "Personal";
    public string Category { get; set; } = "";
    public decimal MonthlyLimit { get; set; }
    public bool Rollover { get; set; }   // unspent envelope amount carries into next month
}
