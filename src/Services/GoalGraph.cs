using System.Globalization;
using CynoVo.Models;

namespace CynoVo.Services;

/// One bar in the goal-progress graph — contributions bucketed by period. `OverPx`/`ShortPx` are
/// the part above/below the period's NEEDED pace, drawn against the bar's height in the chart.
public sealed record GoalBar(string Label, double MetPx, double OverPx, double ShortPx, string Tooltip);

/// Result of bucketing a goal's contributions — the bars plus an honest one-line summary the view
/// shows under the chart. `HasData` false means "nothing logged yet" (don't fake an empty history).
public sealed record GoalGraphResult(IReadOnlyList<GoalBar> Bars, string Summary, bool HasData);

/// <summary>
/// Buckets a goal's funding history (GoalContribution rows) into Day/Week/Month/Quarter/Year bars
/// and computes, per bar, how much got banked plus whether the goal is on pace.
/// The NEEDED-per-period figure comes from the goal's MonthlyPlan, or else from spreading its
/// Target over the months up to its TargetDate, then is prorated to the granularity's period
/// length — a goal with neither reads as "nothing required".
/// </summary>
public static class GoalGraph
{
    /// <summary>
    /// Pixel height that the larger of the tallest bar and the needed-per-period amount is scaled
    /// to.
    /// </summary>
    public const double ChartHeight = 80.0;

    public static readonly string[] Granularities = { "Day", "Week", "Month", "Quarter", "Year" };

    /// <summary>
    /// Unknown granularities fall through to month behaviour here, in UnitPlural and in
    /// PeriodRange.
    /// </summary>
    static int PeriodCount(string g) => g switch
    {
        "Day" => 14, "Week" => 12, "Month" => 12, "Quarter" => 8, "Year" => 5, _ => 12
    };

    static string UnitPlural(string g) => g switch
    {
        "Day" => "days", "Week" => "weeks", "Quarter" => "quarters", "Year" => "years", _ => "months"
    };

    /// Build a set of `granularity` bars (Day/Week/Month/Quarter/Year) over the last N periods
    /// from `contributions`, splitting each bar into the part that met the needed pace, the part
    /// above it and the shortfall below it. `HasData` is false when there are no contributions at
    /// all. The period count comes from `PeriodCount`; the needed-per-period pace from
    /// `RequiredPerPeriod`.
    public static GoalGraphResult Build(Goal goal, IEnumerable<GoalContribution> contributions, string granularity)
    {
        // Materialize once; reuse the list directly when it already is one.
        var contribs = contributions as IReadOnlyList<GoalContribution>
                     ?? contributions?.ToList() ?? new List<GoalContribution>();
        int n = PeriodCount(granularity);
        decimal period = RequiredPerPeriod(goal, granularity);
        var now = DateTime.Now;

        var ranges = new (DateTime start, DateTime end, string label)[n];
        // Oldest period first. Index n-1 is the current, still-running period.
        for (int i = 0; i < n; i++) ranges[i] = PeriodRange(now, granularity, n - 1 - i);

        var sums = new decimal[n];
        foreach (var c in contribs)
            for (int i = 0; i < n; i++)
                if (c.At >= ranges[i].start && c.At < ranges[i].end) { sums[i] += c.Amount; break; }

        // Scale: tallest of the bars or the needed-per-period line, so the target always shows.
        decimal max = 0; for (int i = 0; i < n; i++) max = Math.Max(max, Math.Max(sums[i], period));
        // When everything is zero, px is 0 and all bars are flat, which avoids a divide by zero.
        double px = max > 0 ? ChartHeight / (double)max : 0;

        var bars = new List<GoalBar>(n);
        int elapsed = 0, met = 0;
        decimal total = 0;
        for (int i = 0; i < n; i++)
        {
            var sum = sums[i];
            total += sum;
            // Negative sums (withdrawals) clamp the met part to 0. With nothing required, the
            // whole positive sum counts as met.
            var metPart = period > 0 ? Math.Min(Math.Max(sum, 0m), period) : Math.Max(sum, 0m);
            var overPart = period > 0 && sum > period ? sum - period : 0m;
            var shortPart = period > 0 && sum < period ? period - sum : 0m;
            // Only fully ended periods count toward pace, so the current one cannot drag the met
            // ratio down.
            if (period > 0 && ranges[i].end <= now) { elapsed++; if (sum >= period) met++; }
            var tip = period > 0
                ? $"{ranges[i].label}: {sum:C0} of {period:C0}" + (overPart > 0 ? $"  (+{overPart:C0})" : shortPart > 0 ? $"  (−{shortPart:C0} short)" : "")
                : $"{ranges[i].label}: {sum:C0}";
            bars.Add(new GoalBar(ranges[i].label, (double)metPart * px, (double)overPart * px, (double)shortPart * px, tip));
        }

        string summary = contribs.Count == 0
            ? "No contributions logged yet — add funds and this fills in over time."
            : period > 0 && elapsed > 0
                ? $"On or above pace in {met} of the last {elapsed} {UnitPlural(granularity)} · {total:C0} added"
                : $"{total:C0} added over the last {n} {UnitPlural(granularity)}";
        return new GoalGraphResult(bars, summary, contribs.Count > 0);
    }

