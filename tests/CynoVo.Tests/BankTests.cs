using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services.Banking;
using CynoVo.Services.Security;
using CynoVo.Services.Supabase;
using CynoVo.Stubs;
using Xunit;

namespace CynoVo.Tests;

/// <summary>Bank connections through the backend's bank functions on the stand-in: the link gate, linking,
/// importing into accounts and ledger entries, unlinking and erasure, through a real Db.</summary>
public class BankTests : IAsyncLifetime
{
    /// <summary>
    /// One fresh database per test; it is disposed last, after the host that was writing to it has
    /// stopped.
    /// </summary>
    private readonly TempDb _t = new();
    private readonly HttpClient _browser = new();
    private StubHost _host = null!;
    private Db Db => _t.Db;

    /// <summary>
    /// The host has to be started before its Url can be stored, and both settings are written
    /// before any test makes a SupabaseAuth on this Db.
    /// </summary>
    public async Task InitializeAsync()
    {
        _host = await StubHost.StartAsync();
        Db.SetSetting(SupabaseConfig.UrlSetting, _host.Url);
        Db.SetSetting(SupabaseConfig.KeySetting, "stand-in-key");
    }

    public async Task DisposeAsync()
    {
        _browser.Dispose();
        await _host.DisposeAsync();
        _t.Dispose();
    }

    /// <summary>
    /// A 50 ms poll means a link finished 150 ms after its page opens is picked up within a few
    /// polls, keeping each test short.
    /// </summary>
    private static ServerBankProvider Provider(SupabaseAuth auth) => new(auth) { PollInterval = TimeSpan.FromMilliseconds(50) };

    /// <summary>The flow as Settings runs it; the page is finished at the bank a moment after it opens.</summary>
    private BankLinkFlow Flow(SupabaseAuth auth, MultiFactor mfa, ServerBankProvider provider, bool hasPlan = true)
        => new(provider, ct => PlaidLinkGate.CheckAsync(Db, auth, mfa, hasPlan, ct),
            url => Task.Run(async () => { await Task.Delay(150); (await _browser.GetAsync(url)).EnsureSuccessStatusCode(); }));

    /// <summary>Signed up, authenticator verified (aal2) and consent given.</summary>
    private async Task<(SupabaseAuth, MultiFactor, ServerBankProvider)> Ready()
    {
        var auth = new SupabaseAuth(Db);
        Assert.True((await auth.SignUpAsync("ada@example.com", "correct horse")).Success);
        var mfa = new MultiFactor(Db, auth);
        var enrolment = await mfa.EnrollAsync();
        Assert.True((await mfa.VerifyAsync(enrolment.FactorId, Totp.Code(enrolment.Secret, DateTimeOffset.UtcNow))).Success);
        ConsentLedger.Record(Db, ConsentLedger.BankConnection, true);
        return (auth, mfa, Provider(auth));
    }

    /// <summary>
    /// Passing outcome.Message as the assertion text shows why the link was refused when a test
    /// fails here.
    /// </summary>
    private async Task<ServerBankItem> Linked(SupabaseAuth auth, MultiFactor mfa, ServerBankProvider provider)
    {
        var outcome = await Flow(auth, mfa, provider).ConnectAsync();
        Assert.True(outcome.Connected, outcome.Message);
        return outcome.Item!;
    }

    [Fact]
    public async Task Link_is_refused_at_each_gate_until_it_holds()
    {
        var auth = new SupabaseAuth(Db);
        var mfa = new MultiFactor(Db, auth);
        async Task<LinkGateBlock> Block(bool plan = true)
        {
            var outcome = await Flow(auth, mfa, Provider(auth), plan).ConnectAsync();
            Assert.Equal(BankLinkResult.Blocked, outcome.Result);
            return outcome.Block;
        }

        Assert.Equal(LinkGateBlock.SignIn, await Block());
        Assert.True((await auth.SignUpAsync("ada@example.com", "correct horse")).Success);
        // hasPlan is false only for this call, and the user has not enrolled an authenticator yet,
        // so getting Plan rather than EnrolMfa shows the plan is checked before the authenticator.
        Assert.Equal(LinkGateBlock.Plan, await Block(plan: false));
        var enrolment = await mfa.EnrollAsync();
        // An authenticator that is enrolled but not yet verified still blocks at EnrolMfa.
        Assert.Equal(LinkGateBlock.EnrolMfa, await Block());
        Assert.True((await mfa.VerifyAsync(enrolment.FactorId, Totp.Code(enrolment.Secret, DateTimeOffset.UtcNow))).Success);

        auth = new SupabaseAuth(Db);   // a new password sign-in is aal1 again
        Assert.True((await auth.SignInAsync("ada@example.com", "correct horse")).Success);
        mfa = new MultiFactor(Db, auth);
        Assert.Equal(LinkGateBlock.ChallengeMfa, await Block());
        var refused = await Assert.ThrowsAsync<BankProviderException>(() => Provider(auth).BeginLinkAsync());
        Assert.Equal(403, refused.Status);   // the server holds the same line
        Assert.True((await mfa.VerifyAsync(enrolment.FactorId, Totp.Code(enrolment.Secret, DateTimeOffset.UtcNow))).Success);
        Assert.Equal(LinkGateBlock.Consent, await Block());

        ConsentLedger.Record(Db, ConsentLedger.BankConnection, true);
        Assert.True((await Flow(auth, mfa, Provider(auth)).ConnectAsync()).Connected);
        Assert.Single(_host.Store<BankStore>().Links);   // no link was started while a gate was shut
    }

