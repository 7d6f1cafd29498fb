using System.Text.RegularExpressions;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <param name="Merchant">Tidied label taken from the earliest charge in the group.</param>
/// <param name="MatchKey">Normalised merchant the detected charges share.</param>
/// <param name="Kind">Fixed subscription or variable bill.</param>
/// <param name="TypicalAmount">Median charge for a fixed charge; average of the last three for a variable one.</param>
/// <param name="AnnualCost">Typical amount annualised using <see cref="Cadences.PerYear"/>.</param>
/// <param name="AsOf">Date <see cref="LooksInactive"/> is judged against (null = today).</param>
public sealed record RecurringCharge(
    string Merchant,
    string MatchKey,
    RecurringKind Kind,
    Cadence Cadence,
    decimal TypicalAmount,
    decimal LowAmount,
    decimal HighAmount,
    decimal AnnualCost,
    string Category,
    DateTime FirstSeen,
    DateTime LastSeen,
    DateTime NextExpected,
    int ChargeCount,
    double Confidence,
    DateTime? AsOf = null)
{
    /// <summary>A variable bill has no single price to pay.</summary>
    public bool AmountVaries => Kind == RecurringKind.VariableBill;

    /// <summary>
    /// A variable bill shows a whole-unit range, and a fixed one shows the exact price.
    /// </summary>
    public string AmountDisplay => AmountVaries
        ? $"{LowAmount:C0}–{HighAmount:C0}"
        : TypicalAmount.ToString("C");

    public string CadenceDisplay => Cadences.Label(Cadence);

    /// <summary>
    /// There has been no charge for well past the usual gap.
    /// </summary>
    // A charge may run 0.6 of a cycle past its expected date before we treat it as stopped.
    public bool LooksInactive => (AsOf ?? DateTime.Today).Date >
        NextExpected.AddDays(Cadences.Days(Cadence) * 0.6);
}

/// <summary>
/// Picks out the money that goes out at a steady cadence — subscriptions and
/// regular bills — from transactions that were never tagged as one.
///
/// Deliberately conservative. A false positive here poisons the budget, so the
/// rules below would rather miss something than report a shopping habit as a bill.
/// </summary>
public static class RecurringDetector
{
    /// <summary>Charges needed before a repeat counts as a pattern.</summary>
    const int MinimumCharges = 3;

    /// <summary>Largest allowed relative swing of any gap from the median gap.</summary>
    const double IntervalTolerance = 0.4;

    /// <summary>
    /// Largest allowed swing from the median amount for the charges to still count
    /// as a fixed price rather than a variable bill.
    /// </summary>
    const double SteadyAmountTolerance = 0.15;

    /// <summary>Shortest cycle a variable bill may run on before we reject it as shopping.</summary>
    const double MinimumVariableCycleDays = 20;

