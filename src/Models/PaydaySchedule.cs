namespace CynoVo.Models;

/// <summary>
/// When the money from a source ACTUALLY arrives — distinct from how often a pay stub is issued.
/// One schedule per (scope, source).
/// </summary>
public class PaydaySchedule
{
    public long Id { get; set; }
    public string Scope { get; set; } = "Personal";
    public string Source { get; set; } = "";
    /// <summary>One of PayCadence.
    ///   weekly      — every 7 days from the anchor
    ///   biweekly    — every 14 days from the anchor
    ///   semi-1-15   — the 1st and the 15th, every month
    ///   semi-15-eom — the 15th and the last day of the month
    ///   monthly     — once a month on the anchor's day (clamped to the month length)</summary>
    public string Cadence { get; set; } = PayCadence.BiWeekly;
    /// <summary>A known payday the schedule is counted from.</summary>
    public DateTime AnchorDate { get; set; } = DateTime.Today;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// The cadences a payday schedule may carry.
/// </summary>
public static class PayCadence
{
    public const string Weekly = "weekly";
    public const string BiWeekly = "biweekly";
    public const string FirstAnd15th = "semi-1-15";
    public const string FifteenthAndLast = "semi-15-eom";
    public const string Monthly = "monthly";
    public static readonly string[] All = [Weekly, BiWeekly, FirstAnd15th, FifteenthAndLast, Monthly];

    /// <summary>
    /// An unknown cadence is shown as its raw text.
    /// </summary>
    public static string Label(string cadence) => cadence switch
    {
        Weekly => "Every week",
        BiWeekly => "Every two weeks",
        FirstAnd15th => "Twice a month (1st & 15th)",
        FifteenthAndLast => "Twice a month (15th & last day)",
        Monthly => "Once a month",
        _ => cadence,
    };

    /// <summary>Does the schedule's money arrive on <paramref name="day"/>?</summary>
    public static bool OccursOn(PaydaySchedule schedule, DateTime day)
    {
        // Both dates are cut to midnight, so the time of day on either never shifts a match.
        var d = day.Date; var anchor = schedule.AnchorDate.Date;
        // The two twice-a-month cadences ignore the anchor. An unknown cadence never pays.
        return schedule.Cadence switch
        {
            Weekly => Steps(d, anchor, 7),
            BiWeekly => Steps(d, anchor, 14),
            FirstAnd15th => d.Day is 1 or 15,
            FifteenthAndLast => d.Day == 15 || d.Day == DateTime.DaysInMonth(d.Year, d.Month),
            Monthly => d.Day == Math.Min(anchor.Day, DateTime.DaysInMonth(d.Year, d.Month)),
            _ => false,
        };
    }

    /// <summary>
    /// The double modulo keeps negative offsets in range, so dates before the anchor match too.
    /// With a 7-day step, 3 days before the anchor gives -3, then 4, which is not a payday. 7 days
    /// before gives 0, which is.
    /// </summary>
    private static bool Steps(DateTime date, DateTime anchor, int every)
        => ((int)(date - anchor).TotalDays % every + every) % every == 0;
}