    [Fact]
    public async Task Bank_is_linked_listed_and_imported_page_by_page()
    {
        var (auth, mfa, provider) = await Ready();
        LinkHandle handle = null!;
        // The started callback captures the link handle, so the test can resume the same link
        // after the flow has already picked it up.
        var outcome = await Flow(auth, mfa, provider).ConnectAsync("Business", started: h => handle = h);
        var item = outcome.Item!;
        Assert.Equal(("Tidewater Sandbox Bank", "Business", 2), (item.Institution, item.Scope, item.Accounts.Count));
        Assert.Equal(item.ItemId, Assert.Single(await provider.ListItemsAsync()).ItemId);
        var twice = await Flow(auth, mfa, provider).ResumeAsync(handle);   // already picked up
        Assert.Equal((BankLinkResult.Refused, null), (twice.Result, twice.Resume));

        var sync = new BankSyncService(Db);
        var first = await sync.ImportServerItemAsync(item, provider);
        // Import is paged and may come back still arriving. The first run adds 4 entries over 2
        // pages across 2 accounts. The second adds 3 and reports nothing still arriving. The third
        // adds none but updates one entry and removes one, which leaves 4 + 3 − 1 = 6 entries.
        Assert.Equal((4, 2, 2, true), (first.Added, first.Pages, first.AccountsTouched, first.StillArriving));
        var accounts = Db.GetAccounts();
        // Both lists are sorted first, so the order in which the accounts were created does not
        // matter.
        Assert.Equal([AccountKind.Checking, AccountKind.CreditCard], accounts.Select(a => a.Kind).Order());
        Assert.All(accounts, a => Assert.Equal(("Tidewater Sandbox Bank", "Business"), (a.Institution, a.Scope)));

        var second = await sync.ImportServerItemAsync(item, provider);
        Assert.Equal((3, false), (second.Added, second.StillArriving));
        Assert.Equal(2, Db.GetAccounts().Count);   // mapped once, not twice

        var third = await sync.ImportServerItemAsync(item, provider);
        Assert.Equal((0, 1, 1), (third.Added, third.Updated, third.Removed));
        var entries = Db.GetLedgerEntries();
        Assert.Equal(6, entries.Count);
        Assert.All(entries, e => Assert.Equal(LedgerSource.Plaid, e.SourceKind));
        Assert.Equal(3, entries.Count(e => e.AccountId == accounts.Single(a => a.Kind == AccountKind.Checking).Id));
        var cafe = Db.GetLedgerEntryBySourceRef(BankSyncService.SourceRefFor("plaid", item.ItemId + "-t04"))!;
        Assert.Equal((-21.50m, false), (cafe.Amount, cafe.IsPending));
        Assert.Null(Db.GetLedgerEntryBySourceRef(BankSyncService.SourceRefFor("plaid", item.ItemId + "-t03")));
        Assert.StartsWith("Nothing new from", (await sync.ImportServerItemAsync(item, provider)).Message);
        Assert.NotNull(Assert.Single(await provider.ListItemsAsync()).LastSyncedAt);
    }

    [Fact]
    public async Task Bank_is_unlinked_keeping_or_deleting_its_entries()
    {
        var (auth, mfa, provider) = await Ready();
        var sync = new BankSyncService(Db);
        var first = await Linked(auth, mfa, provider);
        await sync.ImportServerItemAsync(first, provider);

        // Unlinking with deleteEntries false returns 0 deleted and clears the account map, but the
        // 4 imported entries stay.
        Assert.Equal(0, await sync.UnlinkServerItemAsync(first, provider, deleteEntries: false));
        Assert.Empty(await provider.ListItemsAsync());
        Assert.Empty(BankAccountMap.Load(Db));
        Assert.Equal(4, Db.GetLedgerEntries().Count);

        var again = await Linked(auth, mfa, provider);
        await sync.ImportServerItemAsync(again, provider);
        Assert.Equal(2, Db.GetAccounts().Count);   // the same accounts, known by their last four
        // 8 is the 4 entries kept from the first link plus the 4 from this import, and the ledger
        // is empty afterwards, so the test expects the delete to take the earlier link's entries
        // too.
        Assert.Equal(8, await sync.UnlinkServerItemAsync(again, provider, deleteEntries: true));
        Assert.Empty(Db.GetLedgerEntries());
        Assert.Equal("not-found", (await sync.ImportServerItemAsync(again, provider)).Failure?.Code);
    }

    [Fact]
    public async Task Erasure_removes_the_records_and_revokes_the_links()
    {
        var (auth, mfa, provider) = await Ready();
        var item = await Linked(auth, mfa, provider);
        await new BankSyncService(Db).ImportServerItemAsync(item, provider);
        var goalId = Db.SaveGoal(new Goal { Name = "Trip", Target = 500m });
        Db.AddGoalContribution(goalId, 50m, DateTime.Now);

        var report = await DataErasure.EraseFinancialDataAsync(Db, provider);
        Assert.True(report.Clean, report.Summary);
        // The report counts the 4 imported ledger rows and the 1 bank link it revoked; the goal
        // contribution and the bank-connection consent are checked as gone below.
        Assert.Equal((4, 1), (report.LedgerRows, report.BanksRevoked));
        Assert.Empty(await provider.ListItemsAsync());
        Assert.Empty(Db.GetLedgerEntries());
        Assert.Empty(Db.GetGoalContributions(goalId));
        Assert.False(ConsentLedger.HasConsent(Db, ConsentLedger.BankConnection));
    }
}
