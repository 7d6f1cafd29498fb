using System.IO;

namespace CynoVo.Services;

/// <summary>
/// Where the program keeps its database and files, and which profile it runs in. The live profile
/// holds the user's real records; the sandbox profile is a separate folder where demo data may be
/// seeded and plans tried out. The program starts in the live profile.
/// </summary>
public static class AppPaths
{
    /// <summary>The profile's folder: %LOCALAPPDATA%\CynoVo\live, or the folder given to <see cref="UseProfile"/>.</summary>
    public static string Root { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynoVo", "live");

    /// <summary>True in the live profile, false in a sandbox.</summary>
    public static bool IsLive { get; private set; } = true;

    public static string Database => Path.Combine(Root, "cynovo.db");
    public static string Images => Path.Combine(Root, "images");
    public static string Cache => Path.Combine(Root, "cache");

    /// <summary>The OCR language data: TESSDATA_PREFIX where it is set, else the tessdata folder beside the program.</summary>
    public static string TessData =>
        Environment.GetEnvironmentVariable("TESSDATA_PREFIX") is { Length: > 0 } prefix
            ? prefix
            : Path.Combine(AppContext.BaseDirectory, "tessdata");

    /// <summary>Runs the program against another profile folder.</summary>
    public static void UseProfile(string root, bool isLive)
    {
        Root = root;
        IsLive = isLive;
    }

    /// <summary>
    /// The local file a stored image reference names: the path itself where that file exists,
    /// else the file of that name in <see cref="Images"/> (sync stores bare names). Null for no
    /// reference or a web address.
    /// </summary>
    public static string? ResolveImage(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference) || Uri.TryCreate(reference, UriKind.Absolute, out var uri) && !uri.IsFile)
            return null;
        if (Path.IsPathRooted(reference) && File.Exists(reference)) return reference;
        var name = reference[(reference.LastIndexOfAny(['/', '\\']) + 1)..];
        return name.Length == 0 ? null : Path.Combine(Images, name);
    }
}
