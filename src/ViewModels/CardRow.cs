namespace CynoVo.ViewModels;

using CynoVo.Models;

/// <summary>
/// One row in the wallet card table. Pre-formats display strings and
/// carries utilization data so the WPF DataTemplate is simple.
/// </summary>
public class CardRow
{
    public Card Card {get;init;}=new Card();
    public string SpendMonthDisplay {get;init;} = "$0.00";
    /// <summary>
    /// Shown when a card has no credit limit to display; the template binds it as plain text.
    /// </summary>
    public string LimitDisplay {get;init;} = "—";
    /// <summary>
    /// Holds no unit or range rule itself; the creator decides its scale before display.
    /// </summary>
    public double UtilizationPct {get;init;}
    public string RatesDisplay {get;init;} = "";
}
