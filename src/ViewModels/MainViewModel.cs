using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.Services.Supabase;

namespace CynoVo.ViewModels;

/// <summary>One entry of the page list: its route key, what it is called, and its view model.</summary>
public partial class NavItem : ObservableObject
{
    public NavItem(string key, string title, string section, object page)
    {
        Key = key;
        Title = title;
        Section = section;
        Page = page;
    }

    public string Key { get; }
    public string Title { get; }
    public string Section { get; }
    public object Page { get; }

    /// <summary>A count shown beside the title (the alerts' unread count); empty for none.</summary>
    [ObservableProperty] private string _badge = "";
}

/// <summary>
/// The main window's view model: one instance of each page's view model, the page list, navigation
/// by route key, the detail pages the lists open, the alerts badge and the books banner.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly SupabaseAuth _auth;
    private readonly LedgerSync _ledger;
    private readonly BooksFreshness.PeekSchedule _peeks = new();
    private Timer? _peekTimer;
    private bool _minimised;
    private long _bannerSeq;

    public MainViewModel(Db db)
    {
        Db = db;
        _auth = new SupabaseAuth(db);
        BooksBanner = new BooksBannerViewModel(() => SyncBooksAsync(SyncReason.Manual), DismissBanner);

        Dashboard = new DashboardViewModel(db, Navigate);
        Alerts = new AlertsViewModel(db, Navigate);
        Import = new ImportViewModel(db, RefreshDocumentPages, new OcrService());
        Income = new IncomeViewModel(db, OpenIncome);
        Receipts = new ReceiptsViewModel(db, OpenReceipt);
        Statements = new StatementsViewModel(db, OpenStatement);
        Subscriptions = new SubscriptionsViewModel(db);
        Records = new ManageRecordsViewModel(db, id => OpenRecord(DocumentKind.Receipt, id),
            id => OpenRecord(DocumentKind.Income, id), id => OpenRecord(DocumentKind.Statement, id));
        PersonalTransactions = new TransactionsViewModel(db, "Personal", OpenReceipt, OpenIncome);
        BusinessTransactions = new TransactionsViewModel(db, "Business", OpenReceipt, OpenIncome);
        Settings = new SettingsViewModel(db, _auth);
        // One books sync serves the banner, the start, the close flush and Settings' own Sync now.
        _ledger = Settings.Books;
        Settings.OnProfileChanged = ProfileChanged;
        Settings.OnBooksSynced = BooksSynced;
        Settings.AlertSettings.OnChecked = Alerts.Load;
        Resumed = Settings.Account.ResumeAsync();

        var assets = new[] { new AssetsViewModel(db, "Personal"), new AssetsViewModel(db, "Business") };
        Records.OnAssetsChanged = () => { foreach (var a in assets) a.Refresh(); };

        Pages = new ObservableCollection<NavItem>
        {
            new("Dashboard", "Dashboard", "Overview", Dashboard),
            new("PerOverview", PageLayouts.TitleFor("PerOverview"), "Overview", Widgets("PerOverview")),
            new("BizOverview", PageLayouts.TitleFor("BizOverview"), "Overview", Widgets("BizOverview")),
            new("Alerts", "Alerts", "Overview", Alerts),

            new("Scan", "Import", "Documents", Import),
            new("Income", "Income", "Documents", Income),
            new("Receipts", "Receipts", "Documents", Receipts),
            new("Statements", "Statements", "Documents", Statements),
            new("Subscriptions", "Subscriptions", "Documents", Subscriptions),
            new("Records", "Manage records", "Documents", Records),

            new("PerTx", "Transactions", "Personal", PersonalTransactions),
            new("PerBudget", "Budget", "Personal", new BudgetViewModel(db, "Personal")),
            new("PerBills", "Bills", "Personal", new BillsViewModel(db, "Personal")),
            new("PerGoals", "Goals", "Personal", new GoalsViewModel(db, "Personal")),
            new("PerAssets", "Assets", "Personal", assets[0]),
            new("Cards", "Cards", "Personal", new CardsViewModel(db)),
            new("Debts", "Debts", "Personal", new DebtViewModel(db, "Personal")),

            new("BizTx", "Transactions", "Business", BusinessTransactions),
            new("BizBudget", "Budget", "Business", new BudgetViewModel(db, "Business")),
            new("BizBills", "Bills", "Business", new BillsViewModel(db, "Business")),
            new("BizGoals", "Goals", "Business", new GoalsViewModel(db, "Business")),
            new("BizAssets", "Assets", "Business", assets[1]),

            new("Export", "Export a statement", "Tools", new ExportStatementViewModel(db)),
            new("Entities", "Entities and matching", "Tools", Settings.Matching),
            new("Calculators", "Calculators", "Tools", new CalculatorsViewModel(db)),
            new("Education", "Learn", "Tools", new EducationViewModel(db)),

            new("Errands", "Errands", "Places", new ErrandsViewModel(db)),
            new("Gas", "Gas", "Places", new GasViewModel(db)),
            new("Shopping", "Shopping", "Places", new ShoppingViewModel(db)),

            new("Settings", "Settings", "Settings", Settings),
        };
        foreach (var dashboard in db.GetDashboards("Personal").Concat(db.GetDashboards("Business")))
            Pages.Insert(3, new NavItem(dashboard.PageKey, dashboard.Name, "Overview", Widgets(dashboard.PageKey)));

        Alerts.OnCountChanged = UpdateAlertBadge;
        UpdateAlertBadge();
        // Set through the field: the pages were just built, so the first one needs no reload.
        _selectedPage = Pages[0];
        Current = Dashboard;
    }

    public Db Db { get; }

    /// <summary>A widget page, whose content tiles show the overview's cells in the page's scope; the Dashboard opens from them in that scope.</summary>
    private WidgetsViewModel Widgets(string pageKey)
    {
        var scope = PageLayouts.ScopeFor(pageKey);
        return new(Db, pageKey, new DashboardViewModel(Db, key =>
        {
            if (key == "Dashboard") Dashboard.ScopeFilter = scope;
            Navigate(key);
        }) { ScopeFilter = scope });
    }

    public ObservableCollection<NavItem> Pages { get; }
    public DashboardViewModel Dashboard { get; }
    public AlertsViewModel Alerts { get; }
    public ImportViewModel Import { get; }
    public IncomeViewModel Income { get; }
    public ReceiptsViewModel Receipts { get; }
    public StatementsViewModel Statements { get; }
    public SubscriptionsViewModel Subscriptions { get; }
    public ManageRecordsViewModel Records { get; }
    public TransactionsViewModel PersonalTransactions { get; }
    public TransactionsViewModel BusinessTransactions { get; }
    public SettingsViewModel Settings { get; }
    public BooksBannerViewModel BooksBanner { get; }

    /// <summary>The start's sign-in with the refresh token a previous run kept (<see cref="SecureStore"/>).</summary>
    public Task Resumed { get; }

    /// <summary>The page list's selection; choosing one shows its page.</summary>
    [ObservableProperty] private NavItem? _selectedPage;

    /// <summary>What the content area shows: a page's view model, or a detail a page opened.</summary>
    [ObservableProperty] private object? _current;

    /// <summary>The unread alerts, for the badge; 0 hides it.</summary>
    [ObservableProperty] private int _alertCount;

    partial void OnSelectedPageChanged(NavItem? value)
    {
        if (value != null) Show(value);
    }

    /// <summary>Shows a page, which first reads the books again; what the user typed or queued stays.</summary>
    private void Show(NavItem item)
    {
        Reload(item.Page);
        Current = item.Page;
    }

    /// <summary>A page's own reload, so it shows what other pages, an import or a sync filed since.</summary>
    private static void Reload(object page)
    {
        switch (page)
        {
            case DashboardViewModel dashboard: dashboard.Refresh(); break;
            case WidgetsViewModel widgets: (widgets.Host as DashboardViewModel)?.Refresh(); widgets.Reload(); break;
            case AlertsViewModel alerts: alerts.Refresh(); break;
            case ImportViewModel import: import.RefreshRecent(); break;
            case IncomeViewModel income: income.Refresh(); break;
            case ReceiptsViewModel receipts: receipts.Refresh(); break;
            case StatementsViewModel statements: statements.Refresh(); break;
            case SubscriptionsViewModel subscriptions: subscriptions.Refresh(); break;
            case ManageRecordsViewModel records: records.Reload(); break;
            case TransactionsViewModel transactions: transactions.Refresh(); break;
            case BudgetViewModel budget: budget.Refresh(); break;
            case BillsViewModel bills: bills.Refresh(); break;
            case GoalsViewModel goals: goals.Refresh(); break;
            case AssetsViewModel assets: assets.Refresh(); break;
            case CardsViewModel cards: cards.Refresh(); break;
            case DebtViewModel debts: debts.Refresh(); break;
            case MatchingSettingsViewModel matching: matching.Reload(); break;
            case CalculatorsViewModel calculators: calculators.Refresh(); break;
            case EducationViewModel education: education.Refresh(); break;
            case ErrandsViewModel errands: errands.Refresh(); break;
            case GasViewModel gas: gas.Refresh(); break;
            case ShoppingViewModel shopping: _ = shopping.RefreshAsync(); break;
            case SettingsViewModel settings: settings.RefreshProfile(); settings.Matching.Reload(); settings.AlertSettings.Reload(); break;
        }
    }

    /// <summary>Shows the page with this route key; an unknown key changes nothing.</summary>
    [RelayCommand]
    public void Navigate(string? key)
    {
        var page = Pages.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (page == null) return;
        if (ReferenceEquals(page, SelectedPage)) Show(page);
        else SelectedPage = page;
    }

    private void UpdateAlertBadge()
    {
        AlertCount = Alerts.UnreadCount;
        var item = Pages.FirstOrDefault(p => p.Key == "Alerts");
        if (item != null) item.Badge = AlertCount > 0 ? AlertCount.ToString() : "";
    }

    // ---- details opened from the lists -------------------------------------------------------

    private void OpenIncome(Income income) =>
        Current = new IncomeDetailViewModel(income, Db, () => { Income.Refresh(); Navigate("Income"); });

    /// <summary>A statement's detail is the statement itself, which its view shows.</summary>
    private void OpenStatement(Statement statement) => Current = statement;

    /// <summary>The statement detail's "Read transactions again": the Import page reviews its stored text.</summary>
    [RelayCommand]
    private void ReadStatementAgain(Statement statement)
    {
        Navigate("Scan");
        Import.ReviewStoredStatement(statement);
    }

    /// <summary>A receipt opens as the transaction it is evidence of: its picture, lines and matches.</summary>
    private void OpenReceipt(Receipt receipt)
    {
        var instance = TransactionAssembler.Build(Db).FirstOrDefault(t =>
            t.Evidence.Any(e => e.Record is Receipt r && r.Id == receipt.Id));
        if (instance != null)
            Current = new TransactionDetailViewModel(Db, instance, () => { Receipts.Refresh(); RefreshTransactions(); });
    }

    private enum DocumentKind { Receipt, Income, Statement }

    private void OpenRecord(DocumentKind kind, long id)
    {
        switch (kind)
        {
            case DocumentKind.Receipt when Db.GetReceipts().FirstOrDefault(r => r.Id == id) is { } receipt:
                OpenReceipt(receipt);
                break;
            case DocumentKind.Income when Db.GetIncomes().FirstOrDefault(i => i.Id == id) is { } income:
                OpenIncome(income);
                break;
            case DocumentKind.Statement when Db.GetStatements().FirstOrDefault(s => s.Id == id) is { } statement:
                OpenStatement(statement);
                break;
        }
    }

    /// <summary>After an import is filed: the pages it feeds read the books again.</summary>
    private void RefreshDocumentPages()
    {
        Income.Refresh();
        Receipts.Refresh();
        Statements.Refresh();
        Subscriptions.Refresh();
        RefreshTransactions();
        Dashboard.Refresh();
        foreach (var widgets in Pages.Select(p => p.Page).OfType<WidgetsViewModel>())
        {
            (widgets.Host as DashboardViewModel)?.Refresh();
            widgets.RefreshData();
        }
        Alerts.Refresh();
    }

    private void RefreshTransactions()
    {
        PersonalTransactions.Refresh();
        BusinessTransactions.Refresh();
    }

    /// <summary>After the onboarding wizard closes, finished or not.</summary>
    public void ProfileChanged()
    {
        Settings.RefreshProfile();
        Dashboard.Refresh();
    }

    // ---- the books banner ---------------------------------------------------------------------

    /// <summary>The window came to the front: peek at the books when the schedule allows, and keep peeking while it is open.</summary>
    public void OnWindowActivated()
    {
        _peekTimer ??= new Timer(_ => { if (_peeks.PeriodicDue(DateTimeOffset.UtcNow, _minimised)) _ = PeekAsync(); },
            null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        if (_peeks.ShouldPeekOnActivated(DateTimeOffset.UtcNow)) _ = PeekAsync();
    }

    /// <summary>Minimised, the periodic peek spaces out (<see cref="BooksFreshness.PeekEveryMinimised"/>).</summary>
    public void OnWindowMinimised(bool minimised) => _minimised = minimised;

    /// <summary>Asks the account whether another install changed the books, and shows, hides or syncs as that says.</summary>
    public async Task PeekAsync()
    {
        if (!_auth.IsSignedIn) return;
        var now = DateTimeOffset.UtcNow;
        _peeks.Peeked(now);
        var answer = (await _ledger.PeekAsync()).Answer;
        if (answer == null) return;
        if (answer.Throttled) _peeks.Throttled(now);
        var verdict = BooksFreshness.Decide(answer, LedgerSync.ReadCursor(Db), FileSync.ReadCursor(Db), _ledger.InstallId,
            LedgerSync.LocalAutoSyncOn(Db), long.TryParse(Db.GetSetting(LedgerSync.BannerDismissedSeqSetting, ""), out var d) ? d : 0,
            long.TryParse(Db.GetSetting(FileSync.FailedSeqSetting, ""), out var f) ? f : 0);
        switch (verdict)
        {
            case BooksFreshness.Verdict.ShowBanner:
                _bannerSeq = BooksFreshness.BannerSeq(answer);
                BooksBanner.Show(BooksFreshness.BannerText(answer.LastWriteLabel ?? BooksFreshness.FallbackLabel,
                    answer.LastWritePlatform, answer.LastWriteAt, DateTimeOffset.UtcNow));
                break;
            case BooksFreshness.Verdict.HideBanner:
                BooksBanner.Hide();
                break;
            case BooksFreshness.Verdict.OpenSync:
                await SyncBooksAsync(SyncReason.Open);
                break;
        }
    }

    /// <summary>A books run; when it succeeds, the pages read the books again.</summary>
    private async Task<LedgerSync.RunResult> SyncBooksAsync(SyncReason reason)
    {
        var result = await _ledger.SyncAsync(reason);
        if (result.Succeeded) BooksSynced();
        return result;
    }

    /// <summary>After a books run that succeeded: the pages read what it pulled, as after an import.</summary>
    private void BooksSynced()
    {
        RefreshDocumentPages();
        if (Current is { } shown) Reload(shown);
    }

    /// <summary>Dismissed at this change: the banner stays down until the books move again.</summary>
    private void DismissBanner() => Db.SetSetting(LedgerSync.BannerDismissedSeqSetting, _bannerSeq.ToString());

    /// <summary>Whether closing should first send changes made here that sync has not sent yet.</summary>
    public bool WantsBooksCloseFlush() =>
        _auth.IsSignedIn && LedgerSync.ParseMode(Db.GetSetting(LedgerSync.ModeSetting, "")) != SyncMode.Off
        && Db.HasLocalChangesSince(Db.GetSetting(LedgerSync.PushedAtSetting, ""));

    /// <summary>Sends the pending changes before the window closes.</summary>
    public Task FlushBooksOnCloseAsync() => _ledger.SyncAsync(SyncReason.Change);
}
