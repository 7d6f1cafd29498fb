/*
 * Drives the Price Watchdog settings page. It reads membership state from Db, lets a signed-in
 * user join, send price lines on demand or leave, and reports each outcome in Status. A
 * WatchdogClient exists only while an auth service is assigned through Auth, and the join, send
 * and leave commands refuse to run without it and a signed-in user. Joining checks the ZIP, the
 * state, the consent box and the connection switch in that order before calling the server. It
 * then records consent, saves membership locally and tries a first send. The join, send and leave
 * commands each end by clearing IsBusy and calling Refresh, so the summary lines match what Db
 * holds.
 */
using System.Net.Http;
using CynoVo.Data;
using CynoVo.Services.Security;
using CynoVo.Services.Supabase;
using CynoVo.Services.Watchdog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// Settings ▸ Price Watchdog. One job: get a member's price lines to HQ.
/// </summary>
public partial class WatchdogViewModel : ObservableObject
{
    private readonly Db _db;
    private SupabaseAuth? _auth;
    private WatchdogClient? _client;
    /// <summary>
    /// Limits the automatic quiet send to once per instance, even if Auth is assigned again later.
    /// </summary>
    private bool _ranThisSession;

    [ObservableProperty] private bool _isMember;
    /// <summary>
    /// Starts true and is kept as the inverse of IsMember by Refresh.
    /// </summary>
    [ObservableProperty] private bool _isNotMember = true;
    [ObservableProperty] private string _zipText = "";
    [ObservableProperty] private string? _selectedState;
    [ObservableProperty] private bool _sendEarlier;
    [ObservableProperty] private bool _agreed;
    [ObservableProperty] private string _status = "";
    /// <summary>
    /// Set by AskToLeave, cleared by KeepMembership and at the start of LeaveAsync.
    /// </summary>
    [ObservableProperty] private bool _confirmingLeave;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _membershipLine = "";
    [ObservableProperty] private string _sentLine = "";
    [ObservableProperty] private string _lastRunLine = "";

    /// <summary>The states to pick from, as "code — name".</summary>
    public string[] States { get; } = WatchdogStates.All.Select(s => $"{s.Code} — {s.Name}").ToArray();

    public WatchdogViewModel(Db db)
    {
        _db = db;
        // Runs before any auth is assigned, so IsSignedIn is false here and only the Db-backed
        // membership lines are filled.
        Refresh();
    }

    /// <summary>The Account page hands over its auth service; the Watchdog client rides on it.</summary>
    public SupabaseAuth? Auth
    {
        get => _auth;
        set
        {
            _auth = value;
            // Assigning null drops the client, which makes every network command stop at its
            // sign-in check.
            _client = value is null ? null : new WatchdogClient(_db, value);
            Refresh();
            // "Every time the user is signed in" — once per launch, quietly, for members.
            if (_client is not null && IsMember && IsSignedIn && !_ranThisSession)
            {
                // Set before the send starts, so another assignment while it runs cannot start a
                // second one.
                _ranThisSession = true;
                // Not awaited, so the setter returns at once. Failures of the caught kinds are
                // written as the last run inside SendQuietlyAsync.
                _ = SendQuietlyAsync();
            }
        }
    }

    /// <summary>
    /// Has no backing field, so Refresh raises its change notification by hand.
    /// </summary>
    public bool IsSignedIn => _auth?.User is not null;

    /// <summary>The exact wording shown with the switch.</summary>
    public string ConsentWording => ConsentLedger.Wording["price-watchdog"].Wording;

    public void Refresh()
    {
        IsMember = WatchdogMembership.IsMember(_db);
        IsNotMember = !IsMember;
        OnPropertyChanged(nameof(IsSignedIn));
        if (IsMember)
        {
            // Assumes an area is stored whenever IsMember is true.
            var area = WatchdogMembership.Area(_db)!;
            var joined = WatchdogMembership.JoinedAt(_db);
            // Falls back to the stored state code when no name is found.
            var state = WatchdogStates.All.FirstOrDefault(s => s.Code == area.State).Name ?? area.State;
            MembershipLine =
                $"Member since {joined?.ToLocalTime():MMM d, yyyy}. Your area: ZIP {area.Zip3}xx, {state}.";
            var counts = _db.CountWatchdogSent();
            // A status missing from the counts shows as 0, so a computer with no refused lines
            // reads "0 refused".
            int Count(string k) => counts.TryGetValue(k, out var n) ? n : 0;
            SentLine =
                $"{Count("Sent"):N0} line(s) sent from this computer · {Count("Withheld"):N0} kept private " +
                $"(pharmacy, totals, payment lines) · {Count("Rejected"):N0} refused.";
            var last = WatchdogMembership.LastRun(_db);
            // An empty LastRun string means no run has been recorded.
            LastRunLine = last.Length == 0 ? "Nothing sent yet." : "Last send: " + last;
        }
        else
        {
            MembershipLine = "";
            SentLine = "";
            LastRunLine = "";
        }
    }

