using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services.Banking;

/// <summary>
/// Brings the linked accounts' activity into the ledger.
///
/// Keeps three things true:
///   1. Accounts are matched by the institution's own account id, never by name.
///   2. Imported entries remember where they came from (SourceRef), so a second
///      sync finds the entry it made last time instead of inserting a duplicate.
///   3. Categories the person set by hand are never overwritten.
/// </summary>
public sealed class BankSyncService
{
    private readonly Db _db;

    public BankSyncService(Db db) => _db = db;

    // At most this many pages per round; the cap only stops a
    // misbehaving provider from looping forever.
    private const int MaxPages     = 60;

    // Initial history can still be arriving after the first pages come back.
    // Wait and ask again at most this many times.
    private const int MaxWaitRounds = 20;
    /// <summary>Overridable so a test does not have to wait.</summary>
    public TimeSpan LoadingPause { get; init; } = TimeSpan.FromSeconds(2);

    // ---------------------------------------------------------- linking / sync

    public static string SourceRefFor(string provider, string transactionId)
        => provider + ":" + transactionId;

    public async Task<BankLink> LinkAsync(IBankProvider provider, LinkHandle handle,
        string scope, CancellationToken cancel = default)
    {
        LinkedItem item;
        item = await provider.CompleteLinkAsync(handle, cancel);
        var link = new BankLink
        {
            Provider    = provider is MockBankProvider ? "mock" : "plaid",
            ItemId      = item.ItemId,
            AccessToken = item.AccessToken,
            Institution = item.InstitutionName,
            Scope       = scope,
            LinkedAt    = DateTime.Now,
        };

        var data = BankVault.Load(_db);
        // Relinking the same item replaces its stored entry instead of adding a second one. A
        // replaced entry's cursor is not carried over; its account map is.
        var previous = data.Links.Find(l => l.ItemId == link.ItemId);
        if (previous != null)
            foreach (var pair in previous.AccountMap) link.AccountMap[pair.Key] = pair.Value;
        data.Links.RemoveAll(l => l.ItemId == link.ItemId);
        data.Links.Add(link);
        BankVault.Save(_db, data);
        return link;
    }

