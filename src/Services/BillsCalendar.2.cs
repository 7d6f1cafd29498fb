using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// The bills you're expected to pay over a date range, one row per occurrence,
/// built from two kinds of source:
/// <list type="bullet">
/// <item>Bills you set up yourself on the Bills page (exact, because you told us).</item>
/// <item>Repeating charges found automatically in your transaction history
/// (estimated, because we inferred them from the shape of the charges).</item>
/// </list>
/// Paydays also land on this calendar, so rent and bills can be shown against the
/// money coming in that week.
/// </summary>
public static class BillsCalendar
{
    /// <summary>
    /// Builds the due list for from..to inclusive; today only feeds detection, so a fixed date
    /// makes the result repeatable. A reversed range returns the empty outlook.
    /// </summary>
    public static BillsOutlook Build(Db db, string scope, DateTime from, DateTime to, DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        from = from.Date; to = to.Date;
        if (to < from) return BillsOutlook.Empty;

        List<Bill> bills;
        // "All" asks for every scope's bills by passing null; a failed read leaves only detected
        // charges and paydays rather than failing the whole view.
        try { bills = db.GetBills(scope == "All" ? null : scope); }
        catch { bills = new(); }

        // Detection always runs, even for a reversed range caught above; its hits are filtered
        // against the user's own bills below.
        var detected = RecurringDetector.Scan(db, scope, today: now);

        // Merchants you've explicitly confirmed as real bills, so auto-detection
        // doesn't show the same charge twice.
        var spokenFor = new HashSet<string>(
            bills.Where(b => b.MatchKey.Length > 0).Select(b => b.MatchKey),
            StringComparer.OrdinalIgnoreCase);

        var items = new List<DueItem>();

        // What you've said about.
        foreach (var b in bills.Where(b => !b.IsMuted))
            foreach (var on in b.Occurrences(from, to))
                items.Add(new DueItem(on, b.Name, b.Amount, b.Category,
                    DueSource.Bill, b.MatchKey, IsDetected: false, IsAutoPay: b.IsAutoPay, BillId: b.Id, Cadence: b.Cadence));

        // What we found on our own, for anything not already covered above.
        var fromHistory = detected.Where(c => !spokenFor.Contains(c.MatchKey) && !c.LooksInactive).ToList();
        // Detected charges are projected forward from their next expected date, and only the dates
        // inside the range are kept.
        foreach (var c in fromHistory)
            foreach (var on in Cadences.Between(c.NextExpected, c.Cadence, from, to))
                items.Add(new DueItem(on, c.Merchant, c.TypicalAmount, c.Category,
                    DueSource.Detected, c.MatchKey, IsDetected: true, IsAutoPay: false, Cadence: c.Cadence));

        // And your paydays, so the view can show money in alongside money out.
        foreach (var p in Paydays(db, scope, from, to)) items.Add(p);

        // On one day, income sorts ahead of bills, then names alphabetically, so a payday sits
        // above the charges it covers.
        items = items.OrderBy(i => i.On).ThenBy(i => i.IsIncome ? 0 : 1).ThenBy(i => i.Name).ToList();

        return new BillsOutlook(
            items,
            from, to,
            items.Where(i => !i.IsIncome).Sum(i => i.Amount),
            items.Where(i => i.IsIncome).Sum(i => i.Amount),
            fromHistory,
            BasisText(bills.Count(b => !b.IsMuted), fromHistory.Count, items.Count(i => i.IsIncome)));
    }

    /// <summary>Up to <paramref name="days"/> days of what's due, starting today.</summary>
    public static BillsOutlook Next(Db db, string scope, int days = 45, DateTime? today = null)
    {
        var t = (today ?? DateTime.Today).Date;
        // The window includes both ends, so 45 days from the 1st runs to the 15th of the next
        // month: 46 calendar days.
        return Build(db, scope, t, t.AddDays(days), t);
    }

