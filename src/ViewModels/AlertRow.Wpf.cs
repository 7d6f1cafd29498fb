using System.Windows.Media;
using CynoVo.Models;

namespace CynoVo.ViewModels;

// The WPF half of AlertRow (AlertsViewModel.cs), kept apart so the rest builds without WPF.
public sealed partial class AlertRow
{
    /// <summary>
    /// Any severity other than Urgent or Warning falls through to green.
    /// </summary>
    public Brush AccentBrush => new SolidColorBrush((Color)ColorConverter.ConvertFromString(Alert.Severity switch
    {
        AlertSeverity.Urgent => "#F87171",
        AlertSeverity.Warning => "#FFB703",
        _ => "#4ADE80",
    }));
}
