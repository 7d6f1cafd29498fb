using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.Services.Security;
using CynoVo.Services.Supabase;
using CynoVo.Stubs;
using CynoVo.ViewModels;
using Xunit;
using static CynoVo.Services.Supabase.LedgerSync;

namespace CynoVo.Tests;

/// <summary>Books sync against the stand-in backend: two real Db files stand for two installs of one account.</summary>
public class BooksSyncTests : IAsyncLifetime
{
    /// <summary>One install: its database, its sign-in, its images folder and its sync services.</summary>
    private sealed class Install(TempDb t, SupabaseAuth auth, string images)
    {
        public Db Db => t.Db;
        public SupabaseAuth Auth => auth;
        public string Images => images;
        /// <summary>
        /// The FileSync is created once and handed to the LedgerSync, and Files returns that same
        /// object. A file sync started directly therefore shares its state with the one that
        /// follows a books run. The FileSync uses a gated client with a 30-second timeout and this
        /// install's own images folder.
        /// </summary>
        public LedgerSync Ledger { get; } = new(t.Db, auth)
            { Files = new(t.Db, auth, GatedHttp.Client(Connector.BooksSend, TimeSpan.FromSeconds(30)), images) };
        public FileSync Files => Ledger.Files;
        /// <summary>
        /// Preferences go through a separate CloudSync on the same database and sign-in, so a test
        /// can sync them without a books run.
        /// </summary>
        public CloudSync Prefs { get; } = new(t.Db, auth);
    }

    /// <summary>
    /// Two separate database files are what make A and B two installs rather than one.
    /// </summary>
    private readonly TempDb _a = new(), _b = new();
    private StubHost _host = null!;
    private Install A = null!, B = null!;
    /// <summary>
    /// Read through the live host each time, so a change to its rules takes effect on the next call
    /// of either install.
    /// </summary>
    private FinanceStore Finance => _host.Store<FinanceStore>();

    public async Task InitializeAsync()
    {
        _host = await StubHost.StartAsync();
        // The tests sync one install many times a minute; the spacing rules are tested on their own.
        Finance.BeginSpacing = Finance.PeekSpacing = TimeSpan.Zero;
        // A must sign up before B signs in, because B's sign-in needs the account A created.
        A = await Open(_a, auth => auth.SignUpAsync("ada@example.com", "correct horse"));
        B = await Open(_b, auth => auth.SignInAsync("ada@example.com", "correct horse"));
    }

    /// <summary>
    /// The backend address and key are stored before the SupabaseAuth is made. Each install gets
    /// its own new temporary images folder, which DisposeAsync deletes.
    /// </summary>
    private async Task<Install> Open(TempDb t, Func<SupabaseAuth, Task<AuthResult>> signIn)
    {
        t.Db.SetSetting(SupabaseConfig.UrlSetting, _host.Url);
        t.Db.SetSetting(SupabaseConfig.KeySetting, "stand-in-key");
        var auth = new SupabaseAuth(t.Db);
        Assert.True((await signIn(auth)).Success);
        return new Install(t, auth, Directory.CreateTempSubdirectory("cynovo-images-").FullName);
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        // Directory.Delete with true removes each images folder together with any files synced
        // into it.
        foreach (var install in new[] { A, B }) Directory.Delete(install.Images, true);
        _a.Dispose();
        _b.Dispose();
    }

    /// <summary>
    /// The tier is keyed by A's user id, but B is signed in to the same account, so B sees the same
    /// tier.
    /// </summary>
    private void SetTier(string tier) => Finance.Tiers[A.Auth.User!.Id] = tier;

    /// <summary>
    /// A failed run fails the test with the run's own message.
    /// </summary>
    private static async Task Synced(Install install, SyncReason reason = SyncReason.Manual)
    {
        var run = await install.Ledger.SyncAsync(reason);
        Assert.True(run.Succeeded, run.Message);
    }

    /// <summary>
    /// Total equals the single item's LineTotal (12.50). When an image is given it is only a file
    /// name, which the tests write into the install's images folder.
    /// </summary>
    private static Receipt Groceries(string? image = null) => new()
    {
        Store = "Corner Market", Total = 12.50m, ImagePath = image,
        Items = [new ReceiptItem { Name = "Apples", LineTotal = 12.50m }],
    };

