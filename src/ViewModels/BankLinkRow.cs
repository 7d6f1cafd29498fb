using CynoVo.Services.Banking;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

/// <summary>
/// DB-06 — one connected bank link, as shown on the Banking tab. Carries its own
/// busy/status so the per-link "Sync now" row can show progress independently.
/// </summary>
public partial class BankLinkRow : ObservableObject
{
    public BankLinkRow(BankLink link) => Link = link;
    public BankLink Link { get; }

    public string Institution => Link.Institution;
    // User-facing name — only the mock provider is spelled "Mock (test data)".
    public string Provider => Link.Provider == "mock" ? "Mock (test data)" : "Plaid";
    public string Scope => Link.Scope;
    public int AccountCount => Link.AccountMap.Count;
    /// <summary>
    /// A null LastSyncedAt reads "never synced".
    /// </summary>
    public string LastSynced => Link.LastSyncedAt is { } t
        ? $"last synced {t:MMM d, yyyy h:mm tt}"
        : "never synced";
    /// <summary>
    /// Built only from the other getters and never notified, so it reflects the link as it was when
    /// the view read it; a new row is needed after a sync changes the link.
    /// </summary>
    public string Summary => $"{Provider} · {Scope} books · {AccountCount} account(s) · {LastSynced}";

    [ObservableProperty]
    private bool _isBusy;
    [ObservableProperty]
    private string _status = "";
}