    public static List<RecurringCharge> Scan(
        Db db,
        string scope = "Personal",
        int monthsBack = 40,
        DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        var from = now.AddMonths(-monthsBack);

        List<LedgerEntry> entries;
        // The end is one day past today so charges posted today are not cut off. Any read failure
        // yields no results rather than an exception.
        try { entries = db.GetLedgerEntries(from, now.AddDays(1), null); }
        catch { return []; }

        var charges = entries
            // The bank takes money out; anything coming in cannot be a cost.
            .Where(e => e.Amount < 0)
            // A refund or chargeback is not a price we will pay again.
            .Where(e => e.Kind is MoneyKind.Expense or MoneyKind.Savings)
            .Where(e => scope == "All" || e.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
            .Select(e =>
            {
                // When the merchant is blank, the description is grouped on instead.
                var raw = string.IsNullOrWhiteSpace(e.Merchant) ? e.Description : e.Merchant;
                return (Key: SubscriptionDetector.NormalizeMerchant(raw),
                        Name: raw,
                        e.Category,
                        Date: e.PostedAt.Date,
                        Amount: Math.Abs(e.Amount));
            })
            .Where(x => x.Key.Length >= 3)
            .GroupBy(x => x.Key);

        var found = new List<RecurringCharge>();

        foreach (var group in charges)
        {
            var seq = group.OrderBy(x => x.Date).ToList();
            if (seq.Count < MinimumCharges) continue;

            // A merchant can be coded several ways. Take the commonest.
            var category = seq
                .Where(s => !string.IsNullOrWhiteSpace(s.Category))
                .GroupBy(s => s.Category, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault() ?? "";

            // The label comes from the earliest charge, because the sequence is sorted by date.
            var candidate = Evaluate(seq[0].Name, group.Key, category,
                seq.Select(s => (s.Date, s.Amount)).ToList(), now);
            if (candidate is not null)
                found.Add(candidate);
        }

        // The soonest charge comes first, and the dearer one wins a tie.
        return found
            .OrderBy(c => c.NextExpected)
            .ThenByDescending(c => c.AnnualCost)
            .ToList();
    }

    /// <summary>
    /// Decide whether one merchant's charge history is a recurring pattern.
    /// Pure — no database, no clock — so it can be tested directly.
    /// </summary>
    internal static RecurringCharge? Evaluate(
        string merchant,
        string matchKey,
        string category,
        List<(DateTime Date, decimal Amount)> charges,
        DateTime today)
    {
        if (charges.Count < MinimumCharges) return null;

        // Scan already sorts, but other callers may pass charges in any order.
        charges = charges.OrderBy(c => c.Date).ToList();

        // Gaps between consecutive charges, in days.
        var gaps = new List<double>();
        for (var i = 1; i < charges.Count; i++)
            gaps.Add((charges[i].Date - charges[i - 1].Date).TotalDays);

        // Two charges on the same day are one payment split to two rows.
        if (gaps.Count == 0 || gaps.Any(g => g < 1)) return null;

        var ordered = gaps.OrderBy(g => g).ToList();
        // For an even count this takes the upper of the two middle gaps, not their mean: gaps 28,
        // 30, 31, 35 give 31.
        var medianGap = ordered[ordered.Count / 2];
        // Gaps this short are rejected before any cadence is picked.
        if (medianGap < 5) return null;

        // Every gap has to land near the median. Otherwise this is occasional spend,
        // however tidy the total coincidentally looks.
        var maxDeviation = gaps.Max(g => Math.Abs(g - medianGap) / medianGap);
        // With a 30-day median, every gap must fall between 18 and 42 days.
        if (maxDeviation > IntervalTolerance) return null;

        var cadence = SubscriptionDetector.CadenceFor(medianGap);
        if (cadence == Cadence.Irregular) return null;

        // ── Fixed vs variable ──────────────────────────────────────────
        var amounts = charges.Select(c => c.Amount).OrderBy(a => a).ToList();
        // Amounts are sorted ascending, so the first and last also serve as the low and high of
        // the range.
        var median = amounts[amounts.Count / 2];
        // This guards the division in the steadiness test against a zero median.
        if (median <= 0) return null;

        // With a 10.00 median, every charge must lie between 8.50 and 11.50 to count as a fixed
        // price.
        var steady = amounts.All(a =>
            Math.Abs((double)((a - median) / median)) <= SteadyAmountTolerance);

        var kind = steady ? RecurringKind.Subscription : RecurringKind.VariableBill;

        // A "variable bill" paid every day, week or fortnight is a food shop,
        // not something worth planning for. Real variable bills run on long cycles.
        if (!steady && Cadences.Days(cadence) < MinimumVariableCycleDays) return null;

        // MinimumCharges guarantees at least three charges here.
        var recent = charges.TakeLast(3).Select(c => c.Amount).ToList();
        // A variable bill follows its latest level: charges of 60, 75 and 90 give 75.
        var typical = steady ? median : Math.Round(recent.Average(), 2);
        var last = charges[^1].Date;

        // ── Confidence ─────────────────────────────────────────────────
        // More observations and steadier gaps mean a more likely hit. A subscription
        // is more certain than a variable bill because the amount settles it.
        var confidence =
            0.5 +
            Math.Min(charges.Count - 3, 6) * 0.05 +
            (1 - maxDeviation) * 0.2 -
            (steady ? 0 : 0.1);
        // The raw score can reach 1.0 (nine or more charges, no gap deviation, fixed price), so
        // the cap keeps it below certainty. The lowest that passes the filters is about 0.52.
        confidence = Math.Clamp(confidence, 0.0, 0.99);

        // Stamping the scan date makes LooksInactive judge against the day of the scan.
        return new RecurringCharge(
            Tidy(merchant), matchKey, kind, cadence,
            typical, amounts[0], amounts[^1],
            AnnualCost: Math.Round(typical * Cadences.PerYear(cadence), 2),
            category, charges[0].Date, last,
            NextExpected: Cadences.NextOnOrAfter(last, cadence, last.AddDays(1)),
            charges.Count, Math.Round(confidence, 2),
            AsOf: today.Date);
    }

    /// <summary>Card statements arrive as "NETFLIX.COM*NETFLIX" and "Tesco Express 3244".</summary>
    static string Tidy(string raw)
    {
        // Collapsing runs of whitespace keeps Split from yielding empty words, which would break
        // word[0].
        var squeezed = Regex.Replace(raw.Trim(), @"\s+", " ");
        if (squeezed.Length == 0) return "Unknown";

        // Keep acronyms and brand capitalisation; tame SHOUTED descriptors.
        return string.Join(" ", squeezed.Split(' ').Select(word =>
            word.Length <= 3 && word == word.ToUpperInvariant()
                ? word
                : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()));
    }
}
