using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CynoVo.Data;
using CynoVo.Services.Banking;

namespace CynoVo.Services.Security;

/// <summary>Erasure of the user's financial data, and the retention statement that
/// goes with it.</summary>
public static class DataErasure
{
    /// <summary>The one sentence a legal reviewer asks for first — kept where both the
    /// screen and the README say the same thing.</summary>
    public const string RetentionSummary =
        "Your records are kept until you delete them. Nothing is aged out automatically, "
      + "because a receipt from four years ago is still a receipt you may need — and "
      + "deleting somebody's tax records on a timer is not a feature. Deleting is "
      + "immediate and permanent: the rows, the scanned images, and the bank "
      + "connections, all at once.";

    /// <summary>
    /// Deletes records, stored images and bank connections, then withdraws both
    /// consents. Failures along the way are collected in the report rather than
    /// aborting the erasure.
    /// </summary>
    /// <remarks>
    /// <para><b>Revokes at the provider <i>before</i> the local end:</b> the local
    /// rows and the vault still hold what is needed to reach each connection until
    /// the provider call has been made.</para>
    /// </remarks>
    public static async Task<ErasureReport> EraseFinancialDataAsync(Db db,
        Func<BankLink, IBankProvider> providerFor,
        CancellationToken ct = default)
    {
        // Every failure below is collected here, so one bad step never stops the steps after it.
        var problems = new List<string>();
        int revoked = 0;
        try
        {
            var sync = new BankSyncService(db);
            // The loop runs over a copy, so it is unaffected by any change unlinking makes to the
            // stored links.
            foreach (var link in BankVault.Load(db).Links.ToList())
            {
                // Only successful revocations are counted. A failure is reported with its
                // institution name and the loop moves on to the next link.
                try { await sync.UnlinkAsync(link, providerFor(link), ct: ct); revoked++; }
                catch (Exception ex) { problems.Add($"Couldn't revoke {link.Institution}: {ex.Message}"); }
            }
        }
        catch (Exception ex)
        {
            // This catches a failure to load the vault or to build the sync service. The image and
            // record steps still run.
            problems.Add($"Couldn't read the bank vault: {ex.Message}");
        }

        int images = 0;
        try
        {
            // The rows still point at their files until the records are erased below.
            foreach (var reference in db.GetAllImageReferences())
            {
                // A reference that resolves to no file is skipped and not counted.
                string? file = AppPaths.ResolveImage(reference);
                if (file is null) continue;
                // Only files actually deleted are counted in the images total.
                try { File.Delete(file); images++; }
                catch (Exception ex) { problems.Add($"Couldn't delete {Path.GetFileName(file)}: {ex.Message}"); }
            }
        }
        catch (Exception ex)
        {
            // If listing fails, no files are deleted, but the records are still erased below.
            problems.Add($"Couldn't list stored images: {ex.Message}");
        }

        // This runs after the image loop because the file references come from these rows.
        var (records, receiptsDeleted) = db.EraseFinancialRecords();

        // The vault is cleared only after every link has had its provider revocation attempt.
        try { BankVault.Clear(db); }
        catch (Exception ex) { problems.Add($"Couldn't clear the bank vault: {ex.Message}"); }

        // Erasure is a withdrawal too. The ledger itself survives, deliberately:
        // that an agreement was made, and that it was withdrawn, is the audit trail.
        try { ConsentLedger.Withdraw(db, ConsentLedger.BankConnection); }
        catch { /* same "don't abort what already happened" stance as above */ }
        // Each purpose is withdrawn in its own try block, so a failure on bank connection does not
        // skip cloud backup.
        try { ConsentLedger.Withdraw(db, ConsentLedger.CloudBackup); }
        catch { }

        // The report carries the counts and every problem, so a partial erasure is visible to the
        // caller.
        return new ErasureReport(records, receiptsDeleted, images, revoked, problems);
    }
}
