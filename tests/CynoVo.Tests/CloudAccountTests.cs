/*
 * Runs the cloud account features against a local StubHost. xUnit calls InitializeAsync before
 * each test, which starts the host and writes its URL and key into the Db settings, so every
 * SupabaseAuth, MultiFactor, PlaidLinkGate, FeedbackClient and WatchdogClient built from that Db
 * reaches it. Helpers sign a user up, give the current authenticator code or one the server would
 * refuse, insert a sample receipt and repeat the watchdog join steps. Within a test the steps
 * build on each other, so their order matters.
 */
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services.Security;
using CynoVo.Services.Supabase;
using CynoVo.Services.Watchdog;
using CynoVo.Stubs;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The cloud account against the stand-in backend: sign-in, authenticator, the bank-link gate,
/// consent, the feedback board and the price watchdog, through a real Db pointed at the stub by its settings.</summary>
public class CloudAccountTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own temporary
    /// database.
    /// </summary>
    private readonly TempDb _t = new();
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before any test body, so it is never read while
    /// null.
    /// </summary>
    private StubHost _host = null!;
    private Db Db => _t.Db;

    public async Task InitializeAsync()
    {
        _host = await StubHost.StartAsync();
        // Written before any test body builds a client, so each client made from Db finds the host
        // through its settings.
        Db.SetSetting(SupabaseConfig.UrlSetting, _host.Url);
        Db.SetSetting(SupabaseConfig.KeySetting, "stand-in-key");
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        _t.Dispose();
    }

    /// <summary>
    /// Fails the test at sign-up if the server refuses it, so callers always get a signed-in
    /// SupabaseAuth. Tests that sign in again use the same password, "correct horse".
    /// </summary>
    private async Task<SupabaseAuth> SignedUp(string email = "ada@example.com")
    {
        var auth = new SupabaseAuth(Db);
        Assert.True((await auth.SignUpAsync(email, "correct horse")).Success);
        return auth;
    }

    /// <summary>
    /// The code an authenticator app would show for this secret at the current UTC time.
    /// </summary>
    private static string Now(string secret) => Totp.Code(secret, DateTimeOffset.UtcNow);

    /// <summary>A code that is none of the three the server would take now.</summary>
    private static string Wrong(string secret)
        => new[] { "000000", "111111", "222222", "333333" }.First(c => !Totp.Verify(secret, c, DateTimeOffset.UtcNow));

    [Fact]
    public async Task Account_signs_up_signs_in_refreshes_and_signs_out()
    {
        // A fresh SupabaseAuth over an empty Db has no session.
        Assert.False(new SupabaseAuth(_t.Db).IsSignedIn);
        var ada = await SignedUp();
        Assert.Equal("ada", ada.User!.DisplayName);
        // A second sign-up with the same email is refused with the server's message, whatever the
        // password.
        Assert.Equal("User already registered", (await new SupabaseAuth(Db).SignUpAsync("ada@example.com", "other one")).Message);

        var again = new SupabaseAuth(Db);
        var refused = await again.SignInAsync("ada@example.com", "wrong horse");
        Assert.False(refused.Success);
        Assert.Equal("Invalid login credentials", refused.Message);
        Assert.False(again.IsSignedIn);
        Assert.True((await again.SignInAsync("ADA@example.com", "correct horse")).Success);
        Assert.Equal(ada.User.Id, again.User!.Id);

        // An expiring token is renewed, and the refresh token it used is spent.
        var spent = again.Session!.RefreshToken;
        // Setting ExpiresAt to now makes GetAccessTokenAsync refresh the session rather than hand
        // back the old token.
        again.Session.ExpiresAt = DateTimeOffset.UtcNow;
        Assert.NotNull(await again.GetAccessTokenAsync());
        Assert.NotEqual(spent, again.Session!.RefreshToken);
        // Putting back the refresh token that was already used, then expiring again, makes the
        // refresh fail. GetAccessTokenAsync returns null, and the session is marked as ended and
        // signed out.
        again.Session.RefreshToken = spent;
        again.Session.ExpiresAt = DateTimeOffset.UtcNow;
        Assert.Null(await again.GetAccessTokenAsync());
        Assert.True(again.SessionHasEnded);
        Assert.False(again.IsSignedIn);

        // A sign-out the user asks for is not an ended session: IsSignedIn goes false,
        // SessionHasEnded stays false, and no token is given out afterwards.
        await ada.SignOutAsync();
        Assert.False(ada.IsSignedIn);
        Assert.False(ada.SessionHasEnded);
        Assert.Null(await ada.GetAccessTokenAsync());
    }

    [Fact]
    public async Task A_restart_signs_back_in_with_the_kept_token()
    {
        await SignedUp();
        // SecureStore keeps the token where DPAPI runs (Windows); elsewhere it keeps none and the start stays signed out.
        var kept = SecureStore.LoadRefreshToken(Db) != null;
        var restarted = new MainViewModel(Db);
        // Resumed is awaited so the view model has finished trying the kept token before
        // IsSignedIn is read.
        await restarted.Resumed;
        Assert.Equal(kept, restarted.Settings.Account.IsSignedIn);
    }

    [Fact]
    public async Task Working_offline_the_account_answers_with_a_message_and_signs_out_here()
    {
        var settings = new SettingsViewModel(Db);
        var account = settings.Account;
        account.Email = "ada@example.com";
        account.Password = "correct horse";
        // Signing up through the command leaves the account with a live session, which the test
        // expires below.
        await account.SignUpCommand.ExecuteAsync(null);
        // Attaching ConnectionCenter to this Db lets the WorksOffline switch below block the
        // account's requests.
        ConnectionCenter.Attach(Db);
        settings.WorksOffline = true;
        // ConnectionCenter is static, so the finally turns WorksOffline back off even if an
        // assertion fails.
        try
        {
            // With the session expired, a token needs a refresh request; offline mode stops it, so
            // the result is null.
            account.Auth.Session!.ExpiresAt = DateTimeOffset.UtcNow;
            Assert.Null(await account.Auth.GetAccessTokenAsync());
            await account.SignOutCommand.ExecuteAsync(null);
            Assert.False(account.IsSignedIn);
            // Email and Password are still set from above, so the attempt gets as far as the
            // offline check and reports it in Status.
            await account.SignInCommand.ExecuteAsync(null);
            Assert.StartsWith("CynoVo is set to work offline", account.Status);
        }
        finally { settings.WorksOffline = false; }
    }

    [Fact]
    public async Task Authenticator_is_enrolled_verified_listed_and_removed()
    {
        var auth = await SignedUp();
        var mfa = new MultiFactor(Db, auth);
        // A password sign-in alone gives assurance level Aal1.
        Assert.Equal(AssuranceLevel.Aal1, mfa.Level);

        await mfa.EnrollAsync("Old phone");
        var enrolment = await mfa.EnrollAsync("Phone");   // the abandoned one goes first
        // Only one factor is listed, so the second enrolment replaced the unverified "Old phone"
        // one.
        var factor = Assert.Single(await mfa.ListAsync());
        Assert.Equal(("Phone", false), (factor.FriendlyName, factor.IsVerified));
        Assert.False((await mfa.UnenrollAsync(factor.Id)).Success);   // aal1 may not remove it

        // Wrong picks a code that Verify refuses right now, so this failure does not depend on
        // chance.
        var wrong = await mfa.VerifyAsync(factor.Id, Wrong(enrolment.Secret));
        Assert.False(wrong.Success);
        Assert.StartsWith("That code was not accepted", wrong.Message);
        Assert.Equal(AssuranceLevel.Aal1, mfa.Level);

        var code = Now(enrolment.Secret);
        // A code split by a space, as "123 456", is accepted; success raises this session to Aal2.
        Assert.True((await mfa.VerifyAsync(factor.Id, code[..3] + " " + code[3..])).Success);
        Assert.Equal(AssuranceLevel.Aal2, mfa.Level);
        Assert.True(Assert.Single(await mfa.ListAsync()).IsVerified);

        // At Aal2 the same removal that was refused at Aal1 now succeeds.
        Assert.True((await mfa.UnenrollAsync(factor.Id)).Success);
        Assert.Empty(await mfa.ListAsync());
    }

    [Fact]
    public async Task Bank_link_gate_checks_in_order()
    {
        // Returns only the block the gate reports. plan defaults to true so that each step tests
        // the next check in line.
        async Task<LinkGateBlock> Block(SupabaseAuth a, bool plan = true)
            => (await PlaidLinkGate.CheckAsync(Db, a, new MultiFactor(Db, a), plan)).Block;

        var auth = new SupabaseAuth(Db);
        // Not being signed in blocks first, before the plan is looked at.
        Assert.Equal(LinkGateBlock.SignIn, await Block(auth));
        Assert.True((await auth.SignUpAsync("ada@example.com", "correct horse")).Success);
        Assert.Equal(LinkGateBlock.Plan, await Block(auth, plan: false));
        var mfa = new MultiFactor(Db, auth);
        var enrolment = await mfa.EnrollAsync();
        Assert.Equal(LinkGateBlock.EnrolMfa, await Block(auth));   // an unverified factor is no factor
        Assert.True((await mfa.VerifyAsync(enrolment.FactorId, Now(enrolment.Secret))).Success);

        var later = new SupabaseAuth(Db);   // a new password sign-in is aal1 again
        Assert.True((await later.SignInAsync("ada@example.com", "correct horse")).Success);
        // The account has a verified factor but this session has not used it, so the gate asks for
        // a challenge, not an enrolment.
        Assert.Equal(LinkGateBlock.ChallengeMfa, await Block(later));
        Assert.True((await new MultiFactor(Db, later).VerifyAsync(enrolment.FactorId, Now(enrolment.Secret))).Success);
        Assert.Equal(LinkGateBlock.Consent, await Block(later));
        ConsentLedger.Record(Db, ConsentLedger.BankConnection, true);
        // Called without the plan argument; the gate's default passes the plan check, and with
        // consent recorded nothing blocks.
        var allowed = await PlaidLinkGate.CheckAsync(Db, later, new MultiFactor(Db, later));
        Assert.True(allowed.Allowed);
    }

    [Fact]
    public void Consent_is_recorded_withdrawn_and_kept_as_history()
    {
        Assert.False(ConsentLedger.HasConsent(Db, ConsentLedger.BankConnection));
        Assert.Equal("Not asked yet.", ConsentLedger.Describe(Db, ConsentLedger.BankConnection));
        var granted = ConsentLedger.Record(Db, ConsentLedger.BankConnection, true);
        // The record keeps the exact wording that was shown for that purpose.
        Assert.Equal(ConsentLedger.Wording[ConsentLedger.BankConnection].Wording, granted.WordingShown);
        Assert.True(ConsentLedger.HasConsent(Db, ConsentLedger.BankConnection));
        // Consent is kept per purpose: granting BankConnection leaves PriceWatchdog unconsented.
        Assert.False(ConsentLedger.HasConsent(Db, ConsentLedger.PriceWatchdog));

        ConsentLedger.Withdraw(Db, ConsentLedger.BankConnection);
        Assert.False(ConsentLedger.HasConsent(Db, ConsentLedger.BankConnection));
        // Withdrawing adds a false record instead of removing the grant, so All returns the
        // history in order: true, then false.
        Assert.Equal([true, false], ConsentLedger.All(Db).Select(c => c.Granted));
        Assert.StartsWith("Withdrawn", ConsentLedger.Describe(Db, ConsentLedger.BankConnection));

        // An agreement to an older wording no longer counts.
        Db.SetSetting("Consent.Ledger", JsonSerializer.Serialize(new[]
            { new ConsentRecord(ConsentLedger.BankConnection, 0, true, DateTime.UtcNow, "older") }));
        // Writing the raw setting replaces the whole ledger, so this grant at version 0 is the
        // only record HasConsent can see.
        Assert.False(ConsentLedger.HasConsent(Db, ConsentLedger.BankConnection));
    }

    [Fact]
    public async Task Feedback_post_is_voted_commented_counted_and_deleted()
    {
        // Validate needs no sign-in: the lowercase category "other" is refused, and so is a body
        // of spaces only.
        Assert.False(FeedbackClient.Validate("Dark mode", "other").Ok);
        Assert.False(FeedbackClient.Validate("   ", "Other").Ok);
        // Two accounts, so that ownership, Mine and IVoted can differ between viewers.
        var ada = new FeedbackClient(Db, await SignedUp("ada@example.com"));
        var bob = new FeedbackClient(Db, await SignedUp("bob@example.com"));

        await ada.PostAsync("Feature request", "  Please add dark mode  ", "Ada");
        var seen = Assert.Single(await bob.FeedAsync());
        // Bob sees the body with its spaces trimmed, Ada's display name, and Mine false because he
        // did not write it.
        Assert.Equal(("Please add dark mode", "Ada", false), (seen.Body, seen.DisplayName, seen.Mine));
        // The second argument says whether the user has already voted. false means add a vote, and
        // the call returns the new state, true.
        Assert.True(await bob.ToggleVoteAsync(seen.Id, false));
        await bob.CommentAsync(seen.Id, "Yes please", "Bob");

        var mine = Assert.Single(await ada.FeedAsync());
        // Ada's view counts Bob's vote and comment, marks the post as hers, and shows IVoted false
        // because only Bob voted.
        Assert.Equal((1, 1, true, false), (mine.Votes, mine.Comments, mine.Mine, mine.IVoted));
        Assert.True(Assert.Single(await bob.FeedAsync()).IVoted);
        var reply = Assert.Single(await ada.CommentsAsync(mine.Id));
        Assert.Equal(("Bob", "Yes please"), (reply.DisplayName, reply.Body));

        // Passing true takes Bob's vote away, and the count drops back to 0.
        Assert.False(await bob.ToggleVoteAsync(seen.Id, true));
        Assert.Equal(0, Assert.Single(await ada.FeedAsync()).Votes);
        await bob.DeleteAsync(seen.Id);   // not his: the row stays
        Assert.Single(await ada.FeedAsync());
        await ada.DeleteAsync(mine.Id);
        Assert.Empty(await bob.FeedAsync());
    }

    /// <summary>
    /// One receipt with four lines. The watchdog tests expect two of them, the milk and the
    /// bananas, to be sent and two to be withheld.
    /// </summary>
    private void AddReceipt() => Db.InsertReceipt(new Receipt
    {
        Store = "PUBLIX #1234 TAMPA", PurchasedAt = new DateTime(2024, 5, 3, 14, 20, 0), Total = 16.29m,
        Items =
        [
            new ReceiptItem { Name = "WHOLE MILK 1 GAL", LineTotal = 4.29m },
            new ReceiptItem { Name = "BANANAS", Quantity = 3, LineTotal = 1.50m },
            new ReceiptItem { Name = "RX COPAY", LineTotal = 10.00m },
            new ReceiptItem { Name = "TAX", LineTotal = 0.50m },
        ],
    });

    /// <summary>What WatchdogViewModel does on Join: the server first, then consent and membership here.</summary>
    private async Task<(WatchdogClient Client, string Salt)> Joined()
    {
        // The server join comes first; it returns the salt and join time that the local membership
        // record stores.
        var client = new WatchdogClient(Db, await SignedUp());
        var (_, salt, joinedAt) = await client.JoinAsync();
        ConsentLedger.Record(Db, ConsentLedger.PriceWatchdog, true);
        // sendEarlierReceipts is true so the receipt added before joining is part of the first
        // send.
        WatchdogMembership.Save(Db, new WatchdogArea("336", "fl"), salt, joinedAt, sendEarlierReceipts: true);
        return (client, salt);
    }

    [Fact]
    public async Task Watchdog_joins_sends_once_reads_status_and_leaves()
    {
        AddReceipt();
        var (client, salt) = await Joined();
        Assert.True(WatchdogMembership.IsMember(Db));

        // Of the four lines, 2 are sent and 2 withheld; nothing is rejected or left for later.
        var report = await WatchdogSender.RunAsync(Db, client);
        Assert.Equal((2, 0, 2, 0, null), (report.Sent, report.Rejected, report.Withheld, report.LeftForLater, report.StoppedBecause));
        // Reads what the host received, straight from its BackendStore table.
        var stored = _host.Store<BackendStore>().Table("watchdog", "lines");
        // The area saved as "fl" arrives as "FL", and the store text "PUBLIX #1234 TAMPA" arrives
        // as the chain "Publix".
        Assert.All(stored, l => Assert.Equal(("Publix", "336", "FL"), ((string)l["chain"]!, (string)l["zip3"]!, (string)l["state"]!)));
        // Sorted because the order in which the lines arrive is not part of what is checked.
        Assert.Equal(["BANANAS", "WHOLE MILK 1 GAL"], stored.Select(l => (string)l["item_text"]!).Order());
        Assert.Equal(2, Db.CountWatchdogSent()["Sent"]);
        // Checks the text after the first ": " in the last-run summary.
        Assert.StartsWith("2 line(s) sent", WatchdogMembership.LastRun(Db).Split(": ")[1]);

        var second = await WatchdogSender.RunAsync(Db, client);
        // A second run finds nothing new, and the host still holds two rows, so sent lines are not
        // sent again.
        Assert.Equal((0, 0, 0), (second.Sent, second.Duplicates, second.Withheld));
        Assert.Equal(2, stored.Count);

        var status = await client.StatusAsync();
        // Status returns the same salt that JoinAsync gave, and today's count and the total count
        // both equal the two lines sent.
        Assert.Equal((true, true, salt, 2, 2L), (status.SignedIn, status.Joined, status.LineSalt, status.LinesToday, status.LinesTotal));

        // LeaveAsync reports 2, the number of lines this member sent. Leaving then undoes the join
        // in reverse: server, consent, local membership.
        Assert.Equal(2, await client.LeaveAsync());
        ConsentLedger.Withdraw(Db, ConsentLedger.PriceWatchdog);
        WatchdogMembership.Clear(Db);
        Assert.False(WatchdogMembership.IsMember(Db));
        Assert.False((await client.StatusAsync()).Joined);
        // Leaving again throws WatchdogException with NotMember instead of returning zero.
        Assert.Equal(WatchdogRefusal.NotMember, (await Assert.ThrowsAsync<WatchdogException>(() => client.LeaveAsync())).Refusal);
    }

    [Fact]
    public async Task Watchdog_lines_over_the_daily_cap_wait_for_the_next_send()
    {
        var backend = _host.Store<BackendStore>();
        // The host accepts only one line a day, while this receipt has two lines to send.
        backend.WatchdogDailyCap = 1;
        AddReceipt();
        var (client, _) = await Joined();

        var capped = await WatchdogSender.RunAsync(Db, client);
        // Nothing goes at all: both lines are left for later rather than one being sent to fill
        // the cap.
        Assert.Equal((0, 2, 2), (capped.Sent, capped.LeftForLater, capped.Withheld));
        Assert.Equal("That's today's limit of lines. The rest will go tomorrow.", capped.StoppedBecause);
        // With nothing sent, no "Sent" count is recorded.
        Assert.False(Db.CountWatchdogSent().ContainsKey("Sent"));

        backend.WatchdogDailyCap = 10;
        // Once the cap is raised, the next run sends both lines that were held back.
        Assert.Equal(2, (await WatchdogSender.RunAsync(Db, client)).Sent);
    }
}
