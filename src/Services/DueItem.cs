namespace CynoVo.Services;

/// <summary>Where a due item comes from: a bill the user set up, a repeating charge found in the history, or a payday.</summary>
public enum DueSource { Bill, Detected, Payday }

/// <summary>
/// One dated entry on the bills calendar: money due to leave, or pay due to arrive on a payday.
/// <paramref name="Today"/> is the day it is measured from.
/// </summary>
public sealed record DueItem(DateTime On, string Name, decimal Amount, string Category, DueSource Source,
    string MatchKey, bool IsDetected, bool IsAutoPay, long BillId, Cadence Cadence, DateTime Today)
{
    public bool IsIncome => Source == DueSource.Payday;

    /// <summary>Found in the history rather than set up by hand, so its date and amount are estimates.</summary>
    public bool IsEstimated => IsDetected;

    public int DaysAway => (On.Date - Today.Date).Days;

    /// <summary>"today", "tomorrow", "in 9 days", or "2 days ago".</summary>
    public string WhenDisplay => DaysAway switch
    {
        0 => "today",
        1 => "tomorrow",
        < 0 => $"{-DaysAway} day(s) ago",
        _ => $"in {DaysAway} days",
    };

    public string AmountDisplay => Amount.ToString("C");
}
