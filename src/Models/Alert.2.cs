using CynoVo.Services.Calculators;

namespace CynoVo.Models;

/// <summary>Whispers-app.md §3.17 — every condition the briefing and the bell can watch for. A closed
/// set like <see cref="GoalKinds"/>: each one has a watcher (<c>AlertEngine</c>), a default threshold
/// and a label to show, and a plan or household can only hold kinds it knows about.</summary>
public static class AlertKinds
{
    /// <summary>The scenario the user watches says the money falls short and stays short.</summary>
    public const string LowBalance = "low.balance";
    /// <summary>Spending in a category reached the chosen share of its budget.</summary>
    public const string CategoryOverspend = "category.overspend";
    /// <summary>A recurring expense is due within the chosen number of days.</summary>
    public const string BillDue = "bill.due";
    /// <summary>A spend came in well above that merchant's usual charge.</summary>
    public const string UnusualTransaction = "unusual.transaction";
    /// <summary>A detected subscription now costs more than it used to.</summary>
    public const string SubscriptionPriceRise = "subscription.price";
    /// <summary>A detected subscription renews within the chosen number of days.</summary>
    public const string SubscriptionRenewal = "subscription.renewal";
    /// <summary>Net worth runs out inside the chosen horizon.</summary>
    public const string CashShortfall = "cash.shortfall";

    /// <summary>
    /// An unknown kind falls back to the raw string itself, so a stored kind this build does not
    /// list still shows something readable rather than failing.
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        LowBalance => "Low balance",
        CategoryOverspend => "Overspending a category",
        BillDue => "A bill is due",
        UnusualTransaction => "An unusual transaction",
        SubscriptionPriceRise => "A subscription went up",
        SubscriptionRenewal => "A subscription is renewing",
        CashShortfall => "Running short",
        _ => kind
    };

    /// <summary>What the threshold box is asking for, in the words of the question it answers.</summary>
    public static string ThresholdLabel(string kind) => kind switch
    {
        LowBalance => "Warn below",
        CategoryOverspend => "Warn at this much of the budget",
        BillDue => "Days of notice",
        UnusualTransaction => "Times the usual charge",
        SubscriptionPriceRise => "Ignore rises under",
        SubscriptionRenewal => "Days of notice",
        CashShortfall => "Look this many days ahead",
        _ => "Threshold"
    };

    /// <summary>Money thresholds render as dollars; the rest are counts or proportions. Presentation
    /// only — the rule's <c>Threshold</c> is always a <c>decimal</c>, and how the watcher reads it is
    /// the watcher's business.</summary>
    public static bool ThresholdIsMoney(string kind) => kind is LowBalance or SubscriptionPriceRise;

    /// <summary>The number a rule is seeded with until the user changes it.</summary>
    public static decimal DefaultThreshold(string kind) => kind switch
    {
        LowBalance => 100m,
        CategoryOverspend => 0.9m,
        BillDue => 5m,
        UnusualTransaction => 3m,
        SubscriptionPriceRise => 1m,
        SubscriptionRenewal => 3m,
        CashShortfall => 45m,
        _ => 0m
    };

    /// <summary>
    /// The closed set a rule's kind is checked against; a kind added above but left out of this
    /// array has a label and a default threshold yet is never offered or accepted.
    /// </summary>
    public static readonly string[] All =
    [
        LowBalance, CategoryOverspend, BillDue, UnusualTransaction,
        SubscriptionPriceRise, SubscriptionRenewal, CashShortfall
    ];
}

