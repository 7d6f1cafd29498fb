/*
 * Lists, links, syncs and unlinks the signed-in account's banks through a ServerBankProvider built
 * on the account's Auth. Linking goes through RunLinkAsync, which builds a BankLinkFlow with the
 * link gate check and a browser launcher, and keeps the flow's resume handle so CheckAgainAsync
 * can carry on a stopped link. Only one link runs at a time, and CancelLink stops it through that
 * link's token source.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CynoVo.Data;
using CynoVo.Services;
using CynoVo.Services.Banking;
using CynoVo.Services.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// Settings ▸ Banks: the banks connected to the account (link, sync, unlink) through the
/// backend's bank functions, behind <see cref="PlaidLinkGate"/>.
/// </summary>
public partial class BanksViewModel : ObservableObject
{
    private readonly Db _db;
    private readonly AccountViewModel _account;
    private string _secret;
    private LinkHandle? _resume;
    private CancellationTokenSource? _cancel;

    public BanksViewModel(Db db, AccountViewModel account)
    {
        _db = db;
        _account = account;
        // The secret box starts from the value stored in the bank vault, read once here.
        _secret = BankVault.Load(db).Plaid.Secret;
    }

    public ObservableCollection<ServerBankRow> Rows { get; } = new();

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isLinking;
    [ObservableProperty] private bool _canCheckAgain;
    [ObservableProperty] private string _gateLine = "";

    /// <summary>The Plaid secret box. It is kept in the bank vault, encrypted for this Windows user.</summary>
    public string Secret
    {
        get => _secret;
        set
        {
            // Each change reloads the vault and replaces only the Plaid secret, so the rest is
            // written back as loaded; an InvalidOperationException from the save is shown in
            // Status.
            if (value == _secret) return;
            _secret = value;
            var vault = BankVault.Load(_db);
            vault.Plaid.Secret = value;
            try { BankVault.Save(_db, vault); }
            catch (InvalidOperationException ex) { Status = ex.Message; }
        }
    }

    /// <summary>
    /// A new provider is built on every use, over the account's Auth.
    /// </summary>
    private ServerBankProvider Provider => new(_account.Auth);

    /// <summary>Lists the account's banks; signed out, the list is empty.</summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // The gate line is worked out even when signed out, with no multi-factor state passed in
        // that case.
        GateLine = PlaidLinkGate.Describe(_db, _account.IsSignedIn ? _account.Mfa : null);
        Rows.Clear();
        // Rows are cleared first, so a signed-out account leaves the list empty; only provider and
        // blocked-connection errors are caught here.
        if (!_account.IsSignedIn) return;
        try
        {
            foreach (var item in await Provider.ListItemsAsync()) Rows.Add(new ServerBankRow(item));
        }
        catch (Exception ex) when (ex is BankProviderException or ConnectionBlockedException) { Status = ex.Message; }
    }

    /// <summary>Connects a bank, filed under the given books ("Personal" or "Business").</summary>
    [RelayCommand]
    private Task LinkAsync(string? scope) => RunLinkAsync(flow => flow.ConnectAsync(scope ?? "Personal",
        new Progress<string>(s => Status = s), handle => _resume = handle, _cancel!.Token));

    /// <summary>Picks up a link that was stopped or timed out.</summary>
    [RelayCommand]
    private Task CheckAgainAsync() => _resume is { } handle
        ? RunLinkAsync(flow => flow.ResumeAsync(handle, new Progress<string>(s => Status = s), _cancel!.Token))
        : Task.CompletedTask;

    [RelayCommand]
    private void CancelLink() => _cancel?.Cancel();

    private async Task RunLinkAsync(Func<BankLinkFlow, Task<BankLinkOutcome>> run)
    {
        // A second request while a link runs is ignored. The new token source must exist before
        // run is called, since LinkAsync and CheckAgainAsync read it through _cancel.
        if (IsLinking) return;
        IsLinking = true;
        _cancel = new CancellationTokenSource();
        try
        {
            var flow = new BankLinkFlow(Provider,
                ct => PlaidLinkGate.CheckAsync(_db, _account.Auth, _account.Mfa, Entitlements.AllowsBankConnections(_db), ct),
                url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
            var outcome = await run(flow);
            // The outcome's handle replaces any handle saved mid-connect; after a cancel the
            // mid-connect one stays, and CanCheckAgain follows it.
            _resume = outcome.Resume;
            Status = outcome.Message;
            if (outcome.Connected) await RefreshAsync();
        }
        catch (OperationCanceledException) { Status = BankLinkFlow.CancelledSentence; }
        finally
        {
            CanCheckAgain = _resume != null;
            IsLinking = false;
        }
    }

    /// <summary>Brings a bank's transactions into the ledger.</summary>
    [RelayCommand]
    private async Task SyncAsync(ServerBankRow row)
    {
        // Errors of these three types end up in the row's own status, and the busy flag is cleared
        // in every case.
        row.IsBusy = true;
        try
        {
            var result = await new BankSyncService(_db).ImportServerItemAsync(row.Item, Provider,
                new Progress<string>(s => row.Status = s));
            row.Status = result.Message;
        }
        catch (Exception ex) when (ex is BankProviderException or ConnectionBlockedException or OperationCanceledException)
        {
            row.Status = ex.Message;
        }
        finally { row.IsBusy = false; }
    }

    /// <summary>Disconnects a bank at the server; what it brought in stays.</summary>
    [RelayCommand]
    private async Task UnlinkAsync(ServerBankRow row)
    {
        row.IsBusy = true;
        try
        {
            // With deleteEntries false the imported transactions stay; the refresh then drops the
            // disconnected bank from the list.
            await new BankSyncService(_db).UnlinkServerItemAsync(row.Item, Provider, deleteEntries: false);
            Status = row.Institution + " is disconnected. Its transactions stay in your books.";
            await RefreshAsync();
        }
        catch (Exception ex) when (ex is BankProviderException or ConnectionBlockedException or OperationCanceledException)
        {
            row.Status = ex.Message;
        }
        finally { row.IsBusy = false; }
    }
}