    /// <summary>
    /// Every DocTypes row changed since SyncClock.Never, up to 100, as uuid and name pairs sorted
    /// by uuid. Sorting lets two installs' lists be compared with a single Equal.
    /// </summary>
    private static List<(string Uuid, object? Name)> DocTypes(Install install)
        => install.Db.ChangedAfter("DocTypes", SyncClock.Never, null, 0, 100).Rows
            .Select(r => (r.Uuid, r.Values["Name"])).OrderBy(r => r.Uuid).ToList();

    [Fact]
    public async Task Record_added_changed_and_deleted_arrives_on_the_other_install()
    {
        Assert.True((await A.Ledger.SetModeAsync(SyncMode.Records)).Saved);
        var receipt = Groceries();
        A.Db.InsertReceipt(receipt);
        await Synced(A);
        await Synced(B);

        var arrived = Assert.Single(B.Db.GetReceipts());
        Assert.Equal(("Corner Market", 12.50m), (arrived.Store, arrived.Total));
        Assert.Equal("Apples", Assert.Single(arrived.Items).Name);
        // Each install seeded its own doc types; the second one's seeds took the first one's identities.
        Assert.Equal(4, DocTypes(B).Count);
        // Equal lists mean B holds the same uuids with the same names as A, not just the same
        // count.
        Assert.Equal(DocTypes(A), DocTypes(B));

        receipt.Store = "Corner Market & Deli";
        A.Db.UpdateReceipt(receipt);
        await Synced(A);
        await Synced(B);
        Assert.Equal("Corner Market & Deli", Assert.Single(B.Db.GetReceipts()).Store);

        A.Db.DeleteReceipt(receipt.Id);
        await Synced(A);
        await Synced(B);
        Assert.Empty(B.Db.GetReceipts());
        // The deletion came from the other install, so it leaves no tombstone of this one's own to send back.
        Assert.Empty(B.Db.TombstonesSince(SyncClock.Never));
    }

