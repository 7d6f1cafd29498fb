using System.Text.Json.Serialization;

namespace CynoVo.Services.Supabase;

/// <summary>
/// A Supabase Auth session, exactly as GoTrue returns it. We keep only what we
/// act on: the tokens (so we can refresh + address the cloud) and the profile
/// (so we can show who is signed in).
///
/// OFFLINE-FIRST, by construction: nothing the app does locally depends on a
/// session existing. A null/expired session just means sync is dormant.
/// </summary>
public class AuthSession
{
    /// <summary>
    /// Stays empty until a session arrives, so IsUsable is false for a default-constructed session.
    /// </summary>
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
    /// <summary>
    /// Seconds relative to the response that carried it; meaningless until StampExpiry turns it
    /// into ExpiresAt.
    /// </summary>
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("token_type")] public string TokenType { get; set; } = "bearer";
    [JsonPropertyName("user")] public AuthUser? User { get; set; }

    /// <summary>Absolute expiry, stamped when the session is created/refreshed.
    /// Recorded in UTC rather than re-derived from ExpiresIn, which is relative
    /// to whenever GoTrue last answered.</summary>
    [JsonIgnore] public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>True when the access token should not be trusted without a
    /// refresh. A one-minute margin so a token never dies mid-request.</summary>
    [JsonIgnore]
    public bool IsExpired =>
        DateTimeOffset.UtcNow >= ExpiresAt - TimeSpan.FromMinutes(1);

    /// <summary>True when there is actually something to use.</summary>
    [JsonIgnore]
    public bool IsUsable => AccessToken.Length > 0 && !IsExpired;

    /// <summary>Recompute <see cref="ExpiresAt"/> from <see cref="ExpiresIn"/>
    /// as of now. GoTrue's ExpiresIn is per-response, so this must be called
    /// every time a session arrives.</summary>
    public void StampExpiry()
        => ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(ExpiresIn);
}

/// <summary>The signed-in account, as much as we surface: an email and
/// whatever display name it carries.</summary>
public class AuthUser
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("user_metadata")] public Dictionary<string, object?>? Metadata { get; set; }

    /// <summary>A display name worth showing, falling back to the local part
    /// of the email, then the whole email, and finally "Signed in".</summary>
    public string DisplayName
    {
        // Metadata names win in order full_name, name, preferred_username; a null or empty value
        // falls through to the next key.
        get
        {
            // Values come from deserialized JSON, so ToString is what turns a JSON element into
            // text.
            if (Metadata != null)
                foreach (var key in new[] { "full_name", "name", "preferred_username" })
                    if (Metadata.TryGetValue(key, out var v) && v?.ToString() is { Length: > 0 } s)
                        return s;
            return Email?.IndexOf('@') is int i and > 0 ? Email[..i] : Email ?? "Signed in";
        }
    }
}

/// <summary>Keeps the refresh token in the settings table, protected by
/// Windows for the current user, so a restart signs back in.</summary>
public static class SecureStore
{
    /// <summary>Settings-table key holding the refresh token, so a restart
    /// signs back in. DPAPI-protected; never plaintext.</summary>
    private const string Setting = "SupabaseRefreshTokenProtected";

    /// <summary>Fixed entropy mixed into the DPAPI protection of the
    /// refresh token.</summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("CynoVo :: Supabase refresh token :: v1");

    /// <summary>Store the refresh token, protected by Windows for this user.</summary>
    public static void SaveRefreshToken(CynoVo.Data.Db db, string? refreshToken)
    {
        // Null, empty or whitespace wipes the slot rather than protecting an empty string, so
        // LoadRefreshToken later reads it as signed out.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            db.SetSetting(Setting, "");
            return;
        }
        try
        {
            // CurrentUser scope plus the fixed Entropy are needed to unprotect, so the blob is
            // unreadable under another Windows profile or with different entropy bytes.
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(refreshToken), Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Base64 so the binary DPAPI blob fits a text setting.
            db.SetSetting(Setting, Convert.ToBase64String(protectedBytes));
        }
        catch
        {
            // DPAPI unavailable — refuse to store rather than store plaintext.
            db.SetSetting(Setting, "");
        }
    }

    /// <summary>The stored refresh token, or null.</summary>
    public static string? LoadRefreshToken(CynoVo.Data.Db db)
    {
        var raw = db.GetSetting(Setting, "");
        // An empty slot means never signed in or cleared; return before DPAPI sees it.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            // Scope and entropy must match SaveRefreshToken exactly, or every stored token fails
            // here.
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(raw), Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Wrong user profile / corrupt blob — treat as signed out.
            db.SetSetting(Setting, "");
            // The bad blob is wiped above, so the next start skips straight to signed out instead
            // of failing again.
            return null;
        }
    }

    /// <summary>Forget any stored refresh token (on sign-out).</summary>
    public static void Clear(CynoVo.Data.Db db) => db.SetSetting(Setting, "");
}
