/*
 * Turns stored transactions into the chart data for one widget. Build calls Gather to flatten the
 * consolidated transactions in the query's timeframe into one Movement per scope share. It groups
 * those movements by the chosen dimension, scores each group with Apply, then orders the groups
 * and folds them down to at most Top bars. When a split dimension is set, BuildSplit breaks each
 * bar into series. The headline, the slices and the lead fraction all come from the same visible
 * buckets, and the class keeps no state between calls.
 */
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

public static class ChartDataService
{
    public static WidgetData Build(Db db, ChartQuery query)
    {
        List<Movement> movements;
        // Any exception while gathering becomes an empty widget with a message instead of reaching
        // the caller.
        try { movements = Gather(db, query); }
        catch { return WidgetData.Empty("Couldn't read the records for this chart."); }
        if (movements.Count == 0)
            return WidgetData.Empty($"Nothing to chart for {Timeframes.Label(query.Timeframe).ToLowerInvariant()}.");

        string format = Labels.FormatFor(query.Measure);

        // Each bucket keeps its raw movements so Fold and BuildSplit can recompute the measure
        // over subsets. Zero buckets are dropped except under Net, where a balance of zero is
        // still a result.
        var buckets = movements
            .GroupBy(m => Key(m, query.Dimension))
            .Select(g => (Key: g.Key, Value: Apply(query.Measure, g), Items: g.ToList()))
            .Where(b => b.Value != 0 || query.Measure == ChartMeasure.Net)
            .ToList();
        if (buckets.Count == 0)
            return WidgetData.Empty("Nothing to chart once the counting rules were applied.");

        // Dimensions that Labels.IsOrdered accepts keep their natural sequence. Others sort by
        // absolute size, largest first, and Fold relies on that order when it cuts off the tail.
        buckets = Labels.IsOrdered(query.Dimension)
            ? buckets.OrderBy(b => SortKey(b.Key, query.Dimension)).ToList()
            : buckets.OrderByDescending(b => Math.Abs(b.Value)).ToList();

        var visible = Fold(buckets, query.Top, query.Measure);
        var labels = visible.Select(b => b.Key).ToList();

        var series = query.SplitBy == ChartDimension.None
            ? new List<ChartSeries> { new("", WidgetCatalog.ColorAt(0), visible.Select(b => b.Value).ToList()) }
            : BuildSplit(visible, query);

        var frame = new ChartFrame(labels, series, format)
        {
            Direction = query.Measure == ChartMeasure.Earned ? ChartDirection.Positive : ChartDirection.Neutral
        };

        // Average and largest spend are not additive, so the headline recomputes them over every
        // movement instead of summing buckets. Other measures sum the visible values, and Fold's
        // Other bucket keeps that sum complete.
        decimal headline = query.Measure switch
        {
            ChartMeasure.AverageSpend => Apply(ChartMeasure.AverageSpend, movements),
            ChartMeasure.LargestSpend => Apply(ChartMeasure.LargestSpend, movements),
            _ => visible.Sum(b => b.Value)
        };
        // Slices use absolute values so negative Net buckets still get a share. For example,
        // bucket values 30 and -10 give a magnitude of 40 and fractions of 0.75 and 0.25.
        var magnitude = visible.Sum(b => Math.Abs(b.Value));
        var shares = visible.Select((b, i) => new Slice(b.Key, Math.Abs(b.Value), WidgetCatalog.ColorAt(i))
        {
            Fraction = magnitude == 0 ? 0 : (double)(Math.Abs(b.Value) / magnitude)
        }).ToList();

        // visible is never empty here: buckets is non-empty, and Fold with a Top of 1 still
        // returns its Other bucket. So visible[0] is safe, and the lead fraction is the first
        // bucket's share of the magnitude.
        return new WidgetData(
            headline.ToString(format),
            query.Title,
            "",
            true,
            false,
            shares,
            magnitude == 0 ? 0 : (double)(Math.Abs(visible[0].Value) / magnitude),
            visible.Select(b => Math.Abs(b.Value)).ToList(),
            true,
            "")
        { Frame = frame };
    }

