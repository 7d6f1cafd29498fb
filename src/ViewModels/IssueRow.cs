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
public sealed partial record IssueRow(string Message, bool IsBlocker)
{
    public string Glyph => IsBlocker ? "⛔" : "⚠";
}