    public async Task<BankSyncResult> SyncAsync(BankLink link, IBankProvider provider,
        IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        // --- accounts. Refreshed first, so brand-new ones exist before their
        //     transactions arrive and balances are current even if the
        //     transaction pull below fails part way.
        progress?.Report($"Reading accounts at {link.Institution}…");
        var accounts = await provider.GetAccountsAsync(link.AsItem, cancel);
        // EnsureAccounts saves the link before any transaction is fetched, so new account mappings
        // persist even if the sync fails later.
        int accountsTouched = EnsureAccounts(link, accounts);

        // --- transactions. Paged with the cursor the provider returns; the
        //     cursor is only saved once the whole sync succeeds, so an
        //     interrupted run simply repeats itself the next time.
        var added    = new List<BankTransaction>();
        var modified = new List<BankTransaction>();
        var removed  = new List<string>();
        string? cursor = link.Cursor;
        bool stillLoading = false;

        // Each round resumes from the cursor the last page returned, so pages already collected
        // are not requested again.
        for (int round = 0; round < MaxWaitRounds; round++)
        {
            // Reset each round, so a round that finishes with nothing still loading ends the outer
            // loop.
            stillLoading = false;
            for (int page = 0; page < MaxPages; page++)
            {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(added.Count == 0
                ? $"Fetching transactions from {link.Institution}…"
                : $"Fetching transactions from {link.Institution} — {added.Count} so far…");

            TransactionPage batch;
            batch = await provider.SyncTransactionsAsync(link.AsItem, cursor, cancel);

            added.AddRange(batch.Added);
            modified.AddRange(batch.Modified);
            removed.AddRange(batch.Removed);
            cursor = batch.Cursor;
            // Only the last page's flag survives, so the round waits again only if the provider is
            // still loading at the end of it.
            stillLoading = batch.ProviderStillLoading;
            if (!batch.HasMore) break;
            }

            // Nothing else coming: done. Otherwise keep what has arrived so far,
            // wait, and ask for the rest.
            if (!stillLoading) break;
            progress?.Report($"{link.Institution} is still sending its history…");
            // Cancellation during the pause throws, and the cursor stays unsaved.
            await Task.Delay(LoadingPause, cancel);
        }

        // --- filing --------------------------------------------------- ---
        progress?.Report($"Filing {added.Count + modified.Count} transaction(s)…");
        int inserted = 0, refreshed = 0, dropped = 0;
        DateTime? earliestTouched = null;

        // One read of the accounts for the whole batch, instead of one per item.
        var accountsById = _db.GetAccountsById(includeArchived: true);

        foreach (var tx in added.Concat(modified))
        {
            // Transactions for accounts that are excluded or never mapped are skipped, so they
            // never reach the ledger.
            if (!link.AccountMap.TryGetValue(tx.AccountId, out long localId)) continue;
            var localAccount = accountsById.TryGetValue(localId, out var acct) ? acct : null;
            // An account that was mapped but is no longer in the local list falls back to the
            // link's scope.
            string txScope = localAccount != null ? localAccount.Scope : link.Scope;

            string reference = SourceRefFor(link.Provider, tx.TransactionId);
            var existing = _db.GetLedgerEntryBySourceRef(reference);

            if (existing == null)
            {
                var entry = ToEntry(tx, localId, txScope, reference);
                MerchantCategorizer.Apply(_db, entry);
                _db.InsertLedgerEntry(entry);
                inserted++;
            }
            else if (Merge(existing, tx, localId))
            {
                _db.UpdateLedgerEntry(existing);         // a hand-set category is kept
                refreshed++;
            }

            // The earliest posting date across new and modified transactions sets where
            // reclassification starts. A transaction that needed no change still counts.
            if (earliestTouched == null || tx.PostedAt < earliestTouched)
                earliestTouched = tx.PostedAt;
        }

        // The removal count only includes ledger entries that actually existed, so ids the ledger
        // never had add nothing.
        foreach (var remoteId in removed)
            dropped += _db.DeleteLedgerEntryBySourceRef(SourceRefFor(link.Provider, remoteId));

        // Cursor is saved only now that everything said above is committed.
        link.Cursor = cursor;
        link.LastSyncedAt = DateTime.Now;
        SaveLink(link);

        // Once per sync, not once per transaction.
        if (inserted + refreshed + dropped > 0)
        {
            // The result of assembling transactions must never fail a sync whose ledger writes are
            // already done.
            try { TransactionAssembler.Record(_db); } catch { }
        }

        // --- what the new records were. Skipped unless something changed, and
        //     starting two weeks before the earliest transaction touched.
        int reclassified = 0;
        if (inserted + refreshed > 0)
        {
            progress?.Report("Working out what each transaction is…");
            // Reclassification starts 14 days before the earliest posting touched. For example, an
            // earliest touch on March 20 gives March 6. When the date is null the call gets no
            // start date.
            reclassified = _db.ReclassifyLedger(from: earliestTouched?.AddDays(-14));
        }

        // A round cap reached while the provider is still loading leads to the "still sending"
        // message, since nothing was filed.
        string detail = inserted + refreshed + dropped > 0
            ? $"{link.Institution}: {inserted} new, {refreshed} updated, {dropped} removed."
            : stillLoading
                ? link.Institution + " is still sending its history. Nothing was missed — sync again in a moment."
                : link.Institution + " is up to date — nothing new.";
        return new BankSyncResult(inserted, refreshed, dropped, accountsTouched,
            reclassified, detail);
    }

    /// <summary>
    /// Unlinks an institution. Optionally removes what it brought in; by default
    /// the history stays – it was real money and real purchases, and deleting it
    /// silently under a setting someone might have forgotten was on would be worse
    /// than leaving it.
    /// </summary>
    public async Task<int> UnlinkAsync(BankLink link, IBankProvider provider,
        bool deleteEntries, CancellationToken cancel = default)
    {
        // The local unlink goes ahead even if the provider call fails with its own exception. Any
        // other exception stops the unlink before anything local changes.
        try { await provider.RemoveItemAsync(link.AsItem, cancel); }
        catch (BankProviderException) { /* already gone at the provider – still unlink locally */ }

        int removed = 0;
        // Only this link's accounts are cleared: other institutions linked through the same
        // provider share the reference prefix.
        if (deleteEntries)
            foreach (var entry in _db.GetLedgerEntries())
                if (entry.SourceRef is { } reference && reference.StartsWith(link.Provider + ":")
                    && entry.AccountId is { } id && link.AccountMap.ContainsValue(id))
                    removed += _db.DeleteLedgerEntryBySourceRef(reference);

        var data = BankVault.Load(_db);
        data.Links.RemoveAll(l => l.ItemId == link.ItemId);
        BankVault.Save(_db, data);
        return removed;
    }

    // ------------------------------------------------------------- internals

