using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace CynoVo.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private static readonly SKColor Accent = SKColor.Parse("#7C6CFF");
    private static readonly SKColor Green = SKColor.Parse("#4ADE80");
    private static readonly SKColor TextDim = SKColor.Parse("#94A3B8");
    private static readonly SKColor GridLine = SKColor.Parse("#2A3348");
    private static readonly string[] PaletteHex =
    {
        "#7C6CFF", "#4CC9F0", "#F72585", "#FFB703", "#2EC4B6", "#FF6B6B", "#8AC926", "#FF9F1C", "#94A3B8"
    };
    /// <summary>
    /// PaletteHex and Palette keep the same order, so index i gives the same color whether it ends
    /// up as a Skia paint on a pie wedge or as a hex string on a Sankey node.
    /// </summary>
    private static readonly SKColor[] Palette = PaletteHex.Select(SKColor.Parse).ToArray();

    private readonly Db _db;

    [ObservableProperty] private string _chartKind = "Bar";       // Bar | Line | Pie
    [ObservableProperty] private string _timeframe = "Month";     // Day | Week | Month | Year | All
    [ObservableProperty] private string _dataMode = "Expenses";   // Expenses | Income
    [ObservableProperty] private string _scopeFilter = "All";     // All | Personal | Business

    [ObservableProperty] private ISeries[] _series = Array.Empty<ISeries>();
    [ObservableProperty] private ISeries[] _pieSeries = Array.Empty<ISeries>();          // the main chart when Pie is picked
    [ObservableProperty] private ISeries[] _categoryPieSeries = Array.Empty<ISeries>();  // the category / income-source card — only shown with Personal/Business chosen
    [ObservableProperty] private bool _showCategoryPie;
    [ObservableProperty] private bool _hasCategoryData;

    /// <summary>Income sources flowing into one hub, then out to each spending category; whatever is left over
    /// shows as cash you could save.</summary>
    [ObservableProperty] private SankeyData? _cashFlow;
    [ObservableProperty] private bool _hasCashFlow;
    [ObservableProperty] private string _cashFlowCaption = "";

    [ObservableProperty] private Axis[] _xAxes;
    [ObservableProperty] private Axis[] _yAxes;
    [ObservableProperty] private bool _isPie;
    [ObservableProperty] private bool _hasData;

    public SolidColorPaint LegendPaint { get; } = new(SKColor.Parse("#35504F"));

    [ObservableProperty] private string _totalDisplay = "$0.00";
    [ObservableProperty] private string _totalLabel = "Total spent";
    [ObservableProperty] private string _countDisplay = "0";
    [ObservableProperty] private string _countLabel = "Receipts";
    [ObservableProperty] private string _topDisplay = "—";
    [ObservableProperty] private string _topLabel = "Top store";
    [ObservableProperty] private string _avgPerDayDisplay = "$0.00";
    [ObservableProperty] private string _timeframeCaption = "";
    [ObservableProperty] private string _categoryCardTitle = "Spending by category";
    [ObservableProperty] private string _categoryCardCaption = "";

    /// <summary>True when Personal or Business scope is picked and the dashboard shows income.</summary>
    [ObservableProperty] private bool _showPaydayButton;

    /// <summary>Drives the tax card: withholding for the Personal scope, estimated self-employment taxes plus a
    /// set-aside for the Business scope. Hidden for All.</summary>
    [ObservableProperty] private bool _showTax;
    [ObservableProperty] private bool _taxHasData;

    /// <summary>True when the scope is Business (the self-employment card), false when Personal (the withholding card).</summary>
    [ObservableProperty] private bool _taxIsBusiness;
    [ObservableProperty] private string _taxWithheldTotal = "—";
    [ObservableProperty] private string _taxWithheldFederal = "—";
    [ObservableProperty] private string _taxWithheldState = "—";
    [ObservableProperty] private string _taxWithheldFica = "—";
    [ObservableProperty] private string _taxEstimateLine = "";
    [ObservableProperty] private string _taxGapLine = "";
    [ObservableProperty] private bool _taxGapIsGood;
    [ObservableProperty] private string _taxProfit = "—";
    [ObservableProperty] private string _taxSelfEmployment = "—";
    [ObservableProperty] private string _taxSetAside = "—";
    [ObservableProperty] private string _taxBasis = "";
    /// <summary>Non-empty when there's nothing to show yet, and tells the user what to add.</summary>
    [ObservableProperty] private string _taxEmptyMessage = "";

    /// <summary>The week planner card, rebuilt on every refresh for the Personal and Business scopes.</summary>
    [ObservableProperty] private WidgetData _weekPlanner = WidgetData.Empty("");
    [ObservableProperty] private bool _showWeekPlanner;

    /// <summary>The budget card: income, spending and leisure per week/month/year, the needs/wants/future/committed split,
    /// per-category allowances, and an optional redirect of leisure money to another target.</summary>
    [ObservableProperty] private bool _showBudget;
    [ObservableProperty] private string _incomeWeekly = "—";
    [ObservableProperty] private string _incomeMonthly = "—";
    [ObservableProperty] private string _incomeYearly = "—";
    [ObservableProperty] private string _spendWeekly = "—";
    [ObservableProperty] private string _spendMonthly = "—";
    [ObservableProperty] private string _spendYearly = "—";
    [ObservableProperty] private string _leisureWeekly = "—";
    [ObservableProperty] private string _leisureMonthly = "—";
    [ObservableProperty] private string _leisureYearly = "—";
    [ObservableProperty] private string _needsMonthly = "—";
    [ObservableProperty] private string _wantsMonthly = "—";
    [ObservableProperty] private string _futureMonthly = "—";
    [ObservableProperty] private string _committedMonthly = "—";
    [ObservableProperty] private string _budgetBasis = "";
    [ObservableProperty] private string _redirectSummary = "";
    [ObservableProperty] private bool _hasRedirect;
    [ObservableProperty] private bool _budgetHasData;
    private decimal _leisureMonthlyValue;
    public ObservableCollection<CategoryAllowance> Allowances { get; } = new();
    public ObservableCollection<string> RedirectTargets { get; } = new();
    [ObservableProperty] private string _redirectTarget = "Savings";
    [ObservableProperty] private string _redirectAmount = "";

    private readonly Action<string>? _navigate;

    public DashboardViewModel(Db db, Action<string>? navigate = null)
    {
        _db = db;
        _navigate = navigate;
        // Sets the backing fields so the axes are never null. BuildPie never replaces them, so
        // they stay as they are during pie refreshes.
        _xAxes = new[] { MakeXAxis(Array.Empty<string>()) };
        _yAxes = new[] { MakeYAxis() };
        Refresh();
    }

    // Exposes the Db so the Dashboard view's event handlers (which build forms and overlays)
    // can run the same queries the form pickers use without going through a separate service.
    public Db Db => _db;

    /// <summary>
    /// Any of the four selectors rebuilds the whole dashboard. The toolkit calls these only when
    /// the value actually changes.
    /// </summary>
    partial void OnChartKindChanged(string value) => Refresh();
    partial void OnTimeframeChanged(string value) => Refresh();
    partial void OnDataModeChanged(string value) => Refresh();
    partial void OnScopeFilterChanged(string value) => Refresh();

    [RelayCommand] private void Go(string section)
    {
        _navigate?.Invoke(section);
    }

    public void Refresh()
    {
        var (start, end) = Window(Timeframe);
        bool income = DataMode == "Income";

        var entries = income
            ? _db.GetIncomes(start, end)
                 .Where(i => ScopeFilter == "All" || i.Scope == ScopeFilter)
                 .Select(i => new Entry(i.ReceivedAt, i.Net, i.Source))
                 .ToList()
            : _db.GetReceipts(start, end)
                 .Where(r => ScopeFilter == "All" || r.Scope == ScopeFilter)
                 .Select(r => new Entry(r.PurchasedAt, r.Total, r.Store))
                 .ToList();

        IsPie = ChartKind == "Pie";
        HasData = entries.Count > 0;

        TotalLabel = income ? "Total earned" : "Total spent";
        CountLabel = income ? "Deposits" : "Receipts";
        TopLabel = income ? "Top source" : "Top store";
        BuildStats(entries, start, end);

        if (IsPie) BuildPie(entries, income);
        else BuildCartesian(entries, start, income);

        // The category/source card and the cash flow only show for a picked scope — All mixes two scopes' own
        // category lists, so one legend would be wrong half the time.
        ShowCategoryPie = ScopeFilter is "Personal" or "Business";
        CategoryCardTitle = income ? "Income sources" : "Spending by category";
        CategoryCardCaption = income
            ? "Who pays you, and how much of the total each source brings in"
            : "Line items grouped by top-level item category — your own categories first, built-in as fallback";

        // Depends on ShowCategoryPie, so it must be set after it.
        ShowPaydayButton = ShowCategoryPie && income;
        if (ShowCategoryPie)
        {
            if (income) BuildIncomeSources(start, end);
            else BuildCategoryPie(start, end);
            BuildSankey(start, end);
        }

        ShowWeekPlanner = ScopeFilter is "Personal" or "Business";
        // The tile always asks for "week" whatever Timeframe is picked. The budget and tax cards
        // likewise take only the scope.
        if (ShowWeekPlanner) WeekPlanner = WidgetDataService.Build(_db, new WidgetTile { MetricId = "spend.week_planner", Scope = ScopeFilter, Timeframe = "week" });

        RefreshBudget();

        RefreshTax();
    }

    private void BuildIncomeSources(DateTime start, DateTime end)
    {
        var rows = _db.GetIncomes(start, end)
            .Where(i => i.Scope == ScopeFilter)
            .GroupBy(i => string.IsNullOrWhiteSpace(i.Source) ? "Unknown source" : i.Source)
            .Select(g => (Key: g.Key, Amount: g.Sum(i => i.Net), Pays: g.Count()))
            .Where(x => x.Amount > 0)
            .OrderByDescending(x => x.Amount)
            .ToList();
        decimal total = rows.Sum(x => x.Amount);
        HasCategoryData = total > 0;
        if (!HasCategoryData) { CategoryPieSeries = Array.Empty<ISeries>(); return; }

        // Nine slots: the top 8 sources plus one "Other sources" wedge, matching the nine palette
        // colors so no two wedges share one. With 12 sources, the smallest 4 are summed into the
        // ninth wedge.
        const int max = 9;
        if (rows.Count > max)
        {
            decimal otherAmount = rows.Skip(max - 1).Sum(x => x.Amount);
            rows = rows.Take(max - 1).ToList();
            rows.Add(("Other sources", otherAmount, 0));
        }

        var pie = new List<ISeries>();
        for (int i = 0; i < rows.Count; i++)
        {
            var (key, amount, pays) = rows[i];
            // total was taken before the fold, over positive sources only, so the shares still add
            // to 100%.
            double pct = (double)(amount / total) * 100;
            // Number of payments from this source; the rolled-up "Other sources" wedge carries none.
            string paysNote = pays > 0 ? $"  ·  {pays} pay{(pays == 1 ? "" : "s")}" : "";
            pie.Add(new PieSeries<double>
            {
                Values = new[] { (double)amount },
                Name = $"{key}  ·  {pct:0.#}%  ·  {amount:C0}{paysNote}",
                Fill = new SolidColorPaint(Palette[i % Palette.Length]),
            });
        }
        CategoryPieSeries = pie.ToArray();
    }

    /// <summary>Fills the tax card from TaxEstimator: profit, self-employment tax and a set-aside for Business,
    /// withholding and a projected gap at filing for Personal.</summary>
    private void RefreshTax()
    {
        ShowTax = ScopeFilter is "Personal" or "Business";
        if (!ShowTax) return;

        var tax = TaxEstimator.Estimate(_db, ScopeFilter);
        TaxHasData = tax.HasData;
        TaxIsBusiness = tax.IsBusiness;
        TaxBasis = tax.Basis;
        // With no data, Basis doubles as the message telling the user what to add.
        TaxEmptyMessage = tax.HasData ? "" : tax.Basis;
        if (!tax.HasData) return;

        if (tax.IsBusiness)
        {
            TaxProfit = tax.NetProfitYtd.ToString("C0");
            TaxSelfEmployment = tax.EstimatedSelfEmploymentTax.ToString("C0");
            TaxSetAside = tax.SetAsideSuggestion.ToString("C0");
            return;
        }

        // Personal scope.
        TaxWithheldTotal = tax.WithheldTotal.ToString("C0");
        TaxWithheldFederal = tax.WithheldFederal.ToString("C0");
        TaxWithheldState = tax.WithheldState.ToString("C0");
        TaxWithheldFica = tax.WithheldFica.ToString("C0");
        TaxEstimateLine = tax.EstimatedStateTax > 0
            ? $"On {tax.ProjectedAnnualGross:C0} projected for the year, federal tax comes to roughly {tax.EstimatedFederalTax:C0} and state to {tax.EstimatedStateTax:C0}; federal withholding " +
              $"is on pace for {tax.WithholdingPace:C0}."
            : $"On {tax.ProjectedAnnualGross:C0} projected for the year, federal tax comes to roughly {tax.EstimatedFederalTax:C0}; withholding is on pace for {tax.WithholdingPace:C0}.";
        // A ±$200 band counts as on pace. A positive Gap means tax owed at filing, a negative one
        // a refund, and anything up to $200 owed still shows as good.
        TaxGapIsGood = tax.Gap <= 200;
        TaxGapLine = tax.Gap > 200 ? $"On pace to owe about {tax.Gap:C0} at filing."
                   : tax.Gap < -200 ? $"On pace toward a refund of about {Math.Abs(tax.Gap):C0}."
                   : "Withholding looks roughly on pace.";
    }

    /// <summary>Fills the budget card from BudgetEstimator, and rebuilds the allowances and the list of places
    /// leisure money can be redirected to.</summary>
    private void RefreshBudget()
    {
        ShowBudget = ScopeFilter is "Personal" or "Business";
        if (!ShowBudget) return;

        var budget = BudgetEstimator.Estimate(_db, ScopeFilter);
        IncomeWeekly = budget.Income.Weekly.ToString("C");
        IncomeMonthly = budget.Income.Monthly.ToString("C");
        IncomeYearly = budget.Income.Yearly.ToString("C");
        SpendWeekly = budget.Spending.Weekly.ToString("C");
        SpendMonthly = budget.Spending.Monthly.ToString("C");
        SpendYearly = budget.Spending.Yearly.ToString("C");
        LeisureWeekly = budget.Leisure.Weekly.ToString("C");
        LeisureMonthly = budget.Leisure.Monthly.ToString("C");
        LeisureYearly = budget.Leisure.Yearly.ToString("C");
        // Kept as a number because the display strings are formatted text, and RedirectLeisure
        // falls back to this amount.
        _leisureMonthlyValue = budget.Leisure.Monthly;

        NeedsMonthly = budget.Needs.Monthly.ToString("C");
        WantsMonthly = budget.Wants.Monthly.ToString("C");
        FutureMonthly = budget.Future.Monthly.ToString("C");
        CommittedMonthly = budget.Committed.Monthly.ToString("C");

        BudgetBasis = budget.Basis;
        BudgetHasData = budget.HasEnoughData;
        HasRedirect = budget.Redirect is not null;
        RedirectSummary = budget.Redirect is not null
            ? $"{budget.Redirect.Monthly:C} a month of your leisure money is going to {budget.Redirect.Target}."
            : "";

        Allowances.Clear();
        foreach (var allowance in budget.Allowances) Allowances.Add(allowance);

        // Savings and Investments are always offered first, then each non-committed allowance
        // category. A selection that is no longer offered resets to Savings.
        RedirectTargets.Clear();
        RedirectTargets.Add("Savings");
        RedirectTargets.Add("Investments");
        foreach (var allowance in budget.Allowances.Where(a => !a.IsCommitted)) RedirectTargets.Add(allowance.Category);
        if (!RedirectTargets.Contains(RedirectTarget)) RedirectTarget = "Savings";
    }

    [RelayCommand]
    private void RedirectLeisure()
    {
        // "$1,250" parses as 1250. Blank or unparseable input sends the whole monthly leisure
        // amount.
        decimal amount = decimal.TryParse(RedirectAmount.Replace("$", "").Replace(",", "").Trim(), out var parsed) ? parsed : _leisureMonthlyValue;
        // Nothing is saved. The message shows in the basis line.
        if (amount <= 0) { BudgetBasis = "Enter how much a month to send, or leave it blank to send all of it."; return; }

        // Adds onto any amount already redirected to the same target rather than overwriting it.
        var existing = BudgetEstimator.LoadRedirect(_db, ScopeFilter);
        // Example: $50 already going to Savings plus $25 more to Savings saves $75. Picking
        // Investments instead saves just $25 under the new target.
        decimal combined = existing is not null && existing.Target == RedirectTarget
            ? existing.Monthly + amount
            : amount;
        BudgetEstimator.SaveRedirect(_db, ScopeFilter, new LeisureRedirect(RedirectTarget, combined));
        RedirectAmount = "";
        RefreshBudget();
    }

    [RelayCommand]
    private void ClearRedirect()
    {
        BudgetEstimator.SaveRedirect(_db, ScopeFilter, null);
        RefreshBudget();
    }

    /// <summary>Money out per top-level item category for the picked scope, summed across every receipt in the window.
    /// A receipt with no line items counts wholly as Uncategorized.</summary>
    private Dictionary<string, decimal> CategorySpending(DateTime start, DateTime end)
    {
        var catDefs = _db.GetDefs("ItemCategories");
        var catIndex = TagTree.Index(catDefs);
        // Keys ignore case, so "Food" and "food" land in one bucket.
        var byCategory = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        void Add(string category, decimal amount)
        {
            // Zero lines are skipped so they don't create empty buckets. Negative lines, such as
            // refunds, still subtract.
            if (amount == 0) return;
            byCategory[category] = byCategory.GetValueOrDefault(category) + amount;
        }

        // Receipts are fetched for every scope, because an item's own scope can place it in the
        // picked scope even when its receipt belongs to another.
        foreach (var r in _db.GetReceipts(start, end))
        {
            // A receipt with no itemized lines at all goes entirely to Uncategorized.
            if (r.Items.Count == 0) { if (r.Scope == ScopeFilter) Add("Uncategorized", r.Total); continue; }

            // An item's own scope overrides the receipt's; a custom category is rolled up to its root,
            // falling back to the item's built-in category.
            foreach (var it in r.Items)
            {
                if ((string.IsNullOrEmpty(it.Scope) ? r.Scope : it.Scope) != ScopeFilter) continue;
                // When the root lookup gives no name, the built-in category is used. A key that is
                // still blank becomes Other, which stays apart from the Uncategorized bucket used
                // for item-less receipts.
                string? key = it.CustomCategoryId is long catId ? TagTree.Root(catId, catIndex)?.Name ?? it.Category : it.Category;
                Add(string.IsNullOrWhiteSpace(key) ? "Other" : key, it.LineTotal);
            }
        }
        return byCategory;
    }

    /// <summary>Income on the left, every spent category on the right, with whatever's left over landing in Save — the actual
    /// "where does it go, and what's left" picture. A period with spending but no income is still drawn, topped up by a
    /// synthetic funds source.</summary>
    private void BuildSankey(DateTime start, DateTime end)
    {
        // Blank sources are named "Income" here but "Unknown source" on the income-sources card,
        // so the two cards can label the same money differently.
        var sources = _db.GetIncomes(start, end)
            .Where(i => i.Scope == ScopeFilter)
            .GroupBy(i => string.IsNullOrWhiteSpace(i.Source) ? "Income" : i.Source)
            .Select(g => (Key: g.Key, Amount: g.Sum(i => i.Net)))
            .Where(x => x.Amount > 0)
            .OrderByDescending(x => x.Amount)
            .ToList();

        // Only categories with a positive net total become outflows. A category pulled to zero or
        // below by refunds is dropped before totalOut is summed.
        var spent = CategorySpending(start, end)
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .Select(kv => (Key: kv.Key, Amount: kv.Value))
            .ToList();

        decimal totalIn = sources.Sum(x => x.Amount);
        decimal totalOut = spent.Sum(x => x.Amount);
        if (totalIn <= 0 && totalOut <= 0) { HasCashFlow = false; CashFlow = null; return; }

        // An 8-slot ceiling so every bucket gets a distinct, readable color.
        const int max = 8;
        // Keeps the top 7 categories and folds the rest into one Other node. totalOut is summed
        // before this fold, and the fold keeps the same total.
        if (spent.Count > max)
        {
            decimal otherAmount = spent.Skip(max - 1).Sum(x => x.Amount);
            spent = spent.Take(max - 1).ToList();
            spent.Add(("Other", otherAmount));
        }

        // Nodes: income sources → one central hub (the flow's width is what makes this readable at a glance) → per-category/Save outflows.
        var nodes = new List<SankeyNode>();
        var links = new List<SankeyLink>();

        foreach (var (key, amount) in sources)
        {
            // The "src:" and "cat:" prefixes keep a source and a category that share a name as two
            // separate nodes.
            string id = "src:" + key;
            nodes.Add(new SankeyNode(id, key, amount, 0, "#4ADE80"));
            links.Add(new SankeyLink(id, "hub", amount, "#4ADE80"));
        }

        // Hub's level is the larger of what's coming in and what's being tracked — never the smaller, or a category
        // could be sized to more money than the hub itself holds. When spending exceeds income, a synthetic
        // funds node tops the hub up to what's actually being tracked.
        decimal hub = totalIn;
        // Example: $3,000 in and $3,500 out adds a $500 funds node and sizes the hub at $3,500, so
        // every outflow fits inside it.
        if (totalOut > totalIn)
        {
            decimal deficit = totalOut - totalIn;
            // Named "Funds" when there is no income at all, since it is then the only source.
            nodes.Add(new SankeyNode("src:other", totalIn > 0 ? "Other funds" : "Funds", deficit, 0, "#94A3B8"));
            links.Add(new SankeyLink("src:other", "hub", deficit, "#94A3B8"));
            hub = totalOut;
        }

        nodes.Add(new SankeyNode("hub", "Cash flow", hub, 1, "#7C6CFF"));

        for (int i = 0; i < spent.Count; i++)
        {
            var (key, amount) = spent[i];
            string id = "cat:" + key;
            string color = PaletteHex[i % PaletteHex.Length];
            nodes.Add(new SankeyNode(id, key, amount, 2, color));
            links.Add(new SankeyLink("hub", id, amount, color));
        }

        // saved is never negative here: when spending exceeds income the hub was raised to
        // totalOut, so saved comes out exactly zero. With $3,000 in and $2,200 out, the hub holds
        // $3,000 and $800 goes to Left to save.
        decimal saved = hub - totalOut;
        // No Save node unless something is actually left over.
        if (saved > 0)
        {
            nodes.Add(new SankeyNode("save", "Left to save", saved, 2, "#2EC4B6"));
            links.Add(new SankeyLink("hub", "save", saved, "#2EC4B6"));
        }

        var data = new SankeyData(nodes, links);

        CashFlow = data;
        HasCashFlow = true;
        // Three captions: money left over, income that doesn't cover spending, and spending with
        // no income in the period.
        CashFlowCaption = saved > 0
            ? $"{totalIn:C0} in · {totalOut:C0} out · {saved:C0} left to save"
            : totalIn > 0
                ? $"{totalIn:C0} in · {totalOut:C0} out · spending exceeds income"
                : $"{totalOut:C0} spent this period";
    }

    /// <summary>Spending per item category as a pie, with each wedge's share and amount in its legend name. A 9-slot
    /// ceiling, with everything past it folded into one "Other categories" wedge appended last.</summary>
    private void BuildCategoryPie(DateTime start, DateTime end)
    {
        var byCategory = CategorySpending(start, end);

        decimal total = byCategory.Values.Where(v => v > 0).Sum();
        HasCategoryData = total > 0;
        if (!HasCategoryData) { CategoryPieSeries = Array.Empty<ISeries>(); return; }

        var rows = byCategory.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).Select(kv => (Key: kv.Key, Amount: kv.Value)).ToList();
        const int max = 9;
        if (rows.Count > max)
        {
            decimal otherAmount = rows.Skip(max - 1).Sum(x => x.Amount);
            rows = rows.Take(max - 1).ToList();
            rows.Add(("Other categories", otherAmount));
        }

        var pie = new List<ISeries>();
        for (int i = 0; i < rows.Count; i++)
        {
            var (key, amount) = rows[i];
            double pct = (double)(amount / total) * 100;
            pie.Add(new PieSeries<double>
            {
                Values = new[] { (double)amount },
                Name = $"{key}  ·  {pct:0.#}%  ·  {amount:C}",
                Fill = new SolidColorPaint(Palette[i % Palette.Length]),
            });
        }
        CategoryPieSeries = pie.ToArray();
    }

    /// <summary>
    /// End is always midnight at the start of tomorrow, so all of today is inside. For June 30:
    /// Week starts June 24, Month starts June 1, Year starts July 1 of the previous year (12
    /// calendar months including this partial one), and any other value starts Jan 1.
    /// </summary>
    private static (DateTime start, DateTime end) Window(string timeframe)
    {
        var today = DateTime.Today;
        return timeframe switch
        {
            "Day" => (today, today.AddDays(1)),
            "Week" => (today.AddDays(-6), today.AddDays(1)),
            "Month" => (today.AddDays(-29), today.AddDays(1)),
            "Year" => (new DateTime(today.Year, today.Month, 1).AddMonths(-11), today.AddDays(1)),
            _ => (new DateTime(today.Year, 1, 1), today.AddDays(1)),
        };
    }

    /// <summary>Total, count, top bucket, and the average per day — over the part of the window that's already happened.</summary>
    private void BuildStats(List<Entry> entries, DateTime start, DateTime end)
    {
        decimal total = entries.Sum(e => e.Amount);
        // Averages only over time that has already passed, so a window that runs to tomorrow isn't
        // diluted by hours still to come.
        DateTime effectiveEnd = end < DateTime.Now ? end : DateTime.Now;
        // The one-day floor stops a tiny elapsed span from inflating the average. At 6 a.m. with
        // $30 spent, 0.25 days would show $120/day; the floor shows $30.
        double windowDays = Math.Max(1, (effectiveEnd - start).TotalDays);

        TotalDisplay = total.ToString("C");
        CountDisplay = entries.Count.ToString();
        AvgPerDayDisplay = (total / (decimal)windowDays).ToString("C");
        // On a tie the group that appears first in entries wins, because OrderByDescending keeps
        // the original order among equal keys.
        TopDisplay = entries.Count == 0
            ? "—"
            : entries.GroupBy(e => e.Key)
                     .OrderByDescending(g => g.Sum(e => e.Amount))
                     .First().Key;

        string scopeLabel = ScopeFilter == "All" ? "" : " · " + ScopeFilter;
        TimeframeCaption = Timeframe switch
        {
            "Day" => "Today" + scopeLabel,
            "Week" => "Last 7 days" + scopeLabel,
            "Month" => "Last 30 days" + scopeLabel,
            "Year" => "Last 12 months" + scopeLabel,
            _ => "Jan 1 – today" + scopeLabel,
        };
    }

    private void BuildCartesian(List<Entry> entries, DateTime start, bool income)
    {
        string[] labels;
        double[] values;

        switch (Timeframe)
        {
            case "Day":
                // One bar per hour, including empty hours; every third hour is labelled on a 12-hour clock.
                values = new double[24];
                // Hour is always 0–23, so no bounds check is needed.
                foreach (var e in entries) values[e.When.Hour] += (double)e.Amount;
                labels = Enumerable.Range(0, 24).Select(h =>
                    h % 3 == 0 ? DateTime.Today.AddHours(h).ToString("ht").ToLower() : "").ToArray();
                break;

            case "Week":
                values = new double[7];
                labels = new string[7];
                for (int i = 0; i < 7; i++) labels[i] = start.AddDays(i).ToString("ddd");
                foreach (var e in entries)
                {
                    // Counts days from the window's own start, so index 0 is the first day shown.
                    // Entries falling outside the 7 slots are ignored.
                    int i = (int)(e.When.Date - start).TotalDays;
                    if (i >= 0 && i < 7) values[i] += (double)e.Amount;
                }
                break;

            case "Month":
                values = new double[30];
                labels = new string[30];
                // Only every fifth day gets a label, so 30 labels don't crowd the axis.
                for (int i = 0; i < 30; i++) labels[i] = i % 5 == 0 ? start.AddDays(i).ToString("M/d") : "";
                foreach (var e in entries)
                {
                    int i = (int)(e.When.Date - start).TotalDays;
                    if (i >= 0 && i < 30) values[i] += (double)e.Amount;
                }
                break;

            default: // "Year" and "All" — grouped by calendar month rather than as a raw list of every single trip.
            {
                List<DateTime> months = new();
                // Runs from the start month through the current month: 12 slots for Year, and one
                // per month so far this year for All (6 in June).
                for (var m = new DateTime(start.Year, start.Month, 1); m <= new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); m = m.AddMonths(1))
                    months.Add(m);

                values = new double[months.Count];
                labels = months.Select(m => m.ToString("MMM")).ToArray();
                foreach (var e in entries)
                {
                    // Entries whose month isn't in the list are dropped.
                    int i = months.FindIndex(m => m.Year == e.When.Year && m.Month == e.When.Month);
                    if (i >= 0) values[i] += (double)e.Amount;
                }
                break;
            }
        }

        var color = income ? Green : Accent;
        var label = income ? "Earned" : "Spent";

        Series = ChartKind == "Line"
            ? new ISeries[]
            {
                new LineSeries<double>
                {
                    Values = values,
                    Name = label,
                    Stroke = new SolidColorPaint(color) { StrokeThickness = 3 },
                    Fill = new SolidColorPaint(color.WithAlpha(50)),
                    GeometrySize = 8,
                    GeometryStroke = new SolidColorPaint(color) { StrokeThickness = 3 },
                    GeometryFill = new SolidColorPaint(SKColor.Parse("#151B2C")),
                    LineSmoothness = 0.7,
                },
            }
            : new ISeries[]
            {
                new ColumnSeries<double>
                {
                    Values = values,
                    Name = label,
                    Fill = new SolidColorPaint(color),
                    Rx = 6,
                    Ry = 6,
                },
            };

        XAxes = new[] { MakeXAxis(labels) };
        YAxes = new[] { MakeYAxis() };
    }

    private void BuildPie(List<Entry> entries, bool income)
    {
        decimal total = entries.Sum(e => e.Amount);
        // With a zero total there are no shares to compute, so the pie is cleared.
        if (total == 0) { PieSeries = Array.Empty<ISeries>(); return; }

        var grouped = entries
            .GroupBy(e => e.Key)
            .Select(g => (Key: g.Key, Amount: g.Sum(e => e.Amount)))
            .OrderByDescending(x => x.Amount)
            .ToList();

        // Same nine-slot fold as the category card, so wedge colors stay distinct.
        const int max = 9;
        if (grouped.Count > max)
        {
            decimal otherAmount = grouped.Skip(max - 1).Sum(x => x.Amount);
            grouped = grouped.Take(max - 1).ToList();
            grouped.Add(("Other", otherAmount));
        }

        var pie = new List<ISeries>();
        for (int i = 0; i < grouped.Count; i++)
        {
            var (key, amount) = grouped[i];
            double pct = (double)(amount / total) * 100;
            pie.Add(new PieSeries<double>
            {
                Values = new[] { (double)amount },
                Name = $"{key}  ·  {pct:0.#}%",
                Fill = new SolidColorPaint(Palette[i % Palette.Length]),
            });
        }
        PieSeries = pie.ToArray();
    }

    private static Axis MakeXAxis(string[] labels) => new()
    {
        Labels = labels,
        LabelsPaint = new SolidColorPaint(TextDim),
        TextSize = 12,
        SeparatorsPaint = null,
    };

    /// <summary>
    /// MinLimit 0 keeps the value axis starting at zero.
    /// </summary>
    private static Axis MakeYAxis() => new()
    {
        LabelsPaint = new SolidColorPaint(TextDim),
        TextSize = 12,
        MinLimit = 0,
        Labeler = v => v.ToString("C0"),
        SeparatorsPaint = new SolidColorPaint(GridLine) { StrokeThickness = 1 },
    };

    /// <summary>
    /// One shape for both modes: income uses Net and its source as Key, receipts use Total and the
    /// store.
    /// </summary>
    private record Entry(DateTime When, decimal Amount, string Key);
}
