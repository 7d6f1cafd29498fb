using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>A change to plan with, on top of what the figures say.</summary>
public sealed record CashflowAssumptions(
    decimal ExtraMonthlyIncome = 0,
    decimal OneOffAmount = 0,
    DateTime? OneOffOn = null,
    decimal SpendingChangePercent = 0)
{
    public static readonly CashflowAssumptions AsThingsAre = new();

    /// <summary>True when nothing here alters the plan at all.</summary>
    public bool IsUnchanged => ExtraMonthlyIncome == 0 && OneOffAmount == 0 && SpendingChangePercent == 0;

    /// <summary>The assumptions, in the household's own words.</summary>
    public string Describe()
    {
        if (IsUnchanged) return "As things are.";

        var parts = new List<string>();

        if (ExtraMonthlyIncome != 0)
            parts.Add($"{ExtraMonthlyIncome:C0} more a month coming in");

        if (OneOffAmount != 0)
            parts.Add($"a one-off {Math.Abs(OneOffAmount):C0} {(OneOffAmount < 0 ? "going out" : "coming in")}"
                      + (OneOffOn is { } d ? $" on {d:d MMM}" : ""));

        if (SpendingChangePercent != 0)
            parts.Add($"everyday spending {(SpendingChangePercent < 0 ? "down" : "up")} {Math.Abs(SpendingChangePercent):0.#}%");

        return "If " + string.Join(", and ", parts) + ".";
    }
}

/// <summary>One named day in the forecast.</summary>
public sealed record CashflowDay(DateTime On, decimal Balance, decimal In, decimal Out)
{
    public bool IsShortfall => Balance < 0;
}

/// <summary>Where the money will stand over the horizon.</summary>
public sealed record CashflowProjection(
    IReadOnlyList<CashflowDay> Days,
    decimal StartingBalance,
    DateTime? ShortfallOn,
    decimal LowestBalance,
    DateTime LowestOn,
    decimal EverydayPerDay,
    bool HasData,
    string Basis)
{
    public static CashflowProjection None(string why) =>
        new([], 0m, null, 0m, DateTime.Today, 0m, false, why);

    /// <summary>Days until the shortfall, if there will be one.</summary>
    public int? DaysUntilShortfall =>
        ShortfallOn is { } d ? (d.Date - DateTime.Today).Days : null;

    /// <summary>One sentence summing up the projection.</summary>
    public string Headline => ShortfallOn is { } d
        ? $"You run short on {d:ddd d MMM}"
        : $"You stay above zero — the tightest day is {LowestOn:d MMM} at {LowestBalance:C0}";
}

/// <summary>
/// What the cash will do over the next few weeks, given what is in it, what is
/// coming out on a date, what the pay cheque is expected to do, and roughly what
/// the household spends on a normal day when nothing specific is named.
///
/// A plain walk forward in time: start with what you have, then for each day
/// subtract what is leaving and add what is expected. Where that goes negative is
/// the shortfall.
/// </summary>
public static class CashflowForecast
{
    /// <summary>How far back to read ledger history when smoothing the everyday spend.</summary>
    private const int LookbackDays = 90;

