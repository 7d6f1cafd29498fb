using System;
using System.Threading.Tasks;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVo.Services.Supabase;
using static CynoVo.Services.Supabase.LedgerSync;

namespace CynoVo.ViewModels;

/// <summary>
/// The "books" sync banner (X35, X53) — a thin strip that offers a one-click Sync now.
/// It also reports the outcome of a manual sync (X53): on success the banner hides; on failure it shows
/// the message in error colour until the user dismisses it.
/// </summary>
public partial class BooksBannerViewModel : ObservableObject
{
    /// <summary>
    /// Any exception from this delegate is turned into a failed result in SyncNow, so the banner
    /// shows it instead of it escaping the command.
    /// </summary>
    private readonly Func<Task<RunResult>> _sync;
    private readonly Action _dismiss;

    public BooksBannerViewModel(Func<Task<RunResult>> sync, Action dismiss)
    {
        _sync = sync;
        _dismiss = dismiss;
    }

    [ObservablePropertyAttribute]
    private bool _isVisible;

    [ObservablePropertyAttribute] [NotifyPropertyChangedFor(nameof(IsNotSyncing))]
    private bool _isSyncing;

    public bool IsNotSyncing => !IsSyncing;

    [ObservablePropertyAttribute]
    private string _text = "";

    [ObservablePropertyAttribute]
    private bool _isError;

    /// <summary>
    /// Shows the banner with a message. Idempotent, so it can be called freely and the
    /// banner never flickers. A second call while already visible refreshes the message; it never hides.
    /// Ignored while a sync is running.
    /// </summary>
    public void Show(string text)
    {
        // Keeps the "Syncing your books…" text from being replaced mid-sync; the outcome text is
        // set once the sync finishes.
        if (IsSyncing)
        {
            return;
        }

        Text = text;
        IsError = false;
        IsVisible = true;
    }

    public void Hide()
    {
        if (IsSyncing)
        {
            return;
        }

        IsVisible = false;
        IsError = false;
    }

    [RelayCommand]
    private async Task SyncNow()
    {
        // Guards against a second run while the first is still awaiting.
        if (IsSyncing)
        {
            return;
        }

        IsSyncing = true;
        IsError = false;
        Text = "Syncing your books…";

        RunResult result;
        try
        {
            result = await _sync();
        }
        catch (Exception ex)
        {
            result = new RunResult(RunOutcome.Failed, "Sync failed: " + ex.Message, SyncMode.Off, "", 0, 0, 0, 0, false, 0, null);
        }
        finally
        {
            // Cleared before the outcome is handled, because Hide does nothing while IsSyncing is
            // set.
            IsSyncing = false;
        }

        if (result.Succeeded)
        {
            Hide();
            return;
        }

        // Set directly rather than through Show, which would reset IsError to false.
        Text = result.Message;
        IsError = true;
        IsVisible = true;
    }

    [RelayCommand]
    private void Dismiss()
    {
        try
        {
            _dismiss();
        }
        catch
        {
            // Dismissal is a local nicety; a failure here must not keep the banner up.
        }

        // Cleared first so Hide is not ignored.
        IsSyncing = false;
        Hide();
    }
}
