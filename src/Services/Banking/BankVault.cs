using CynoVo.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CynoVo.Services.Banking;

/// <summary>
/// Everything the bank connection needs between runs: the provider credentials and
/// one entry per linked institution. Serialised, encrypted with DPAPI for the
/// current Windows user, and stored in the settings table.
/// </summary>
public sealed class BankVaultData
{
    [JsonPropertyName("plaid")]   public PlaidCredentials Plaid { get; set; } = new();
    [JsonPropertyName("links")]   public List<BankLink> Links { get; set; } = new();
}

public sealed class PlaidCredentials
{
    [JsonPropertyName("client_id")]   public string ClientId { get; set; } = "";
    [JsonPropertyName("secret")]      public string Secret { get; set; } = "";
    [JsonPropertyName("environment")] public string Environment { get; set; } = "sandbox";

    [JsonIgnore]
    public bool IsComplete => ClientId.Trim().Length > 0 && Secret.Trim().Length > 0;

    [JsonIgnore]
    public bool IsProduction => Environment.Trim().Equals("production", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any environment other than "production" points to sandbox.
    /// </summary>
    [JsonIgnore]
    public string BaseUrl => "https://" + (IsProduction ? "production" : "sandbox") + ".plaid.com";
}

/// <summary>One connected institution.</summary>
public sealed class BankLink
{
    [JsonPropertyName("provider")]     public string Provider { get; set; } = "plaid";   // "plaid" | "mock"
    [JsonPropertyName("item_id")]      public string ItemId { get; set; } = "";
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("institution")]  public string Institution { get; set; } = "";
    /// <summary>
    /// This default applies only when the JSON has no value, since LinkAsync always sets it.
    /// </summary>
    [JsonPropertyName("linked_at")]    public DateTime LinkedAt { get; set; } = DateTime.Now;
    [JsonPropertyName("cursor")]       public string? Cursor { get; set; }
    [JsonPropertyName("last_synced_at")] public DateTime? LastSyncedAt { get; set; }

    /// <summary>
    /// The scope a brand-new account is filed under when the provider suggests
    /// none. Once an account exists, its own scope decides where its activity goes.
    /// </summary>
    [JsonPropertyName("scope")] public string Scope { get; set; } = "Personal";

    /// <summary>remote account_id → local Account.Id.</summary>
    [JsonPropertyName("accounts")] public Dictionary<string, long> AccountMap { get; set; } = new();

    /// <summary>Remote account ids left out at link time – never becomes an account.</summary>
    [JsonPropertyName("excluded")] public List<string> Excluded { get; set; } = new();

    [JsonIgnore]
    public LinkedItem AsItem => new(ItemId, Institution);
}

/// <summary>Reads and writes <see cref="BankVaultData"/> through the settings table.</summary>
public static class BankVault
{
    private const string Setting = "BankVaultProtected";
    /// <summary>
    /// The same entropy must be used for Protect and Unprotect. If it changes, every stored vault
    /// becomes unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CynoVo :: bank provider credentials :: v1");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static BankVaultData Load(Db db)
    {
        var stored = db.GetSetting(Setting, "");
        // A vault that is missing or empty loads as empty data with default credentials and no
        // links.
        if (string.IsNullOrWhiteSpace(stored)) return new BankVaultData();
        try
        {
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<BankVaultData>(raw, Json) ?? new BankVaultData();
        }
        catch { return new BankVaultData(); }
    }

    public static void Save(Db db, BankVaultData data)
    {
        try
        {
            var raw = JsonSerializer.SerializeToUtf8Bytes(data, Json);
            var wrapped = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            db.SetSetting(Setting, Convert.ToBase64String(wrapped));
        }
        catch
        {
            // The old protected value is cleared before the exception is thrown, so a failed save
            // leaves no vault at all rather than a stale one.
            db.SetSetting(Setting, "");
            throw new InvalidOperationException(
                "Windows refused to encrypt the bank credentials, so they were not saved. Nothing was written in plain text.");
        }
    }

    public static void Clear(Db db) => db.SetSetting(Setting, "");
}