/// <summary>
/// Whispers-app.md §3.17 — one condition, watched continuously. The point of the screen is that
/// nothing here ever happens to the money: an alert is a note that a number crossed a line the user
/// drew, and the only things this feature ever changes are rows in <c>AlertRules</c>/<c>Alerts</c> and
/// the notifications those raise.
///
/// <para><see cref="Scope"/> is what keeps household alerts out of a personal session, by the same rule
/// as every other thing this app stores.</para>
/// </summary>
public class AlertRule
{
    /// <summary>
    /// Zero until the row is first saved; the store assigns the real id.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// Defaults to personal, so a rule built without naming a scope stays out of the household
    /// session.
    /// </summary>
    public string Scope { get; set; } = ScopeNames.Personal;
    /// <summary>
    /// Empty until set; an empty kind matches no case in AlertKinds, so it labels as itself and
    /// seeds a threshold of 0.
    /// </summary>
    public string Kind { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    /// <summary>The number the user set — dollars, days, an occurrence count or an ×, per
    /// <see cref="AlertKinds.ThresholdIsMoney"/>.</summary>
    public decimal Threshold { get; set; }
    /// <summary>
    /// Local time, not UTC, like every other timestamp in these models.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    // Presentation.
    public string Label => AlertKinds.Label(Kind);
    /// <summary>
    /// Follows Kind, so changing the kind relabels the threshold box without touching the stored
    /// number.
    /// </summary>
    public string ThresholdLabel => AlertKinds.ThresholdLabel(Kind);
}

/// <summary>
/// Whispers-app.md §3.17 — one finding a scan produced at some moment in time.
///
/// <para><b>The columns are the lifecycle.</b> An alert is open until it is dismissed or resolved; it
/// has been seen once <c>ReadAt</c> is set. The briefing and the bell show only open, unread-or-not
/// alerts for the current scope, and an alert that has left both keeps its row — the screen's job is to
/// say what happened, and "it was raised and then went away" is something it has to be able to say.</para>
///
/// <para><b>Raised, then updated — never duplicated.</b> <c>AlertKey</c> names what the alert is about;
/// while an open alert already carries that key its row is refreshed in place, so a balance that stays
/// low does not announce itself once a day. Dismissing it breaks the link and lets the next reading
/// raise afresh.</para>
/// </summary>
public class Alert
{
    /// <summary>
    /// Zero until the row is first saved.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// Must match the rule's scope, or the alert shows in the wrong session.
    /// </summary>
    public string Scope { get; set; } = ScopeNames.Personal;
    /// <summary>
    /// One of AlertKinds; AlertKey begins with the same string, so the two have to agree.
    /// </summary>
    public string Kind { get; set; } = "";
    /// <summary>The thing the alert is about, stably: <c>low.balance</c>; <c>category.overspend:Dining
    /// out</c>; <c>bill.due:netflix</c>; <c>unusual.transaction:CafeRouge</c>;
    /// <c>subscription.price:netflix</c>; <c>cash.shortfall:45</c>.</summary>
    public string AlertKey { get; set; } = "";
    /// <summary>The one sentence the user reads — states the fact, never advises.</summary>
    public string Title { get; set; } = "";
    /// <summary>The plain-English line underneath (Whispers-app.md §12): what the number means, what
    /// moved it, what the app noticed. No command, no recommendation.</summary>
    public string Body { get; set; } = "";
    /// <summary>What the number the sentence is about came to, where there is one.</summary>
    public decimal? Amount { get; set; }
    /// <summary>When a bill or renewal is what the alert is about — the date it is due.</summary>
    public DateTime? DueOn { get; set; }
    /// <summary>Where the alert leads (a navigation-action route); empty when there is nowhere to send
    /// the user.</summary>
    public string Route { get; set; } = "";
    /// <summary>
    /// Not initialized, so an alert built without one takes the enum's zero value.
    /// </summary>
    public AlertSeverity Severity { get; set; }
    /// <summary>
    /// When the row first appeared; refreshing it in place under the same AlertKey is not a new
    /// raising.
    /// </summary>
    public DateTime RaisedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Null means unread, and that is all the bell badge counts; setting it does not close the
    /// alert.
    /// </summary>
    public DateTime? ReadAt { get; set; }
    /// <summary>
    /// Either this or ResolvedAt being set closes the alert; the row itself is never removed.
    /// </summary>
    public DateTime? DismissedAt { get; set; }
    /// <summary>
    /// Set when the scan stops seeing the condition, as opposed to DismissedAt, which is the user's
    /// own choice.
    /// </summary>
    public DateTime? ResolvedAt { get; set; }

    /// <summary>An alert stays on screen until the user closes it or the scan stops seeing it; a closed
    /// or resolved one keeps its row (Calm UX — nothing the app said disappears).</summary>
    public bool IsOpen => DismissedAt is null && ResolvedAt is null;
    /// <summary>Only "unread" is counted anywhere: the bell badge, the unread filter pill. An open alert
    /// that has been read is still open.</summary>
    public bool IsUnread => ReadAt is null;
}
