using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services.Banking;

/// <summary>
/// Turns a bank's transactions into the ledger. Re-syncs are idempotent per transaction
/// via the entry's <c>SourceRef</c> and never overwrite a categorisation the user has set by hand.
/// </summary>
public sealed class BankSyncService
{
    /// <summary>Pages per import pass. A first sync reads the whole of the bank's history,
    /// which a month-wide window outgrows easily — so the loop keeps asking this often.</summary>
    private const int MaxPages = 60;

    private readonly Db _db;

    /// <summary>How many pages to read before handing back. A waiting screen leaves
    /// somebody holding their phone, so the work goes in smaller lumps and the count of
    /// transactions ticks along.</summary>
    public int MaxImportPages { get; init; } = MaxPages;

    public BankSyncService(Db db) => _db = db;

    /// <summary>The reference a provider's transaction is stored under.</summary>
    public static string SourceRefFor(string provider, string transactionId)
        => provider + ":" + transactionId;

    public const string PlaidProvider = "plaid";

    /// <summary>Imports one page into the ledger.</summary>
    public async Task<BankSyncResult> ImportServerItemAsync(
        ServerBankItem item, ServerBankProvider provider,
        IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        int inserted = 0, updated = 0, deleted = 0, accountsTouched = 0;
        int pages = 0;
        bool more = false, stillArriving = false;
        DateTime? earliest = null;
        BankProviderException? failure = null;

        // Each pass reads at most MaxImportPages pages. A caller that lowers it gets smaller lumps
        // and relies on More to ask again.
        for (int page = 0; page < MaxImportPages; page++)
        {
            cancel.ThrowIfCancellationRequested();

            progress?.Report(inserted == 0
                ? $"Fetching transactions from {item.Institution}…"
                : $"Fetching transactions from {item.Institution} — {inserted} so far…");

            TransactionPage tp;
            try
            {
                tp = await provider.SyncTransactionsAsync(item.AsItem, null, cancel);
            }
            catch (BankProviderException ex)
            {
                // Keep what already arrived rather than throwing it away: a bank that
                // falters half way through still hands over half a history.
                failure = ex;
                break;
            }

            pages++;
            // The provider may still be preparing older history; that is not the same as HasMore.
            stillArriving = tp.ProviderStillLoading;

            // Each page is written to the ledger before the next is fetched, so a later failure or
            // cancellation leaves earlier pages in place.
            var counts = ApplyServerPage(item, tp, ref earliest);
            inserted += counts.inserted;
            updated += counts.updated;
            deleted += counts.deleted;
            // This takes the largest count rather than the sum, because every page links the same
            // item's accounts again and adding would count them once per page.
            accountsTouched = Math.Max(accountsTouched, counts.accounts);

            if (!tp.HasMore) break;
            // This is true only when the page budget ran out while the bank still reported
            // HasMore. With MaxImportPages at 60, that is page index 59. A page with HasMore false
            // breaks first and leaves it false.
            more = page == MaxImportPages - 1;
        }

        if (inserted + updated + deleted > 0)
        {
            // This runs only when the ledger changed. An exception from it is swallowed, so it
            // never fails an import that has already written entries.
            try { TransactionAssembler.Record(_db); } catch { }
        }

        // Re-sort only what was just added or rewritten, from two weeks before the earliest of those.
        int categorised = 0;
        if (inserted + updated > 0)
        {
            progress?.Report("Working out what each transaction is…");
            // Every added or modified transaction sets earliest, so it is non-null here. If the
            // earliest was posted on the 20th, entries from the 6th onward are reclassified.
            categorised = _db.ReclassifyLedger(earliest?.AddDays(-14));
        }

        return new BankSyncResult(inserted, updated, deleted, accountsTouched, categorised,
            DescribeImport(item.Institution, inserted, updated, deleted,
                more, stillArriving, failure))
        {
            Pages = pages,
            More = more,
            StillArriving = stillArriving,
            Failure = failure,
        };
    }

