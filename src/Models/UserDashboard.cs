using System;

namespace CynoVo.Models;

/// <summary>A dashboard the user made, addressed as a page by its key.</summary>
public class UserDashboard
{
    public const string DefaultName = "My dashboard";

    /// <summary>
    /// Ordinal prefix shared by KeyFor and IsDashboardKey; changing it breaks saved page keys.
    /// </summary>
    const string KeyPrefix = "Dash:";

    public long Id { get; set; }
    public string Scope { get; set; } = nameof(StatementScope.Personal);
    public string Name { get; set; } = DefaultName;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Before the row is stored Id is 0, giving "Dash:0", which IdFromKey cannot tell from "not a
    /// dashboard".
    /// </summary>
    public string PageKey => KeyFor(Id);

    public static string KeyFor(long id) => $"{KeyPrefix}{id}";

    /// <summary>
    /// Ordinal and case-sensitive, so "dash:5" is not a dashboard key.
    /// </summary>
    public static bool IsDashboardKey(string? pageKey) =>
        pageKey != null && pageKey.StartsWith(KeyPrefix, StringComparison.Ordinal);

    /// <summary>The dashboard id in a page key, or 0 when it isn't one.</summary>
    public static long IdFromKey(string? pageKey) =>
        IsDashboardKey(pageKey) && long.TryParse(pageKey!.Substring(KeyPrefix.Length), out var id) ? id : 0;
}
