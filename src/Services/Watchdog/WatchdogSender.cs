using CynoVo.Data;

namespace CynoVo.Services.Watchdog;

/// <summary>Where prepared lines are posted: the Watchdog mailbox on the server.</summary>
public interface IWatchdogMailbox
{
    Task<WatchdogSubmitResult> SubmitAsync(IReadOnlyList<WatchdogLine> lines, CancellationToken ct = default);
}

/// <summary>
/// One send: the member's receipt lines not yet sent are prepared, the withheld ones are kept
/// here for good, the rest go to the mailbox in batches, and each line's outcome is recorded so
/// nothing goes twice. A refusal stops the run; what was not sent waits for the next one.
/// </summary>
public static class WatchdogSender
{
    private const int BatchSize = 100;

    public static async Task<WatchdogRunReport> RunAsync(Db db, IWatchdogMailbox mailbox, CancellationToken ct = default)
    {
        if (!WatchdogMembership.IsMember(db))
            return new WatchdogRunReport(0, 0, 0, 0, 0, "Join the Watchdog Program to send prices.");

        var area = WatchdogMembership.Area(db);
        var salt = WatchdogMembership.LineSalt(db);
        var ready = new List<(string Uuid, WatchdogLine Line)>();
        var withheld = new List<(string ItemUuid, string Outcome)>();
        foreach (var receipt in db.GetWatchdogCandidates(WatchdogMembership.SendFrom(db)))
            foreach (var prepared in WatchdogDeidentifier.Prepare(receipt, area, salt))
            {
                if (prepared.Line is null) withheld.Add((prepared.ItemUuid, "Withheld"));
                else ready.Add((prepared.ItemUuid, prepared.Line));
            }
        db.MarkWatchdogSent(withheld);

        int sent = 0, duplicates = 0, rejected = 0, next = 0;
        string? stopped = null;
        for (; next < ready.Count; next += BatchSize)
        {
            var batch = ready.Skip(next).Take(BatchSize).ToList();
            WatchdogSubmitResult result;
            try { result = await mailbox.SubmitAsync(batch.Select(b => b.Line).ToList(), ct); }
            catch (WatchdogException refusal) { stopped = refusal.Message; break; }
            var refused = result.Rejected.Select(r => r.Index).ToHashSet();
            db.MarkWatchdogSent(batch.Select((b, i) => (b.Uuid, refused.Contains(i) ? "Rejected" : "Sent")));
            sent += result.Accepted;
            duplicates += result.Duplicates;
            rejected += refused.Count;
        }

        var report = new WatchdogRunReport(sent, duplicates, rejected, withheld.Count,
            Math.Max(0, ready.Count - next), stopped);
        WatchdogMembership.NoteRun(db, report.Summary);
        return report;
    }
}
