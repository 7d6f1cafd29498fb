/*
 * Turns the database's transactions into dashboard figures, charts and planning panels for one
 * scope and time window. Every change to ChartKind, Timeframe, DataMode or ScopeFilter reruns
 * Refresh. Refresh works out a date window and gathers per-scope entries with Gather. It then
 * fills the headline stats and either a pie or a bar/line chart for the selected direction (income
 * or spending). For the Personal and Business scopes it also builds the category or source pie,
 * the cash-flow Sankey, the week planner, and the budget and tax panels. The redirect commands
 * save through BudgetEstimator and then rerun only RefreshBudget, which also caches the leisure
 * amount those commands use as their default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace CynoVo.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// One scope share of a transaction inside the window. Amount is always the absolute value, and
    /// IsIncome carries the sign. Key is the transaction title, with "Unknown" when it is blank.
    /// </summary>
    private record Entry(DateTime When, decimal Amount, string Key, string Category, bool IsIncome);

    /// <summary>
    /// Green colours the income bar/line series and Accent colours the spending series. TextDim and
    /// GridLine paint the axes.
    /// </summary>
    private static readonly SKColor Accent = SKColor.Parse("#7C6CFF");
    private static readonly SKColor Green = SKColor.Parse("#4ADE80");
    private static readonly SKColor TextDim = SKColor.Parse("#94A3B8");
    private static readonly SKColor GridLine = SKColor.Parse("#2A3348");

    /// <summary>
    /// Nine colours, indexed modulo their count. Palette below is parsed from this array in the
    /// same order, so index i means the same colour in pies (which use Palette) and in the Sankey
    /// (which uses the hex strings). Pies are capped at nine slices, so each slice gets a distinct
    /// colour.
    /// </summary>
    private static readonly string[] PaletteHex =
    {
        "#7C6CFF", "#4CC9F0", "#F72585", "#FFB703", "#2EC4B6",
        "#FF6B6B", "#8AC926", "#FF9F1C",  "#94A3B8",
    };
    private static readonly SKColor[] Palette = PaletteHex.Select(SKColor.Parse).ToArray();

    public SolidColorPaint LegendPaint { get; } = new(SKColor.Parse("#35504F"));
    private readonly Db _db;
    /// <summary>
    /// Optional. When it is null, Go does nothing.
    /// </summary>
    private readonly Action<string>? _navigate;

    /// <summary>
    /// These four settings are compared as literal strings throughout, and each change handler
    /// below reruns Refresh.
    /// </summary>
    [ObservableProperty] public partial string ChartKind { get; set; } = "Bar";
    [ObservableProperty] public partial string Timeframe { get; set; } = "Month";
    [ObservableProperty] public partial string DataMode { get; set; } = "Expenses";
    [ObservableProperty] public partial string ScopeFilter { get; set; } = "All";

    /// <summary>
    /// Series feeds the bar/line chart, PieSeries the main pie, and CategoryPieSeries the category
    /// or income-source card.
    /// </summary>
    [ObservableProperty] public partial ISeries[] Series { get; set; } = Array.Empty<ISeries>();
    [ObservableProperty] public partial ISeries[] PieSeries { get; set; } = Array.Empty<ISeries>();
    [ObservableProperty] public partial ISeries[] CategoryPieSeries { get; set; } = Array.Empty<ISeries>();

    [ObservableProperty] public partial bool ShowCategoryPie { get; set; }
    [ObservableProperty] public partial bool HasCategoryData { get; set; }
    [ObservableProperty] public partial string CategoryCardTitle { get; set; } = "Spending by category";
    [ObservableProperty] public partial string CategoryCardCaption { get; set; } = "";

    [ObservableProperty] public partial SankeyData? CashFlow { get; set; }
    [ObservableProperty] public partial bool HasCashFlow { get; set; }
    [ObservableProperty] public partial string CashFlowCaption { get; set; } = "";
    [ObservableProperty] public partial Axis[] XAxes { get; set; }
    [ObservableProperty] public partial Axis[] YAxes { get; set; }
    [ObservableProperty] public partial bool IsPie { get; set; }
    [ObservableProperty] public partial bool HasData { get; set; }
    [ObservableProperty] public partial bool ShowPaydayButton { get; set; }

    [ObservableProperty] public partial string TotalDisplay { get; set; } = "$0.00";
    [ObservableProperty] public partial string TotalLabel { get; set; } = "Total spent";
    [ObservableProperty] public partial string CountDisplay { get; set; } = "0";
    [ObservableProperty] public partial string CountLabel { get; set; } = "Receipts";
    [ObservableProperty] public partial string TopDisplay { get; set; } = "—";
    [ObservableProperty] public partial string TopLabel { get; set; } = "Top store";
    [ObservableProperty] public partial string AvgPerDayDisplay { get; set; } = "$0.00";
    [ObservableProperty] public partial string TimeframeCaption { get; set; } = "";

    [ObservableProperty] public partial bool ShowTax { get; set; }
    [ObservableProperty] public partial bool TaxHasData { get; set; }
    [ObservableProperty] public partial bool TaxIsBusiness { get; set; }
    [ObservableProperty] public partial string TaxWithheldTotal { get; set; } = "—";
    [ObservableProperty] public partial string TaxWithheldFederal { get; set; } = "—";
    [ObservableProperty] public partial string TaxWithheldState { get; set; } = "—";
    [ObservableProperty] public partial string TaxWithheldFica { get; set; } = "—";
    [ObservableProperty] public partial string TaxEstimateLine { get; set; } = "";
    [ObservableProperty] public partial string TaxGapLine { get; set; } = "";
    [ObservableProperty] public partial bool TaxGapIsGood { get; set; }
    [ObservableProperty] public partial string TaxProfit { get; set; } = "—";
    [ObservableProperty] public partial string TaxSelfEmployment { get; set; } = "—";
    [ObservableProperty] public partial string TaxSetAside { get; set; } = "—";
    [ObservableProperty] public partial string TaxBasis { get; set; } = "";
    [ObservableProperty] public partial string TaxEmptyMessage { get; set; } = "";

    /// <summary>
    /// Rebuilt only for the Personal and Business scopes. Under "All" it keeps its last value, and
    /// ShowWeekPlanner hides it.
    /// </summary>
    [ObservableProperty] public partial WidgetData WeekPlanner { get; set; } = WidgetData.Empty("");

    [ObservableProperty] public partial bool ShowWeekPlanner { get; set; }

    [ObservableProperty] public partial bool ShowBudget { get; set; }
    [ObservableProperty] public partial string IncomeWeekly { get; set; } = "—";
    [ObservableProperty] public partial string IncomeMonthly { get; set; } = "—";
    [ObservableProperty] public partial string IncomeYearly { get; set; } = "—";
    [ObservableProperty] public partial string SpendWeekly { get; set; } = "—";
    [ObservableProperty] public partial string SpendMonthly { get; set; } = "—";
    [ObservableProperty] public partial string SpendYearly { get; set; } = "—";
    [ObservableProperty] public partial string LeisureWeekly { get; set; } = "—";
    [ObservableProperty] public partial string LeisureMonthly { get; set; } = "—";
    [ObservableProperty] public partial string LeisureYearly { get; set; } = "—";
    [ObservableProperty] public partial string NeedsMonthly { get; set; } = "—";
    [ObservableProperty] public partial string WantsMonthly { get; set; } = "—";
    [ObservableProperty] public partial string FutureMonthly { get; set; } = "—";
    [ObservableProperty] public partial string CommittedMonthly { get; set; } = "—";
    [ObservableProperty] public partial string BudgetBasis { get; set; } = "";
    /// <summary>
    /// Cleared and refilled on every RefreshBudget.
    /// </summary>
    public ObservableCollection<CategoryAllowance> Allowances { get; } = new();

    [ObservableProperty] public partial string RedirectSummary { get; set; } = "";
    [ObservableProperty] public partial bool HasRedirect { get; set; }
    public ObservableCollection<string> RedirectTargets { get; } = new();
    [ObservableProperty] public partial bool BudgetHasData { get; set; }
    [ObservableProperty] public partial string RedirectTarget { get; set; } = "Savings";
    [ObservableProperty] public partial string RedirectAmount { get; set; } = "";
    /// <summary>
    /// Monthly leisure amount cached by RefreshBudget. RedirectLeisure uses it as the amount when
    /// the typed amount is blank or unparseable.
    /// </summary>
    private decimal _leisureMonthlyValue;

    /// <summary>
    /// The axes get non-null values before Refresh because a Pie first render never builds axes.
    /// Refresh then reads the database synchronously during construction.
    /// </summary>
    public DashboardViewModel(Db db, Action<string>? navigate = null)
    {
        _db = db;
        _navigate = navigate;
        XAxes = new[] { MakeXAxis(Array.Empty<string>()) };
        YAxes = new[] { MakeYAxis() };
        Refresh();
    }

    public Db Db => _db;
    [RelayCommand]
    private void Go(string section) => _navigate?.Invoke(section);

    /// <summary>
    /// The toolkit calls these only when the value actually changes, so setting the same value
    /// again does not refresh.
    /// </summary>
    partial void OnChartKindChanged(string value) => Refresh();
    partial void OnTimeframeChanged(string value) => Refresh();
    partial void OnDataModeChanged(string value) => Refresh();
    partial void OnScopeFilterChanged(string value) => Refresh();

    /// <summary>
    /// Runs in a fixed order: window, gather, direction filter, labels, stats, main chart, then the
    /// scope-only panels.
    /// </summary>
    public void Refresh()
    {
        var (start, end) = Window(Timeframe);
        // Any DataMode other than "Income" is treated as spending.
        bool income = DataMode == "Income";

        // The unfiltered list is kept because the category pie and the Sankey need both income and
        // spending from the same window and scope.
        var all = Gather(start, end);
        var entries = all.Where(e => e.IsIncome == income).ToList();

        IsPie = ChartKind == "Pie";
        HasData = entries.Count > 0;
        TotalLabel = income ? "Total earned" : "Total spent";
        CountLabel = income ? "Deposits" : "Transactions";
        TopLabel = income ? "Top source" : "Top store";

        BuildStats(entries, start, end);
        // The pie path leaves Series and the axes as the last cartesian build left them.
        if (IsPie)
            BuildPie(entries, income);
        else
            BuildCartesian(entries, start, income);

        ShowCategoryPie = ScopeFilter is "Personal" or "Business";
        CategoryCardTitle = income ? "Income sources" : "Spending by category";
        CategoryCardCaption = income
            ? "Who pays you, and how much of the total each source brings in"
            : "Grouped by top-level category — your own categories first, built-in as fallback";
        // The payday button shows only for Personal or Business scope while viewing income.
        ShowPaydayButton = ShowCategoryPie & income;

        // These cards use both directions from the window, not just the DataMode selection.
        if (ShowCategoryPie)
        {
            if (income) BuildIncomeSources(all);
            else BuildCategoryPie(all);
            BuildSankey(all);
        }

        ShowWeekPlanner = ScopeFilter is "Personal" or "Business";
        if (ShowWeekPlanner)
        {
            WeekPlanner = WidgetDataService.Build(_db, new WidgetTile
            {
                MetricId = "spend.week_planner",
                Scope = ScopeFilter,
                Timeframe = "week",
            });
        }

        // The budget and tax panels use their own estimators keyed by scope alone, so Timeframe
        // does not affect them.
        RefreshBudget();
        RefreshTax();
    }

    /// <summary>
    /// Returns entries in the half-open window [start, end). If assembling transactions throws, the
    /// result is an empty list, so the dashboard shows no data instead of failing. If the tag index
    /// fails, Resolve falls back to raw category names.
    /// </summary>
    private List<Entry> Gather(DateTime start, DateTime end)
    {
        var list = new List<Entry>();
        List<TransactionInstance> all;
        try { all = TransactionAssembler.Build(_db); }
        catch { return list; }

        Dictionary<long, TagDef> tagIndex;
        try { tagIndex = TagTree.Index(_db.GetDefs("ItemCategories")); }
        catch { tagIndex = new Dictionary<long, TagDef>(); }

        foreach (var tx in all)
        {
            if (tx.At < start || tx.At >= end) continue;

            // Transfers and card or loan payments (debt) are left out, so they never count as
            // income or spending.
            if (tx.Canonical.Record is LedgerEntry ledger
                && (ledger.TransferGroup != null || ledger.Kind is MoneyKind.Debt))
                continue;

            // Only the first receipt among the evidence is used for the custom category lookup.
            var receipt = tx.Evidence.Select(e => e.Record).OfType<Receipt>().FirstOrDefault();

            // Attribute each transaction by its scope breakdown, not its
            // primary scope. With no breakdown, one share = the single scope.
            var shares = tx.Breakdown.Count > 0
                ? tx.Breakdown
                : new[] { new ScopeShare(tx.Scope, tx.Category, tx.Amount) };
            // Example: a 100 transaction split 60 Personal and 40 Business, with the filter set to
            // Business, yields a single Entry of 40.
            foreach (var share in shares)
            {
                // The scope match ignores case, and "All" keeps every share.
                if (ScopeFilter != "All"
                    && !share.Scope.Equals(ScopeFilter, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A positive share counts as income. Zero or negative counts as spending, stored
                // as its absolute amount.
                list.Add(new Entry(
                    tx.At,
                    Math.Abs(share.Amount),
                    string.IsNullOrWhiteSpace(tx.Title) ? "Unknown" : tx.Title,
                    Resolve(share.Category, receipt, tagIndex),
                    share.Amount > 0));
            }
        }
        return list;
    }

    /// <summary>
    /// Maps a category name to the root of its custom tag tree when possible. It takes the first
    /// receipt item whose Category matches case-insensitively and that has a custom id, then
    /// returns that tag's root name. If there is no such item, no receipt, an empty index or no
    /// root, it returns the category unchanged. A blank category always becomes "Uncategorized".
    /// </summary>
    private static string Resolve(string? category, Receipt? receipt,
        Dictionary<long, TagDef> index)
    {
        if (string.IsNullOrWhiteSpace(category)) return "Uncategorized";
        if (receipt is null || index.Count == 0) return category;

        long? catId = receipt.Items
            .FirstOrDefault(i => i.CustomCategoryId.HasValue
                && string.Equals(i.Category, category, StringComparison.OrdinalIgnoreCase))
            ?.CustomCategoryId;

        return catId is { } id
            ? TagTree.Root(id, index)?.Name ?? category
            : category;
    }

    /// <summary>
    /// Groups income entries by title, drops non-positive totals and sorts the groups largest
    /// first. Gather already replaces blank titles, so the "Unknown source" branch covers only
    /// entries built elsewhere.
    /// </summary>
    private void BuildIncomeSources(List<Entry> all)
    {
        var sources = all.Where(e => e.IsIncome)
            .GroupBy(e => string.IsNullOrWhiteSpace(e.Key) ? "Unknown source" : e.Key)
            .Select(g => (
                Name: g.Key,
                Amount: g.Sum(e => e.Amount),
                Count: g.Count()))
            .Where(x => x.Amount > 0)
            .OrderByDescending(x => x.Amount)
            .ToList();

        decimal total = sources.Sum(x => x.Amount);
        HasCategoryData = total > 0;

        if (!HasCategoryData)
        {
            CategoryPieSeries = Array.Empty<ISeries>();
            return;
        }

        // More than nine sources become the top eight plus "Other sources". Example: 12 sources
        // give 9 slices. The fold's count of 0 leaves its label without a pay count.
        if (sources.Count > 9)
        {
            decimal rest = sources.Skip(8).Sum(x => x.Amount);
            sources = sources.Take(8).ToList();
            sources.Add(("Other sources", rest, 0));
        }

        var series = new List<ISeries>();
        for (int i = 0; i < sources.Count; i++)
        {
            var (name, amount, count) = sources[i];
            // Example: 250 of a 1000 total gives 25, shown as "25%".
            double pct = (double)(amount / total) * 100.0;
            series.Add(new PieSeries<double>
            {
                Values = new[] { (double)amount },
                Name = $"{name}  ·  {pct:0.#}%  ·  {amount:C0}{(count > 0 ? $"  ·  {count} pay{(count == 1 ? "" : "s")}" : "")}",
                Fill = new SolidColorPaint(Palette[i % Palette.Length]),
            });
        }
        CategoryPieSeries = series.ToArray();
    }
    /// <summary>
    /// Strips "$" and "," before parsing. A failed parse, including a blank box, sends the whole
    /// cached leisure amount.
    /// </summary>
    [RelayCommand]
    private void RedirectLeisure()
    {
        decimal amount = decimal.TryParse(RedirectAmount.Replace("$", "").Replace(",", "").Trim(), out decimal y) ? y : _leisureMonthlyValue;
        // The prompt goes into BudgetBasis and stays there until the next RefreshBudget overwrites
        // it.
        if (amount <= 0)
        {
            BudgetBasis = "Enter how much a month to send, or leave it blank to send all of it.";
            return;
        }

        // Repeated additions to the same target accumulate rather than
        // overwriting: 150 then 30 into Savings reads as "Savings gets 180".
        var existing = BudgetEstimator.LoadRedirect(_db, ScopeFilter);
        // Accumulation happens only when the saved target equals the selected one (an ordinal,
        // case-sensitive match). Choosing a different target replaces the saved redirect: Savings
        // at 150 followed by 30 to Investments leaves Investments at 30.
        decimal total = existing is { } e && e.Target == RedirectTarget
            ? e.Monthly + amount
            : amount;

        BudgetEstimator.SaveRedirect(_db, ScopeFilter, new LeisureRedirect(RedirectTarget, total));
        // Clears the input, then RefreshBudget re-reads the saved redirect so the summary and
        // target list update.
        RedirectAmount = "";
        RefreshBudget();
    }

    [RelayCommand]
    private void ClearRedirect()
    {
        // Saving null for the scope removes its redirect.
        BudgetEstimator.SaveRedirect(_db, ScopeFilter, null);
        RefreshBudget();
    }
    /// <summary>
    /// Shown only for the Personal and Business scopes. With no data, the estimator's Basis doubles
    /// as the empty message, and the figure fields keep their previous text. The business branch
    /// sets only profit, self-employment and set-aside, and leaves the withholding fields
    /// untouched.
    /// </summary>
    private void RefreshTax()
    {
        ShowTax = ScopeFilter is "Personal" or "Business";
        if (!ShowTax) return;

        var snap = TaxEstimator.Estimate(_db, ScopeFilter);

        TaxHasData = snap.HasData;
        TaxIsBusiness = snap.IsBusiness;
        TaxBasis = snap.Basis;
        TaxEmptyMessage = snap.HasData ? "" : snap.Basis;

        if (!snap.HasData) return;

        if (snap.IsBusiness)
        {
            TaxProfit = snap.NetProfitYtd.ToString("C0");
            TaxSelfEmployment = snap.EstimatedSelfEmploymentTax.ToString("C0");
            TaxSetAside = snap.SetAsideSuggestion.ToString("C0");
            return;
        }

        TaxWithheldTotal = snap.WithheldTotal.ToString("C0");
        TaxWithheldFederal = snap.WithheldFederal.ToString("C0");
        TaxWithheldState = snap.WithheldState.ToString("C0");
        TaxWithheldFica = snap.WithheldFica.ToString("C0");

        // The state amount is mentioned only when the estimate is positive.
        TaxEstimateLine = snap.EstimatedStateTax > 0
            ? $"On {snap.ProjectedAnnualGross:C0} projected for the year, federal tax comes to roughly {snap.EstimatedFederalTax:C0} and state to {snap.EstimatedStateTax:C0}; federal withholding " +
              $"is on pace for {snap.WithholdingPace:C0}."
            : $"On {snap.ProjectedAnnualGross:C0} projected for the year, federal tax comes to roughly {snap.EstimatedFederalTax:C0}; withholding is on pace for {snap.WithholdingPace:C0}.";

        // The ±200 band decides the message. A gap of 350 reads as owing and is not good. A gap of
        // -500 reads as a refund. A gap of 120 reads as on pace. Both of the last two count as
        // good.
        TaxGapIsGood = snap.Gap <= 200;
        TaxGapLine = snap.Gap > 200
            ? $"On pace to owe about {snap.Gap:C0} at filing."
            : snap.Gap < -200
                ? $"On pace toward a refund of about {Math.Abs(snap.Gap):C0}."
                : "Withholding looks roughly on pace.";
    }

    /// <summary>
    /// Runs only for the Personal and Business scopes. Amounts use the "C" format with cents,
    /// unlike the whole-currency tax figures.
    /// </summary>
    private void RefreshBudget()
    {
        ShowBudget = ScopeFilter is "Personal" or "Business";
        if (!ShowBudget) return;

        var estimate = BudgetEstimator.Estimate(_db, ScopeFilter);

        IncomeWeekly = estimate.Income.Weekly.ToString("C");
        IncomeMonthly = estimate.Income.Monthly.ToString("C");
        IncomeYearly = estimate.Income.Yearly.ToString("C");

        SpendWeekly = estimate.Spending.Weekly.ToString("C");
        SpendMonthly = estimate.Spending.Monthly.ToString("C");
        SpendYearly = estimate.Spending.Yearly.ToString("C");

        LeisureWeekly = estimate.Leisure.Weekly.ToString("C");
        LeisureMonthly = estimate.Leisure.Monthly.ToString("C");
        LeisureYearly = estimate.Leisure.Yearly.ToString("C");
        // Cached as a number so RedirectLeisure does not have to parse the formatted text.
        _leisureMonthlyValue = estimate.Leisure.Monthly;

        NeedsMonthly = estimate.Needs.Monthly.ToString("C");
        WantsMonthly = estimate.Wants.Monthly.ToString("C");
        FutureMonthly = estimate.Future.Monthly.ToString("C");
        CommittedMonthly = estimate.Committed.Monthly.ToString("C");
        BudgetBasis = estimate.Basis;
        BudgetHasData = estimate.HasEnoughData;

        HasRedirect = estimate.Redirect != null;
        RedirectSummary = estimate.Redirect is { } r
            ? $"{r.Monthly:C} a month of your leisure money is going to {r.Target}."
            : "";

        Allowances.Clear();
        foreach (var a in estimate.Allowances)
            Allowances.Add(a);

        // The target list is rebuilt each time: Savings, Investments, then every allowance
        // category not marked committed.
        RedirectTargets.Clear();
        RedirectTargets.Add("Savings");
        RedirectTargets.Add("Investments");
        foreach (var a in estimate.Allowances.Where(a => !a.IsCommitted))
            RedirectTargets.Add(a.Category);

        // If the selected target no longer exists, selection falls back to Savings so the picker
        // always holds a listed value.
        if (!RedirectTargets.Contains(RedirectTarget))
            RedirectTarget = "Savings";
    }
    /// <summary>
    /// Sums spending per category with case-insensitive keys, so "Food" and "food" merge. Blank
    /// categories go under "Other" and zero amounts are skipped. Amounts are already non-negative
    /// from Gather.
    /// </summary>
    private static Dictionary<string, decimal> CategorySpending(List<Entry> all)
    {
        var totals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in all.Where(e => !e.IsIncome && e.Amount != 0))
        {
            string k = string.IsNullOrWhiteSpace(e.Category) ? "Other" : e.Category;
            totals[k] = totals.GetValueOrDefault(k) + e.Amount;
        }
        return totals;
    }

    /// <summary>
    /// Lays out three columns: income sources at depth 0, a "Cash flow" hub at 1, and spending
    /// categories plus any surplus at 2. The "src:" and "cat:" key prefixes keep a source and a
    /// category with the same name from sharing a node.
    /// </summary>
    private void BuildSankey(List<Entry> all)
    {
        var sources = all.Where(e => e.IsIncome)
            .GroupBy(e => string.IsNullOrWhiteSpace(e.Key) ? "Income" : e.Key)
            .Select(g => (Name: g.Key, Amount: g.Sum(e => e.Amount)))
            .Where(x => x.Amount > 0)
            .OrderByDescending(x => x.Amount)
            .ToList();

        var spend = CategorySpending(all)
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .Select(kv => (Name: kv.Key, Amount: kv.Value))
            .ToList();

        decimal inTotal = sources.Sum(x => x.Amount);
        decimal outTotal = spend.Sum(x => x.Amount);

        // With no income and no spending, the card is hidden and CashFlow is cleared.
        if (outTotal <= 0 && inTotal <= 0)
        {
            HasCashFlow = false;
            CashFlow = null;
            return;
        }

        // Six to eight categories reads cleanly; more turns it into noise, so
        // the long tail folds into one node.
        if (spend.Count > 8)
        {
            // Example: 10 categories become the top seven plus "Other", giving 8 nodes.
            decimal rest = spend.Skip(7).Sum(x => x.Amount);
            spend = spend.Take(7).ToList();
            spend.Add(("Other", rest));
        }

        var nodes = new List<SankeyNode>();
        var links = new List<SankeyLink>();

        foreach (var (name, amount) in sources)
        {
            string key = $"src:{name}";
            nodes.Add(new SankeyNode(key, name, amount, 0, "#4ADE80"));
            links.Add(new SankeyLink(key, "hub", amount, "#4ADE80"));
        }

        // The hub is balanced so inflow equals outflow. With 1000 in and 1300 out, a 300 "Other
        // funds" node makes the hub 1300. With no income at all, that node is labelled "Funds".
        decimal hubValue = inTotal;
        if (outTotal > inTotal)
        {
            decimal drawn = outTotal - inTotal;
            nodes.Add(new SankeyNode("src:other", inTotal > 0 ? "Other funds" : "Funds", drawn, 0, "#94A3B8"));
            links.Add(new SankeyLink("src:other", "hub", drawn, "#94A3B8"));
            hubValue = outTotal;
        }

        nodes.Add(new SankeyNode("hub", "Cash flow", hubValue, 1, "#7C6CFF"));

        for (int i = 0; i < spend.Count; i++)
        {
            var (name, amount) = spend[i];
            string key = $"cat:{name}";
            string hex = PaletteHex[i % PaletteHex.Length];
            nodes.Add(new SankeyNode(key, name, amount, 2, hex));
            links.Add(new SankeyLink("hub", key, amount, hex));
        }

        // Example: 1000 in and 700 out leaves 300 for the "Left to save" node. When spending is at
        // or above income, no such node is added.
        decimal saved = hubValue - outTotal;
        if (saved > 0)
        {
            nodes.Add(new SankeyNode("save", "Left to save", saved, 2, "#2EC4B6"));
            links.Add(new SankeyLink("hub", "save", saved, "#2EC4B6"));
        }

        CashFlow = new SankeyData(nodes, links);
        HasCashFlow = true;

        CashFlowCaption = saved > 0
            ? $"{inTotal:C0} in · {outTotal:C0} out · {saved:C0} left to save"
            : inTotal > 0
                ? $"{inTotal:C0} in · {outTotal:C0} out · spending exceeds income"
                : $"{outTotal:C0} spent this period";
    }

    /// <summary>
    /// Same shape as BuildIncomeSources, but over spending categories with cent-precision amounts.
    /// It shows no counts, and the fold is named "Other categories".
    /// </summary>
    private void BuildCategoryPie(List<Entry> all)
    {
        var totals = CategorySpending(all);
        decimal total = totals.Values.Sum();
        HasCategoryData = total > 0;

        if (!HasCategoryData)
        {
            CategoryPieSeries = Array.Empty<ISeries>();
            return;
        }

        var ordered = totals.OrderByDescending(kv => kv.Value)
            .Select(kv => (Name: kv.Key, Amount: kv.Value))
            .ToList();

        // Nine slices stay legible; the tail past that folds into one wedge.
        if (ordered.Count > 9)
        {
            decimal rest = ordered.Skip(8).Sum(x => x.Amount);
            ordered = ordered.Take(8).ToList();
            ordered.Add(("Other categories", rest));
        }

        var series = new List<ISeries>();
        for (int i = 0; i < ordered.Count; i++)
        {
            var (name, amount) = ordered[i];
            double pct = (double)(amount / total) * 100.0;
            series.Add(new PieSeries<double>
            {
                Values = new[] { (double)amount },
                Name = $"{name}  ·  {pct:0.#}%  ·  {amount:C}",
                Fill = new SolidColorPaint(Palette[i % Palette.Length]),
            });
        }
        CategoryPieSeries = series.ToArray();
    }
    /// <summary>
    /// Every window ends at tomorrow's midnight (exclusive), so today counts in full. Week is the
    /// last 7 days including today and Month the last 30. Year starts on the first of the month
    /// eleven months back, so it spans 12 calendar months including the current partial one. Any
    /// other value gives year to date.
    /// </summary>
    private static (DateTime Start, DateTime End) Window(string timeframe)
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

    /// <summary>
    /// The daily average divides by elapsed time up to now, not the full window. Example: in a Week
    /// window at noon today the span is 6.5 days, so a total of 130 gives 20. The floor of 1 keeps
    /// early-morning Day views from inflating the average. Example: at 2 am the span would be about
    /// 0.08 days.
    /// </summary>
    private void BuildStats(List<Entry> entries, DateTime start, DateTime end)
    {
        decimal total = entries.Sum(e => e.Amount);
        DateTime effectiveEnd = end < DateTime.Now ? end : DateTime.Now;
        double span = Math.Max(1, (effectiveEnd - start).TotalDays);

        TotalDisplay = total.ToString("C");
        CountDisplay = entries.Count.ToString();
        AvgPerDayDisplay = (total / (decimal)span).ToString("C");

        // The top key is the title with the largest positive sum. Because the ordering is stable,
        // a tie goes to the title met first.
        TopDisplay = entries
            .GroupBy(e => e.Key)
            .Select(g => (g.Key, Sum: g.Sum(e => e.Amount)))
            .Where(g => g.Sum > 0)
            .OrderByDescending(g => g.Sum)
            .Select(g => g.Key)
            .FirstOrDefault() ?? "—";

        string scopeSuffix = ScopeFilter == "All" ? "" : $" · {ScopeFilter}";
        TimeframeCaption = Timeframe switch
        {
            "Day" => "Today" + scopeSuffix,
            "Week" => "Last 7 days" + scopeSuffix,
            "Month" => "Last 30 days" + scopeSuffix,
            "Year" => "Last 12 months" + scopeSuffix,
            _ => "Jan 1 – today" + scopeSuffix,
        };
    }

    /// <summary>
    /// Buckets the entries by timeframe. Day uses 24 hourly bins labelled every third hour, such as
    /// "3p" in an English culture. Week uses 7 daily bins and Month 30 daily bins labelled every
    /// fifth day. Any other timeframe uses monthly bins. A bin index is the number of whole days
    /// from start, so index 6 in Week and index 29 in Month are today.
    /// </summary>
    private void BuildCartesian(List<Entry> entries, DateTime start, bool income)
    {
        string[] labels;
        double[] values;

        switch (Timeframe)
        {
            case "Day":
                values = new double[24];
                foreach (var e in entries) values[e.When.Hour] += (double)e.Amount;
                labels = Enumerable.Range(0, 24)
                    .Select(h => h % 3 == 0 ? DateTime.Today.AddHours(h).ToString("ht").ToLower() : "")
                    .ToArray();
                break;

            case "Week":
                values = new double[7];
                labels = new string[7];
                for (int i = 0; i < 7; i++) labels[i] = start.AddDays(i).ToString("ddd");
                foreach (var e in entries)
                {
                    int idx = (int)(e.When.Date - start).TotalDays;
                    if (idx is >= 0 and < 7) values[idx] += (double)e.Amount;
                }
                break;

            case "Month":
                values = new double[30];
                labels = new string[30];
                for (int i = 0; i < 30; i++) labels[i] = i % 5 == 0 ? start.AddDays(i).ToString("M/d") : "";
                foreach (var e in entries)
                {
                    int idx = (int)(e.When.Date - start).TotalDays;
                    if (idx is >= 0 and < 30) values[idx] += (double)e.Amount;
                }
                break;

            default:
                // Lists months from the start's month through the current one: 12 bins for Year,
                // and as many bins as the current month number for year to date.
                var months = new List<DateTime>();
                var cursor = new DateTime(start.Year, start.Month, 1);
                var last = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                while (cursor <= last)
                {
                    months.Add(cursor);
                    cursor = cursor.AddMonths(1);
                }
                values = new double[months.Count];
                labels = months.Select(m => m.ToString("MMM")).ToArray();
                foreach (var e in entries)
                {
                    int idx = months.FindIndex(m => m.Year == e.When.Year && m.Month == e.When.Month);
                    if (idx >= 0) values[idx] += (double)e.Amount;
                }
                break;
        }

        var color = income ? Green : Accent;
        string label = income ? "Earned" : "Spent";

        // Only "Line" draws a line. Any other non-pie kind draws rounded columns.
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

        // New axes are built each time so the label count matches the bin count.
        XAxes = new[] { MakeXAxis(labels) };
        YAxes = new[] { MakeYAxis() };
    }

    /// <summary>
    /// Keeps up to nine title slices. More than nine become the top eight plus "Other". A zero
    /// total, or no title with a positive sum, clears the pie. Percentages are against the whole
    /// direction total.
    /// </summary>
    private void BuildPie(List<Entry> entries, bool income)
    {
        decimal total = entries.Sum(e => e.Amount);
        if (total == 0)
        {
            PieSeries = Array.Empty<ISeries>();
            return;
        }

        var topFive = entries
            .GroupBy(e => e.Key)
            .Select(g => (g.Key, Sum: g.Sum(e => e.Amount)))
            .Where(g => g.Sum > 0)
            .OrderByDescending(g => g.Sum)
            .ToList();

        if (topFive.Count == 0)
        {
            PieSeries = Array.Empty<ISeries>();
            return;
        }

        if (topFive.Count > 9)
        {
            decimal rest = topFive.Skip(8).Sum(x => x.Sum);
            topFive = topFive.Take(8).ToList();
            topFive.Add(("Other", rest));
        }

        var series = new List<ISeries>();
        for (int i = 0; i < topFive.Count; i++)
        {
            var (name, sum) = topFive[i];
            double pct = (double)(sum / total) * 100.0;

            series.Add(new PieSeries<double>
            {
                Values = new[] { (double)sum },
                Name = $"{name}  ·  {pct:0.#}%",
                Fill = new SolidColorPaint(Palette[i % Palette.Length]),
            });
        }
        PieSeries = series.ToArray();
    }

    /// <summary>
    /// The x axis draws no separator lines, only the bucket labels.
    /// </summary>
    private static Axis MakeXAxis(string[] labels) => new()
    {
        Labels = labels,
        LabelsPaint = new SolidColorPaint(TextDim),
        TextSize = 12,
        SeparatorsPaint = null,
    };

    /// <summary>
    /// The y axis is pinned at zero and labelled in whole currency units.
    /// </summary>
    private static Axis MakeYAxis() => new()
    {
        LabelsPaint = new SolidColorPaint(TextDim),
        TextSize = 12,
        MinLimit = 0,
        Labeler = v => v.ToString("C0"),
        SeparatorsPaint = new SolidColorPaint(GridLine) { StrokeThickness = 1 },
    };
}
