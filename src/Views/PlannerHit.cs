using CynoVo.Models;

namespace CynoVo.Views
{
    /// <summary>
    /// A clicked cell in the monthly planner matrix: which day it belongs to, the
    /// category row it sits in, and whether it is the income row or the add button.
    /// </summary>
    public sealed record PlannerHit(int Day, string Category, bool IsIncomeRow, bool IsAddButton);
}
