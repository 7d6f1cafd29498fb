using System.Windows.Media;

namespace CynoVo.ViewModels;

/// <summary>
/// One problem the calculator reports with its inputs.
/// <paramref name="IsBlocker"/> separates those that stop a result from those
/// that only warn.
/// </summary>
/// <remarks>
/// Glyph and colour are properties on the record rather than resources referenced
/// from the row's template.
/// </remarks>
public sealed record IssueRow(string Message, bool IsBlocker)
{
    public string Glyph => IsBlocker ? "⛔" : "⚠";

    /// <summary>
    /// A new brush is parsed on every read: red for blockers, amber for warnings.
    /// </summary>
    public Brush Accent => new SolidColorBrush((Color)ColorConverter.ConvertFromString(IsBlocker ? "#F87171" : "#FFB703"));
}
