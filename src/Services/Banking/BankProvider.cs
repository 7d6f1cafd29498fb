namespace CynoVo.Services.Banking;

/// <summary>A transaction as it arrives from a provider.</summary>
public sealed record BankTransaction(
    string TransactionId,
    string AccountId,
    DateTime PostedAt,
    decimal Amount,
    string Description,
    string Merchant,
    string Category,
    bool IsPending);

/// <summary>One page of a cursor sync. `Cursor` is provider-owned and is
/// never parsed or edited.</summary>
public sealed record TransactionPage(
    IReadOnlyList<BankTransaction> Added,
    IReadOnlyList<BankTransaction> Modified,
    IReadOnlyList<string> Removed,
    string? Cursor,
    bool HasMore)
{
    /// <summary>The provider reports that its data is still being prepared.</summary>
    public bool ProviderStillLoading { get; init; }
}

/// <summary>Provider-owned category keys arrive screaming-snake ("RENT_AND_UTILITIES")
/// and are turned into human-cased words ("Rent And Utilities").</summary>
public static class ProviderCategory
{
    /// <summary>
    /// Null input gives an empty string, and empty segments from leading, trailing or doubled
    /// underscores are dropped, so "__FOOD__AND_DRINK" becomes "Food And Drink". Invariant casing
    /// keeps the result the same under every UI culture.
    /// </summary>
    public static string Humanize(string screamingSnake) =>
        string.Join(" ", (screamingSnake ?? "").Split('_')
            .Where(word => word.Length > 0)
            .Select(word => char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()));
}

/// <summary>A provider failure that carries the provider's own error code,
/// so the UI can tell "your link expired, reconnect" apart from other failures.</summary>
public sealed class BankProviderException(string message, string? code = null) : Exception(message)
{
    /// <summary>
    /// Null when the provider sent no code; NeedsRelink is then false, so the failure is shown as a
    /// general one.
    /// </summary>
    public string? Code { get; } = code;

    /// <summary>The HTTP status from the provider's own answer (0 when the
    /// failure never got one).</summary>
    public int Status { get; init; }

    /// <summary>True when the provider's error code says the connection needs
    /// re-authentication.</summary>
    public bool NeedsRelink => Code is "ITEM_LOGIN_REQUIRED" or "PENDING_EXPIRATION" or "ITEM_LOCKED";
}