    /// <summary>
    /// Picks the split keys with the largest absolute measure across the visible buckets. The count
    /// is Top clamped to between 2 and 6, so a Top of 0 gives 2 keys and a Top of 10 gives 6. Each
    /// key gets one series with a value per bucket, in bucket order. Movements whose split key
    /// falls outside that set appear in no series.
    /// </summary>
    private static List<ChartSeries> BuildSplit(
        List<(string Key, decimal Value, List<Movement> Items)> buckets,
        ChartQuery query)
    {
        var splits = buckets.SelectMany(b => b.Items)
            .GroupBy(m => Key(m, query.SplitBy))
            .Select(g => (Key: g.Key, Weight: Math.Abs(Apply(query.Measure, g))))
            .OrderByDescending(g => g.Weight)
            .Take(Math.Max(2, Math.Min(6, query.Top)))
            .Select(g => g.Key)
            .ToList();

        var series = new List<ChartSeries>();
        for (int i = 0; i < splits.Count; i++)
        {
            string name = splits[i];
            var values = buckets
                .Select(b => Apply(query.Measure, b.Items.Where(m => Key(m, query.SplitBy) == name)))
                .ToList();
            series.Add(new ChartSeries(name, WidgetCatalog.ColorAt(i), values));
        }
        return series;
    }

    private static List<(string Key, decimal Value, List<Movement> Items)> Fold(
        List<(string Key, decimal Value, List<Movement> Items)> buckets, int top, ChartMeasure measure)
    {
        // A Top of zero or less disables folding. Otherwise the first Top-1 buckets are kept and
        // the rest merge into one "Other (n)" bucket, so 8 buckets with a Top of 5 keep 4 and add
        // "Other (4)". The merged value is recomputed from the pooled movements rather than
        // summed.
        if (top <= 0 || buckets.Count <= top) return buckets;
        var keep = buckets.Take(top - 1).ToList();
        var rest = buckets.Skip(top - 1).ToList();
        var items = rest.SelectMany(b => b.Items).ToList();
        keep.Add(($"Other ({rest.Count})", Apply(measure, items), items));
        return keep;
    }

    /// <summary>One interpretation of <see cref="ChartMeasure" /> over a set of movements. Only
    /// <see cref="ChartMeasure.Net" /> lets spending and income cancel; the spending readings look only
    /// at outgoing amounts and <see cref="ChartMeasure.Earned" /> only at incoming ones.</summary>
    private static decimal Apply(ChartMeasure measure, IEnumerable<Movement> movements)
    {
        // Outgoing amounts are negative, so a debit of -12.50 counts as spending of 12.50.
        IEnumerable<decimal> Spending(IEnumerable<Movement> from) =>
            from.Where(m => m.Amount < 0).Select(m => -m.Amount);

        // Materialising once stops the several enumerations below from re-running a lazy sequence,
        // such as the filtered one BuildSplit passes in.
        var all = movements as IList<Movement> ?? movements.ToList();
        return measure switch
        {
            ChartMeasure.Earned => all.Where(m => m.Amount > 0).Sum(m => m.Amount),
            ChartMeasure.Net => all.Sum(m => m.Amount),
            ChartMeasure.Count => all.Count,
            ChartMeasure.AverageSpend => Spending(all).Any() ? Spending(all).Average() : 0,
            ChartMeasure.LargestSpend => Spending(all).Any() ? Spending(all).Max() : 0,
            _ => Spending(all).Sum()
        };
    }

