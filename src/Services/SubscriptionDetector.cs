using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Spot recurring charges in the ledger: a merchant that shows up on
/// a rhythm — monthly, weekly, fortnightly, quarterly or yearly — with
/// reasonably steady amounts. Useful because a subscription you forgot
/// about, or one whose price quietly crept up, is the money most people
/// actually lose. Built on the same ledger the rest of the app reads.
/// </summary>
public static class SubscriptionDetector
{
    /// <summary>Minimum charges before we'd call it a pattern — two points
    /// can always be connected by a line, so they can't tell us anything.</summary>
    private const int MinimumCharges = 3;

    /// <summary>How far apart the amounts of a "fixed" subscription may sit
    /// before we reclassify it as variable.</summary>
    private const double AmountTolerance = 0.15;

    /// <summary>How much the gap between charges is allowed to wander, as a
    /// fraction of the typical gap. Bill dates drift a day or two.</summary>
    private const double IntervalTolerance = 0.3;

    // Noise tokens removed from a merchant string before grouping — "PAYPAL *NETFLIX
    // 442 081" and "NAYPAL NETFLIX" should be the same thing to us.
    private static readonly Regex Noise = new(
        @"(\b\d{4,}\b|[#*]\s*\d+|\b(recurring|autopay|auto pay|payment|pmt|purchase|pos|debit|card|monthly|subscription|renewal|inc|llc|com|co)\b|\b[A-Z]{2}\b\s*$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Every recurring charge we can find in the ledger.</summary>
    /// <param name="monthsBack">How far back to read.</param>
    public static SubscriptionScan Scan(Db db, string scope = "Personal", int monthsBack = 40)
    {
        // The window ends at the start of tomorrow so charges posted today are included.
        var from = DateTime.Today.AddMonths(-monthsBack);
        List<LedgerEntry> entries;
        try
        {
            entries = db.GetLedgerEntries(from, DateTime.Today.AddDays(1));
        }
        catch
        {
            // A ledger read that throws yields an empty scan rather than an exception.
            entries = [];
        }

        // Only outflows count. Merchant falls back to the description when blank, and keys shorter
        // than three letters after cleanup are dropped as too generic to group on.
        var expenses = entries
            .Where(e => e.Amount < 0)
            .Where(e => e.Kind == MoneyKind.Expense || e.Kind == MoneyKind.Unknown)
            .Where(e => scope == "All" || e.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
            .Select(e => (
                Key: NormalizeMerchant(string.IsNullOrWhiteSpace(e.Merchant) ? e.Description : e.Merchant),
                Merchant: string.IsNullOrWhiteSpace(e.Merchant) ? e.Description : e.Merchant,
                When: e.PostedAt.Date,
                Amount: Math.Abs(e.Amount)))
            .Where(x => x.Key.Length >= 3)
            .GroupBy(x => x.Key);

        var candidates = new List<Subscription>();

        foreach (var group in expenses)
        {
            var charges = group
                .OrderBy(x => x.When)
                .ToList();

            // This check runs before Evaluate so small groups skip the projection. Evaluate
            // repeats it for direct callers.
            if (charges.Count < MinimumCharges) continue;

            var sub = Evaluate(charges[0].Merchant, charges
                .Select(s => new SubscriptionCharge(s.When, s.Amount))
                .ToList());

            if (sub is null) continue;

            candidates.Add(sub);
        }

        // The list is sorted by annual cost so the most expensive sit at the top. Inactive ones
        // stay in the list but are left out of the totals.
        var all = candidates
            .OrderByDescending(s => s.AnnualCost)
            .ToList();
        var active = all
            .Where(s => !s.LooksInactive)
            .ToList();

        // Monthly equivalent only counts subscriptions still live, so a
        // stopped one doesn't inflate the commitment total.
        return new SubscriptionScan(
            all,
            active.Sum(s => s.AnnualCost) / 12m,
            active.Sum(s => s.AnnualCost),
            all.Count(s => s.PriceWentUp));
    }

    // ── Pattern matching ────────────────────────────────────────────────

    /// <summary>Whether a group of charges reads as a subscription, and if so
    /// what cadence, price and standing it has.</summary>
    internal static Subscription? Evaluate(string merchant, List<SubscriptionCharge> charges)
    {
        if (charges.Count < MinimumCharges) return null;

        // The gap and step logic below assumes chronological order, whatever order the caller
        // passed.
        charges = charges.OrderBy(c => c.At).ToList();

        var amounts = charges.Select(c => c.Amount).OrderBy(a => a).ToList();
        // Upper median of the sorted amounts. For an even count it takes the higher middle value
        // rather than averaging the two.
        var median = amounts[amounts.Count / 2];
        if (median <= 0) return null;

        // Amounts. A subscription either sits at one price or steps to a new
        // one once (a plan that went up). Amounts scattered beyond that don't
        // read as a subscription at all.
        var maximumSwing = amounts.Max(a => Math.Abs((double)((a - median) / median)));
        // Zero means one steady price. Otherwise it is the recent median minus the earlier median.
        decimal step = 0;
        if (maximumSwing > AmountTolerance)
        {
            // The series "swings" if it's compared as one big pile. What counts is
            // what the two halves look like apart: the latest run of charges (at least
            // two) against everything before them. When each half is itself a tight band, it's
            // a step, not scatter. A lone odd bill — a late fee, a credit — sits
            // outside its own cluster and so fails the "tight band" check rather
            // than being smuggled in.
            var split = Enumerable.Range(2, charges.Count - 2).FirstOrDefault(k =>
                IsTightBand(charges.TakeLast(k).Select(c => c.Amount).ToList())
                && IsTightBand(charges.SkipLast(k).Select(c => c.Amount).ToList()), 2);
            var recent = charges.TakeLast(split).Select(c => c.Amount).ToList();
            // Splitting off the recent run always leaves at least one earlier charge once the
            // three-charge floor holds. The check below guards direct calls.
            var earlier = charges.SkipLast(split).Select(c => c.Amount).ToList();
            if (earlier.Count == 0) return null;

            var recentMedian = recent.OrderBy(a => a).ToList()[recent.Count / 2];
            var earlierMedian = earlier.OrderBy(a => a).ToList()[earlier.Count / 2];

            // Example: 10, 10, 10, 13, 13 swings 30% from the median of 10. The earlier 10s are
            // tight and the recent 13s are tight, so step is 3 and the price becomes 13.
            if (!IsTightBand(earlier) || !IsTightBand(recent)) return null;

            step = recentMedian - earlierMedian;
            // From here on the current price is the recent level, so annual cost reflects what is
            // charged now.
            median = recentMedian;
        }

        // Cadence. The gap between charges is what tells a weekly bill from a
        // yearly one; none of the amount rules above can. A gap under a day is
        // two charges on the same day, not a subscription beat.
        var intervals = new List<double>();
        for (var i = 1; i < charges.Count; i++)
            intervals.Add((charges[i].At - charges[i - 1].At).TotalDays);

        // Any same-day pair rejects the whole group, not just that pair.
        if (intervals.Count == 0 || intervals.Any(g => g < 1)) return null;

        var ordered = intervals.OrderBy(g => g).ToList();
        var medianGap = ordered[ordered.Count / 2];
        if (medianGap < 5) return null; // sub-weekly — not a subscription beat

        // This is the worst single gap's deviation from the median gap. One skipped month, a
        // 60-day gap against 30, scores 1.0 and rejects the group.
        var steadiness = intervals.Max(g => Math.Abs(g - medianGap) / medianGap);
        var cadence = CadenceFor(medianGap);
        // A steady beat that falls between the cadence bands is still rejected.
        if (steadiness > IntervalTolerance || cadence == Cadence.Irregular) return null;

        // Normalise to annual cost: charges per 365-day year times the
        // typical amount.
        var perYear = 365 / medianGap;
        // Example: a median gap of 30 days gives 365 / 30 = 12.17 charges a year. At 10.00 that is
        // 121.67.
        var annual = Math.Round(median * (decimal)perYear, 2);

        var last = charges[^1].At;
        // The next date is projected one typical gap after the last charge, with the gap rounded
        // to whole days.
        var next = last.AddDays(Math.Round(medianGap));

        // Confidence: more charges and tighter timing both raise it. Three
        // charges is the floor and reads "likely"; a year's worth of monthly
        // charges with no gap in them reads "confident".
        var confidence = Math.Clamp(
            0.55 + Math.Min(charges.Count - MinimumCharges, 6) * 0.05 + (1 - steadiness) * 0.2 - (step != 0 ? 0.05 : 0),
            0, 0.99);

        // Example: 3 charges with perfectly even gaps score 0.55 + 0 + 0.2 = 0.75. 12 charges with
        // 10% wander score 0.55 + 0.30 + 0.18 = 1.03, clamped to 0.99. A price step costs 0.05.
        return new Subscription(
            Merchant: Tidy(merchant),
            Cadence: cadence,
            TypicalAmount: median,
            AnnualCost: annual,
            FirstSeen: charges[0].At,
            LastSeen: last,
            NextExpected: next,
            ChargeCount: charges.Count,
            Confidence: Math.Round(confidence, 2),
            PriceIncrease: step,
            Charges: charges);
    }

    /// <summary>Whether every amount sits within tolerance of the upper median.</summary>
    private static bool IsTightBand(List<decimal> amounts)
    {
        var mid = amounts.OrderBy(a => a).ToList()[amounts.Count / 2];
        return mid > 0 && amounts.All(a => Math.Abs((double)((a - mid) / mid)) <= AmountTolerance);
    }

    /// <summary>Cadence from the median gap, with a margin for the odd bill
    /// that lands a few days late.</summary>
    internal static Cadence CadenceFor(double medianGapDays) => medianGapDays switch
    {
        >= 6 and <= 8 => Cadence.Weekly,
        >= 13 and <= 16 => Cadence.Fortnightly,
        >= 27 and <= 32 => Cadence.Monthly,
        >= 85 and <= 96 => Cadence.Quarterly,
        >= 350 and <= 380 => Cadence.Yearly,
        _ => Cadence.Irregular
    };

    // ── Merchant cleanup ────────────────────────────────────────────────

    /// <summary>Collapse the noise out of a merchant string so the same
    /// company groups together regardless of how each bank writes it.</summary>
    internal static string NormalizeMerchant(string raw)
    {
        // Null reads as empty, which then fails the three-letter key check.
        var upper = (raw ?? "").ToUpperInvariant();
        // Upper-casing first keeps the trailing two-letter token rule and the final A-Z filter
        // consistent.
        var stripped = Noise.Replace(upper, " ");
        // Keep letters and spaces only — a surname is as good a group key
        // as a brand name, but a decimal or a fudged digit isn't.
        stripped = Regex.Replace(stripped, @"[^A-Z ]", " ");
        // Runs of spaces left by the removals collapse so equal names give equal keys.
        return Regex.Replace(stripped, @"\s+", " ").Trim();
    }

    /// <summary>Title-case a merchant for display, leaving short all-caps
    /// tokens (brand acronyms, two-letter states) alone.</summary>
    private static string Tidy(string raw)
    {
        var cleaned = Regex.Replace(raw.Trim(), @"\s+", " ");
        // A merchant of only whitespace is shown as "Unknown".
        if (cleaned.Length == 0) return "Unknown";

        // Short all-caps words are kept as written. Everything else gets a capital first letter
        // and a lower-case rest.
        return string.Join(" ", cleaned.Split(' ').Select(word =>
            word.Length <= 3 && word == word.ToUpperInvariant()
                ? word
                : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()));
    }
}
