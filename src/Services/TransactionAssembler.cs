using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
///     Joins the three kinds of evidence into one TransactionInstance per real
///     purchase — and nothing more is allowed to happen.
///
///     Every safety property of this build lives here, so the rules are
///     stated once:
///       * we cluster on CONFIRMED links only; suggestions are questions;
///       * we never merge (that has no undo), so no two evidence rows may
///         share a key;
///       * we never delete a document, even a "redundant" one — it is only
///         leaned on, and lean-on is free to reverse;
///       * we cluster the *record* (receipt ⇔ transaction, receipt ⇔ income);
///         which scope/category WON belongs to the later layers.
///
///     The table is rebuilt from scratch after every change, so its ids are
///     never identities — rebuilding cannot break a lean-on, because lean-ons
///     live on evidence keys and are re-read the same way.
/// </summary>
public static class TransactionAssembler
{
    /// <summary>The whole truth as it stands now.</summary>
    public static List<TransactionInstance> Build(Db db, string? scope = null)
    {
        var evidence = GatherEvidence(db);
        var confirmed = db.GetLinks("confirmed");

        var clusters = Cluster(evidence.Keys, confirmed);

        var built = new List<TransactionInstance>();
        foreach (var cluster in clusters)
        {
            // Links may name keys that are not evidence, such as transfers, payments or removed
            // rows; they still join clusters in Cluster but are dropped here.
            var parts = cluster.Where(evidence.ContainsKey).Select(key => evidence[key]).ToList();
            // A cluster made only of such keys yields no instance.
            if (parts.Count == 0) continue;

            var instance = Assemble(parts);
            // Scope is the assembled instance's, not that of any single part.
            if (scope is not null &&
                !instance.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
                continue;

            built.Add(instance);
        }

        // Newest first; rows with equal times keep cluster order.
        return built.OrderByDescending(i => i.At).ToList();
    }

    /// <summary>
    ///     Ledger rows that a lean-on claims as documents — the rows the user
    ///     may choose (with One Money) to show as that document rather than
    ///     bank wording.
    ///
    ///     "Claims as a document" = the row has a confirmed partner in a
    ///     DOCUMENT cluster; that partner is exactly the anchor One Money
    ///     displays. A transfer's ledger row (alone in its cluster) and a row
    ///     joined to another bank row are not claims — they are statements of
    ///     the same fact with nothing to swap in.
    /// </summary>
    public static HashSet<string> RedundantKeys(Db db)
    {
        var redundant = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var confirmed = db.GetLinks("confirmed");
        if (confirmed.Count == 0) return redundant;

        var origins = OriginsFor(db, confirmed);
        foreach (var cluster in Cluster(origins.Keys, confirmed))
        {
            // A confirmed link can name a row that no longer exists; such keys still take part
            // here because OriginsFor reads only the links.
            if (cluster.Count < 2) continue; // alone → the row is the whole truth

            // The same ranking displays use, so the flag can never
            // disagree with what One Money actually shows.
            var anchor = cluster
                .OrderByDescending(key => EvidenceOrigins.Rank(origins.GetValueOrDefault(key, EvidenceOrigin.Scan)))
                .ThenBy(key => key, StringComparer.OrdinalIgnoreCase)
                .First();

            foreach (var key in cluster)
                if (!key.Equals(anchor, StringComparison.OrdinalIgnoreCase)) redundant.Add(key);
        }

        return redundant;
    }

    /// <summary>
    ///     Persists the assembled view as the rows One Money reads. Returns
    ///     the number written. Call after any confirm / refuse / lean.
    /// </summary>
    public static int Record(Db db)
    {
        // Build with no scope writes every instance, so the stored table is never limited to one
        // scope.
        var rows = Build(db).Select(instance => (
            instance.Key,
            instance.Scope,
            instance.At,
            instance.Amount,
            instance.Title,
            instance.Category,
            instance.EvidenceCount,
            // The distinct origins of the parts, kept for inspection.
            Evidence: string.Join("+", instance.Evidence.Select(e => e.Origin.ToString()).Distinct())));
        return db.ReplaceTransactionInstances(rows);
    }

    // ---- gathering -------------------------------------------------------

    /// <summary>
    ///     Every real purchase the app knows about, under one key each.
    ///     Subscriptions are deliberately not here: they are promises, and
    ///     counting them as something that happened would make One Money lie.
    /// </summary>
    static Dictionary<string, TransactionEvidence> GatherEvidence(Db db)
    {
        var evidence = new Dictionary<string, TransactionEvidence>(StringComparer.OrdinalIgnoreCase);

        foreach (var receipt in db.GetReceipts())
        {
            var key = $"Receipt:{receipt.Id}";
            evidence[key] = new TransactionEvidence(
                "Receipt", receipt.Id,
                EvidenceOrigin.Scan,
                Title: receipt.Store,
                At: receipt.PurchasedAt,
                Amount: -Math.Abs(receipt.Total),
                IsCanonical: true)
            {
                Record = receipt,
                ImagePath = receipt.ImagePath,
                RawText = receipt.RawText,
                Detail = receipt.PaymentDisplay == "—" ? "" : receipt.PaymentDisplay,
            };
        }

        foreach (var income in db.GetIncomes())
        {
            var key = $"Income:{income.Id}";
            evidence[key] = new TransactionEvidence(
                "Income", income.Id,
                EvidenceOrigin.Scan,
                Title: income.Source,
                At: income.ReceivedAt,
                Amount: Math.Abs(income.Net),
                IsCanonical: true)
            {
                Record = income,
                ImagePath = income.ImagePath,
                RawText = income.RawText,
                Detail = income.DocType,
            };
        }

        var accounts = db.GetAccountsById(includeClosed: true);
        // The statements, for finding the file a bank line came from. One
        // pass instead of a lookup per row.
        var statements = db.GetStatements().ToDictionary(s => s.Id);
        foreach (var entry in db.GetLedgerEntries())
        {
            var origin = EvidenceOrigins.ForLedgerSource(entry.SourceKind);
            // Archived accounts are included so old rows still show their account name.
            var account = entry.AccountId is { } id && accounts.TryGetValue(id, out var found) ? found : null;

            // The statement a BANK line belongs to, so its detail can show the
            // file it came from.
            var statement = origin == EvidenceOrigin.Statement && entry.SourceId is { } sid && statements.TryGetValue(sid, out var found2)
                ? found2
                : null;

            var key = $"Ledger:{entry.Id}";
            evidence[key] = new TransactionEvidence(
                "Ledger", entry.Id,
                origin,
                Title: string.IsNullOrWhiteSpace(entry.Merchant) ? entry.Description : entry.Merchant,
                At: entry.PostedAt,
                Amount: entry.Amount,               // already signed
                IsCanonical: true)
            {
                Record = entry,
                // A row that came from a statement reuses that statement's
                // file (it is the same page).
                ImagePath = statement?.ImagePath,
                RawText = statement?.RawText,
                // Account, card digits, the statement it came from, and
                // whether the payment is still pending.
                Detail = string.Join(" · ",
                    new[]
                    {
                        account?.Name ?? "",
                        account?.Last4 is { } last4 ? $"•••• {last4}" : "",
                        statement is null ? "" : $"{statement.Institution}, {statement.PeriodDisplay}",
                        entry.IsPending ? "still settling" : "",
                    }.Where(s => s.Length > 0)),
            };
        }

        return evidence;
    }

    /// <summary>
    ///     The origin of every key the links mention: documents rank as scans,
    ///     ledger rows by where they came from.
    /// </summary>
    static Dictionary<string, EvidenceOrigin> OriginsFor(Db db, IReadOnlyList<DocumentLink> links)
    {
        var origins = new Dictionary<string, EvidenceOrigin>(StringComparer.OrdinalIgnoreCase);
        var ledgerIds = new HashSet<long>();

        foreach (var link in links)
        {
            foreach (var (kind, id) in new[] { (link.LeftKind, link.LeftId), (link.RightKind, link.RightId) })
            {
                // Ledger keys get their origin from the ledger table in one pass below; a linked
                // ledger id no longer present there is left out of origins and ranks as a scan.
                if (kind == "Ledger") ledgerIds.Add(id);
                else origins[$"{kind}:{id}"] = EvidenceOrigin.Scan;
            }
        }

        // A ledger row ranks by its source; ForLedgerSource is the single
        // mapping.
        if (ledgerIds.Count > 0)
            foreach (var entry in db.GetLedgerEntries())
                if (ledgerIds.Contains(entry.Id))
                    origins[$"Ledger:{entry.Id}"] =
                        EvidenceOrigins.ForLedgerSource(entry.SourceKind);

        return origins;
    }

    // ---- clustering ------------------------------------------------------

    /// <summary>
    ///     Union-find over the keys, unioning only confirmed links. A key no
    ///     link mentions is its own cluster — alone — which is what makes
    ///     "never merge" true for everything the user has not confirmed.
    /// </summary>
    static List<List<string>> Cluster(IEnumerable<string> keys, IReadOnlyList<DocumentLink> confirmed)
    {
        var parent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string Find(string key)
        {
            // Keys first seen in a link are added on demand, so a link to an unknown key does not
            // throw.
            if (!parent.ContainsKey(key)) parent[key] = key;
            var root = key;
            while (!parent[root].Equals(root, StringComparison.OrdinalIgnoreCase)) root = parent[root];
            // Path compression, so a heavily-leaned-on cluster stays flat.
            var node = key;
            while (!node.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                var next = parent[node];
                parent[node] = root;
                node = next;
            }
            return root;
        }

        // Seeding every key first makes an unlinked key its own one-member cluster.
        foreach (var key in keys) Find(key);

        foreach (var link in confirmed)
        {
            var leftRoot = Find($"{link.LeftKind}:{link.LeftId}");
            var rightRoot = Find($"{link.RightKind}:{link.RightId}");
            // The right root is hung under the left; the comparison stops a link within one
            // cluster from making a root its own parent in a loop.
            if (!leftRoot.Equals(rightRoot, StringComparison.OrdinalIgnoreCase))
                parent[rightRoot] = leftRoot;
        }

        var clusters = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // ToList copies the keys because Find rewrites parent values during the walk.
        foreach (var key in parent.Keys.ToList())
        {
            var root = Find(key);
            if (!clusters.TryGetValue(root, out var members)) clusters[root] = members = new List<string>();
            members.Add(key);
        }

        return clusters.Values.ToList();
    }

    // ---- assembling ------------------------------------------------------

    /// <summary>
    ///     Orders the parts by rank, names the highest-ranked one canonical,
    ///     and takes the most precise time from WHICHEVER part has it, not
    ///     from the winner alone.
    /// </summary>
    static TransactionInstance Assemble(List<TransactionEvidence> parts)
    {
        // Kind and Id break ties within a rank, so the canonical part is the same on every rebuild
        // regardless of the order the keys came out of the clusters.
        var ordered = parts
            .OrderByDescending(e => EvidenceOrigins.Rank(e.Origin))
            .ThenBy(e => e.Kind, StringComparer.Ordinal)
            .ThenBy(e => e.Id)
            .Select((e, rank) => e with { IsCanonical = rank == 0 })
            .ToList();

        var canonical = ordered[0];

        // A bank statement at midnight must not displace a part that knows
        // the time: take the first part that actually carries a time.
        var timed = ordered.FirstOrDefault(e => e.At.TimeOfDay != TimeSpan.Zero);

        // The scanned document, when there is one, names the purchase.
        var purchase = ordered.FirstOrDefault(e => e.Origin == EvidenceOrigin.Scan) ?? canonical;

        // Scope falls back from the canonical part to the scanned document to "Personal", so an
        // instance never has a null scope and the filter in Build can always compare it.
        var scope = ScopeOf(canonical) ?? ScopeOf(purchase) ?? "Personal";
        var category = ordered.Select(CategoryOf).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? "";

        return new TransactionInstance
        {
            Evidence = ordered,
            Scope = scope,
            At = (timed ?? canonical).At,
            Amount = canonical.Amount,
            Title = purchase.Title,
            Category = category,
            Breakdown = Split(ordered, canonical.Amount, scope, category),
        };
    }

    /// <summary>
    ///     Who gets what.
    ///
    ///     Money spent in one scope belongs to that scope. Money spent in
    ///     several is shared out proportionally to the LINE items — so a
    ///     charge that is mostly groceries lands roughly where the
    ///     groceries were, without the app deciding either way.
    /// </summary>
    static IReadOnlyList<ScopeShare> Split(List<TransactionEvidence> evidence, decimal amount,
        string scope, string category)
    {
        var whole = new[] { new ScopeShare(scope, category, amount) };

        // Only one part carries line items, in practice a receipt.
        var itemised = evidence.Select(e => e.Record).OfType<Receipt>()
            .FirstOrDefault(r => r.Items.Count > 0);
        if (itemised is null) return whole;

        // Zero lines are dropped and the rest taken as absolute values, so refunds or discounts
        // inside a receipt add to the weights rather than reduce them; a blank line scope falls
        // back to the receipt's, a blank category to the assembled one.
        var lines = itemised.Items
            .Where(i => i.LineTotal != 0)
            .Select(i => (Scope: string.IsNullOrWhiteSpace(i.Scope) ? itemised.Scope : i.Scope,
                          Category: string.IsNullOrWhiteSpace(i.Category) ? category : i.Category,
                          Amount: Math.Abs(i.LineTotal)))
            .ToList();
        var lineTotal = lines.Sum(l => l.Amount);
        // Every line was zero after filtering, so there is nothing to divide by; the whole amount
        // stays with the assembled scope and category.
        if (lineTotal == 0) return whole;

        // A single scope and category needs no proportion, so the full amount goes there with no
        // rounding at all.
        if (lines.Select(l => l.Scope).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            && lines.Select(l => l.Category).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
            return new[] { new ScopeShare(lines[0].Scope, lines[0].Category, amount) };

        // Groups are ordered largest first, so the remainder-taking last share is the smallest
        // group and its rounding error is the smallest relative to its size.
        var groups = lines
            .GroupBy(l => (l.Scope, l.Category))
            .Select(g => (g.Key.Scope, g.Key.Category, Amount: g.Sum(l => l.Amount)))
            .OrderByDescending(g => g.Amount)
            .ToList();

        // Proportional, with the last share taking the rounding remainder so
        // the pieces always sum to the amount.
        var shares = new List<ScopeShare>();
        var allocated = 0m;
        for (var i = 0; i < groups.Count; i++)
        {
            // The last group takes amount minus what was already allocated, so rounding drift
            // lands there and the shares sum exactly to amount. Example: amount -10.00 over groups
            // 1/3 each gives -3.33, -3.33, then -3.34.
            var share = i == groups.Count - 1
                ? amount - allocated
                : Math.Round(amount * groups[i].Amount / lineTotal, 2, MidpointRounding.AwayFromZero);
            allocated += share;
            shares.Add(new ScopeShare(groups[i].Scope, groups[i].Category, share));
        }
        return shares;
    }

    /// <summary>
    ///     The scope decisions the assembler has already made, keyed by
    ///     ledger row id, for ledger listings to apply without knowing a thing
    ///     about assemblies.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///     Everything here is recomputed from what truth already says, using
    ///     the same rule the dashboard uses, so the two cannot drift apart —
    ///     and when no link is confirmed there is nothing to look up at all
    ///     and this returns empty.
    ///     </para>
    ///     <para>
    ///     Single-scope assemblies are deliberately absent: splitting them
    ///     says no more than the row's own scope.
    ///     </para>
    /// </remarks>
    public static Dictionary<long, IReadOnlyList<ScopeShare>> SplitLedgerRows(Db db)
    {
        var splits = new Dictionary<long, IReadOnlyList<ScopeShare>>();
        // With no confirmed link every cluster has one part, so no instance can carry line items
        // from a second record; the early return skips a full rebuild.
        if (db.GetLinks("confirmed").Count == 0) return splits;

        // scope: null — the assemblies that count in ANY scope, which is what
        // every scope's ledger listing wants to be able to consult.
        foreach (var instance in Build(db))
        {
            if (!instance.IsSplitAcrossScopes) continue;

            // The ledger row is the money-carrying part; its receipt, when it
            // has one, is a repaint of the same figure.
            if (instance.Canonical.Record is not LedgerEntry entry) continue;

            splits[entry.Id] = instance.Breakdown;
        }
        return splits;
    }

    static string? ScopeOf(TransactionEvidence evidence) => evidence.Record switch
    {
        Receipt r => r.Scope,
        Income i => i.Scope,
        LedgerEntry l => l.Scope,
        _ => null,
    };

    static string CategoryOf(TransactionEvidence evidence) => evidence.Record switch
    {
        LedgerEntry l => l.Category,
        Receipt r => string.IsNullOrWhiteSpace(r.Category) ? r.Items.FirstOrDefault()?.Category ?? "" : r.Category,
        _ => "",
    };
}