    /// <summary>Creates or updates the local account each remote one is mapped to.</summary>
    private int EnsureAccounts(BankLink link, IReadOnlyList<BankAccountInfo> accounts)
    {
        var byId = _db.GetAccountsById(includeArchived: true);
        int touched = 0;
        foreach (var info in accounts)
        {
            // Excluded ids never get an account and are not counted as touched.
            if (link.Excluded.Contains(info.AccountId)) continue;

            if (link.AccountMap.TryGetValue(info.AccountId, out long localId)
                && byId.TryGetValue(localId, out var existing))
            {
                // A missing balance or limit from the provider keeps the stored value instead of
                // clearing it.
                existing.Balance     = info.Current ?? existing.Balance;
                existing.CreditLimit = info.Limit ?? existing.CreditLimit;
                existing.Institution = link.Institution;
                _db.UpdateAccount(existing);
                // No snapshot is written when the provider gives no current balance.
                RecordSnapshot(existing.Id, info.Current);      // the chart's daily history
            }
            else
            {
                var account = new Account
                {
                    Name        = info.Name,
                    Institution = link.Institution,
                    Kind        = MapKind(info.Type, info.Subtype),
                    // The scope the provider suggests, else the link's. An account
                    // already in the ledger keeps its scope.
                    Scope       = info.SuggestedScope ?? link.Scope,
                    Last4       = info.Mask,
                    Currency    = string.IsNullOrWhiteSpace(info.Currency) ? "USD" : info.Currency,
                    Balance     = info.Current ?? 0m,
                    CreditLimit = info.Limit,
                    Notes       = $"Linked from {link.Institution} on {DateTime.Now:MMM d, yyyy}.",
                };
                _db.InsertAccount(account);
                // The mapping uses the id that InsertAccount sets on the account. Without it, the
                // next sync would create the account again.
                link.AccountMap[info.AccountId] = account.Id;
                RecordSnapshot(account.Id, info.Current);
            }
            touched++;
        }
        SaveLink(link);
        return touched;
    }

    /// <summary>One point on the account's balance over time, for the Balance page.</summary>
    private void RecordSnapshot(long accountId, decimal? balance)
    {
        if (!balance.HasValue) return;
        try
        {
            _db.SaveBalanceSnapshot(new BalanceSnapshot
            {
                AccountId = accountId,
                AsOf      = DateTime.Today,
                Balance   = balance.Value,
                Source    = "sync",
            });
        }
        catch { /* a chart point is never worth failing the sync over */ }
    }

    internal static AccountKind MapKind(string type, string subtype)
    {
        // Null type or subtype values are treated as empty, and matching ignores case.
        type = (type ?? "").ToLowerInvariant();
        subtype = (subtype ?? "").ToLowerInvariant();
        if (type == "credit") return AccountKind.CreditCard;
        if (type == "loan") return AccountKind.Loan;
        if (type == "investment" || type == "brokerage") return AccountKind.Investment;
        // An unknown subtype falls back to Checking.
        return subtype switch
        {
            "checking"                                   => AccountKind.Checking,
            "savings" or "money market" or "cd" or "hsa" => AccountKind.Savings,
            "prepaid" or "ebt" or "cash management" or "paypal" => AccountKind.Cash,
            "credit card" or "paypal credit"             => AccountKind.CreditCard,
            _                                            => AccountKind.Checking,
        };
    }

    private static LedgerEntry ToEntry(BankTransaction tx, long accountId, string scope, string reference) => new()
    {
        AccountId   = accountId,
        PostedAt    = tx.PostedAt,
        Amount      = tx.Amount,
        Description = tx.Description,
        Merchant    = tx.Merchant ?? tx.Description,
        Category    = tx.Category ?? "",
        Scope       = scope,
        SourceKind  = LedgerSource.Plaid,
        SourceRef   = reference,
        IsPending   = tx.IsPending,
        CreatedAt   = DateTime.Now,
    };

    /// <summary>Refreshes an existing entry – keeping any category the user set by hand.</summary>
    private static bool Merge(LedgerEntry entry, BankTransaction tx, long accountId)
    {
        bool changed = false;
        void Set<T>(T current, T next, Action<T> assign)
        {
            // Fields that are already equal are left alone, so an unchanged transaction causes no
            // database write.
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
        if (!entry.IsUserClassified)
            Set(entry.Category, tx.Category ?? entry.Category, v => entry.Category = v);
        return changed;
    }

    private void SaveLink(BankLink link)
    {
        var data = BankVault.Load(_db);
        int i = data.Links.FindIndex(l => l.ItemId == link.ItemId);
        // If the link was removed in the meantime, this adds it back.
        if (i >= 0) data.Links[i] = link; else data.Links.Add(link);
        BankVault.Save(_db, data);
    }
}
