/*
 * Turns one dashboard tile into the figures it shows. Build takes the window for the tile's
 * timeframe, picks a private builder by metric id, and returns its WidgetData. Most builders total
 * the movements read through Movements; the budget, subscription and planner tiles call their own
 * estimators instead. Shares and Buckets are the common last step: Shares turns amounts into
 * coloured slices with fractions, and Buckets groups amounts into day, week or month totals. The
 * class is static and keeps no state, so tiles can be built in any order.
 */
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Works out what a tile shows: the <see cref="WidgetCatalog"/> metric it names, over its
/// timeframe and scope, as a <see cref="WidgetData"/>. Money in and out is read through
/// <see cref="LedgerReader.Movements"/>, so a tile counts what every report counts.
/// </summary>
public static class WidgetDataService
{
    /// <summary>How many named slices a breakdown keeps before the rest fold into "Other".</summary>
    private const int TopSlices = 6;

    /// <summary>The Monday that begins the week holding <paramref name="day"/>.</summary>
    public static DateTime StartOfWeek(DateTime day) => day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    /// <summary>Every movement of one scope in [start, end), as the reports read them.</summary>
    public static List<Movement> Movements(Db db, string scope, DateTime start, DateTime end)
        => LedgerReader.Movements(db, scope, start, end);

    /// <summary>
    /// Any exception thrown by a builder, including one from a database read, is caught below and
    /// becomes an empty tile with a general message, so one bad tile never breaks the dashboard.
    /// </summary>
    public static WidgetData Build(Db db, WidgetTile tile, DateTime? today = null)
    {
        // Dropping the time of day makes every window start and end at midnight, which the
        // half-open comparisons in the builders depend on.
        var now = (today ?? DateTime.Today).Date;
        // The window is worked out for every tile, but the budget, subscription and week-planner
        // tiles ignore it and use their own span.
        var (start, end) = Window(tile.Timeframe, now);
        var label = Timeframes.Label(tile.Timeframe);
        try
        {
            switch (tile.MetricId)
            {
                case WidgetCatalog.SpendTotal:
                case WidgetCatalog.IncomeTotal:
                    // One builder serves both totals; the flag picks which side of the ledger is
                    // summed and which direction counts as good.
                    return Total(db, tile.Scope, start, end, label, tile.MetricId == WidgetCatalog.IncomeTotal);
                case WidgetCatalog.NetCashflow:
                    return Kept(Movements(db, tile.Scope, start, end), label);
                case WidgetCatalog.SpendByCategory:
                    return Breakdown(Movements(db, tile.Scope, start, end).Where(m => !m.IsIncome), m => m.Category, label, "Nothing spent");
                case WidgetCatalog.SpendByMerchant:
                    return Breakdown(Movements(db, tile.Scope, start, end).Where(m => !m.IsIncome), m => m.Merchant, label, "Nothing spent");
                case WidgetCatalog.IncomeBySource:
                    return Breakdown(Movements(db, tile.Scope, start, end).Where(m => m.IsIncome), m => m.Merchant, label, "Nothing earned");
                case WidgetCatalog.SpendTrend:
                    return Trend(Movements(db, tile.Scope, start, end).Where(m => !m.IsIncome).ToList(), tile.Timeframe, start, end, label);
                case WidgetCatalog.SavingsRate:
                    return SavingsRate(Movements(db, tile.Scope, start, end), label);
                case WidgetCatalog.BudgetLeisure:
                case WidgetCatalog.BudgetSplit:
                case WidgetCatalog.BudgetCommitted:
                    // The three budget tiles show the same estimate for the month holding today,
                    // read in three different ways.
                    return Budget(BudgetEstimator.Estimate(db, tile.Scope, now), tile.MetricId);
                case WidgetCatalog.SubscriptionLoad:
                    return Subscriptions(SubscriptionDetector.Scan(db, tile.Scope));
                case WidgetCatalog.DocumentsFiled:
                    return Documents(db, tile.Scope, start, end, label);
                case WidgetCatalog.WeekPlanner:
                    // The planner always shows the week that holds today, whatever timeframe the
                    // tile names.
                    return Week(db, tile.Scope, now);
                default:
                    // A metric id that matches none of the cases, such as one saved by a tile
                    // whose measurement was removed, lands here.
                    return WidgetData.Empty("This measurement is no longer offered.");
            }
        }
        catch { return WidgetData.Empty("Couldn't read the records for this widget."); }
    }

