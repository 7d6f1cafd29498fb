using System;

namespace CynoVo.Models;

/// <summary>One paycheck the user has said arrives on a schedule, so the planner can expect
/// it there.
///
/// Not an estimate of what the pay will be. This is only *when*.</summary>
public class PaydaySchedule
{
    /// <summary>
    /// Assigned when the row is stored.
    /// </summary>
    public long Id { get; set; }
    public string Scope { get; set; } = nameof(StatementScope.Personal);

    /// <summary>Employer or client.</summary>
    public string Source { get; set; } = "";

    /// <summary>One of the constants in <see cref="PayCadence"/>.</summary>
    public string Cadence { get; set; } = PayCadence.BiWeekly;

    /// <summary>Any day the paycheck lands — the recurrence is measured from here.</summary>
    public DateTime AnchorDate { get; set; } = DateTime.Today;

    /// <summary>
    /// Local time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>How often pay arrives, and the one rule behind "does this day's pay arrive?".</summary>
public static class PayCadence
{
    /// <summary>
    /// Stored strings; changing one strands schedules already saved with it.
    /// </summary>
    public const string Weekly = "weekly";
    public const string BiWeekly = "biweekly";
    public const string FirstAnd15th = "semi-1-15";
    public const string FifteenthAndLast = "semi-15-eom";
    public const string Monthly = "monthly";

    /// <summary>
    /// Picker order.
    /// </summary>
    public static readonly string[] All = { Weekly, BiWeekly, FirstAnd15th, FifteenthAndLast, Monthly };

    /// <summary>
    /// An unknown cadence reads back as its raw text rather than failing.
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

    /// <summary>True when pay lands on <paramref name="day"/> under this schedule.
    ///
    /// "Twice a month" means the calendar the way people mean it — the 1st and the 15th,
    /// or the 15th and the last day — rather than fourteen-day pay periods.</summary>
    public static bool OccursOn(PaydaySchedule schedule, DateTime day)
    {
        // Times are dropped so 23:59 on the day still counts.
        day = day.Date;
        // Only the anchor's date counts, matching the step arithmetic.
        var anchor = schedule.AnchorDate.Date;

        // An unknown cadence never pays rather than throwing.
        return schedule.Cadence switch
        {
            Weekly => Steps(day, anchor, 7),
            BiWeekly => Steps(day, anchor, 14),

            FirstAnd15th =>
                day.Day is 1 or 15,

            FifteenthAndLast =>
                day.Day == 15 || day.Day == DateTime.DaysInMonth(day.Year, day.Month),

            // Clamped: a 31st anchor lands on the 30th in thirty-day months rather than
            // being skipped.
            Monthly =>
                day.Day == Math.Min(anchor.Day, DateTime.DaysInMonth(day.Year, day.Month)),

            _ => false,
        };
    }

    // Days that are a whole number of steps away from the anchor, in either direction.
    static bool Steps(DateTime date, DateTime anchor, int every)
    {
        // Both dates are midnight, so the difference is a whole number of days.
        var days = (int)(date - anchor).TotalDays;
        // C# % keeps the sign of the dividend, so -7 % 14 is -7; adding every and taking % again
        // gives 7, not a match, while -14 gives 0.
        return ((days % every) + every) % every == 0;
    }
}
