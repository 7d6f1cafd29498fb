using System.Text.RegularExpressions;

namespace CynoVo.Services;

// Recurring charges that are not deliberate subscriptions: rent, mortgage, council tax,
// a childcare direct debit. Grouped by merchant and judged by the regularity of their spacing.
public static class RecurringDetector
{
    private const int MinimumCharges = 3;
    private const double IntervalTolerance = 0.4;     // each gap within 40% of the median
    private const double SteadyAmountTolerance = 0.15;
    private const double MinimumVariableCycleDays = 20;

    public static List<RecurringCharge> Scan(Data.Db db, string scope = "Personal",
                                              int monthsBack = 40, DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        var start = now.AddMonths(-monthsBack);
        List<Models.LedgerEntry> entries;
        try
        {
            entries = db.GetLedgerEntries(start, now.AddDays(1));
        }
        catch
        {
            // Fail-safe: recurring charges are advisory, never fatal.
            return new List<RecurringCharge>();
        }

        var debits = entries
            .Where(e => e.Amount < 0)
            .Where(e => e.Kind is Models.MoneyKind.Cash or Models.MoneyKind.DebitCard or Models.MoneyKind.DirectDebit)
            .Where(e => scope == "All" || e.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
            .Select(e => (Key: SubscriptionDetector.NormalizeMerchant(
                              string.IsNullOrWhiteSpace(e.Merchant) ? e.Description : e.Merchant),
                          Display: string.IsNullOrWhiteSpace(e.Merchant) ? e.Description : e.Merchant,
                          e.Category, Date: e.PostedAt.Date, Amount: Math.Abs(e.Amount)))
            .Where(x => x.Key.Length >= 3)
            .GroupBy(x => x.Key);

        var found = new List<RecurringCharge>();
        foreach (var group in debits)
        {
            var charges = group.OrderBy(x => x.Date).ToList();
            // There must be at least three charges, which gives two gaps to compare.
            if (charges.Count < MinimumCharges) continue;

            // The most frequent category within the group identifies it.
            var category = charges.Where(s => !string.IsNullOrWhiteSpace(s.Category))
                                  .GroupBy(s => s.Category, StringComparer.OrdinalIgnoreCase)
                                  .OrderByDescending(g => g.Count())
                                  .Select(g => g.Key)
                                  .FirstOrDefault() ?? "";

            // The display name comes from the earliest charge in the group.
            var charge = Evaluate(
                merchant: charges[0].Display,
                matchKey: group.Key,
                category: category,
                charges: charges.Select(s => (s.Date, s.Amount)).ToList(),
                today: now);
            if (charge != null) found.Add(charge);
        }

        // The soonest expected bills come first, with the costlier one first when dates tie.
        return found
            .OrderBy(c => c.NextExpected)
            .ThenByDescending(c => c.AnnualCost)
            .ToList();
    }

    // Pure classification of one merchant's charges.
    internal static RecurringCharge? Evaluate(string merchant, string matchKey, string category,
                                              List<(DateTime Date, decimal Amount)> charges,
                                              DateTime today)
    {
        if (charges.Count < MinimumCharges) return null;
        // Sorting again here means direct callers need not pass the charges in date order.
        charges = charges.OrderBy(c => c.Date).ToList();

        var gaps = new List<double>();
        for (var i = 1; i < charges.Count; i++)
            gaps.Add((charges[i].Date - charges[i - 1].Date).TotalDays);
        // Dates are whole days, so a gap below 1 means two charges on the same day.
        if (gaps.Count == 0 || gaps.Any(g => g < 1)) return null;   // same-day duplicates: not a schedule

        var sortedGaps = gaps.OrderBy(g => g).ToList();
        // For an even count this takes the upper of the two middle gaps, so gaps 28, 30, 31 and 35
        // give a median of 31.
        var medianGap = sortedGaps[sortedGaps.Count / 2];

        // Charges only a few days apart are everyday spending, not a bill.
        if (medianGap < 5) return null;

        // Deviation is relative to the median. With a median of 30, a 43-day gap gives 0.43, which
        // is above 0.4, so one late charge rejects the whole group.
        var worstDeviation = gaps.Max(g => Math.Abs(g - medianGap) / medianGap);
        if (worstDeviation > IntervalTolerance) return null;

        var cadence = SubscriptionDetector.CadenceFor(medianGap);
        if (cadence == Cadence.Irregular) return null;

        // Amount: a rent is steady; a council bill depends on the month and on discounts.
        var medianAmount = charges.Select(c => c.Amount).OrderBy(a => a).ToList();
        var median = medianAmount[medianAmount.Count / 2];
        // This keeps the relative comparisons below from dividing by zero.
        if (median <= 0) return null;

        // The check is against the median, not the mean. With a median of 1000, a single charge of
        // 1160 makes the group Variable.
        var steady = charges.All(c => Math.Abs((double)((c.Amount - median) / median)) <= SteadyAmountTolerance);
        var kind = steady ? RecurringKind.Fixed : RecurringKind.Variable;

        // Varying amounts are only trusted on longer cycles.
        if (!steady && Models.Cadences.Days(cadence) < MinimumVariableCycleDays) return null;

        // The estimate is what the recent charges point at, not an all-time average.
        var recent = charges.TakeLast(3).Select(c => c.Amount).ToList();
        // A variable bill uses the mean of the last three charges, so a recent rise shows up
        // straight away.
        var typical = steady ? median : Math.Round(recent.Average(), 2);

        var last = charges[^1].Date;
        // The next date is projected forward from the last charge until it is on or after today.
        var next = Models.Cadences.NextOnOrAfter(last, cadence, today);

        // Confidence: more charges and tighter spacing look more certain.
        var score = 0.5
                    + Math.Min(charges.Count - MinimumCharges, 6) * 0.05
                    + (1 - worstDeviation) * 0.2
                    - (steady ? 0 : 0.1);
        // Nine steady charges with a worst deviation of 0.1 score 0.5 + 0.3 + 0.18 = 0.98. The raw
        // maximum is 1.0, which is capped at 0.99.
        var confidence = Math.Clamp(score, 0, 0.99);

        return new RecurringCharge(
            Merchant: Tidy(merchant),
            MatchKey: matchKey,
            Kind: kind,
            Cadence: cadence,
            TypicalAmount: typical,
            MinAmount: medianAmount[0],
            MaxAmount: medianAmount[^1],
            AnnualCost: Math.Round(typical * Models.Cadences.PerYear(cadence), 2),
            Category: category,
            FirstSeen: charges[0].Date,
            LastCharge: last,
            NextExpected: next,
            Occurrences: charges.Count,
            Confidence: Math.Round(confidence, 2));
    }

    // Display cleanup only: "RED BRICKS KENNELS" -> "Red Bricks Kennels"; short
    // all-capital words such as acronyms are left as they are.
    private static string Tidy(string raw)
    {
        var t = Regex.Replace(raw.Trim(), @"\s+", " ");
        if (t.Length == 0) return "Unknown";
        // Trimming and collapsing whitespace leave no empty words, so word[0] always exists.
        return string.Join(" ", t.Split(' ').Select(word =>
            word.Length > 3 || word != word.ToUpperInvariant()
                ? char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()
                : word));
    }
}
