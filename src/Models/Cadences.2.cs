using CynoVo.Services;

namespace CynoVo.Models;

/// <summary>
/// A <see cref="Cadence"/>'s mathematical representation — the conventional figures (365.25 days a
/// year, 30.44 days a month) and the one function that asks "when did this happen before and when
/// will it next?" The raw rules live in <c>Recurrence.cs</c>, beside <c>TransactionDetector</c>.
/// </summary>
public static class Cadences
{
    /// <summary>What the picker offers — weekly, fortnightly, monthly, quarterly, yearly.
    /// <see cref="Cadence.Irregular"/> is what the detector produces when a candidate's gaps obey no
    /// single step, and it is not offered as a choice.</summary>
    public static readonly Cadence[] Choosable =
    [
        Cadence.Weekly, Cadence.Fortnightly, Cadence.Monthly, Cadence.Quarterly, Cadence.Yearly
    ];

    /// <summary>The length of one cadence in days; 0 for one the app cannot place in time.</summary>
    public static double Days(Cadence cadence) => cadence switch
    {
        Cadence.Weekly => 7,
        Cadence.Fortnightly => 14,
        Cadence.Monthly => 30.44,
        Cadence.Quarterly => 91.31,
        Cadence.Yearly => 365.25,
        _ => 0
    };

    /// <summary>How many occurrences of the cadence there are in a year — what putting money aside
    /// for one amount means, taken a month at a time.</summary>
    public static decimal PerYear(Cadence cadence) => cadence switch
    {
        Cadence.Weekly => 52m,
        Cadence.Fortnightly => 26m,
        Cadence.Monthly => 12m,
        Cadence.Quarterly => 4m,
        Cadence.Yearly => 1m,
        _ => 0m
    };

    /// <summary>
    /// Anything outside the choosable five, Irregular included, reads "Irregular".
    /// </summary>
    public static string Label(Cadence cadence) => cadence switch
    {
        Cadence.Weekly => "Weekly",
        Cadence.Fortnightly => "Every 2 weeks",
        Cadence.Monthly => "Monthly",
        Cadence.Quarterly => "Quarterly",
        Cadence.Yearly => "Yearly",
        _ => "Irregular"
    };

    /// <summary>
    /// Searches only Choosable, so "Irregular" and any unknown text give null rather than a
    /// cadence.
    /// </summary>
    public static Cadence? FromLabel(string label) =>
        Choosable.Select(c => (Cadence?)c).FirstOrDefault(c => Label(c!.Value) == label);

    /// <summary>
    /// When step <paramref name="step"/> of a recurrence happens. Day steps are added in whole days;
    /// month steps go through <see cref="DateTime.AddMonths"/>, so a
    /// monthly subscription begun on the 31st is charged on the 30th and, at the end of February, on
    /// the 28th/29th. <see cref="Cadence.Irregular"/> has no occurrences to speak of — this returns
    /// <paramref name="anchor"/>, and <see cref="NextOnOrAfter"/> is what refuses an irregular
    /// cadence outright.
    /// </summary>
    public static DateTime Occurrence(DateTime anchor, Cadence cadence, int step) => cadence switch
    {
        Cadence.Weekly => anchor.Date.AddDays(7 * step),
        Cadence.Fortnightly => anchor.Date.AddDays(14 * step),
        Cadence.Monthly => anchor.Date.AddMonths(step),
        Cadence.Quarterly => anchor.Date.AddMonths(3 * step),
        Cadence.Yearly => anchor.Date.AddYears(step),
        _ => anchor.Date
    };

    /// <summary>The occurrence one step later — the one a paid occurrence lets the recurrence stand
    /// at; see <c>MarkDuePaidAsync</c>.</summary>
    public static DateTime Advance(DateTime date, Cadence cadence) => Occurrence(date, cadence, 1);

    /// <summary>
    /// The first occurrence of the recurrence that anchors on <paramref name="anchor"/> and does not
    /// fall before <paramref name="from"/>. <paramref name="anchor"/> may sit before
    /// <paramref name="from"/>: the candidate behind a bill's row can be months old, and only its
    /// offset matters.
    /// </summary>
    public static DateTime NextOnOrAfter(DateTime anchor, Cadence cadence, DateTime from)
    {
        // An irregular cadence has no step to count from, so the answer is simply the start day
        // itself.
        if (cadence == Cadence.Irregular) return from.Date;
        // Times of day are dropped so that an anchor at 09:00 and a from at 18:00 on the same day
        // compare as equal.
        anchor = anchor.Date; from = from.Date;

        // A first guess by division, then — because a month is not a number of days — walked
        // forwards or back to the first occurrence that does not fall before `from`.
        double days = Days(cadence);
        // For example, an anchor of Jan 31 and a from of Apr 15 give 74 days / 30.44 = 2.43,
        // floored to step 2 (Mar 31); the walk then moves on to step 3 (Apr 30). Division puts the
        // guess near; the two loops make it exact.
        int step = days > 0 ? Math.Max(0, (int)Math.Floor((from - anchor).TotalDays / days)) : 0;
        while (Occurrence(anchor, cadence, step) < from) step++;
        while (step > 0 && Occurrence(anchor, cadence, step - 1) >= from) step--;
        // Steps never go below 0, so when anchor is after from, the anchor itself is returned.
        return Occurrence(anchor, cadence, step);
    }

    /// <summary>Every occurrence on or after <paramref name="start"/> and on or before
    /// <paramref name="end"/>, in order.</summary>
    public static IEnumerable<DateTime> Between(DateTime anchor, Cadence cadence, DateTime start, DateTime end)
    {
        // An irregular cadence yields nothing, where NextOnOrAfter would have returned the start
        // day.
        if (cadence == Cadence.Irregular) yield break;
        // The first occurrence that is not before start; everything after it comes from stepping
        // onward.
        DateTime first = NextOnOrAfter(anchor, cadence, start);
        double days = Days(cadence);
        // Finds which step produced `first`; rounding rather than flooring absorbs the difference
        // between a month's real length and 30.44 days.
        int step = days > 0 ? (int)Math.Round((first - anchor.Date).TotalDays / days) : 0;

        // A weekly cadence over ten years is about 520 occurrences, so a longer window is cut off
        // at 500.
        for (int i = 0; i < 500; i++)             // a cap on how many occurrences one call yields
        {
            // Each date is computed from the anchor, not from the previous date, so a month
            // clipped to the 28th does not drag later months down.
            DateTime date = Occurrence(anchor, cadence, step + i);
            if (date > end.Date) yield break;
            // Guards the first step in case the rounding landed it one occurrence early.
            if (date >= start.Date) yield return date;
        }
    }
}
