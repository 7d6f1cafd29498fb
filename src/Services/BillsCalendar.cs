using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Everything expected to leave or arrive between two dates, already ordered, with the
/// totals on each side, the found charges that nobody has confirmed yet and a short note
/// on what the figures rest on.
/// </summary>
public sealed record BillsOutlook(IReadOnlyList<DueItem> Items, DateTime From, DateTime To,
    decimal TotalDue, decimal TotalIncoming, IReadOnlyList<RecurringCharge> Unconfirmed, string Basis)
{
    public IEnumerable<DueItem> Outgoing => Items.Where(i => !i.IsIncome);
    public IEnumerable<DueItem> Incoming => Items.Where(i => i.IsIncome);
    public decimal Net => TotalIncoming - TotalDue;

    public static BillsOutlook EmptyFor(DateTime from, DateTime to) =>
        new(Array.Empty<DueItem>(), from, to, 0, 0, Array.Empty<RecurringCharge>(),
            "Nothing repeats in your history yet, and no bills have been added by hand.");

    public static BillsOutlook Empty => EmptyFor(DateTime.Today, DateTime.Today);
}

/// <summary>
/// Works out when money is due to leave and when it is due to arrive. Bills the user set up,
/// repeating charges found in the history that no bill already covers, and paydays from the
/// pay schedules are placed on their dates, ordered by day with income first inside each day.
/// </summary>
public static class BillsCalendar
{
    public static BillsOutlook Build(Db db, string scope, DateTime from, DateTime to, DateTime? today = null)
    {
        DateTime now = (today ?? DateTime.Today).Date;
        from = from.Date;
        to = to.Date;
        // A reversed range gives an empty outlook rather than an error. Its dates are the ones
        // passed in, already cut to whole days.
        if (to < from) return BillsOutlook.EmptyFor(from, to);

        List<Bill> bills;
        // Muted bills are read too, so their match keys still hold back the matching found
        // charges. If the bills cannot be read, only found charges and paydays are placed.
        try { bills = db.GetBills(scope == "All" ? null : scope, includeMuted: true); }
        catch { bills = new List<Bill>(); }

        List<RecurringCharge> detected = RecurringDetector.Scan(db, scope, 40, now);
        // Keys are compared without regard to case, so a bill keyed "Rent" covers a found charge
        // keyed "RENT". Bills with an empty key cover nothing.
        HashSet<string> spokenFor = new(
            bills.Where(b => b.MatchKey.Length > 0).Select(b => b.MatchKey),
            StringComparer.OrdinalIgnoreCase);

        var items = new List<DueItem>();

        // Muted bills are left off the calendar and out of the bill count, though they still hide
        // their found charges.
        foreach (Bill bill in bills.Where(b => !b.IsMuted))
            foreach (DateTime on in bill.Occurrences(from, to))
                items.Add(new DueItem(on, bill.Name, bill.Amount, bill.Category,
                    DueSource.Bill, bill.MatchKey, false, bill.IsAutoPay, bill.Id, bill.Cadence, now));

        // Only charges that no bill covers and that do not look inactive are placed. This same
        // list is returned as Unconfirmed.
        List<RecurringCharge> unconfirmed = detected
            .Where(c => !spokenFor.Contains(c.MatchKey))
            .Where(c => !c.LooksInactive)
            .ToList();

        foreach (RecurringCharge charge in unconfirmed)
            foreach (DateTime on in Cadences.Between(charge.NextExpected, charge.Cadence, from, to))
                items.Add(new DueItem(on, charge.Merchant, charge.TypicalAmount, charge.Category,
                    DueSource.Detected, charge.MatchKey, true, false, 0, charge.Cadence, now));

        foreach (DueItem payday in Paydays(db, scope, from, to, now)) items.Add(payday);

        // Within one day income sorts before outgoings, then each side sorts by name.
        List<DueItem> ordered = items
            .OrderBy(i => i.On)
            .ThenBy(i => i.IsIncome ? 0 : 1)
            .ThenBy(i => i.Name)
            .ToList();

        return new BillsOutlook(
            ordered, from, to,
            ordered.Where(i => !i.IsIncome).Sum(i => i.Amount),
            ordered.Where(i => i.IsIncome).Sum(i => i.Amount),
            unconfirmed,
            BasisText(bills.Count(b => !b.IsMuted), unconfirmed.Count, ordered.Count(i => i.IsIncome)));
    }

