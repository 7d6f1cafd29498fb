using System.IO;
using CynoVo.Data;
using CynoVo.Services.Banking;
using CynoVo.Services.Supabase;

namespace CynoVo.Services.Security;

/// <summary>
/// What deleting the financial data did, so the person sees what actually happened rather than a spinner.
/// </summary>
public sealed record ErasureReport(
    int Documents, int LedgerRows, int Images, int BanksRevoked, int BanksStillConnected,
    IReadOnlyList<string> Problems)
{
    /// <summary>True if everything was removed. A revocation that failed is a problem to show, not a detail to swallow.</summary>
    public bool Clean => Problems.Count == 0 && BanksStillConnected == 0;

    /// <summary>One line that says what happened, without pretending that nothing went wrong.</summary>
    public string Summary =>
        $"Deleted {Documents} document(s), {LedgerRows} transaction row(s) and {Images} stored image(s)" +
        (BanksRevoked > 0 ? $", and revoked {BanksRevoked} bank connection(s)" : "") + "." +
        (BanksStillConnected > 0
            ? $" {BanksStillConnected} bank connection(s) could not be revoked and are still live: " +
              "disconnect each one on the Banks tab, or delete your Soldeto Command account, which revokes " +
              "every connection it holds."
            : "");
}

/// <summary>
/// Erases the financial data on this computer — the books, the images on disk, and the banks this person
/// connected — and says what remains.
/// </summary>
public static class DataErasure
{
    /// <summary>
    /// The retention statement, printed beside the Erase control rather than in a document.
    /// </summary>
    public const string RetentionSummary =
        "Your records are kept until you delete them. Nothing is aged out automatically, because a receipt from " +
        "four years ago is still a receipt you may need — and deleting somebody's tax records on a timer is not " +
        "a feature. Deleting is immediate and permanent on this computer: the rows, the scanned images, and the " +
        "banks connected to your account, all at once. With books sync on, the same records and their scans then " +
        "leave your account and your other devices the next time this computer syncs. A connection is revoked at " +
        "Plaid rather than merely forgotten here, so it stops on every device; if one cannot be revoked you are " +
        "told which, and it is still disconnectable on the Banks tab.";

    /// <summary>
    /// Deletes the financial data on this computer and revokes what it connected. The connections are revoked
    /// first, while the tokens still reach Plaid.
    ///
    /// Deleting without that would orphan every connection at once, and from then on the Banks tab would have
    /// nothing in it and nothing to offer — the token exists only in this table and on Soldeto Command's
    /// servers, which are reached through it.
    ///
    /// Revocation is attempted for each item, and a failure is reported rather than swallowed: a receipt that
    /// says a bank is connected when it is not, or that says it is when Plaid had already let it go, is a
    /// misleading record of a sensitive action.
    /// </summary>
    /// <param name="banks">
    /// The signed-in service, or <c>null</c> when there is no account to revoke against. There is nothing of the
    /// person's to return a connection to in that case, so deleting the rest cannot strand one.
    /// </param>
    public static async Task<ErasureReport> EraseFinancialDataAsync(
        Db db, ServerBankProvider? banks, CancellationToken ct = default)
    {
        // Failures are collected rather than thrown, so one failing step never stops the steps
        // after it.
        var problems = new List<string>();
        var revoked = 0;
        var stillConnected = 0;

        // 1. The banks first — after the rows they belong to are deleted, there is nothing left to revoke.
        if (banks != null)
        {
            var sync = new BankSyncService(db);
            // Starts empty, so a failed listing skips the revocation loop and the erasure still
            // goes on.
            IReadOnlyList<ServerBankItem> items = Array.Empty<ServerBankItem>();
            try { items = await banks.ListItemsAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Without the list, the ids cannot be named, so nothing can be revoked.
                problems.Add("Couldn't read your connected banks, so none could be revoked: " + ex.Message +
                             " Check the Banks tab and disconnect anything still listed.");
            }

            // Each item is revoked on its own. Revoked plus stillConnected always equals the
            // number of items listed.
            foreach (var item in items)
            {
                try
                {
                    // Revoked at Plaid AND removed from this account. A row taken off the account list can no
                    // longer be disconnected from this computer, and the token would be left with Plaid with
                    // nothing pointing at it — the exact orphan this method exists to avoid.
                    await sync.UnlinkServerItemAsync(item, banks, deleteEntries: false, ct);
                    revoked++;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Counted as still connected, which keeps the report from being Clean.
                    stillConnected++;
                    problems.Add($"Couldn't revoke {item.Institution}: {ex.Message}");
                }
            }
        }

        // 2. The scanned images, from the files themselves.
        var images = 0;
        // If listing the images fails, no file is deleted here, yet the rows are still erased
        // below.
        try
        {
            // Every scan across all the books, not this entity's alone — a wipe that left another person's
            // receipts behind would be a leak, whatever the intent was.
            // Taken BEFORE the rows go: after they are deleted there is nothing left for the sweep to find, and
            // the dead copies would be stranded for good.
            var scans = db.GetAllImageReferences();
            // The references are handed to FileRetirement before any file on disk is removed.
            FileRetirement.Queue(db, scans);
            foreach (var reference in scans)
            {
                var path = AppPaths.ResolveImage(reference);
                if (path == null) continue;          // a URL, or already gone
                // File.Delete does not throw for a file that is already missing, so such a file is
                // still counted here.
                try { File.Delete(path); images++; }
                catch (Exception ex)
                {
                    problems.Add($"Couldn't delete {Path.GetFileName(path)}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            problems.Add("Couldn't list stored images: " + ex.Message);
        }

        // 3. The rows.
        var (documents, ledger) = db.EraseFinancialRecords();

        // 4. Record the consent as withdrawn — the banks are gone already.
        try { ConsentLedger.Withdraw(db, ConsentLedger.BankConnection); }
        catch { /* bookkeeping — never blocks the erasure */ }
        // Each withdrawal has its own try, so a failure recording the bank consent does not skip
        // the backup one.
        try { ConsentLedger.Withdraw(db, ConsentLedger.CloudBackup); }
        catch { /* bookkeeping */ }

        // Every problem collected above travels with the report, and Clean is true only when there
        // are none and no bank is still connected.
        return new ErasureReport(documents, ledger, images, revoked, stillConnected, problems);
    }
}