    private static IEnumerable<DueItem> Paydays(Db db, string scope, DateTime from, DateTime to)
    {
        List<PaydaySchedule> schedules;
        try
        {
            // "All" merges the Personal and Business schedules; any other scope reads only its
            // own.
            schedules = scope == "All"
                ? db.GetPaydaySchedules("Personal").Concat(db.GetPaydaySchedules("Business")).ToList()
                : db.GetPaydaySchedules(scope);
        }
        catch { yield break; }

        if (schedules.Count == 0) yield break;

        // The amount you usually land, so the calendar can show likely pay.
        List<Income> history;
        // A year of income before the range feeds the typical pay amount below.
        try { history = db.GetIncomes(from.AddMonths(-12), to); }
        catch { history = new(); }

        foreach (var schedule in schedules)
        {
            var typical = history.Where(i => i.Source.Equals(schedule.Source, StringComparison.OrdinalIgnoreCase))
                .Select(i => i.Net).OrderBy(n => n).ToList();
            // For an even count this takes the upper middle value: with nets 100, 200, 300, 400 it
            // picks 300. With no matching history the payday still shows, at zero.
            var amount = typical.Count > 0 ? typical[typical.Count / 2] : 0m; // median, so one odd month doesn't skew it

            // Each day in the range is tested against the schedule, so cost grows with range
            // length times schedule count.
            for (var day = from; day <= to; day = day.AddDays(1))
                if (PayCadence.OccursOn(schedule, day))
                    yield return new DueItem(day, schedule.Source, amount, "Income", DueSource.Payday,
                        MatchKey: "", IsDetected: true, IsAutoPay: false, Cadence: Cadence.Irregular);
        }
    }

    private static string BasisText(int bills, int detected, int paydays)
    {
        if (bills == 0 && detected == 0) return "No bills yet. Add one, or import enough history for repeating charges to show up.";
        var parts = new List<string>();
        if (bills > 0) parts.Add($"{bills} bill(s) you set up");
        if (detected > 0) parts.Add($"{detected} repeating charge(s) found in your history");
        if (paydays > 0) parts.Add($"{paydays} payday(s) from your schedules");
        // The estimate note appears only when detected charges are listed.
        return string.Join(" · ", parts) + (detected > 0 ? ". Found charges are estimates until you confirm them." : ".");
    }

    /// <summary>
    /// One month of the year overview, as a 6x7 grid, with
    /// whatever's due on each of those days.
    /// </summary>
    public static List<CalendarDay> Month(Db db, string scope, int year, int month, DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        // The grid starts on the week start at or before the 1st and always spans 42 days, so it
        // can hold neighbouring days from both sides.
        var first = WidgetDataService.StartOfWeek(new DateTime(year, month, 1));
        var last = first.AddDays(41);

        // One forecast over the whole grid, grouped by day, so everything lines
        // up the way the widget and the Next Bills panel see it.
        var byDay = Build(db, scope, first, last, now).Items
            .GroupBy(i => i.On.Date)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<DueItem>)g.ToList());

        var cells = new List<CalendarDay>();
        for (var day = first; day <= last; day = day.AddDays(1))
        {
            // InMonth checks the year too, since a grid for January holds December days.
            cells.Add(new CalendarDay(
                Date: day,
                InMonth: day.Month == month && day.Year == year,
                IsToday: day == now,
                Items: byDay.GetValueOrDefault(day, Array.Empty<DueItem>())));
        }
        return cells;
    }

    public sealed record CalendarDay(
        DateTime Date, bool InMonth, bool IsToday, IReadOnlyList<DueItem> Items)
    {
        public decimal Due => Items.Where(i => !i.IsIncome).Sum(i => i.Amount);
        public decimal In => Items.Where(i => i.IsIncome).Sum(i => i.Amount);
        public bool HasItems => Items.Count > 0;
    }

    /// <summary>Turns a detected charge into a real Bill, confirming it.</summary>
    public static Bill AsBill(RecurringCharge charge, string scope) => new()
    {
        Scope = scope,
        Name = charge.Merchant,
        MatchKey = charge.MatchKey,
        Category = charge.Category,
        Amount = charge.TypicalAmount,
        Cadence = charge.Cadence,
        AnchorDate = charge.NextExpected,
        Origin = "confirmed",
        Notes = charge.AmountVaries ? $"Amount varies — {charge.LowAmount:C0} to {charge.HighAmount:C0} over {charge.ChargeCount} charges." : "",
    };
}