    /// <summary>Says what an import actually found.</summary>
    internal static string DescribeImport(string institution, int added, int updated, int removed,
        bool more, bool stillArriving, BankProviderException? failure)
    {
        var landed = new List<string>();
        // Only "new transaction" takes a plural. The other phrases read the same for any count.
        if (added > 0) landed.Add($"{added} new transaction{(added == 1 ? "" : "s")}");
        if (updated > 0) landed.Add($"{updated} updated");
        if (removed > 0) landed.Add($"{removed} withdrawn by the bank");

        var lines = new List<string>();

        // While the bank is still sending and nothing failed, say more is on its way
        // rather than that nothing is new.
        bool expectingMore = stillArriving && failure is null;
        if (landed.Count > 0)
        {
            lines.Add($"{Sentence(landed)} from {institution}. They are in Transactions now.");
        }
        else if (expectingMore)
        {
            lines.Add("Nothing has arrived yet.");
        }
        else if (failure is null)
        {
            lines.Add($"Nothing new from {institution} since the last import.");
        }

        // More takes precedence over still arriving, so at most one follow-up line is added.
        if (more)
            lines.Add($"{institution} still has more history. Sync again to continue where this stopped.");
        else if (expectingMore)
            lines.Add($"{institution} is still sending its history — sync again in a moment.");

        // With nothing landed, the message is shown as it is. Otherwise it follows the count
        // sentence, with its first letter lowered to continue it.
        if (failure is not null)
            lines.Add(landed.Count == 0
                ? failure.Message
                : "The import then stopped: " + LowerFirst(failure.Message));

        return string.Join(" ", lines);
    }