    [RelayCommand]
    private async Task JoinAsync()
    {
        if (_client is null || !IsSignedIn)
        {
            Status = "Sign in to your Soldeto Command account first (Settings ▸ Account).";
            return;
        }
        // Returns null for input it cannot take a three-digit prefix from.
        var zip3 = WatchdogMembership.Zip3Of(ZipText);
        if (zip3 is null)
        {
            Status = "Type your five-digit ZIP code. Only the first three digits are kept.";
            return;
        }
        // Entries look like "OH — Ohio", so splitting at the first space leaves the code "OH". A
        // null selection becomes "", which the known-state check then rejects.
        var state = (SelectedState ?? "").Split(' ')[0];
        if (!WatchdogStates.IsKnown(state))
        {
            Status = "Pick your state.";
            return;
        }
        if (!Agreed)
        {
            Status = "Tick the box to say you've read what is sent.";
            return;
        }
        if (!ConnectionCenter.IsAllowed(Connector.WatchdogSend))
        {
            Status = "The Watchdog Program's plug is pulled (Settings ▸ Connections). Plug it in to join.";
            return;
        }
        IsBusy = true;
        Status = "Joining…";
        try
        {
            // The server join comes first. Consent and membership are written locally only after
            // it succeeds, so a failed join records nothing.
            var (_, memberId, joinedAt) = await _client.JoinAsync();
            ConsentLedger.Record(_db, "price-watchdog", true);
            WatchdogMembership.Save(_db, new WatchdogArea(zip3, state), memberId, joinedAt, SendEarlier);
            ZipText = "";
            Agreed = false;
            Refresh();
            Status = "You're a member. Sending your prices now…";
            // A failed first send does not undo the join. The user stays a member and the lines go
            // out on a later send.
            try
            {
                var report = await WatchdogSender.RunAsync(_db, _client);
                Status = "You're a member. " + report.Summary;
            }
            catch (Exception error) when (error is InvalidOperationException or HttpRequestException or TaskCanceledException)
            {
                Status = "You're a member, but your prices couldn't be sent yet: " + error.Message;
            }
        }
        catch (Exception error) when (error is WatchdogException or InvalidOperationException
                                                or HttpRequestException or TaskCanceledException)
        {
            Status = "Couldn't join: " + error.Message;
        }
        finally { IsBusy = false; Refresh(); }
    }

    [RelayCommand]
    private async Task SendNowAsync()
    {
        if (_client is null || !IsSignedIn)
        {
            Status = "Sign in to your Soldeto Command account first (Settings ▸ Account).";
            return;
        }
        IsBusy = true;
        Status = "Sending…";
        try
        {
            var report = await WatchdogSender.RunAsync(_db, _client);
            // A report with 12 lines left adds " 12 line(s) wait for the next send."
            Status = report.Summary + (report.LeftForLater > 0 ? $" {report.LeftForLater:N0} line(s) wait for the next send." : "");
        }
        catch (Exception error) when (error is InvalidOperationException or HttpRequestException or TaskCanceledException
                                                or ConnectionBlockedException)
        {
            Status = "Couldn't send: " + error.Message;
        }
        finally { IsBusy = false; Refresh(); }
    }

    private async Task SendQuietlyAsync()
    {
        try { await WatchdogSender.RunAsync(_db, _client!); }
        catch (Exception error) when (error is InvalidOperationException or HttpRequestException or TaskCanceledException
                                                or ConnectionBlockedException)
        { WatchdogMembership.NoteRun(_db, "couldn't send (" + error.Message + ")"); }
        // Refresh is queued on the WPF dispatcher. If there is no Application, it is skipped.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Refresh));
    }

    [RelayCommand]
    private void AskToLeave() => ConfirmingLeave = true;

    [RelayCommand]
    private void KeepMembership() => ConfirmingLeave = false;

    [RelayCommand]
    private async Task LeaveAsync()
    {
        // The confirmation closes first, even when the leave is refused below.
        ConfirmingLeave = false;
        if (_client is null || !IsSignedIn)
        {
            Status = "Sign in to your Soldeto Command account to leave, so headquarters can delete what you sent.";
            return;
        }
        IsBusy = true;
        Status = "Leaving…";
        try
        {
            int deleted;
            // A NotMember refusal counts as a finished leave with zero deletions, so the local
            // state still gets cleared.
            try { deleted = await _client.LeaveAsync(); }
            catch (WatchdogException error) when (error.Refusal == WatchdogRefusal.NotMember)
            { deleted = 0; }   // already gone from HQ's side — finishing the leave is the right answer
            // Consent is withdrawn and membership cleared only once the server call has finished.
            // Any other failure jumps to the outer catch and local membership stays.
            ConsentLedger.Withdraw(_db, "price-watchdog");
            WatchdogMembership.Clear(_db);
            Status = $"You've left the Watchdog Program. {deleted:N0} line(s) still waiting at headquarters were deleted, " +
                     "and the rest of what you sent is being erased there. Nothing more will be sent.";
        }
        catch (Exception error) when (error is WatchdogException or InvalidOperationException or HttpRequestException or TaskCanceledException
                                                or ConnectionBlockedException)
        {
            Status = "Couldn't reach headquarters, so nothing has been deleted yet and you're still a member: " + error.Message;
        }
        finally { IsBusy = false; Refresh(); }
    }
}