    public static BillsOutlook Next(Db db, string scope, int days = 45, DateTime? today = null)
    {
        DateTime from = (today ?? DateTime.Today).Date;
        // The start date is also passed as today, so the range and the date each item is measured
        // against agree.
        return Build(db, scope, from, from.AddDays(days), from);
    }

    /// <summary>
    /// The paydays from the pay schedules, each carrying the median net amount of the
    /// matching income over the past year, or zero when there is none.
    /// </summary>
    private static IEnumerable<DueItem> Paydays(Db db, string scope, DateTime from, DateTime to, DateTime now)
    {
        List<PaydaySchedule> schedules;
        try
        {
            // "All" joins the Personal and Business schedules.
            schedules = scope == "All"
                ? db.GetPaydaySchedules("Personal").Concat(db.GetPaydaySchedules("Business")).ToList()
                : db.GetPaydaySchedules(scope);
        }
        catch { yield break; }
        if (schedules.Count == 0) yield break;

        IReadOnlyList<Income> history;
        // The window starts a year before the range, so a range in the future still draws on a
        // full year of past pay.
        try { history = db.GetIncomes(from.AddMonths(-12), to); }
        catch { history = new List<Income>(); }

        foreach (PaydaySchedule schedule in schedules)
        {
            List<decimal> typical = history
                .Where(i => i.Source.Equals(schedule.Source, StringComparison.OrdinalIgnoreCase))
                .Select(i => i.Net)
                .OrderBy(n => n)
                .ToList();
            // For an even count this takes the upper middle value: 100, 200, 300, 400 gives 300.
            // With no matching income the amount is zero, but the payday is still shown.
            decimal amount = typical.Count > 0 ? typical[typical.Count / 2] : 0;

            // Every day is tested, so the work grows with the range length times the number of
            // schedules.
            for (DateTime day = from; day <= to; day = day.AddDays(1))
                if (PayCadence.OccursOn(schedule, day))
                    yield return new DueItem(day, schedule.Source, amount, "Income",
                        DueSource.Payday, "", true, false, 0, Cadence.Irregular, now);
        }
    }

    private static string BasisText(int bills, int detected, int paydays)
    {
        // Paydays alone do not count as a basis, so this message is returned even when schedules
        // exist.
        if (bills == 0 && detected == 0)
            return "No bills yet. Add one, or import enough history for repeating charges to show up.";

        var parts = new List<string>();
        if (bills > 0) parts.Add($"{bills} bill(s) you set up");
        if (detected > 0) parts.Add($"{detected} repeating charge(s) found in your history");
        if (paydays > 0) parts.Add($"{paydays} payday(s) from your schedules");
        return string.Join(" · ", parts) + (detected > 0
            ? ". Found charges are estimates until you confirm them."
            : ".");
    }

    /// <summary>
    /// Six weeks of day-cells starting at the week that holds the first of the month, with
    /// the leading/trailing days from the neighbouring months needed to fill out the grid.
    /// </summary>
    public static List<CalendarDay> Month(Db db, string scope, int year, int month, DateTime? today = null)
    {
        DateTime now = (today ?? DateTime.Today).Date;
        DateTime first = WidgetDataService.StartOfWeek(new DateTime(year, month, 1));
        // The last day is first plus 41, giving 42 days inclusive: six full weeks.
        DateTime last = first.AddDays(41);
        Dictionary<DateTime, IReadOnlyList<DueItem>> byDay = Build(db, scope, first, last, now).Items
            .GroupBy(i => i.On.Date)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<DueItem>)g.ToList());

        var days = new List<CalendarDay>();
        for (DateTime date = first; date <= last; date = date.AddDays(1))
            days.Add(new CalendarDay(date, date.Month == month && date.Year == year, date == now,
                byDay.GetValueOrDefault(date, Array.Empty<DueItem>())));
        return days;
    }

    public sealed record CalendarDay(DateTime Date, bool InMonth, bool IsToday, IReadOnlyList<DueItem> Items)
    {
        public decimal Due => Items.Where(i => !i.IsIncome).Sum(i => i.Amount);
        public decimal In => Items.Where(i => i.IsIncome).Sum(i => i.Amount);
        public bool HasItems => Items.Count > 0;
    }

    /// <summary>
    /// Turns a found repeating charge into a confirmed bill, noting the range when its amount varies.
    /// </summary>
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
        Notes = charge.AmountVaries
            ? $"Amount varies — {charge.LowAmount:C0} to {charge.HighAmount:C0} over {charge.ChargeCount} charges."
            : ""
    };
}
