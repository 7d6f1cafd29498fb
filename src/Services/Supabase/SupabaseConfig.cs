using CynoVo.Data;

namespace CynoVo.Services.Supabase;

/// <summary>
/// Where the cloud backend is: its address and its publishable key, both read from the settings
/// table. Nothing is built in; until both are set, the cloud features say so and stay dormant.
/// </summary>
public sealed record SupabaseConfig(string Url, string PublishableKey)
{
    public const string UrlSetting = "SupabaseUrl";
    public const string KeySetting = "SupabasePublishableKey";

    /// <summary>The address without a trailing slash, so paths can be appended as they are.</summary>
    public static SupabaseConfig Load(Db db)
        => new(db.GetSetting(UrlSetting, "").Trim().TrimEnd('/'), db.GetSetting(KeySetting, "").Trim());

    public bool IsConfigured => Problem() is null;

    /// <summary>What stops the backend being reached, worded for the person, or null when nothing does.</summary>
    public string? Problem()
    {
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
            return "The Soldeto Command address isn't set on this computer (setting " + UrlSetting + ").";
        if (PublishableKey.Length == 0)
            return "The Soldeto Command key isn't set on this computer (setting " + KeySetting + ").";
        return null;
    }

    /// <summary>A PostgREST path such as "rpc/sync_status" or "devices?on_conflict=...".</summary>
    public Uri RestEndpoint(string path) => new($"{Url}/rest/v1/{path.TrimStart('/')}");

    /// <summary>A storage path such as "object/finance-files/...".</summary>
    public Uri StorageEndpoint(string path) => new($"{Url}/storage/v1/{path.TrimStart('/')}");

    /// <summary>An edge function by name.</summary>
    public Uri FunctionsEndpoint(string function) => new($"{Url}/functions/v1/{function}");
}
