using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>One alert, shaped for display.</summary>
public sealed partial class AlertRow
{
    public required Alert Alert { get; init; }

    public long Id => Alert.Id;
    public string Title => Alert.Title;
    public string Body => Alert.Body;
    public string Scope => Alert.Scope;
    public string KindLabel => AlertKinds.Label(Alert.Kind);
    public bool IsUnread => Alert.IsUnread;
    /// <summary>
    /// An empty Route means there is nothing to go to. Route must not be null, or this throws.
    /// </summary>
    public bool CanOpen => Alert.Route.Length > 0;
    public string Route => Alert.Route;

    public string WhenDisplay
    {
        get
        {
            // This compares calendar dates, not elapsed hours. Raised at 23:50 and viewed at 00:10
            // reads "yesterday". A RaisedAt in the future gives a negative count and reads
            // "today".
            int days = (DateTime.Today - Alert.RaisedAt.Date).Days;
            if (days <= 0) return "today";
            if (days == 1) return "yesterday";
            if (days < 7) return $"{days} days ago";
            // From seven days on, this shows day and short month with no year.
            return Alert.RaisedAt.ToString("d MMM");
        }
    }

    /// <summary>
    /// Kinds not listed here get a plain bullet.
    /// </summary>
    public string Icon => Alert.Kind switch
    {
        "low.balance" => "🪙",
        "category.overspend" => "🧮",
        "bill.due" => "📅",
        "unusual.transaction" => "🔍",
        "subscription.price" => "↗",
        "subscription.renewal" => "🔁",
        "cash.shortfall" => "⚠",
        _ => "•",
    };

    public string SeverityLabel => Alert.Severity switch
    {
        AlertSeverity.Urgent => "Urgent",
        AlertSeverity.Warning => "Worth acting on",
        _ => "Worth knowing",
    };
}

public partial class AlertsViewModel : ObservableObject
{
    private readonly Db _db;
    private readonly Action<string>? _navigate;

    public ObservableCollection<AlertRow> Rows { get; } = new();

    [ObservableProperty]
    private string _summary = "";

    [ObservableProperty]
    private string _lastRun = "";

    [ObservableProperty]
    private bool _isEmpty = true;

    [ObservableProperty]
    private string _emptyReason = "";

    [ObservableProperty]
    private bool _showDismissed;

    [ObservableProperty]
    private int _unreadCount;

    public AlertsViewModel(Db db, Action<string>? navigate = null)
    {
        _db = db;
        _navigate = navigate;
        // Evaluate first so what the person sees is already up to date — this is the check.
        Refresh();
    }

    /// <summary>Fires each time the list is re-read, so the unread count can be picked up.</summary>
    public Action? OnCountChanged { get; set; }

    /// <summary>
    /// Run the rules, then show what is open. The evaluation is the whole point: an alert
    /// list that only reads has to be opened to find out anything, and that is not an
    /// alerting system.
    /// </summary>
    public void Refresh()
    {
        AlertRun run;
        try
        {
            run = AlertEngine.EvaluateAll(_db);
        }
        catch
        {
            // One rule that goes wrong must not blank the whole bell.
            run = AlertRun.Nothing;
        }

        LastRun = run.Raised.Count == 0 && run.Resolved == 0
            ? $"Checked at {DateTime.Now:HH:mm}. Nothing new."
            : $"Checked at {DateTime.Now:HH:mm} · {run.Raised.Count} new · {run.Resolved} no longer apply.";

        Load();
    }

    /// <summary>
    /// Just re-read what is open, without re-evaluating. Use this after marking one read or
    /// dismissing it — there is nothing to check, and re-checking would be noise.
    /// </summary>
    public void Load()
    {
        List<Alert> alerts;
        try
        {
            // The flag is the inverse of ShowDismissed, so ticking the box widens the read.
            alerts = _db.GetAlerts(null, !ShowDismissed);
        }
        catch
        {
            // A failed read shows as an empty list with the normal empty-state text.
            alerts = new List<Alert>();
        }

        Rows.Clear();
        // Most severe first, then newest first.
        foreach (Alert alert in alerts
                     .OrderByDescending(a => a.Severity)
                     .ThenByDescending(a => a.RaisedAt))
            Rows.Add(new AlertRow { Alert = alert });

        // Set before Summary, which reads it.
        UnreadCount = Rows.Count(r => r.IsUnread);
        IsEmpty = Rows.Count == 0;

        int urgentCount = alerts.Count(a => a.Severity == AlertSeverity.Urgent);
        Summary = Rows.Count == 0
            ? "Nothing needs your attention."
            : $"{Rows.Count} alert(s)"
              + (urgentCount > 0 ? $" · {urgentCount} urgent" : "")
              + (UnreadCount > 0 ? $" · {UnreadCount} unread" : "");

        EmptyReason = ShowDismissed
            ? "Nothing has been raised yet. That is the good outcome."
            : "Nothing needs your attention right now. Anything you have dismissed is hidden — "
              + "tick the box above to see it.";

        // Raised last, so a listener reading UnreadCount gets the new value.
        OnCountChanged?.Invoke();
    }

    /// <summary>
    /// Toggling only re-reads. It never re-evaluates the rules.
    /// </summary>
    partial void OnShowDismissedChanged(bool value) => Load();

    [RelayCommand]
    private void Open(AlertRow? row)
    {
        if (row is null) return;
        // Opening is a read: the person has seen it, and seeing it should move it out of
        // the "unread" number.
        _db.MarkAlertRead(row.Id);
        // Reload before navigating so the unread count is already lower. The row is the captured
        // instance, so its Route survives Rows being rebuilt.
        Load();
        if (row.CanOpen) _navigate?.Invoke(row.Route);
    }

    [RelayCommand]
    private void Dismiss(AlertRow? row)
    {
        if (row is null) return;
        _db.DismissAlert(row.Id);
        Load();
    }

    [RelayCommand]
    private void MarkAllRead()
    {
        _db.MarkAllAlertsRead(null);
        Load();
    }
}
