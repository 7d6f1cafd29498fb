using System.Windows.Media;

namespace CynoVo.ViewModels;

// The WPF half of GoalRow (GoalViewModel.cs), kept apart so the rest builds without WPF.
public partial class GoalRow
{
    /// <summary>
    /// Three tiers: reached, at least 66 percent, and below. Each read builds a new brush.
    /// </summary>
    public Brush BarBrush => new SolidColorBrush((Color)ColorConverter.ConvertFromString(
        Reached ? "#4ADE80" : Percent >= 66 ? "#4CC9F0" : "#7C6CFF"));
}
