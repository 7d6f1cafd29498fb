namespace CynoVo.Services;

/// <summary>
/// What <see cref="InstitutionDetector"/> made of a statement: the institution's name, the kind of
/// statement it usually issues (null when that isn't known), how sure the guess is, and why.
/// </summary>
public sealed record InstitutionGuess(string Name, string? SuggestedKind, double Confidence, string Reason)
{
    /// <summary>Nothing in the text named an institution.</summary>
    public static readonly InstitutionGuess Unknown =
        new("Unknown institution", null, 0, "Nothing in the document named the institution.");

    public bool IsKnown => Confidence > 0 && Name != Unknown.Name;
}
