using System.Text.RegularExpressions;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Finds documents that are probably the same transaction, so the household sees ONE entry: a receipt
/// that declared its credit-card last four and a card charge that's nearly the same amount a few seconds
/// later, an email confirming an order and the charge that followed, two copies of the same purchase.
/// De-double-counting is the single most valuable thing this app does for someone who buys a bundle of
/// different things across a couple of weeks and spends hours trying to reconstruct what they actually
/// spent.
///
/// Nothing is auto-merged. Every pair is SCORED (amount agreement, time gap, name overlap, card
/// agreement), the original numbers and both sides' receipts are kept, and the result is a proposal in
/// the Review page someone confirms or rejects. A wrong merge would silently lose a real purchase; a
/// wrong skip just leaves a pair there for a person to look at. Errors only go one way.
///
/// Evidence clusters stop duplicate scans laundering money through a third spelling. A receipt, a
/// matching card charge, and another copy of the receipt may each score high pairwise, but the middle
/// row must not become a bridge for all three. Once two evidence records sit in one cluster, another
/// same-origin record may not join it.
/// </summary>
public static class TransactionMatcher
{
    private static readonly Regex NoiseWords = new(
        @"\b(purchase|pos|debit|credit|card|payment|pmt|sale|transaction|xx+\d*|ach|recurring|online|store|merchant|llc|inc|co|corp|the|of|and)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex TrailingNoise = new(@"([#*]\s*\d+|\b\d{4,}\b|\b[A-Z]{2}\b\s*$)",
        RegexOptions.Compiled);

    private sealed class EvidenceClusters
    {
        private readonly bool _allowDuplicateScans;
        private readonly Dictionary<string, string> _parent = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<EvidenceOrigin>> _origins = new(StringComparer.OrdinalIgnoreCase);

        public EvidenceClusters(bool allowDuplicateScans)
        {
            _allowDuplicateScans = allowDuplicateScans;
        }

        public void Add(string key, EvidenceOrigin? origin)
        {
            // A repeated key keeps its first origin. A later Add with a different origin is
            // ignored.
            if (_parent.ContainsKey(key)) return;
            _parent[key] = key;
            _origins[key] = origin is { } o ? [o] : [];
        }

        public bool Merge(string a, string b)
        {
            // A key seen only in a decided link, with no loaded document behind it, joins with no
            // origin, so it can never block a merge.
            Add(a, null);
            Add(b, null);
            var rootA = Find(a);
            var rootB = Find(b);
            // Two keys already in one cluster are not merged again and report false, so a
            // candidate that adds nothing new is never accepted as a proposal.
            if (rootA.Equals(rootB, StringComparison.OrdinalIgnoreCase)) return false;

            var origins = _origins[rootA];
            var other = _origins[rootB];
            // Refuses the merge when both clusters already hold the same origin, so one cluster
            // never gains two records of one origin. Scans are the one exception, and only when
            // duplicate scans are enabled.
            foreach (var origin in origins)
                if (other.Contains(origin) && (origin != EvidenceOrigin.Scan || !_allowDuplicateScans))
                    return false;

            // The origins set follows the root: the surviving root absorbs the other set, and the
            // absorbed root's entry is dropped so no stale set lingers.
            _parent[rootB] = rootA;
            origins.UnionWith(other);
            _origins.Remove(rootB);
            return true;
        }

        /// <summary>
        /// Path compression: after the root is found, every key on the walked path is pointed
        /// straight at it, so later lookups are short.
        /// </summary>
        private string Find(string key)
        {
            var root = key;
            while (!_parent[root].Equals(root, StringComparison.OrdinalIgnoreCase))
                root = _parent[root];

            while (!key.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                var next = _parent[key];
                _parent[key] = root;
                key = next;
            }

            return root;
        }
    }

    /// <summary>
    /// Load everything worth matching — both signs, under the matcher's own name-exclusion list.
    /// Receipts and incomes are already positive; ledger debits are magnitudes.
    /// </summary>
    public static List<MatchDoc> Gather(Db db, MatchingSettings settings)
    {
        var docs = new List<MatchDoc>();

        // Receipts are gathered when either receipt matching or duplicate-scan matching is on,
        // because duplicate scans pair receipt with receipt.
        if (settings.MatchReceipts || settings.MatchDuplicateScans)
            foreach (var r in db.GetReceipts())
                if (settings.AllowsEntity(r.Store))
                    docs.Add(new MatchDoc("Receipt", r.Id, r.Store, r.PurchasedAt, Math.Abs(r.Total),
                        false, r.Scope, r.CardLast4, HasClock(r.PurchasedAt)));

        if (settings.MatchIncome)
            foreach (var i in db.GetIncomes())
                if (settings.AllowsEntity(i.Source))
                    docs.Add(new MatchDoc("Income", i.Id, i.Source, i.ReceivedAt, Math.Abs(i.Net),
                        true, i.Scope, null, HasClock(i.ReceivedAt)));

        var accounts = db.GetAccountsById(includeClosed: true);
        foreach (var d in db.GetLedgerEntries())
        {
            var name = string.IsNullOrWhiteSpace(d.Merchant) ? d.Description : d.Merchant;
            if (!settings.AllowsEntity(name)) continue;
            // A ledger row's card comes from its account, hidden accounts included, so a hidden
            // card still contradicts a different card.
            var last4 = d.AccountId is { } aid && accounts.TryGetValue(aid, out var account) ? account.Last4 : null;
            // A ledger row's direction comes from its signed amount before taking the magnitude,
            // so positive means money in.
            docs.Add(new MatchDoc("Ledger", d.Id, name, d.PostedAt, Math.Abs(d.Amount), d.Amount > 0,
                       d.Scope, last4, HasClock(d.PostedAt))
                     { Origin = EvidenceOrigins.ForLedgerSource(d.SourceKind) });
        }

        return docs;
    }

    /// <summary>Does this record carry a clock time, or just a date? Midnight is "just a date".</summary>
    private static bool HasClock(DateTime at) => at.TimeOfDay != TimeSpan.Zero;

    /// <summary>
    /// Score every candidate pair and return proposals worth showing. Pure — no database involved, so
    /// it can be property-tested. A pair scores only if amount, time and direction all allow it:
    ///   - direction: a debit never pairs with a credit;
    ///   - scope: a family meal never becomes half a business deduction;
    ///   - amount: equal, or within the looser of the configured tolerance OR the tip allowance;
    ///   - time: within the configured window — whole days when one record has no clock, because the
    ///     daily ledger only knows the day and someone CAN date a receipt by hand.
    /// </summary>
    public static List<DocumentLink> FindPairs(IReadOnlyList<MatchDoc> docs, MatchingSettings settings,
        IReadOnlyList<DocumentLink>? decided = null)
    {
        // Cluster store: origins ride along so a duplicate scan can't merge into another evidence record.
        var clusters = new EvidenceClusters(settings.MatchDuplicateScans);
        // Every document must be registered with its origin before the decided links are replayed.
        // Otherwise Merge would add it with no origin and the same-origin rule could not see it.
        foreach (var d in docs) clusters.Add(d.Key, d.Origin);
        // IDs are only unique within one side. Matching by ID across kinds can merge a rejected
        // ledger/receipt row against an unrelated income row and silently remove a real candidate.
        var rejectedPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var link in decided ?? [])
        {
            var left = $"{link.LeftKind}:{link.LeftId}";
            var right = $"{link.RightKind}:{link.RightId}";
            // Confirmed links are merged first, so a new candidate cannot join a cluster that
            // already holds its origin. Rejected links only suppress that exact pair.
            if (link.IsConfirmed) clusters.Merge(left, right);
            else rejectedPairs.Add(PairKey(left, right));
        }

        var proposals = new List<DocumentLink>();
        for (var i = 0; i < docs.Count; i++)
            for (var j = i + 1; j < docs.Count; j++)
            {
                // Pairing is quadratic: 1,000 documents mean 499,500 Score calls.
                if (rejectedPairs.Contains(PairKey(docs[i].Key, docs[j].Key))) continue;
                var scored = Score(docs[i], docs[j], settings);
                if (scored is not null) proposals.Add(scored);
            }

        // Best first, and stable, so the same database always suggests the same grouping.
        var ordered = proposals.OrderByDescending(c => c.Score).ThenBy(c => c.LeftId).ThenBy(c => c.RightId);

        var accepted = new List<DocumentLink>();
        // Greedy in score order. A lower-scoring pair that would bridge two clusters holding the
        // same origin is dropped, and so is a pair already in one cluster.
        foreach (var candidate in ordered)
        {
            if (clusters.Merge($"{candidate.LeftKind}:{candidate.LeftId}",
                               $"{candidate.RightKind}:{candidate.RightId}"))
                accepted.Add(candidate);
        }
        return accepted;
    }

    private static string PairKey(string a, string b)
    {
        // Orders the two keys so one pair always gives one key in either order: "Receipt:5" and
        // "Ledger:9" give "Ledger:9|Receipt:5" both ways.
        return string.CompareOrdinal(a, b) <= 0 ? $"{a}|{b}" : $"{b}|{a}";
    }

    /// <summary>Score one pair, or return null if it can't be a duplicate at all. Exposed for tests.</summary>
    internal static DocumentLink? Score(MatchDoc a, MatchDoc b, MatchingSettings settings)
    {
        // Duplicate scans are evidence candidates when deliberately enabled; everything else is
        // same-origin corroboration, not a pair to propose.
        if (a.Origin == b.Origin)
            if (!(a.Origin == EvidenceOrigin.Scan && a.Kind == "Receipt" && b.Kind == "Receipt"
                  && settings.MatchDuplicateScans))
                return null;
        // With receipt matching off, receipts are here only for duplicate scans: receipt with receipt.
        if (!settings.MatchReceipts && (a.Kind == "Receipt") != (b.Kind == "Receipt")) return null;
        // Scope comparison ignores case, so "Family" and "family" are one scope.
        if (!a.Scope.Equals(b.Scope, StringComparison.OrdinalIgnoreCase)) return null;
        if (a.IsMoneyIn != b.IsMoneyIn) return null;

        // Same account, contradictory: a charge on the Freedom card is not a receipt for an AMEX one.
        // A record with NO declared account is not contradicting anything. Treating "no account" as a
        // card number stopped income from ever pairing with a ledger row.
        if (!string.IsNullOrWhiteSpace(a.CardLast4) && !string.IsNullOrWhiteSpace(b.CardLast4)
            && !a.CardLast4.Equals(b.CardLast4, StringComparison.OrdinalIgnoreCase))
            return null;

        var (amountOk, amountWhy, amountScore) = CompareAmounts(a.Amount, b.Amount, settings);
        if (!amountOk) return null;

        var (timeOk, seconds, timeWhy, timeScore) = CompareTimes(a, b, settings);
        if (!timeOk) return null;

        var (nameScore, nameWhy) = CompareNames(a.Entity, b.Entity);

        var cardScore = 0.0;
        string? cardWhy = null;
        if (!string.IsNullOrWhiteSpace(a.CardLast4) && a.CardLast4 == b.CardLast4)
        {
            cardScore = 0.15;
            cardWhy = $"both on the card ending {a.CardLast4}";
        }

        var total = Math.Clamp(amountScore + timeScore + nameScore + cardScore, 0, 1);
        if (total < settings.MinimumScore) return null;

        // The left side is the lower-ranked origin. When both ranks are equal, the lower Id goes
        // left, so left and right do not depend on input order.
        var rankCmp = EvidenceOrigins.Rank(a.Origin) - EvidenceOrigins.Rank(b.Origin);
        var (left, right) = rankCmp != 0 ? (rankCmp < 0 ? (a, b) : (b, a))
            : a.Id <= b.Id ? (a, b) : (b, a);

        // Joins the non-empty reasons and capitalises the first letter: "both are $4.00; same day"
        // becomes "Both are $4.00; same day.". With no reasons the result is an empty string.
        var reason = string.Join("; ", new[] { amountWhy, timeWhy, nameWhy, cardWhy }
            .Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } joined
            ? char.ToUpperInvariant(joined[0]) + joined[1..] + "."
            : "";

        return new DocumentLink
        {
            LeftKind = left.Kind, LeftId = left.Id,
            RightKind = right.Kind, RightId = right.Id,
            Status = "proposed", Score = Math.Round(total, 3), Reason = reason,
            SecondsApart = seconds, AmountDelta = Math.Abs(a.Amount - b.Amount),
            DetectedAt = DateTime.Now,
        };
    }

    // Symmetric: AmountDelta and TipAllowance bound |a-b|, so neither operand order may reject a valid
    // pair or invent a different explanation.
    private static (bool Ok, string Why, double Score) CompareAmounts(decimal a, decimal b, MatchingSettings settings)
    {
        var delta = Math.Abs(a - b);
        if (delta == 0) return (true, $"both are {a:C}", 0.50);

        // The tip allowance scales with the larger amount, so swapping the operands gives the same
        // bound. With $40.00 and $46.00 at 0.20, the bound is max(tolerance, $9.20), which accepts
        // the $6.00 gap.
        var bound = Math.Max(a, b);
        // The looser of the fixed tolerance and the tip allowance — a 5% tip is normal, a 25% "tip"
        // is a different purchase.
        var tolerance = Math.Max(settings.AmountTolerance, bound * (decimal)settings.TipAllowance);
        if (delta > tolerance) return (false, "", 0);

        // A tip is the only way an off amount is still a duplicate.
        var why = $"{a:C} against {b:C}, {delta:C} apart — consistent with a tip";
        return (true, why, 0.32);
    }

    private static (bool Ok, int Seconds, string Why, double Score) CompareTimes(
        MatchDoc a, MatchDoc b, MatchingSettings settings)
    {
        var gap = (a.At - b.At).Duration();

        // If EITHER side is only a date, measure in days. The daily ledger ALWAYS resolves to
        // midnight, so the normal receipt-vs-statement match is exactly this case.
        if (!a.HasTime || !b.HasTime)
        {
            // The three-day limit applies whatever the configured window is.
            if (gap > TimeSpan.FromDays(3)) return (false, 0, "", 0);
            // Rounded days: a 36-hour gap counts as 2 days, and anything under 12 hours counts as
            // the same day.
            var days = (int)Math.Round(gap.TotalDays);
            var when = days == 0
                ? "same day, and one of them gives no time of day"
                : $"{days} day(s) apart, and one of them gives no time of day";
            return (true, (int)gap.TotalSeconds, when, days == 0 ? 0.20 : 0.12);
        }

        if (gap > settings.Window) return (false, 0, "", 0);

        var seconds = (int)Math.Round(gap.TotalSeconds);
        // Proximity runs from 1 at zero gap down to 0 at the window's edge, so the time score
        // spans 0.15 to 0.35. For example, 30 s in a 120 s window gives 0.15 + 0.75 × 0.20 = 0.30.
        var proximity = 1.0 - gap.TotalSeconds / settings.Window.TotalSeconds;
        var score = 0.15 + proximity * 0.20;

        var word = seconds switch
        {
            0 => "at the same second",
            1 => "1 second apart",
            < 60 => $"{seconds} seconds apart",
            < 120 => "about a minute apart",
            _ => $"about {seconds / 60} minutes apart",
        };
        return (true, seconds, word, score);
    }

    /// <summary>
    /// Name overlap, ignoring the words that say nothing about WHERE ("PURCHASE", "DEBIT", state codes,
    /// store numbers). Two scans of the same gas station must count as agreement; two different
    /// restaurants sharing a suffix must not. Conservative both ways: disagreement costs a little score,
    /// it does not disqualify — merchant names are mangled by card processors and receipts alike.
    /// </summary>
    internal static (double Score, string Why) CompareNames(string a, string b)
    {
        var wordsA = Words(a);
        var wordsB = Words(b);
        // If either name is only noise, the pair still scores on amount and time. The name only
        // adds no score.
        if (wordsA.Count == 0 || wordsB.Count == 0)
            return (0, $"“{a}” and “{b}” don't obviously match — worth a look");

        var shared = wordsA.Intersect(wordsB, StringComparer.OrdinalIgnoreCase).ToList();
        if (shared.Count == 0)
        {
            // One name may simply be the longer form of the other. Say that out loud rather than
            // treating it as empty agreement.
            var na = MatchingSettings.Normalize(a);
            var nb = MatchingSettings.Normalize(b);
            // Four shared normalised leading characters count as weak agreement (0.12), below the
            // 0.10 floor plus any word overlap.
            if (CommonPrefix(na, nb) >= 4) return (0.12, $"“{a}” and “{b}” start the same way");
            return (0, $"“{a}” and “{b}” don't obviously match — worth a look");
        }

        // Dividing by the shorter list means a short name fully contained in a longer one scores
        // full overlap: 2 of 2 words gives 0.10 + 0.15 = 0.25.
        var overlap = (double)shared.Count / Math.Min(wordsA.Count, wordsB.Count);
        return (0.10 + overlap * 0.15,
            "both name " + string.Join(" ", shared.Take(3)));
    }

    private static int CommonPrefix(string a, string b)
    {
        var i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
        return i;
    }

    private static List<string> Words(string name)
    {
        var upper = name.ToUpperInvariant();
        // Trailing noise is stripped first, on uppercased text, so its two-capital state-code
        // pattern sees uppercase letters before the noise words are removed.
        upper = TrailingNoise.Replace(upper, " ");
        upper = NoiseWords.Replace(upper, " ");
        // Merchants don't read as words. Keep 3+ letter runs, because two-letter tokens such as state
        // codes are geography rather than agreement.
        return Regex.Matches(upper, @"[A-Z]{3,}")
            .Select(m => m.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Gather, score, and record. The scheduled entry point.</summary>
    public static MatchRun Run(Db db, MatchingSettings? settings = null)
    {
        settings ??= MatchingSettings.Load(db);
        var docs = Gather(db, settings);
        var existing = db.GetLinks();
        // Only decided links (confirmed or rejected) steer the clustering. Proposed links are
        // re-scored from scratch every run.
        var proposals = FindPairs(docs, settings, existing.Where(l => !l.IsProposed).ToList());

        var newPairs = 0;
        var stillWaiting = 0;
        foreach (var link in proposals)
        {
            var known = existing.Any(e => e.LeftKind == link.LeftKind && e.LeftId == link.LeftId
                                       && e.RightKind == link.RightKind && e.RightId == link.RightId);
            // Every proposal is written back, including ones already known. The count only sets
            // the message.
            db.ProposeLink(link);
            if (known) stillWaiting++; else newPairs++;
        }

        var message = newPairs == 0
            ? stillWaiting == 0
                ? "Nothing new — no documents within " + settings.WindowDisplay + " of each other matched up."
                : $"Nothing new. {stillWaiting} pair(s) were already waiting for you."
            : $"Found {newPairs} new pair(s) to check" + (stillWaiting > 0 ? $", plus {stillWaiting} already waiting." : ".");

        return new MatchRun(newPairs, stillWaiting, docs.Count, message);
    }
}
