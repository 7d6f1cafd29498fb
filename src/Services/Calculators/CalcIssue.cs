namespace CynoVo.Services.Calculators;

/// <summary>
/// A single problem with the user's inputs — attached to the field it concerns, so the dialog
/// can point at it rather than dumping a banner at the top.
/// </summary>
public sealed record CalcIssue(string Field, string Message, IssueLevel Level = IssueLevel.Blocker)
{
    /// <summary>Mustn't — save/apply is blocked.</summary>
    public static CalcIssue Blocker(string field, string message) => new(field, message, IssueLevel.Blocker);

    /// <summary>Probably wrong, but not impossible — shown, doesn't block.</summary>
    public static CalcIssue Caution(string field, string message) => new(field, message, IssueLevel.Caution);

    /// <summary>
    /// Only Blocker stops save or apply; a Caution is shown but never blocks. The primary
    /// constructor also defaults Level to Blocker.
    /// </summary>
    public bool IsBlocker => Level == IssueLevel.Blocker;
}