    /// <summary>The half-open window a timeframe covers, ending with today.</summary>
    internal static (DateTime Start, DateTime End) Window(string timeframe, DateTime today) => timeframe switch
    {
        Timeframes.ThisWeek => (StartOfWeek(today), StartOfWeek(today).AddDays(7)),
        Timeframes.Days90 => (today.AddDays(-90), today.AddDays(1)),
        Timeframes.Months12 => (today.AddMonths(-12), today.AddDays(1)),
        Timeframes.YearToDate => (new DateTime(today.Year, 1, 1), today.AddDays(1)),
        _ => (today.AddDays(-30), today.AddDays(1)),
    };

    /// <summary>Spent or earned over the window, against the window of the same length before it.</summary>
    private static WidgetData Total(Db db, string scope, DateTime start, DateTime end, string label, bool income)
    {
        // The comparison window has the same length and ends where this one starts. For a 31-day
        // window it is the 31 days just before start.
        var now = Movements(db, scope, start, end);
        var before = Movements(db, scope, start - (end - start), start);
        var total = now.Where(m => m.IsIncome == income).Sum(m => m.Amount);
        var earlier = before.Where(m => m.IsIncome == income).Sum(m => m.Amount);
        // A period with nothing now but something before still shows a total, so a drop to zero is
        // reported as a change.
        if (total == 0 && earlier == 0) return WidgetData.Empty((income ? "Nothing earned" : "Nothing spent") + " over " + label.ToLowerInvariant() + ".");

        var change = total - earlier;
        var earned = now.Where(m => m.IsIncome).Sum(m => m.Amount);
        // A rise counts as good for income and a fall counts as good for spending. The "−" is a
        // typographic minus sign, not a hyphen.
        return new WidgetData(total.ToString("C0"), label, $"{(change >= 0 ? "+" : "−")}{Math.Abs(change):C0} on the period before",
            income ? change >= 0 : change <= 0, earlier > 0, Array.Empty<Slice>(),
            // Spending reads against what came in, so a gauge shows how much of income went out.
            income || earned <= 0 ? 0 : (double)Math.Min(1m, total / earned),
            Buckets(now.Where(m => m.IsIncome == income).ToList(), start, end).Values, true, "");
    }

    /// <summary>What was left of income once everything went out.</summary>
    private static WidgetData Kept(List<Movement> movements, string label)
    {
        // Income and spending come from the same list, so both cover exactly the same window.
        var earned = movements.Where(m => m.IsIncome).Sum(m => m.Amount);
        var spent = movements.Where(m => !m.IsIncome).Sum(m => m.Amount);
        if (earned == 0 && spent == 0) return WidgetData.Empty("Nothing came in or went out over " + label.ToLowerInvariant() + ".");
        // Kept can go below zero. Its slice is clamped to zero, and Shares then drops it: earned
        // 3,000 and spent 3,500 leave only the Spent slice and a gauge of 0.
        var kept = earned - spent;
        return new WidgetData(kept.ToString("C0"), $"kept of {earned:C0} earned", "", kept >= 0, false,
            Shares(new[] { ("Kept", Math.Max(0, kept)), ("Spent", spent) }),
            earned > 0 ? (double)(Math.Max(0, kept) / earned) : 0, Array.Empty<decimal>(), true, "");
    }

    /// <summary>Largest first, with everything past the top few folded into "Other".</summary>
    private static WidgetData Breakdown(IEnumerable<Movement> movements, Func<Movement, string> key, string label, string none)
    {
        // Keys are trimmed and compared without regard to case, so "Cafe" and "cafe " fall into
        // one group under the first spelling seen. Blank keys group as "Unknown". Groups whose
        // total is not above zero are dropped.
        var groups = movements
            .GroupBy(m => string.IsNullOrWhiteSpace(key(m)) ? "Unknown" : key(m).Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Label: g.Key, Value: g.Sum(m => m.Amount)))
            .Where(g => g.Value > 0)
            .OrderByDescending(g => g.Value)
            .ToList();
        if (groups.Count == 0) return WidgetData.Empty(none + " over " + label.ToLowerInvariant() + ".");
        // With 9 groups, the top 5 keep their names and the other 4 sum into "Other", which is
        // appended last even when it is larger than some named slice.
        if (groups.Count > TopSlices)
            groups = groups.Take(TopSlices - 1).Append(("Other", groups.Skip(TopSlices - 1).Sum(g => g.Value))).ToList();

