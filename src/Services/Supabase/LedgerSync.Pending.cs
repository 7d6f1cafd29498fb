using CynoVo.Data;

namespace CynoVo.Services.Supabase;

public partial class LedgerSync
{
    /// <summary>An Auto Sync choice kept on this computer while the account could not be reached
    /// goes to the account at the start of the next run; the mark clears once the account has it.</summary>
    private async Task FlushPendingAutoSyncAsync(CancellationToken ct)
    {
        if (_db.GetSetting(AutoSyncPendingSetting, "") != "1") return;
        var token = await _auth.GetAccessTokenAsync(ct);
        if (token == null || _auth.User == null) return;

        // A pending "daily" counts as on, as MigrateLocalAutoSync reads it.
        var value = _db.GetSetting(AutoSyncSetting, "") is "on" or "daily" ? "on" : "off";
        var (status, body) = await UpsertAutoSyncAsync(token, _auth.User.Id, value, ct);
        if (status >= 200 && status < 300 || IsMissingColumn(status, body))
        {
            _db.SetSetting(AutoSyncPendingSetting, "");
        }
    }
}
