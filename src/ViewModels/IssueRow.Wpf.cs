using System.Windows.Media;

namespace CynoVo.ViewModels;

// The WPF half of IssueRow (IssueRow.cs), kept apart so the rest builds without WPF.
public sealed partial record IssueRow
{
    /// <summary>
    /// A new brush is parsed on every read: red for blockers, amber for warnings.
    /// </summary>
    public Brush Accent => new SolidColorBrush((Color)ColorConverter.ConvertFromString(IsBlocker ? "#F87171" : "#FFB703"));
}