        // The list is not empty and every value is positive here, so Shares returns at least one
        // slice and slices[0] exists.
        var slices = Shares(groups);
        return new WidgetData(groups.Sum(g => g.Value).ToString("C0"), label, "", false, false,
            slices, slices[0].Fraction, groups.Select(g => g.Value).ToList(), true, "");
    }

    /// <summary>
    /// The total and the chart both come from the same spending list; Buckets picks day, week or
    /// month columns from the window's length.
    /// </summary>
    private static WidgetData Trend(List<Movement> spending, string timeframe, DateTime start, DateTime end, string label)
    {
        if (spending.Count == 0) return WidgetData.Empty("Nothing spent over " + label.ToLowerInvariant() + ".");
        var (labels, values) = Buckets(spending, start, end);
        return new WidgetData(spending.Sum(m => m.Amount).ToString("C0"), label, "", false, false,
            Array.Empty<Slice>(), 0, values, true, "")
        { Frame = new ChartFrame(labels, new[] { new ChartSeries("Spent", WidgetCatalog.ColorAt(0), values) }) };
    }

    /// <summary>The share of income not spent; nothing is kept when nothing came in.</summary>
    private static WidgetData SavingsRate(List<Movement> movements, string label)
    {
        // With no income there is nothing to divide by, so the tile is empty rather than showing a
        // rate.
        var earned = movements.Where(m => m.IsIncome).Sum(m => m.Amount);
        if (earned <= 0) return WidgetData.Empty("No income over " + label.ToLowerInvariant() + " to save from.");
        var kept = earned - movements.Where(m => !m.IsIncome).Sum(m => m.Amount);
        // The rate is clamped to 0..1. Earned 4,000 and spent 3,000 give 0.25, shown as "25%".
        // Overspending gives 0%, and the Spent slice then takes the whole of income.
        var rate = Math.Clamp(kept / earned, 0m, 1m);
        return new WidgetData(rate.ToString("P0"), $"of {earned:C0} kept, {label.ToLowerInvariant()}", "", kept > 0, false,
            Shares(new[] { ("Kept", Math.Max(0, kept)), ("Spent", earned - Math.Max(0, kept)) }), (double)rate,
            Array.Empty<decimal>(), true, "");
    }

    /// <summary>The month the budget estimate works out, read three ways.</summary>
    private static WidgetData Budget(BudgetEstimate estimate, string metric)
    {
        // Without monthly income no share can be worked out, so the estimate's own Basis sentence
        // explains the empty tile.
        var income = estimate.Income.Monthly;
        if (income <= 0) return WidgetData.Empty(estimate.Basis);
        // BudgetCommitted falls to the default arm. Its tile counts as good when commitments take
        // no more than half of income, and its slices are the committed allowances by category.
        return metric switch
        {
            WidgetCatalog.BudgetLeisure => new WidgetData(estimate.Leisure.Monthly.ToString("C0"), "a month, yours to enjoy", "",
                estimate.Leisure.Monthly > 0, false, Array.Empty<Slice>(), (double)Math.Clamp(estimate.Leisure.Monthly / income, 0m, 1m),
                Array.Empty<decimal>(), true, ""),
            WidgetCatalog.BudgetSplit => Split(estimate, income),
            _ => new WidgetData((Math.Clamp(estimate.Committed.Monthly / income, 0m, 1m)).ToString("P0"),
                $"{estimate.Committed.Monthly:C0} of {income:C0} a month", "", estimate.Committed.Monthly <= income / 2, false,
                Shares(estimate.Allowances.Where(a => a.IsCommitted).Select(a => (a.Category, a.Monthly))),
                (double)Math.Clamp(estimate.Committed.Monthly / income, 0m, 1m), Array.Empty<decimal>(), true, ""),
        };
    }

    private static WidgetData Split(BudgetEstimate estimate, decimal income)
    {
        // Shares drops zero parts, so the list can be empty when all three are zero; the gauge
        // fraction below guards against that.
        var slices = Shares(new[] { ("Needs", estimate.Needs.Monthly), ("Wants", estimate.Wants.Monthly), ("Future", estimate.Future.Monthly) });
        return new WidgetData(income.ToString("C0"), "a month, split needs · wants · future", "", true, false,
            slices, slices.Count > 0 ? slices[0].Fraction : 0, Array.Empty<decimal>(), true, "");
    }

    private static WidgetData Subscriptions(SubscriptionScan scan)
    {
        // The largest yearly cost comes first, so the first slice and the gauge fraction are those
        // of the costliest subscription.
        var active = scan.Active.OrderByDescending(s => s.AnnualCost).ToList();
        if (active.Count == 0) return WidgetData.Empty("No repeating charges found in your history yet.");
        // Each slice is a monthly amount, worked out as the yearly cost divided by 12.
        var slices = Shares(active.Select(s => (s.Merchant, s.AnnualCost / 12m)));
        return new WidgetData(scan.MonthlyTotal.ToString("C0"), $"a month across {active.Count} subscription(s)",
            scan.WithPriceIncreases > 0 ? $"{scan.WithPriceIncreases} went up" : "", scan.WithPriceIncreases == 0,
            scan.WithPriceIncreases > 0, slices, slices[0].Fraction, Array.Empty<decimal>(), true, "");
    }

    /// <summary>The documents filed over the window, and how much of the spending one backs.</summary>
    private static WidgetData Documents(Db db, string scope, DateTime start, DateTime end, string label)
    {
        // The scope must match and the date must fall in [start, end). Receipts and pay stubs are
        // fetched by date and statements by scope, so each list is filtered again here.
        bool In(string s, DateTime at) => s.Equals(scope, StringComparison.OrdinalIgnoreCase) && at >= start && at < end;
        var receipts = db.GetReceipts(start, end).Count(r => In(r.Scope, r.PurchasedAt));
        var statements = db.GetStatements(scope).Count(s => In(s.Scope, s.StatementDate));
        var stubs = db.GetIncomes(start, end).Count(i => In(i.Scope, i.ReceivedAt));
        // Negative amounts are outflows. A purchase counts as backed when any of its evidence came
        // from a scan.
        var spending = TransactionAssembler.Build(db, scope).Where(t => t.At >= start && t.At < end && t.Amount < 0).ToList();
        var backed = spending.Count(t => t.Evidence.Any(e => e.Origin == EvidenceOrigin.Scan));
        if (receipts + statements + stubs == 0 && spending.Count == 0)
            return WidgetData.Empty("Nothing filed over " + label.ToLowerInvariant() + ".");
        // The cast on the first count gives the array decimal values, the type Shares takes; the
        // other counts convert to match.
        return new WidgetData((receipts + statements + stubs).ToString("N0"),
            spending.Count > 0 ? $"{backed} of {spending.Count} purchases have a receipt" : label, "", true, false,
            Shares(new[] { ("Receipts", (decimal)receipts), ("Statements", statements), ("Pay stubs", stubs) }),
            spending.Count > 0 ? (double)backed / spending.Count : 0, Array.Empty<decimal>(), true, "");
    }

    /// <summary>
    /// The week as a planner page: a column a day, an Income row and a row per spending category.
    /// Past days and today hold what happened; the days to come hold paydays and bills due, as a
    /// forecast. Blocks the user planned sit in their cells on any day and are marked as theirs.
    /// </summary>
    private static WidgetData Week(Db db, string scope, DateTime today)
    {
        // forecastFrom is the column index of tomorrow. On a Wednesday, (today − Monday) is 2, so
        // columns 3 to 6 are forecast. On a Sunday it is 7 and nothing is forecast.
        var start = StartOfWeek(today);
        var forecastFrom = (today - start).Days + 1;
        var income = new decimal[7];
        var spent = new Dictionary<string, decimal[]>(StringComparer.OrdinalIgnoreCase);
        // Amounts dated outside the seven columns, and zero amounts, are skipped. A blank category
        // goes to "Other".
        void Spend(string category, DateTime on, decimal amount)
        {
            var day = (on.Date - start).Days;
            if (day is < 0 or > 6 || amount == 0) return;
            var key = string.IsNullOrWhiteSpace(category) ? "Other" : category.Trim();
            if (!spent.TryGetValue(key, out var row)) spent[key] = row = new decimal[7];
            row[day] += amount;
        }

        void Earn(DateTime on, decimal amount)
        {
            var day = (on.Date - start).Days;
            if (day is >= 0 and <= 6) income[day] += amount;
        }

        // Actual movements run from Monday through the end of today; later days are filled only by
        // the forecast and by planned entries.
        foreach (var m in Movements(db, scope, start, today.AddDays(1)))
            if (m.IsIncome) Earn(m.When, m.Amount);
            else Spend(m.Category, m.When, m.Amount);

        // The bills calendar is asked only for the days after today, so recorded days never also
        // get forecast items.
        if (forecastFrom < 7)
            foreach (var item in BillsCalendar.Build(db, scope, start.AddDays(forecastFrom), start.AddDays(6), today).Items)
                if (item.IsIncome) Earn(item.On, item.Amount);
                else Spend(item.Category, item.On, item.Amount);

        var planned = db.GetPlannerEntries(scope, start, start.AddDays(7));
        // Planned entries go into the same rows as recorded spending on any day of the week, so
        // they are part of every total below.
        foreach (var p in planned) Spend(p.Category, p.Date, p.Amount);

        // The biggest rows keep their own line; the rest share "Other", which comes last.
        var rows = spent.Where(kv => kv.Key != "Other").OrderByDescending(kv => kv.Value.Sum()).Take(TopSlices - 1).ToList();
        // The rest holds every row not kept among the top five, including any row already keyed
        // "Other". Their day-by-day values are added into one "Other" row.
        var rest = spent.Where(kv => !rows.Contains(kv)).ToList();
        if (rest.Count > 0)
            rows.Add(new("Other", Enumerable.Range(0, 7).Select(d => rest.Sum(r => r.Value[d])).ToArray()));

        // Income is always series 0, so the category rows start at index 1 and take colours by
        // their own position.
        var series = new List<ChartSeries> { new("Income", ChartFrames.Rise, income) };
        series.AddRange(rows.Select((r, i) => new ChartSeries(r.Key, WidgetCatalog.ColorAt(i), r.Value)));
        // Each planned entry becomes a (day, series) cell. A category without its own row maps to
        // "Other". Index 0 (Income) and −1 (no matching row) are filtered out, and Distinct merges
        // entries that share a cell.
        var cells = planned
            .Select(p => (Index: (p.Date.Date - start).Days, Slot: series.FindIndex(s => s.Name.Equals(
                string.IsNullOrWhiteSpace(p.Category) ? "Other" : p.Category.Trim(), StringComparison.OrdinalIgnoreCase))))
            .Select(c => c.Slot < 0 ? (c.Index, series.FindIndex(s => s.Name == "Other")) : c)
            .Where(c => c.Index is >= 0 and <= 6 && c.Item2 > 0)
            .Distinct()
            .ToList();

        // These totals include forecast items and planned blocks as well as what was recorded.
        var totalIn = income.Sum();
        var totalOut = rows.Sum(r => r.Value.Sum());
        var frame = new ChartFrame(Enumerable.Range(0, 7).Select(d => start.AddDays(d).ToString("ddd d")).ToList(), series)
        {
            // The chart uses this index to mark the columns from tomorrow on as forecast rather
            // than recorded.
            ForecastFromIndex = forecastFrom,
            UserCells = cells,
        };
        // Each day's value is that day's income minus all of its spending rows.
        return new WidgetData((totalIn - totalOut).ToString("C0"), $"{totalIn:C0} in · {totalOut:C0} out this week", "",
            totalIn >= totalOut, false, Shares(rows.Select(r => (r.Key, r.Value.Sum()))), 0,
            Enumerable.Range(0, 7).Select(d => income[d] - rows.Sum(r => r.Value[d])).ToList(), true, "")
        { Frame = frame };
    }

    /// <summary>Slices coloured in order, each with its share of the whole.</summary>
    private static List<Slice> Shares(IEnumerable<(string Label, decimal Value)> parts)
    {
        // Parts that are not above zero are dropped first. Kept 600 and Spent 2,400 then give
        // fractions of 0.2 and 0.8, coloured by their order in the list.
        var list = parts.Where(p => p.Value > 0).ToList();
        var whole = list.Sum(p => p.Value);
        // An empty list produces no slices, so the division by a zero whole is never reached.
        return list.Select((p, i) => new Slice(p.Label, p.Value, WidgetCatalog.ColorAt(i)) { Fraction = (double)(p.Value / whole) }).ToList();
    }

    /// <summary>
    /// Totals per day for a window of up to a fortnight, per week up to a quarter, else per month.
    /// </summary>
    private static (List<string> Labels, List<decimal> Values) Buckets(List<Movement> movements, DateTime start, DateTime end)
    {
        // A 7-day week gives daily columns, a 31- or 91-day window weekly ones starting on
        // Mondays, and twelve months monthly ones.
        var days = (end - start).Days;
        Func<DateTime, DateTime> bucket = days <= 14 ? d => d.Date
            : days <= 100 ? StartOfWeek
            : d => new DateTime(d.Year, d.Month, 1);
        var keys = new List<DateTime>();
        // The first key is start's bucket, which for weeks or months can fall before start. Keys
        // step by the bucket size until they reach end.
        for (var d = bucket(start); d < end; d = days <= 14 ? d.AddDays(1) : days <= 100 ? d.AddDays(7) : d.AddMonths(1))
            keys.Add(d);
        // Movements are grouped with the same bucket function, so their keys match the list above.
        // A bucket with no movements reads 0 through GetValueOrDefault.
        var totals = movements.GroupBy(m => bucket(m.When)).ToDictionary(g => g.Key, g => g.Sum(m => m.Amount));
        return (keys.Select(k => k.ToString(days <= 100 ? "d MMM" : "MMM yy")).ToList(),
                keys.Select(k => totals.GetValueOrDefault(k)).ToList());
    }
}