    [Fact]
    public async Task Receipt_image_travels_and_a_deleted_documents_file_is_retired()
    {
        // Whole mode is refused on the free tier, so the account is made pro before the mode is
        // set.
        SetTier("pro");
        Assert.True((await A.Ledger.SetModeAsync(SyncMode.Whole)).Saved);
        var receipt = Groceries("shop-1.jpg");
        A.Db.InsertReceipt(receipt);
        var bytes = new byte[] { 0xFF, 0xD8, 0xFF, 1, 2, 3 };
        File.WriteAllBytes(Path.Combine(A.Images, "shop-1.jpg"), bytes);

        // In Whole mode the file sync follows each books run.
        Assert.EndsWith("Documents synced — sent 1.", (await A.Ledger.SyncAsync(SyncReason.Manual)).Message);
        await Synced(B);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(B.Images, "shop-1.jpg")));

        A.Db.DeleteReceipt(receipt.Id);
        await Synced(A);
        // After the delete and a sync, A's image file is gone, no stored object is left on the
        // host, and nothing is waiting in A's retirement queue.
        Assert.False(File.Exists(Path.Combine(A.Images, "shop-1.jpg")));
        Assert.Empty(Finance.Objects);
        Assert.Empty(FileRetirement.Queued(A.Db));

        // B removes its own copy of the file only after its own sync.
        await Synced(B);
        Assert.False(File.Exists(Path.Combine(B.Images, "shop-1.jpg")));
    }

    [Fact]
    public async Task Preferences_are_pushed_and_pulled()
    {
        Assert.StartsWith("Sent", await A.Prefs.SyncAsync());
        await B.Prefs.SyncAsync();
        A.Db.SetSetting("UiPalette", "Forest");
        A.Db.SetSetting("SalesTaxPct", "7.25");
        // Only two settings changed, but A reports 10 sent, while B applies just the 2 whose
        // values differ from its own and then reports nothing new.
        Assert.Equal("Sent 10 settings to your other devices.", await A.Prefs.SyncAsync());

        Assert.Equal("Applied 2 settings from your other devices.", await B.Prefs.SyncAsync());
        Assert.Equal(("Forest", "7.25"), (B.Db.GetSetting("UiPalette", ""), B.Db.GetSetting("SalesTaxPct", "")));
        Assert.Equal("Already up to date.", await B.Prefs.SyncAsync());
    }

    [Fact]
    public async Task Preferences_travel_with_the_books_and_after_sign_in_and_a_new_install_adopts_the_accounts()
    {
        // Sync is off, so the books run is refused; the preferences go all the same.
        A.Db.SetSetting("UiPalette", "Forest");
        await A.Ledger.SyncAsync(SyncReason.Manual);
        // B's change made before its first sync loses: after that sync B holds A's value, which
        // the account already had.
        B.Db.SetSetting("UiPalette", "Ocean");   // chosen on B before its first sync
        await B.Ledger.SyncAsync(SyncReason.Manual);
        Assert.Equal("Forest", B.Db.GetSetting("UiPalette", ""));

        // Made after B has synced, this change counts as B's own and is pushed, so it becomes the
        // account's value.
        B.Db.SetSetting("UiPalette", "Ocean");
        await B.Ledger.SyncAsync(SyncReason.Manual);
        using var c = new TempDb();
        c.Db.SetSetting(SupabaseConfig.UrlSetting, _host.Url);
        c.Db.SetSetting(SupabaseConfig.KeySetting, "stand-in-key");
        c.Db.SetSetting("UiPalette", "Sand");
        // A third install with its own local value signs in through the account view model, and
        // the account's value replaces the local one at sign-in.
        var account = new AccountViewModel(c.Db) { Email = "ada@example.com", Password = "correct horse" };
        await account.SignInCommand.ExecuteAsync(null);
        Assert.Equal("Ocean", c.Db.GetSetting("UiPalette", ""));
    }

    [Fact]
    public async Task Settings_sync_now_sends_a_free_accounts_records()
    {
        var settings = new SettingsViewModel(A.Db, A.Auth);
        // This runs through the settings view model's commands instead of calling LedgerSync
        // directly, on the free tier, since no tier is set.
        await settings.SetBooksModeCommand.ExecuteAsync(SyncMode.Records);
        A.Db.InsertReceipt(Groceries());
        await settings.SyncBooksCommand.ExecuteAsync(null);
        Assert.StartsWith("Synced — sent", settings.BooksStatus);
        await Synced(B);
        Assert.Equal("Corner Market", Assert.Single(B.Db.GetReceipts()).Store);
    }

    [Fact]
    public async Task Each_installs_seeded_overview_tiles_are_kept_once()
    {
        Assert.True((await A.Ledger.SetModeAsync(SyncMode.Records)).Saved);
        // Creating the view model seeds the default overview tiles on each install. The runs A, B,
        // A let each install receive the other's tiles, and each must still end with the default
        // set exactly once.
        foreach (var install in new[] { A, B }) new WidgetsViewModel(install.Db, "PerOverview");
        await Synced(A);
        await Synced(B);
        await Synced(A);
        var once = PageLayouts.DefaultsFor("PerOverview").Select(t => t.PrefabId);
        foreach (var install in new[] { A, B })
            Assert.Equal(once.Order(), install.Db.GetWidgetTiles("PerOverview").Select(t => t.PrefabId).Order());
    }

    [Fact]
    public async Task Mode_changes_and_their_refusals()
    {
        // An account that never chose syncs nothing.
        var off = await A.Ledger.SyncAsync(SyncReason.Manual);
        Assert.Equal((RunOutcome.Refused, "Sync is off."), (off.Outcome, off.Message));

        // Whole Sync needs Pro: the account refuses it and this computer keeps the mode it had.
        Assert.False((await A.Ledger.SetModeAsync(SyncMode.Whole)).Saved);
        // The refused Whole change leaves the mode read back from the server as Off.
        Assert.Equal(SyncMode.Off, (await A.Ledger.ReadStatusAsync())!.Mode);
        Assert.True((await A.Ledger.SetModeAsync(SyncMode.Records)).Saved);
        await Synced(A);
        // The mode belongs to the account: B never set one and reads the Records mode that A
        // chose.
        var status = await B.Ledger.ReadStatusAsync();
        Assert.Equal((SyncMode.Records, false), (status!.Mode, status.CanSyncDocuments));

        SetTier("pro");
        Assert.True((await B.Ledger.SetModeAsync(SyncMode.Whole)).Saved);
        Assert.True((await A.Ledger.ReadStatusAsync())!.CanSyncDocuments);
        Assert.True((await A.Ledger.SetModeAsync(SyncMode.Off)).Saved);
        // A turned sync off, so B's next run is refused and B stores off as its local mode.
        Assert.Equal(RunOutcome.Refused, (await B.Ledger.SyncAsync(SyncReason.Manual)).Outcome);
        Assert.Equal("off", B.Db.GetSetting(ModeSetting, ""));

        await B.Auth.SignOutAsync();
        Assert.Equal("Sign in first.", (await B.Ledger.SetModeAsync(SyncMode.Records)).Message);
    }

    [Fact]
    public async Task Auto_sync_is_refused_on_the_free_tier_and_allowed_on_pro()
    {
        Assert.True((await A.Ledger.SetModeAsync(SyncMode.Records)).Saved);
        Assert.True((await A.Ledger.SetAutoSyncAsync(true)).SavedToAccount);
        var refused = await A.Ledger.SyncAsync(SyncReason.Launch);
        // On the free tier a launch run is refused with needs_pro, and the following peek leaves
        // local auto-sync off. A manual run still goes through.
        Assert.Equal(("needs_pro", NeedsProSentence), (refused.Reason, refused.Message));
        await A.Ledger.PeekAsync();
        Assert.False(LocalAutoSyncOn(A.Db));
        await Synced(A);

        SetTier("pro");
        await Synced(A, SyncReason.Auto);
        await A.Ledger.PeekAsync();
        // Once pro, an auto run succeeds and the next peek turns local auto-sync on.
        Assert.True(LocalAutoSyncOn(A.Db));
        Assert.True(A.Ledger.ServerHasAutoSync);

        Assert.True((await B.Ledger.SetAutoSyncAsync(false)).SavedToAccount);
        // B switched auto-sync off on the account, and A's next change-triggered run is refused
        // with auto_off without a peek in between.
        Assert.Equal("auto_off", (await A.Ledger.SyncAsync(SyncReason.Change)).Reason);
    }

    [Fact]
    public async Task Banner_tells_of_another_devices_change_and_peeks_keep_their_schedule()
    {
        Assert.True((await A.Ledger.SetModeAsync(SyncMode.Records)).Saved);
        await A.Prefs.SyncAsync();      // registers A's device, which names it in the banner
        await Synced(A);
        await Synced(B);
        A.Db.InsertReceipt(Groceries());
        await Synced(A);

        var peek = (await B.Ledger.PeekAsync()).Answer!;
        var installB = B.Ledger.InstallId;
        // Everything but the dismissed mark is held fixed: B's peek, B's cursor and B's install
        // id, so only the dismissed value changes the verdict.
        BooksFreshness.Verdict Decide(long dismissed) => BooksFreshness.Decide(peek, ReadCursor(B.Db), 0, installB, false, dismissed);
        Assert.Equal(BooksFreshness.Verdict.ShowBanner, Decide(0));
        var text = BooksFreshness.BannerText(peek.LastWriteLabel!, peek.LastWritePlatform, peek.LastWriteAt, DateTimeOffset.UtcNow);
        // Both installs run on the same machine, so the banner names this machine's name on the
        // windows platform.
        Assert.Equal(BooksFreshness.DeviceName(Environment.MachineName, "windows") + " changed your books just now. Sync to see the latest.", text);
        // Dismissed at this change, the banner stays down until the books move again.
        Assert.Equal(BooksFreshness.Verdict.HideBanner, Decide(BooksFreshness.BannerSeq(peek)));
        // The author's own peek never shows it.
        var own = (await A.Ledger.PeekAsync()).Answer!;
        // Passed A's own install id, the verdict is HideBanner even though nothing has been
        // dismissed.
        Assert.Equal(BooksFreshness.Verdict.HideBanner, BooksFreshness.Decide(own, 0, 0, A.Ledger.InstallId, false, 0));

        var banner = new BooksBannerViewModel(() => B.Ledger.SyncAsync(SyncReason.Manual), () => { });
        banner.Show(text);
        await banner.SyncNowCommand.ExecuteAsync(null);
        // A successful sync from the banner hides it; signed out, the same command keeps it
        // visible and shows an error instead.
        Assert.False(banner.IsVisible);
        Assert.Single(B.Db.GetReceipts());
        await B.Auth.SignOutAsync();
        banner.Show(text);
        await banner.SyncNowCommand.ExecuteAsync(null);
        Assert.Equal((true, true, "Not signed in — nothing to sync."), (banner.IsVisible, banner.IsError, banner.Text));

        // The server's spacing throttles a second peek; the schedule then goes quiet.
        Finance.PeekSpacing = TimeSpan.FromMinutes(1);
        await A.Ledger.PeekAsync();
        Assert.True((await A.Ledger.PeekAsync()).Answer!.Throttled);
        var schedule = new BooksFreshness.PeekSchedule();
        var t0 = DateTimeOffset.UtcNow;
        // The schedule's times follow from these checks. On activation it peeks again at 60 s
        // after the last peek but not at 59 s. Its periodic peek is due at 2 minutes when not
        // minimised, but only from 10 minutes when minimised. After the throttle at minute 10 the
        // minimised timer stays quiet through minute 39, and an activation at minute 40 may peek
        // again.
        Assert.True(schedule.ShouldPeekOnActivated(t0));
        schedule.Peeked(t0);
        Assert.False(schedule.ShouldPeekOnActivated(t0.AddSeconds(59)));
        Assert.True(schedule.ShouldPeekOnActivated(t0.AddSeconds(60)));
        Assert.True(schedule.PeriodicDue(t0.AddMinutes(2), minimised: false));
        Assert.False(schedule.PeriodicDue(t0.AddMinutes(9), minimised: true));
        Assert.True(schedule.PeriodicDue(t0.AddMinutes(10), minimised: true));
        schedule.Throttled(t0.AddMinutes(10));
        Assert.False(schedule.PeriodicDue(t0.AddMinutes(39), minimised: true));
        Assert.True(schedule.ShouldPeekOnActivated(t0.AddMinutes(40)));
    }

    [Fact]
    public async Task Pending_changes_are_flushed_on_close()
    {
        SetTier("pro");
        Assert.True((await A.Ledger.SetModeAsync(SyncMode.Records)).Saved);
        Assert.True((await A.Ledger.SetAutoSyncAsync(true)).SavedToAccount);
        await Synced(A);
        await Synced(B);
        var pushedAt = A.Db.GetSetting(PushedAtSetting, "");
        A.Db.InsertReceipt(Groceries());
        var debouncer = new BooksFreshness.ChangeDebouncer();
        var now = DateTimeOffset.UtcNow;
        // The debouncer is fed the change mark since the last push, taken right after the receipt
        // was inserted.
        debouncer.Observe(A.Db.LocalChangeMark(pushedAt), now);
        // Closing a second later, before the debounced run is due, flushes the change at once.
        Assert.False(debouncer.Due(now.AddSeconds(1)));
        // The local change is still pending at this point, and the change-triggered run that
        // follows carries it to B.
        Assert.True(A.Db.HasLocalChangesSince(pushedAt));
        await Synced(A, SyncReason.Change);
        await Synced(B);
        Assert.Single(B.Db.GetReceipts());
    }

    [Fact]
    public async Task Throttle_daily_allowance_and_storage_refusals()
    {
        Assert.True((await A.Ledger.SetModeAsync(SyncMode.Records)).Saved);
        Finance.BeginSpacing = TimeSpan.FromMinutes(1);
        await Synced(A);
        var soon = await A.Ledger.SyncAsync(SyncReason.Manual);
        Assert.Equal((RunOutcome.Refused, "too_soon"), (soon.Outcome, soon.Reason));
        Assert.StartsWith("You synced a moment ago.", soon.Message);
        // B is on the same account but is not held back by the one-minute spacing that refused A.
        Assert.Equal(RunOutcome.Synced, (await B.Ledger.SyncAsync(SyncReason.Manual)).Outcome);

        // The day's allowance runs out part-way through a push, and the next begin says so.
        Finance.BeginSpacing = TimeSpan.Zero;
        // The cap leaves room for just one more row today, and the new receipt's push needs more
        // than that, so it fails part-way. The next begin then gives the same daily-limit
        // sentence.
        Finance.DailyRowCap = Finance.WrittenToday(A.Auth.User!.Id) + 1;
        A.Db.InsertReceipt(Groceries());
        var spent = await A.Ledger.SyncAsync(SyncReason.Manual);
        Assert.Equal((RunOutcome.Failed, DailyLimitSentence), (spent.Outcome, spent.Message));
        Assert.Equal(DailyLimitSentence, (await A.Ledger.SyncAsync(SyncReason.Manual)).Message);

        // Documents: none on the free plan, and no more than the tier's storage.
        File.WriteAllBytes(Path.Combine(A.Images, "a.jpg"), new byte[64]);
        A.Db.InsertReceipt(Groceries("a.jpg"));
        // With a 64-byte file waiting, the free tier blocks document sync as plan-limit. A pro
        // storage limit of 10 is smaller than the file, so it blocks as quota.
        Assert.Equal("plan-limit", (await A.Files.SyncAsync()).Blocked);
        SetTier("pro");
        Finance.StorageLimits["pro"] = 10;
        Assert.Equal("quota", (await A.Files.SyncAsync()).Blocked);
    }
}