    /// <summary>
    /// Joins all but the last part with commas, then adds "and". For example, 3 added, 1 updated
    /// and 2 removed reads "3 new transactions, 1 updated and 2 withdrawn by the bank".
    /// </summary>
    private static string Sentence(List<string> parts) => Capitalise(
        parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]);
    /// <summary>
    /// The empty check keeps text[0] from throwing on an empty string.
    /// </summary>
    private static string Capitalise(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
    private static string LowerFirst(string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];

    private (int inserted, int updated, int deleted, int accounts) ApplyServerPage(
        ServerBankItem item, TransactionPage tp, ref DateTime? earliest)
    {
        // The mapping is loaded, extended and saved on every page, so accounts are linked before
        // that page's transactions look them up.
        var map = BankAccountMap.Load(_db);
        var fromBank = EnsureServerAccounts(item, map);
        BankAccountMap.Save(_db, map);

        int inserted = 0;
        int updated = 0;

        foreach (var tx in tp.Added.Concat(tp.Modified))
        {
            // A transaction on an account the item did not list gets no account and falls back to
            // the item's scope.
            fromBank.TryGetValue(tx.AccountId, out var acct);
            string scope = acct?.Scope ?? item.Scope;
            string reference = SourceRefFor(PlaidProvider, tx.TransactionId);
            // Modified transactions count as well as added ones, since both feed the
            // reclassification window.
            if (earliest is null || tx.PostedAt < earliest) earliest = tx.PostedAt;

            var existing = _db.GetLedgerEntryBySourceRef(reference);
            if (existing is null)
            {
                var entry = ToEntry(tx, acct?.Id, scope, reference);
                MerchantCategorizer.Apply(_db, entry);
                _db.InsertLedgerEntry(entry);
                inserted++;
                continue;
            }
            // An entry with this reference but another source is skipped and not counted as
            // updated.
            if (existing.SourceKind != LedgerSource.Plaid) continue;   // not ours to change

            // Merge reports whether any field differed. An identical re-sync writes nothing and
            // leaves updated unchanged.
            if (Merge(existing, tx, acct?.Id))
            {
                _db.UpdateLedgerEntry(existing);
                updated++;
            }
        }

        int deleted = 0;
        foreach (string removed in tp.Removed)
            deleted += _db.DeleteLedgerEntryBySourceRef(SourceRefFor(PlaidProvider, removed));

        // This counts every account the item lists, not just those with transactions on this page.
        return (inserted, updated, deleted, fromBank.Count);
    }

    /// <summary>
    /// Links an item's accounts locally: one already known to <see cref="BankAccountMap"/>,
    /// or an open one of the same kind, institution and last four, is reused — and its
    /// institution and balance brought up to date — and the rest are added fresh. Each is
    /// recorded against the server's account id in that mapping.
    /// </summary>
    private Dictionary<string, Account> EnsureServerAccounts(ServerBankItem item, Dictionary<string, long> map)
    {
        // Closed accounts are included so a mapped account is still reused after closing. Adoption
        // by mask skips them.
        var known = _db.GetAccountsById(includeClosed: true);
        var fromBank = new Dictionary<string, Account>(StringComparer.Ordinal);

        foreach (var info in item.Accounts)
        {
            var kind = MapKind(info.Type, info.Subtype);

            Account? existing = null;
            if (map.TryGetValue(info.AccountId, out var id))
                known.TryGetValue(id, out existing);

            // An unlinked account of the same kind, institution and last four is the same account.
            existing ??= AdoptByMask(known.Values, item.Institution, info, kind);

            if (existing is not null)
            {
                // A null balance from the bank keeps the stored one rather than zeroing it.
                decimal current = info.Current ?? existing.Balance;
                if (current != existing.Balance || existing.Institution != item.Institution)
                {
                    existing.Balance = current;
                    existing.Institution = item.Institution;
                    _db.UpdateAccount(existing);
                }
            }
            else
            {
                existing = NewAccount(info, item.Institution,
                    info.SuggestedScope ?? item.Scope, kind);
                _db.InsertAccount(existing);
                // Added to known so later lookups in this loop see it.
                known[existing.Id] = existing;
            }

            // The map is changed in place, and the caller saves it.
            map[info.AccountId] = existing.Id;
            fromBank[info.AccountId] = existing;
            // This uses the bank's balance, not the stored one. A null Current records nothing.
            RecordSnapshot(existing.Id, info.Current);
        }

        return fromBank;
    }

    /// <summary>
    /// The open account of this kind at this institution whose last four match the bank's
    /// mask, or null. Without a mask nothing is adopted.
    /// </summary>
    private static Account? AdoptByMask(IEnumerable<Account> accounts, string institution,
        BankAccountInfo info, AccountKind kind)
    {
        var mask = (info.Mask ?? "").Trim();
        if (mask.Length == 0) return null;

        // The lowest id wins when several accounts match, so the same one is picked on every sync.
        // Institution ignores case, while the mask must match exactly after trimming.
        return accounts
            .Where(a =>
                !a.IsClosed
                && a.Kind == kind
                && string.Equals(a.Institution, institution, StringComparison.OrdinalIgnoreCase)
                && string.Equals((a.Last4 ?? "").Trim(), mask, StringComparison.Ordinal))
            .OrderBy(a => a.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Removes a connection. Entries already imported from it stay by default — deleting
    /// the connection should never silently destroy a year of history. Accounts stay too,
    /// frozen at their last balance, detached from any feed.
    /// </summary>
    public async Task<int> UnlinkServerItemAsync(ServerBankItem item, ServerBankProvider provider,
        bool deleteEntries, CancellationToken cancel = default)
    {
        // The remote removal runs first. If it throws, nothing local is changed.
        await provider.RemoveItemAsync(item.AsItem, cancel);

        var map = BankAccountMap.Load(_db);
        // Only accounts already in the mapping count, since unmapped ones have no local id.
        var accountIds = item.Accounts
            .Where(a => map.TryGetValue(a.AccountId, out _))
            .Select(a => map[a.AccountId])
            .ToHashSet();

        int deleted = 0;
        if (deleteEntries)
        {
            foreach (var entry in _db.GetLedgerEntries())
            {
                if (entry.SourceKind != LedgerSource.Plaid) continue;
                string? reference = entry.SourceRef;
                // Entries without a reference or an account cannot be tied to this item and are
                // left alone.
                if (reference is null || reference.Length == 0 || entry.AccountId is not { } id) continue;
                if (accountIds.Contains(id))
                    deleted += _db.DeleteLedgerEntryBySourceRef(reference);
            }
        }

        // Only the mapping is forgotten. The result is 0 whenever deleteEntries is false.
        BankAccountMap.Forget(_db, item.Accounts.Select(a => a.AccountId));
        return deleted;
    }

    /// <summary>
    /// A missing name, currency or balance falls back to "Account", "USD" and 0.
    /// </summary>
    private static Account NewAccount(BankAccountInfo info, string institution, string scope, AccountKind kind) => new()
    {
        Name = string.IsNullOrWhiteSpace(info.Name) ? "Account" : info.Name,
        Institution = institution,
        Kind = kind,
        Last4 = info.Mask,
        Scope = scope,
        Currency = string.IsNullOrWhiteSpace(info.Currency) ? "USD" : info.Currency,
        Balance = info.Current ?? 0m,
        CreditLimit = info.Limit,
        Notes = $"Linked from {institution} on {DateTime.Now:MMM d, yyyy}.",
    };

    /// <summary>Records the balance alongside today's date so net worth can be charted over time.</summary>
    private void RecordSnapshot(long accountId, decimal? balance)
    {
        if (balance is not { } b) return;
        try
        {
            _db.SaveBalanceSnapshot(new BalanceSnapshot
            {
                AccountId = accountId, AsOf = DateTime.Today, Balance = b, Source = "sync"
            });
        }
        catch { /* a missing snapshot table is not a reason to fail a sync */ }
    }

    /// <summary>Maps the bank's account type and subtype onto an account kind; anything unknown lands in checking.</summary>
    internal static AccountKind MapKind(string type, string subtype)
    {
        type = (type ?? "").ToLowerInvariant();
        subtype = (subtype ?? "").ToLowerInvariant();

        // Type is checked before subtype, so type "credit" is a card whatever the subtype. For
        // example, "depository" with "cd" maps to Savings, "depository" with "paypal credit" maps
        // to CreditCard, and anything unrecognised maps to Checking.
        if (type == "credit") return AccountKind.CreditCard;
        if (type == "loan") return AccountKind.Loan;
        if (type == "investment" || type == "brokerage") return AccountKind.Investment;

        return subtype switch
        {
            "checking" => AccountKind.Checking,
            "savings" or "money market" or "cd" or "hsa" => AccountKind.Savings,
            "prepaid" or "ebt" or "cash management" or "paypal" => AccountKind.Cash,
            "credit card" or "paypal credit" => AccountKind.CreditCard,
            _ => AccountKind.Checking,
        };
    }

    /// <summary>
    /// Merchant falls back to Description, the same rule Merge uses, so a re-sync does not see a
    /// change there.
    /// </summary>
    private static LedgerEntry ToEntry(BankTransaction tx, long? accountId, string scope, string reference) => new()
    {
        AccountId = accountId,
        PostedAt = tx.PostedAt,
        Amount = tx.Amount,
        Description = tx.Description,
        Merchant = tx.Merchant ?? tx.Description,
        Category = tx.Category ?? "",
        Scope = scope,
        SourceKind = LedgerSource.Plaid,
        SourceRef = reference,
        IsPending = tx.IsPending,
        CreatedAt = DateTime.Now,
    };

    private static bool Merge(LedgerEntry entry, BankTransaction tx, long? accountId)
    {
        bool changed = false;
        // This marks a change only when the value differs by the type's default equality. A null
        // bank category keeps the stored one, so a sync never clears a category.
        void Set<T>(T current, T next, Action<T> assign)
        {
            if (EqualityComparer<T>.Default.Equals(current, next)) return;
            assign(next);
            changed = true;
        }

        Set(entry.AccountId, accountId, v => entry.AccountId = v);
        Set(entry.PostedAt, tx.PostedAt, v => entry.PostedAt = v);
        Set(entry.Amount, tx.Amount, v => entry.Amount = v);
        Set(entry.Description, tx.Description, v => entry.Description = v);
        Set(entry.Merchant, tx.Merchant ?? tx.Description, v => entry.Merchant = v);
        Set(entry.IsPending, tx.IsPending, v => entry.IsPending = v);

        // Leave the user's own categorisation alone when they have already checked it.
        if (!entry.IsUserClassified)
            Set(entry.Category, tx.Category ?? entry.Category, v => entry.Category = v);

        return changed;
    }
}
