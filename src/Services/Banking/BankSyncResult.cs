namespace CynoVo.Services.Banking;

/// <summary>Result of a transaction sync: what the cursor drain did to
/// the persistent store.</summary>
public sealed record BankSyncResult(
    int Added, int Updated, int Removed, int AccountsTouched, int Reclassified, string Message)
{
    /// <summary>Pages the sync ended up reading.</summary>
    public int Pages { get; init; }

    /// <summary>True when the provider still had pages left.</summary>
    public bool More { get; init; }

    /// <summary>True when the provider's data was still arriving.</summary>
    public bool StillArriving { get; init; }

    /// <summary>The provider's own typed failure behind the sync, when
    /// there is one.</summary>
    public BankProviderException? Failure { get; init; }
}
