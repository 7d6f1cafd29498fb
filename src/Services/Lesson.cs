namespace CynoVo.Services;

/// <summary>
/// One lesson of the <see cref="EducationLibrary"/>: its body paragraphs and key points, and an
/// optional link to the screen it is about.
/// </summary>
public sealed record Lesson(string Id, string Category, string Title, string Summary, int ReadMinutes,
    IReadOnlyList<string> Paragraphs, IReadOnlyList<string> KeyPoints, string? NavPage = null, string? NavLabel = null);