    /// <summary>
    /// Week keys use the ISO week-year and a two-digit week, so week 3 becomes "Y-W03". Dates at a
    /// year boundary can carry the neighbouring year. Month and weekday names follow the current
    /// culture, and SortKey parses them back with that same culture.
    /// </summary>
    private static string Key(Movement movement, ChartDimension dimension) => dimension switch
    {
        ChartDimension.Month => movement.When.ToString("MMM yy", System.Globalization.CultureInfo.CurrentCulture),
        ChartDimension.Week => $"{System.Globalization.ISOWeek.GetYear(movement.When)}-W{ISOWeek(movement.When):00}",
        ChartDimension.DayOfWeek => movement.When.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture),
        ChartDimension.HourOfDay => movement.When.ToString("HH:00", System.Globalization.CultureInfo.InvariantCulture),
        ChartDimension.Category => Or(movement.Category),
        ChartDimension.Merchant => Or(movement.Merchant, "Unknown"),
        ChartDimension.Account => Or(movement.Account, "No account"),
        ChartDimension.PaymentMethod => Or(movement.PaymentMethod, "Not stated"),
        ChartDimension.Scope => movement.Scope,
        ChartDimension.Source => movement.Source,
        ChartDimension.State => Or(movement.State, "??"),
        _ => "All"
    };

    /// <summary>
    /// Values that differ only in surrounding whitespace land in the same bin. Blank values get the
    /// placeholder for that dimension.
    /// </summary>
    private static string Or(string value, string fallback = "Uncategorised") =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    private static int ISOWeek(DateTime date) => System.Globalization.ISOWeek.GetWeekOfYear(date);

    /// <summary>Orders bins that carry their own sequence: chronological for time, weekday order for
    /// <see cref="ChartDimension.DayOfWeek" /> and clock order for <see cref="ChartDimension.HourOfDay" />.</summary>
    private static double SortKey(string label, ChartDimension dimension) => dimension switch
    {
        ChartDimension.Month => DateTime.TryParseExact(label, "MMM yy",
            System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var m) ? m.Ticks : 0,
        ChartDimension.Week => int.TryParse(label.Replace("-W", ""), out var w) ? w : 0,
        ChartDimension.DayOfWeek =>
            Array.FindIndex(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames,
                d => d.Equals(label, StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 ? i : 99,
        ChartDimension.HourOfDay => int.TryParse(label.Split(':')[0], out var h) ? h : 0,
        _ => 0
    };

    private static List<Movement> Gather(Db db, ChartQuery query)
    {
        var (start, end) = Window(query.Timeframe);
        var accounts = db.GetAccountsById(true);

        // Built from the consolidated transactions, so each one carries its own detail and the receipts matched to it.
        var movements = new List<Movement>();
        // The assembler is called with null as its second argument, and the time window is then
        // applied here, one instance at a time.
        foreach (var instance in TransactionAssembler.Build(db, null))
        {
            // The window is half-open and ends at the start of tomorrow, so everything dated today
            // is included.
            if (instance.At < start || instance.At >= end) continue;

            // Transfer legs are not spending or income, so they are left out (balances are kept on
            // the statement, never as ledger rows).
            if (instance.Canonical.Record is LedgerEntry ledgerEntry)
            {
                if (ledgerEntry.TransferGroup != null) continue;
            }

            var receipt = instance.Evidence.Select(e => e.Record).OfType<Receipt>().FirstOrDefault();
            // An account is only resolved for ledger entries whose account id is present in the
            // lookup. Every other record charts under "No account".
            var account = instance.Canonical.Record is LedgerEntry { AccountId: { } accountId } && accounts.TryGetValue(accountId, out var found)
                ? found : null;

            string title = instance.Title;
            // The receipt's payment method wins, then the account kind's name. An empty value
            // later becomes "Not stated".
            string method = receipt?.PaymentMethod ?? account?.Kind.ToString() ?? "";
            string source = instance.Canonical.OriginLabel;
            string state = receipt is null ? "" : StateFrom(receipt);

            // Each scope a record is attributed to is counted once, at that scope's own amount.
            IReadOnlyList<ScopeShare> shares = instance.Breakdown.Count > 0
                ? instance.Breakdown
                : [new ScopeShare(instance.Scope, instance.Category, instance.Amount)];

            // A transaction split across scopes yields one movement per share, each with that
            // share's amount and category. The title is stored in the Merchant field.
            foreach (var share in shares)
            {
                // An empty scope filter means no restriction, the same as "All".
                if (query.Scope switch { "All" or "" => false, _ => !share.Scope.Equals(query.Scope, StringComparison.OrdinalIgnoreCase) }) continue;
                movements.Add(new Movement(instance.At, share.Amount, share.Category, title, account?.Name ?? "", method, share.Scope, source, state));
            }
        }
        return movements;
    }

    /// <summary>
    /// Reads newline-separated "name: value" custom fields. Splitting on the first colon only keeps
    /// any colons inside the value. The first "state" field whose trimmed, upper-cased value is
    /// exactly two characters wins. Anything else gives an empty string, which Key charts as "??".
    /// </summary>
    private static string StateFrom(Receipt receipt)
    {
        foreach (var field in (receipt.CustomFields ?? "").Split('\n'))
        {
            var pair = field.Split(':', 2);
            if (pair.Length == 2 && pair[0].Trim().Equals("state", StringComparison.OrdinalIgnoreCase))
            {
                var state = pair[1].Trim().ToUpperInvariant();
                if (state.Length == 2) return state;
            }
        }
        return "";
    }

    private static (DateTime Start, DateTime End) Window(string timeframe)
    {
        // Each range runs from a past local date up to the start of tomorrow. An unrecognised
        // timeframe falls back to the last 30 days plus today.
        var today = DateTime.Today;
        return timeframe switch
        {
            "90d" => (today.AddDays(-90), today.AddDays(1)),
            "12m" => (today.AddMonths(-12), today.AddDays(1)),
            "YTD" => (new DateTime(today.Year, 1, 1), today.AddDays(1)),
            _ => (today.AddDays(-30), today.AddDays(1))
        };
    }

    /// <summary>
    /// One row per scope share. A negative Amount is outgoing and a positive one is incoming, and
    /// Apply depends on that sign.
    /// </summary>
    private sealed record Movement(DateTime When, decimal Amount, string Category, string Merchant,
        string Account, string PaymentMethod, string Scope, string Source, string State);
}
