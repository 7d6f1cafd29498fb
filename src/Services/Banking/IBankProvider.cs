namespace CynoVo.Services.Banking;

/// <summary>A source of bank transactions: the backend's bank functions, or the mock bank.</summary>
public interface IBankProvider
{
    string Name { get; }
    bool IsConfigured { get; }

    Task<TransactionPage> SyncTransactionsAsync(LinkedItem item, string? cursor, CancellationToken cancel = default);

    Task RemoveItemAsync(LinkedItem item, CancellationToken cancel = default);
}