    /// Amount the goal NEEDS per period of this granularity. Uses MonthlyPlan when set; otherwise
    /// spreads Target evenly over the months from creation to TargetDate. With neither a plan nor a
    /// target date after creation it returns 0, so every bar reads as met. The monthly figure is
    /// then prorated to the granularity's period length.
    static decimal RequiredPerPeriod(Goal goal, string granularity)
    {
        // MonthlyPlan wins. Otherwise Target is spread over calendar months: 1200 from Jan 15 to
        // Jul 1 is 6 months, giving 200 per month.
        var monthly = goal.MonthlyPlan > 0 ? goal.MonthlyPlan : goal.TargetDate is { } td && td > goal.CreatedAt
            ? goal.Target / (decimal)MonthsBetween(goal.CreatedAt, td) : 0m;
        // From 200 a month: Day is about 6.58, Week about 46.15, Quarter 600, Year 2400.
        return granularity switch
        {
            "Day"     => monthly * 12 / 365,
            "Week"    => monthly * 12 / 52,
            "Quarter" => monthly * 3,
            "Year"    => monthly * 12,
            _         => monthly
        };
    }

    /// <summary>
    /// Counts month boundaries and ignores the day, with a minimum of 1, so Mar 31 to Apr 1 counts
    /// as one month.
    /// </summary>
    static int MonthsBetween(DateTime a, DateTime b) => Math.Max(1, (b.Year - a.Year) * 12 + b.Month - a.Month);

    static (DateTime start, DateTime end, string label) PeriodRange(DateTime now, string g, int back)
    {
        switch (g)
        {
            case "Day":
            {
                var d = now.Date.AddDays(-back);
                return (d, d.AddDays(1), d.ToString("M/d"));
            }
            case "Week":
            {
                var start = StartOfWeek(now.Date).AddDays(-7 * back);
                return (start, start.AddDays(7), start.ToString("M/d"));
            }
            case "Quarter":
            {
                // Snaps to the quarter's first month: August (8) gives (7/3)*3+1 = 7, July.
                var firstMonth = (now.Month - 1) / 3 * 3 + 1;
                var start = new DateTime(now.Year, firstMonth, 1).AddMonths(-3 * back);
                return (start, start.AddMonths(3), $"Q{(start.Month - 1) / 3 + 1} '{start:yy}");
            }
            case "Year":
            {
                var start = new DateTime(now.Year - back, 1, 1);
                return (start, start.AddYears(1), start.ToString("yyyy"));
            }
            default:
            {
                var start = new DateTime(now.Year, now.Month, 1).AddMonths(-back);
                // "MMM" has no year, which stays unambiguous because the window is at most 12
                // months.
                return (start, start.AddMonths(1), start.ToString("MMM"));
            }
        }
    }

    static DateTime StartOfWeek(DateTime day)
    {
        var first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // The +7 keeps the offset non-negative. In a Monday-first culture, Sunday (0) gives
        // (0-1+7)%7 = 6 days back.
        int offset = ((int)day.DayOfWeek - (int)first + 7) % 7;
        return day.AddDays(-offset);
    }
}
