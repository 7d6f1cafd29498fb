using System.Text.Json;
using CynoVo.Data;
using CynoVo.Services;
using CynoVo.Services.Banking;
using CynoVo.Services.Security;
using CynoVo.Services.Supabase;
using CynoVo.Services.Watchdog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// The Settings page: the look, the setup profile, the personality test, the state tax rate,
/// the account and its banks, books sync, consent and erasing the financial data; and the
/// sections that have no page of their own (plan, alert rules, matching, and in
/// SettingsViewModel.Wpf.cs the palettes, the feedback board and the price watchdog).
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    public SettingsViewModel(Db db, SupabaseAuth? auth = null)
    {
        Db = db;
        Account = new AccountViewModel(db, auth);
        Banks = new BanksViewModel(db, Account);
        Books = new LedgerSync(db, Account.Auth);
        Plan = new PlanViewModel(db);
        AlertSettings = new AlertSettingsViewModel(db);
        Matching = new MatchingSettingsViewModel(db);
        Consents = [new ConsentRow(db, ConsentLedger.BankConnection), new ConsentRow(db, ConsentLedger.CloudBackup)];
        Plugs = Enum.GetValues<Connector>().Select(c => new PlugRow(db, c)).ToList();
        _worksOffline = db.GetSetting(ConnectionCenter.WorksOfflineSetting, "0") == "1";
        _selectedPalette = db.GetSetting("UiPalette", "");
        _booksMode = LedgerSync.ParseMode(db.GetSetting(LedgerSync.ModeSetting, ""));
        _booksAutoSync = LedgerSync.LocalAutoSyncOn(db);
        BuildWpfSections();
        Account.Changed += () =>
        {
            OnAccountChanged();
            _ = Banks.RefreshAsync();
        };
        RefreshProfile();
        RefreshPersonalityStatus();
    }

    public Db Db { get; }
    public AccountViewModel Account { get; }
    public BanksViewModel Banks { get; }
    public LedgerSync Books { get; }
    public PlanViewModel Plan { get; }
    public AlertSettingsViewModel AlertSettings { get; }
    public MatchingSettingsViewModel Matching { get; }
    public IReadOnlyList<ConsentRow> Consents { get; }

    /// <summary>Settings ▸ Connections: every connector's plug, and Works Offline over them all.</summary>
    public IReadOnlyList<PlugRow> Plugs { get; }
    [ObservableProperty] private bool _worksOffline;
    partial void OnWorksOfflineChanged(bool value) => Db.SetSetting(ConnectionCenter.WorksOfflineSetting, value ? "1" : "0");

    /// <summary>Feedback and Watchdog (SettingsViewModel.Wpf.cs) are built here.</summary>
    partial void BuildWpfSections();
    /// <summary>Hands the account to the sections that ride on it (SettingsViewModel.Wpf.cs).</summary>
    partial void OnAccountChanged();
    /// <summary>Applies the stored palette to the running app (SettingsViewModel.Wpf.cs).</summary>
    partial void ApplyTheme();

    // ---- Look ----------------------------------------------------------------------------

    [ObservableProperty] private string _selectedPalette;

    [RelayCommand]
    private void SelectPalette(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        Db.SetSetting("UiPalette", name);
        SelectedPalette = name;
        ApplyTheme();
    }

    // ---- Setup profile and personality ---------------------------------------------------

    [ObservableProperty] private string _profileSummary = "";
    [ObservableProperty] private string _personalityStatus = "";

    /// <summary>Opens the setup wizard; the view sets it.</summary>
    public Action? OpenWizard { get; set; }

    /// <summary>Called after the wizard closes, so the rest of the app can follow the new profile.</summary>
    public Action? OnProfileChanged { get; set; }

    [RelayCommand]
    private void StartWizard() => OpenWizard?.Invoke();

    public void RefreshProfile() => ProfileSummary = UserProfile.Load(Db).Summary();

    public void RefreshPersonalityStatus()
    {
        var archetype = Db.GetSetting("PersonalityArchetype", "");
        PersonalityStatus = archetype.Length == 0
            ? "Not taken yet."
            : $"{archetype} · {Db.GetSetting("PersonalityBudgetStyle", "")} (taken {Db.GetSetting("PersonalityTakenAt", "")})";
    }

    // ---- State tax rate, from the map -----------------------------------------------------

    [ObservableProperty] private string _stateRateStatus = "";

    /// <summary>
    /// The map's message, <c>{"state":"NC","rate":4.5}</c>: the rate the person typed for the state
    /// they picked becomes the tax profile's state rate.
    /// </summary>
    public void ApplyStateRate(string? message)
    {
        string? state;
        decimal rate;
        try
        {
            using var doc = JsonDocument.Parse(message ?? "");
            state = doc.RootElement.GetProperty("state").GetString();
            rate = doc.RootElement.GetProperty("rate").GetDecimal();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return;
        }
        var name = WatchdogStates.All.FirstOrDefault(s => s.Code == state).Name;
        if (name == null || rate < 0)
        {
            StateRateStatus = "Pick a state on the map and type its income tax rate.";
            return;
        }
        var profile = TaxEstimator.LoadProfile(Db) with { StateRatePct = rate };
        Db.SetSetting(TaxEstimator.ProfileSetting, JsonSerializer.Serialize(profile));
        StateRateStatus = $"{name}: the tax estimates now use a state rate of {rate:0.##}%.";
    }


    // ---- Books sync ------------------------------------------------------------------------

    public SyncMode[] BooksModes { get; } = Enum.GetValues<SyncMode>();
    [ObservableProperty] private SyncMode _booksMode;
    [ObservableProperty] private bool _booksAutoSync;
    [ObservableProperty] private string _booksStatus = "";

    /// <summary>Off, records only, or everything with the documents; the account keeps the choice.</summary>
    [RelayCommand]
    private async Task SetBooksModeAsync(SyncMode mode)
    {
        BooksStatus = (await Books.SetModeAsync(mode)).Message;
        BooksMode = LedgerSync.ParseMode(Db.GetSetting(LedgerSync.ModeSetting, ""));
    }

    /// <summary>After a run here that succeeded, so the pages read what it pulled.</summary>
    public Action? OnBooksSynced { get; set; }

    /// <summary>A manual run, the one a free account is allowed; its result shows as the status.</summary>
    [RelayCommand]
    private async Task SyncBooksAsync()
    {
        var run = await Books.SyncAsync(SyncReason.Manual);
        BooksStatus = run.Message;
        if (run.Succeeded) OnBooksSynced?.Invoke();
    }

    [RelayCommand]
    private async Task SetBooksAutoSyncAsync(bool on)
    {
        BooksStatus = (await Books.SetAutoSyncAsync(on)).Message;
        BooksAutoSync = on;
    }

    // ---- Erasing the financial data ---------------------------------------------------------

    public string RetentionSummary => DataErasure.RetentionSummary;
    [ObservableProperty] private bool _confirmingErase;
    [ObservableProperty] private string _erasureStatus = "";

    [RelayCommand]
    private void AskToErase() => ConfirmingErase = true;

    [RelayCommand]
    private void KeepData() => ConfirmingErase = false;

    /// <summary>Erases the books, their scans and the connected banks, and says what happened.</summary>
    [RelayCommand]
    private async Task EraseAsync()
    {
        ConfirmingErase = false;
        var report = await DataErasure.EraseFinancialDataAsync(Db, Account.IsSignedIn ? new ServerBankProvider(Account.Auth) : null);
        ErasureStatus = string.Join(" ", report.Problems.Prepend(report.Summary));
        foreach (var c in Consents) c.Refresh();
        await Banks.RefreshAsync();
    }
}
