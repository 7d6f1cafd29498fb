/*
 * Wraps a bank item for display, deriving read-only text from it, while IsBusy and Status are
 * toolkit-generated observable properties that can change on their own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CynoVo.Services.Banking;

namespace CynoVo.ViewModels;

public partial class ServerBankRow : ObservableObject
{
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";

    public ServerBankRow(ServerBankItem item) => Item = item;

    public ServerBankItem Item { get; }
    public string Institution => Item.Institution;
    public string Scope => Item.Scope;
    public int AccountCount => Item.Accounts.Count;
    public string LastSynced => Item.LastSyncedAt is { } d ? $"last synced {d:MMM d, yyyy h:mm tt}" : "never synced";
    public string Connected => Item.LinkedAt is { } d ? $"Connected {d:MMM d, yyyy}" : "Connected";
    /// <summary>
    /// Joins the derived parts; with no link or sync date and two accounts it reads "Connected ·
    /// {Scope} books · 2 account(s) · never synced".
    /// </summary>
    public string Summary => $"{Connected} · {Scope} books · {AccountCount} account(s) · {LastSynced}";
}