    /// <summary>Build the projection. Returns <see cref="CashflowProjection.None"/> when there is nothing to project.</summary>
    public static CashflowProjection Project(Db db, string scope, int horizonDays = 45,
        CashflowAssumptions? assumptions = null, DateTime? today = null)
    {
        var what = assumptions ?? CashflowAssumptions.AsThingsAre;
        var now = (today ?? DateTime.Today).Date;
        // The horizon is always at least one day, even when zero or a negative value is passed.
        var until = now.AddDays(Math.Max(1, horizonDays));

        // 1. What the household has to start with — the checking, savings and
        //    cash accounts on this set of books, added at their current balance.
        List<Account> accounts;
        try { accounts = db.GetAccounts(false); }
        catch { return CashflowProjection.None("No accounts on file, so there is no balance to project."); }

        var liquid = accounts
            .Where(a => a.Kind is AccountKind.Checking or AccountKind.Savings or AccountKind.Cash)
            .Where(a => scope == "All" || a.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (liquid.Count == 0)
            return CashflowProjection.None("No checking, savings or cash account on this set of books yet. Add an account and this can say when money gets tight.");

        var starting = liquid.Sum(a => a.Balance);

        // 2. What is certainly or probably crossing before the horizon ends.
        BillsOutlook outlook;
        try
        {
            outlook = BillsCalendar.Build(db, scope, now, until, now);
        }
        catch { outlook = BillsOutlook.Empty; }

        // 3. The everyday baseline: recent spending net of the charges already
        //    listed above, so nothing is counted twice.
        var everyday = EverydaySpendPerDay(db, scope, now);
        // A change of -10 means 90% of the usual spend. The result is floored at zero, so a cut of
        // more than 100% never turns spending into income.
        everyday = Math.Max(0, everyday * (1 + what.SpendingChangePercent / 100m));
        // 30.44 is the average number of days in a month, so 500 extra a month adds about 16.43
        // each day.
        var extraDaily = what.ExtraMonthlyIncome / 30.44m;

        var billsOut = outlook.Outgoing.GroupBy(i => i.On.Date)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Amount));
        var incomeIn = outlook.Incoming.GroupBy(i => i.On.Date)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Amount));

        // 4. Walk forward day by day.
        var days = new List<CashflowDay>();
        DateTime? shortfall = null;
        decimal running = starting;
        decimal lowest = starting;
        DateTime lowestOn = now;

        // Both ends are included, so a horizon of 45 gives 46 days. Today's flows land on the
        // first day.
        for (var d = now; d <= until; d = d.AddDays(1))
        {
            decimal inflow = (incomeIn.GetValueOrDefault(d) + extraDaily);
            decimal outflow = (billsOut.GetValueOrDefault(d) + everyday);

            // The one-off counts only when a date is given. A negative amount lowers the day's
            // inflow rather than raising its outflow.
            if (what.OneOffOn is { } once && once.Date == d)
                inflow += what.OneOffAmount;

            running += inflow - outflow;

            // Only the reported figures are rounded. The running total stays exact, so rounding
            // never accumulates.
            days.Add(new CashflowDay(d, Math.Round(running, 2), Math.Round(inflow, 2), Math.Round(outflow, 2)));

            if (running < lowest) { lowest = running; lowestOn = d; }
            // Only the first day below zero is kept. The lowest point is tracked separately and
            // can fall later.
            if (running < 0 && shortfall is null) shortfall = d;
        }

        return new CashflowProjection(
            days, Math.Round(liquid.Sum(a => a.Balance), 2), shortfall,
            Math.Round(lowest, 2), lowestOn, Math.Round(everyday, 2), true,
            BasisText(liquid.Count, outlook, everyday, what));
    }

    /// <summary>
    /// Typical daily spend over the lookback window, with already-scheduled
    /// charges taken out, so the same money is never counted twice.
    /// </summary>
    internal static decimal EverydaySpendPerDay(Db db, string scope, DateTime now)
    {
        List<Movement> movements;
        try { movements = LedgerReader.Movements(db, scope, now.AddDays(-LookbackDays), now); }
        catch { return 0m; }

        var spend = movements.Where(m => !m.IsIncome).ToList();
        if (spend.Count == 0) return 0m;

        var byDay = spend.GroupBy(m => m.When.Date).ToDictionary(g => g.Key, g => g.Sum(m => m.Amount));

        var days = new List<decimal>();
        // The window ends the day before today. Days with no spending count as zero, so mostly
        // quiet months give a low or zero median.
        for (var d = now.AddDays(-LookbackDays); d < now; d = d.AddDays(1))
            days.Add(byDay.GetValueOrDefault(d));

        // A median over daily totals, so one large one-off purchase cannot make
        // the whole month look like a spending crisis.
        var smoothed = LedgerReader.Median(days);

        // Don't count a subscription in both here and on the bills list above.
        decimal scheduled = 0;
        try
        {
            // Active recurring charges are spread evenly across the year. For example, 120 a year
            // takes about 0.33 off each day.
            scheduled = RecurringDetector.Scan(db, scope, 40, now)
                .Where(c => !c.LooksInactive)
                .Sum(c => c.AnnualCost) / 365m;
        }
        catch { /* charges not resolvable */ }

        // The result is floored so that heavy scheduled charges never make everyday spending
        // negative.
        return Math.Max(0, smoothed - scheduled);
    }

    private static string BasisText(int accounts, BillsOutlook outlook, decimal everyday, CashflowAssumptions what)
    {
        var text = $"{accounts} liquid account(s), {outlook.Outgoing.Count()} payment(s) due, " +
                   $"{outlook.Incoming.Count()} payday(s) expected, and about {everyday:C0} a day of " +
                   $"everyday spending on top.";
        if (!what.IsUnchanged) text += " " + what.Describe();
        return text;
    }
}
