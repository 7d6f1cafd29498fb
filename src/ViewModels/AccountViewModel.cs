using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Services.Supabase;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// Settings ▸ Account: the Soldeto Command account (sign up, sign in, sign out) and its
/// authenticator (enrol, verify, remove). The other sections ride on <see cref="Auth"/>.
/// </summary>
public partial class AccountViewModel : ObservableObject
{
    private readonly Db _db;
    private MfaEnrollment? _enrolment;

    public AccountViewModel(Db db, SupabaseAuth? auth = null)
    {
        _db = db;
        Auth = auth ?? new SupabaseAuth(db);
        Mfa = new MultiFactor(db, Auth);
    }

    public SupabaseAuth Auth { get; }
    public MultiFactor Mfa { get; }

    /// <summary>Raised after every sign-in, sign-up, sign-out and verified code.</summary>
    public event Action? Changed;

    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _code = "";
    /// <summary>The new authenticator's secret and link, shown until it is verified.</summary>
    [ObservableProperty] private string _enrolSecret = "";
    [ObservableProperty] private string _enrolUri = "";
    /// <summary>The new authenticator's QR code as the server drew it (drawn by TotpQr in the .Wpf part).</summary>
    [ObservableProperty] private string _enrolQr = "";

    /// <summary>Set from the password box, which cannot bind.</summary>
    public string Password { get; set; } = "";

    public bool IsSignedIn => Auth.IsSignedIn;
    public string SignedInAs => Auth.User?.DisplayName ?? "";
    public bool IsTwoFactorVerified => Mfa.IsStepUpSatisfied;
    public ObservableCollection<MfaFactor> Factors { get; } = new();

    [RelayCommand]
    private Task SignInAsync() => PasswordAsync(Auth.SignInAsync);

    [RelayCommand]
    private Task SignUpAsync() => PasswordAsync(Auth.SignUpAsync);

    private async Task PasswordAsync(Func<string, string, CancellationToken, Task<AuthResult>> send)
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var result = await send(Email, Password, default);
            Status = result.Message;
            if (result.Success) await SignedInAsync();
        }
        finally { IsBusy = false; Announce(); }
    }

    /// <summary>At the start: signs back in with the refresh token a previous run kept.</summary>
    public async Task ResumeAsync()
    {
        if (!(await Auth.RefreshAsync()).Success) return;
        await SignedInAsync();
        Announce();
    }

    /// <summary>After a sign-in: the authenticators, and the preferences the account keeps.</summary>
    private async Task SignedInAsync()
    {
        await LoadFactorsAsync();
        await new CloudSync(_db, Auth).SyncAsync();
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        await Auth.SignOutAsync();
        Factors.Clear();
        EnrolSecret = EnrolUri = EnrolQr = "";
        _enrolment = null;
        Status = "Signed out.";
        Announce();
    }

    [RelayCommand]
    private async Task EnrolAsync()
    {
        try
        {
            _enrolment = await Mfa.EnrollAsync();
            EnrolSecret = _enrolment.Secret;
            EnrolUri = _enrolment.Uri;
            EnrolQr = _enrolment.QrSvg;
            Status = "Add this key to your authenticator app, then enter the code it shows.";
        }
        catch (Exception ex) { Status = "Couldn't start the authenticator: " + ex.Message; }
        await LoadFactorsAsync();
    }

    /// <summary>Verifies the new authenticator, or presents a code from the one already set up.</summary>
    [RelayCommand]
    private async Task VerifyAsync()
    {
        var factorId = _enrolment?.FactorId ?? Factors.FirstOrDefault(f => f.IsVerified)?.Id;
        if (factorId == null) { Status = "Set up an authenticator first."; return; }
        var result = await Mfa.VerifyAsync(factorId, Code);
        Status = result.Message;
        if (result.Success)
        {
            _enrolment = null;
            EnrolSecret = EnrolUri = EnrolQr = Code = "";
        }
        await LoadFactorsAsync();
        Announce();
    }

    [RelayCommand]
    private async Task RemoveFactorAsync(MfaFactor factor)
    {
        Status = (await Mfa.UnenrollAsync(factor.Id)).Message;
        await LoadFactorsAsync();
    }

    private async Task LoadFactorsAsync()
    {
        Factors.Clear();
        if (!IsSignedIn) return;
        foreach (var f in await Mfa.ListAsync()) Factors.Add(f);
    }

    private void Announce()
    {
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(SignedInAs));
        OnPropertyChanged(nameof(IsTwoFactorVerified));
        Changed?.Invoke();
    }
}
