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

    /// <summary>The states laid out as a tile map, west to east and north to south: code, column, row.</summary>
    private static readonly (string State, int Col, int Row)[] StateTiles =
    {
        ("ME", 10, 0), ("VT", 9, 1), ("NH", 10, 1),
        ("WA", 0, 2), ("ID", 1, 2), ("MT", 2, 2), ("ND", 3, 2), ("MN", 4, 2),
        ("IL", 5, 2), ("WI", 6, 2), ("MI", 7, 2), ("NY", 8, 2), ("MA", 9, 2), ("RI", 10, 2),
        ("OR", 0, 3), ("NV", 1, 3), ("WY", 2, 3), ("SD", 3, 3), ("IA", 4, 3),
        ("IN", 5, 3), ("OH", 6, 3), ("PA", 7, 3), ("NJ", 8, 3), ("CT", 9, 3),
        ("CA", 0, 4), ("UT", 1, 4), ("CO", 2, 4), ("NE", 3, 4), ("MO", 4, 4),
        ("KY", 5, 4), ("WV", 6, 4), ("VA", 7, 4), ("MD", 8, 4), ("DE", 9, 4),
        ("AZ", 1, 5), ("NM", 2, 5), ("KS", 3, 5), ("AR", 4, 5), ("TN", 5, 5),
        ("NC", 6, 5), ("SC", 7, 5), ("DC", 8, 5),
        ("OK", 3, 6), ("LA", 4, 6), ("MS", 5, 6), ("AL", 6, 6), ("GA", 7, 6),
        ("HI", 0, 7), ("AK", 1, 7), ("TX", 3, 7), ("FL", 8, 7),
    };

    /// <summary>The page the settings map shows: pick a state, type its rate, and it is posted back.</summary>
    public static string BuildMapHtml()
    {
        var tiles = JsonSerializer.Serialize(StateTiles.Select(t => new
        {
            code = t.State, col = t.Col + 1, row = t.Row + 1,
            name = WatchdogStates.All.First(s => s.Code == t.State).Name,
        }));
        return @"<!DOCTYPE html><html><head><meta charset='utf-8'/><style>
body{margin:0;padding:10px;font-family:'Segoe UI',sans-serif;background:#F9F6ED;color:#023D3E}
#map{display:grid;grid-template-columns:repeat(11,1fr);grid-auto-rows:28px;gap:3px}
button.s{border:0;border-radius:5px;background:#E6DDC9;color:#023D3E;font-weight:600;cursor:pointer}
button.s.on{background:#023D3E;color:#F9F6ED}
#pick{margin-top:10px}
</style></head><body><div id='map'></div><div id='pick'>Pick your state on the map.</div><script>
var tiles = " + tiles + @";
var map = document.getElementById('map'), pick = document.getElementById('pick');
tiles.forEach(function (t) {
    var b = document.createElement('button');
    b.className = 's'; b.textContent = t.code; b.title = t.name;
    b.style.gridColumn = t.col; b.style.gridRow = t.row;
    b.onclick = function () {
        document.querySelectorAll('button.s').forEach(function (x) { x.classList.remove('on'); });
        b.classList.add('on');
        pick.innerHTML = '';
        var label = document.createElement('b'); label.textContent = t.name + ': state income tax ';
        var rate = document.createElement('input'); rate.type = 'number'; rate.min = 0; rate.step = 0.01; rate.style.width = '70px';
        var use = document.createElement('button'); use.textContent = 'Use this rate';
        use.onclick = function () {
            var r = parseFloat(rate.value);
            if (isNaN(r) || !(window.chrome && window.chrome.webview)) return;
            window.chrome.webview.postMessage(JSON.stringify({ state: t.code, rate: r }));
        };
        pick.append(label, rate, ' % ', use);
        rate.focus();
    };
    map.appendChild(b);
});
</script></body></html>";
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
