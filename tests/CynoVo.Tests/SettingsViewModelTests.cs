/*
 * Exercises the Settings page and the setup wizard on a fresh TempDb. The wizard answers are read
 * back through UserProfile. Palette, consent and state rate changes are checked in the stored
 * settings. Sign up, sign in and the books sync mode go through the Supabase settings aimed at a
 * local StubHost.
 */
using CynoVo.Data;
using CynoVo.Services;
using CynoVo.Services.Security;
using CynoVo.Services.Supabase;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The Settings page and the setup wizard, through their view models on a real Db.</summary>
public class SettingsViewModelTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    public void Dispose() => _t.Dispose();

    [Fact]
    public void Wizard_saves_the_answers_and_marks_the_profile_complete()
    {
        var closed = false;
        // The callback only records that the wizard asked to close.
        var wizard = new OnboardingViewModel(Db, () => closed = true);
        // The first step takes several answers, stored in option order 0 then 2 whatever order
        // they were ticked in.
        wizard.Current.Options[2].IsChosen = true;   // two help options: both kept
        wizard.Current.Options[0].IsChosen = true;
        wizard.NextCommand.Execute(null);
        wizard.NextCommand.Execute(null);
        wizard.Current.Options[1].IsChosen = true;   // saving for: one answer, the latest
        // The saving-for step keeps one answer, so ticking option 3 replaces option 1.
        wizard.Current.Options[3].IsChosen = true;
        while (!wizard.IsLast) wizard.NextCommand.Execute(null);
        Assert.False(closed);
        // Only Next on the last step finishes the wizard and calls close.
        wizard.NextCommand.Execute(null);

        Assert.True(closed);
        var profile = UserProfile.Load(Db);
        Assert.True(profile.IsComplete);
        Assert.Equal([UserProfile.HelpOptions[0], UserProfile.HelpOptions[2]], profile.HelpWith);
        Assert.Equal(UserProfile.SavingTargetOptions[3], profile.SavingFor);
        // A completed profile no longer triggers the wizard.
        Assert.False(UserProfile.ShouldOfferWizard(Db));

        var settings = new SettingsViewModel(Db);
        Assert.Equal(profile.Summary(), settings.ProfileSummary);
        Assert.True(new OnboardingViewModel(Db, () => { }).Steps[2].Options[3].IsChosen);   // opened again: the answers are there
    }

    [Fact]
    public void Palette_consent_and_state_rate_are_kept_in_the_settings()
    {
        var settings = new SettingsViewModel(Db);
        settings.SelectPaletteCommand.Execute("Ocean");
        // The chosen palette name is stored under the UiPalette setting.
        Assert.Equal("Ocean", Db.GetSetting("UiPalette", ""));

        var bank = settings.Consents.Single(c => c.Purpose == ConsentLedger.BankConnection);
        Assert.Equal(("Not asked yet.", false), (bank.State, bank.IsGiven));
        bank.GiveCommand.Execute(null);
        Assert.True(ConsentLedger.HasConsent(Db, ConsentLedger.BankConnection));
        bank.WithdrawCommand.Execute(null);
        Assert.False(ConsentLedger.HasConsent(Db, ConsentLedger.BankConnection));
        Assert.StartsWith("Withdrawn", bank.State);
        // Giving and withdrawing are each kept as an entry, making two in the consent ledger.
        Assert.Equal(2, ConsentLedger.All(Db).Count);

        Db.SetSetting(TaxEstimator.ProfileSetting, """{"Filing":"married-joint","StateRatePct":0,"ExtraDeductions":0,"Credits":500,"NonTaxableAnnual":0}""");
        // The NC rate of 4.25 is applied, while the unknown state XX and the text that is not JSON
        // change nothing. The other profile fields stay as stored.
        settings.ApplyStateRate("""{"state":"NC","rate":4.25}""");
        settings.ApplyStateRate("""{"state":"XX","rate":9}""");
        settings.ApplyStateRate("not json");
        Assert.Equal(TaxProfile.Default with { Filing = FilingStatus.MarriedJoint, Credits = 500, StateRatePct = 4.25m }, TaxEstimator.LoadProfile(Db));
    }

    [Fact]
    public async Task Account_signs_up_and_in_and_books_mode_follows_the_account()
    {
        await using var host = await StubHost.StartAsync();
        Db.SetSetting(SupabaseConfig.UrlSetting, host.Url);
        Db.SetSetting(SupabaseConfig.KeySetting, "stand-in-key");
        var settings = new SettingsViewModel(Db);
        await settings.SetBooksModeCommand.ExecuteAsync(SyncMode.Records);
        // While signed out, the request leaves the mode Off.
        Assert.Equal(SyncMode.Off, settings.BooksMode);   // signed out: nothing changes

        var account = settings.Account;
        (account.Email, account.Password) = ("ada@example.com", "correct horse");
        await account.SignUpCommand.ExecuteAsync(null);
        Assert.True(account.IsSignedIn);
        // The shown name is the part of the email before the @.
        Assert.Equal("ada", account.SignedInAs);

        var other = new SettingsViewModel(Db).Account;
        (other.Email, other.Password) = ("ada@example.com", "wrong horse");
        await other.SignInCommand.ExecuteAsync(null);
        // The wrong password leaves the account signed out, with the server's message as status.
        Assert.Equal((false, "Invalid login credentials"), (other.IsSignedIn, other.Status));
        other.Password = "correct horse";
        await other.SignInCommand.ExecuteAsync(null);
        Assert.True(other.IsSignedIn);

        await settings.SetBooksModeCommand.ExecuteAsync(SyncMode.Records);
        Assert.Equal(SyncMode.Records, settings.BooksMode);
        await settings.SetBooksModeCommand.ExecuteAsync(SyncMode.Whole);   // Pro only: refused, the mode stays
        Assert.Equal(SyncMode.Records, settings.BooksMode);
        // The books service reports the same mode that the view model shows.
        Assert.Equal(SyncMode.Records, (await settings.Books.ReadStatusAsync())!.Mode);

        await account.SignOutCommand.ExecuteAsync(null);
        Assert.False(account.IsSignedIn);
    }
}
