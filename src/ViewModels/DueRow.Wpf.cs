using System.Windows.Media;

namespace CynoVo.ViewModels;

// The WPF half of DueRow (DueRow.cs), kept apart so the rest builds without WPF.
public sealed partial class DueRow
{
    /// <summary>The row's leading accent — soon bills warmer.</summary>
    public Brush Accent => new SolidColorBrush(
        (Color)ColorConverter.ConvertFromString(
            Item.IsIncome ? "#4ADE80"
            : Item.DaysAway <= 2 ? "#FFB703" : "#94A3B8"));
}
