/*
 * Backs an assets screen with three parts: an investment portfolio rebuilt from the scope's stored
 * buy and sell transactions, a list of physical items with retail prices, and net-worth charts
 * with saved views that leave out chosen accounts or components. Each command writes through Db
 * and then calls Refresh, which rebuilds holdings, the value line, physical items, saved views and
 * net worth in that order. LoadViews therefore fills _presets before the net-worth build reads
 * them. Portfolio figures are book cost, meaning what was paid plus fees, not market value. The
 * toolkit generates the bindable properties from the underscore fields, and several change hooks
 * rebuild parts of the screen.
 */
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

public partial class AssetsViewModel : ObservableObject
{
    /// <summary>
    /// Every read and write in this class goes through this store, filtered by Scope.
    /// </summary>
    private readonly Db _db;

    /// <summary>
    /// Passed to each Db query. LoadViews treats the value "All" as matching accounts of every
    /// scope.
    /// </summary>
    public string Scope { get; }

    public SolidColorPaint LegendPaint { get; } =
        new(SKColor.Parse("#E2E8F0"));

    private static readonly SKColor Accent = SKColor.Parse("#7C6CFF");
    private static readonly SKColor TextDim = SKColor.Parse("#94A3B8");
    private static readonly SKColor GridLine = SKColor.Parse("#2A3348");
    /// <summary>
    /// Eleven colours. Allocation slice i takes Palette[i % 11], and BuildAllocation never makes
    /// more than 10 slices, so no colour repeats within one pie.
    /// </summary>
    private static readonly SKColor[] Palette =
    {
        SKColor.Parse("#7C6CFF"), SKColor.Parse("#4CC9F0"), SKColor.Parse("#F72585"),
        SKColor.Parse("#FFB703"), SKColor.Parse("#2EC4B6"), SKColor.Parse("#FF6B6B"),
        SKColor.Parse("#8AC926"), SKColor.Parse("#FF9F1C"), SKColor.Parse("#4ADE80"),
        SKColor.Parse("#B197FC"), SKColor.Parse("#94A3B8")
    };

    /// <summary>
    /// Always the first entry in PresetChoices. No stored preset has this name, so AddCustomView
    /// finds nothing and adds no extra line, and SaveView refuses the name.
    /// </summary>
    private const string OverallView = "Overall (everything)";

    // ---- Sub-tab switching ----
    [ObservableProperty] private string _tab = "Portfolio";
    [ObservableProperty] private bool _isPhysicalTab;
    public List<string> WorthRangeChoices { get; } =
        new() { "12 months", "24 months", "5 years" };

    /// <summary>
    /// The comparison is exact and case-sensitive, so only "Physical" sets the flag.
    /// </summary>
    partial void OnTabChanged(string value) => IsPhysicalTab = value == "Physical";

    // ---- Portfolio ----
    public ObservableCollection<HoldingRow> Holdings { get; } = new();
    public ObservableCollection<PhysicalRow> PhysicalItems { get; } = new();
    /// <summary>
    /// Each entry is the second tuple item, a space, then the first, as in the "📈 Stock" default.
    /// AddTransaction keeps only the text after the first space to get the stored class.
    /// </summary>
    public List<string> ClassChoices { get; } =
        AssetCatalog.Classes.Select(c => c.Item2 + " " + c.Item1).ToList();
    public List<string> PhysicalCategoryChoices { get; } =
        AssetCatalog.PhysicalCategories.ToList();

    [ObservableProperty] private string _allocMode = "Holding"; // Holding | Sector | Class

    /// <summary>
    /// Changing the grouping runs a full Refresh, which reloads from Db, not just the pie.
    /// </summary>
    partial void OnAllocModeChanged(string value) => Refresh();
    [ObservableProperty] private string _totalValueDisplay = "$0.00";
    [ObservableProperty] private string _holdingsCountDisplay = "0";
    [ObservableProperty] private string _topHoldingDisplay = "—";
    [ObservableProperty] private string _realizedPlDisplay = "$0.00";
    [ObservableProperty] private string _physicalTotalDisplay = "$0.00";
    [ObservableProperty] private string _physicalCountDisplay = "0";
    [ObservableProperty] private bool _hasPhysical;
    [ObservableProperty] private ISeries[] _valueSeries = Array.Empty<ISeries>();
    [ObservableProperty] private ISeries[] _allocationSeries = Array.Empty<ISeries>();
    /// <summary>
    /// These are assigned in the constructor rather than by an initializer.
    /// </summary>
    [ObservableProperty] private Axis[] _xAxes;
    [ObservableProperty] private Axis[] _yAxes;
    [ObservableProperty] private bool _hasPortfolio;

    // ---- Net worth ----
    [ObservableProperty] private ISeries[] _worthSeries = Array.Empty<ISeries>();
    [ObservableProperty] private Axis[] _worthXAxes = Array.Empty<Axis>();
    [ObservableProperty] private Axis[] _worthYAxes = Array.Empty<Axis>();
    [ObservableProperty] private bool _hasNetWorth;
    [ObservableProperty] private string _netWorthDisplay = "$0";
    [ObservableProperty] private string _netWorthChangeDisplay = "";
    [ObservableProperty] private bool _netWorthRose;
    [ObservableProperty] private string _netWorthBreakdown = "";
    [ObservableProperty] private string _netWorthBasis = "";
    [ObservableProperty] private bool _includePhysical;
    [ObservableProperty] private string _worthMonths = "24 months";

    /// <summary>
    /// Either toggle rebuilds only the net-worth chart, not the holdings.
    /// </summary>
    partial void OnIncludePhysicalChanged(bool value) => BuildNetWorth();
    partial void OnWorthMonthsChanged(string value) => BuildNetWorth();

    // ---- Saved net-worth views ----
    public ObservableCollection<string> PresetChoices { get; } = new();
    public ObservableCollection<AccountExclusion> AccountExclusions { get; } = new();
    /// <summary>
    /// Cache filled by LoadViews. SaveView, DeleteView and AddCustomView look presets up by name
    /// here, not in Db.
    /// </summary>
    private List<NetWorthPreset> _presets = new();
    [ObservableProperty] private string _selectedPreset = OverallView;
    [ObservableProperty] private bool _hasCustomView;
    [ObservableProperty] private string _customNetWorthDisplay = "";
    [ObservableProperty] private bool _isEditingView;
    [ObservableProperty] private string _newViewName = "";
    [ObservableProperty] private bool _excludeCash;
    [ObservableProperty] private bool _excludeDebt;
    [ObservableProperty] private bool _excludeInvested;
    [ObservableProperty] private bool _excludePhysical;

    partial void OnSelectedPresetChanged(string value) => BuildNetWorth();

    // ---- Transaction form ----
    [ObservableProperty] private string _newClass = "📈 Stock";
    [ObservableProperty] private string _newSymbol = "";
    [ObservableProperty] private string _newAction = "Buy";
    [ObservableProperty] private string _newQuantity = "";
    [ObservableProperty] private string _newPrice = "";
    [ObservableProperty] private string _newFees = "";
    [ObservableProperty] private string _newAtText = "";
    [ObservableProperty] private string _formStatus = "";

    // ---- Physical item form ----
    [ObservableProperty] private string _physName = "";
    [ObservableProperty] private string _physCategory = "";
    [ObservableProperty] private string _physPrice = "";
    [ObservableProperty] private string _purchasedAtText = "";
    [ObservableProperty] private string _physFrom = "";
    [ObservableProperty] private string _physStatus = "";

    /// <summary>
    /// Axes and form defaults are written to the backing fields directly, so no change hooks run
    /// before the first Refresh.
    /// </summary>
    public AssetsViewModel(Db db, string scope)
    {
        _db = db;
        Scope = scope;
        _xAxes = new[] { MakeXAxis(Array.Empty<string>()) };
        _yAxes = new[] { MakeYAxis() };
        _newAtText = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        _purchasedAtText = DateTime.Now.ToString("yyyy-MM-dd");
        Refresh();
    }

    public void Refresh()
    {
        var txns = _db.GetAssetTransactions(Scope);
        BuildHoldings(txns);
        BuildValueLine(txns);
        BuildPhysical();
        LoadViews();
        BuildNetWorth();
    }

    /// <summary>
    /// Works out positions with average cost. For example, buying 10 at $5 with a $1 fee gives 10
    /// shares costing $51. Selling 4 at $8 with a $1 fee then uses an average of 5.1, a basis of
    /// 20.4 and a realized gain of 32 - 1 - 20.4 = 10.6, leaving 6 shares costing $30.6.
    /// </summary>
    private void BuildHoldings(List<AssetTransaction> txns)
    {
        var positions = new Dictionary<string, (decimal Shares, decimal Cost, string Name, string Class, string Sector)>(
            StringComparer.OrdinalIgnoreCase);
        decimal realized = 0;

        // Time order makes each sell see the buys before it. Transactions with equal times keep
        // the order Db returned.
        foreach (var t in txns.OrderBy(t => t.At))
        {
            var symbol = t.Symbol.Trim().ToUpperInvariant();
            if (symbol.Length == 0) continue;

            // For a new symbol p stays default, with zero amounts and null text, so the ??
            // fallbacks apply and the class starts as "Stock".
            positions.TryGetValue(symbol, out var p);
            // A later transaction with a non-blank name, class or sector replaces the earlier
            // value. Blank values keep what is already there.
            p.Name = !string.IsNullOrWhiteSpace(t.Name) ? t.Name : p.Name ?? "";
            p.Class = !string.IsNullOrWhiteSpace(t.AssetClass) ? t.AssetClass : p.Class ?? "Stock";
            p.Sector = !string.IsNullOrWhiteSpace(t.Sector) ? t.Sector : p.Sector ?? "";

            if (t.Action.Equals("Sell", StringComparison.OrdinalIgnoreCase))
            {
                var avgCost = p.Shares > 0 ? p.Cost / p.Shares : 0;
                // A sell is capped at the shares held. Selling with no position makes sold 0, so
                // only the fee is counted, as a loss.
                var sold = Math.Min(t.Quantity, p.Shares);
                var basis = avgCost * sold;
                realized += t.Price * sold - t.Fees - basis;
                p.Shares -= sold;
                p.Cost -= basis;
                // Keeps rounding in the average-cost division from leaving tiny negative
                // remainders.
                if (p.Shares < 0) p.Shares = 0;
                if (p.Cost < 0) p.Cost = 0;
            }
            else
            {
                // Any action other than "Sell", in any case, is treated as a buy.
                p.Shares += t.Quantity;
                p.Cost += t.Quantity * t.Price + t.Fees;
            }
            positions[symbol] = p;
        }

        // Positions at or under this tiny share count count as closed and are hidden.
        var open = positions
            .Where(kv => kv.Value.Shares > 0.00000001m)
            .Select(kv => (Symbol: kv.Key, Position: kv.Value))
            .ToList();
        var totalBook = open.Sum(x => x.Position.Cost);

        Holdings.Clear();
        // Largest book cost first, so Holdings[0] is the top holding shown below.
        foreach (var (symbol, p) in open.OrderByDescending(x => x.Position.Cost))
        {
            Holdings.Add(new HoldingRow
            {
                Symbol = symbol,
                Name = string.IsNullOrWhiteSpace(p.Name) ? AssetCatalog.NameFor(symbol) : p.Name,
                AssetClass = p.Class,
                Sector = string.IsNullOrWhiteSpace(p.Sector) ? AssetCatalog.SectorFor(symbol) : p.Sector,
                Icon = AssetCatalog.ClassIcon(p.Class),
                Shares = p.Shares,
                AvgCost = p.Shares > 0 ? p.Cost / p.Shares : 0,
                BookValue = p.Cost,
                Percent = totalBook > 0 ? (double)(p.Cost / totalBook) * 100 : 0
            });
        }

        HasPortfolio = Holdings.Count > 0;
        TotalValueDisplay = totalBook.ToString("C");
        HoldingsCountDisplay = Holdings.Count.ToString();
        TopHoldingDisplay = Holdings.Count == 0 ? "—" : Holdings[0].Symbol;
        // A plus is added only for zero or gains. The currency format writes negative amounts
        // itself.
        RealizedPlDisplay = (realized >= 0 ? "+" : "") + realized.ToString("C");
        BuildAllocation(totalBook);
    }

    /// <summary>
    /// Builds one ring slice per holding, sector or class, depending on AllocMode. Any other mode
    /// value falls back to per holding. Blank sectors are grouped as "Other".
    /// </summary>
    private void BuildAllocation(decimal totalBook)
    {
        if (Holdings.Count == 0 || totalBook <= 0)
        {
            AllocationSeries = Array.Empty<ISeries>();
            return;
        }

        IEnumerable<(string Label, decimal Value)> groups = AllocMode switch
        {
            "Sector" => Holdings
                .GroupBy(h => string.IsNullOrWhiteSpace(h.Sector) ? "Other" : h.Sector)
                .Select(g => (g.Key, g.Sum(h => h.BookValue))),
            "Class" => Holdings
                .GroupBy(h => h.AssetClass)
                .Select(g => (g.Key, g.Sum(h => h.BookValue))),
            _ => Holdings.Select(h => (h.Symbol, h.BookValue))
        };

        var slices = groups.OrderByDescending(x => x.Value).ToList();
        // With more than 10 groups, the largest 9 stay and the rest are summed into one "Other"
        // slice. For example, 14 holdings give 9 slices plus Other.
        if (slices.Count > 10)
        {
            var rest = slices.Skip(9).Sum(x => x.Value);
            slices = slices.Take(9).ToList();
            slices.Add(("Other", rest));
        }

        var series = new List<ISeries>();
        for (int i = 0; i < slices.Count; i++)
        {
            var (label, value) = slices[i];
            // Share of the whole book. For example, 250 out of a 1000 total is 25, shown as "25%"
            // in the legend name.
            var pct = (double)(value / totalBook) * 100;
            series.Add(new PieSeries<double>
            {
                Values = new[] { (double)value },
                Name = $"{label}  ·  {pct:0.#}%  ·  {value:C}",
                Fill = new SolidColorPaint(Palette[i % Palette.Length]),
                InnerRadius = 60
            });
        }
        AllocationSeries = series.ToArray();
    }

    /// <summary>
    /// The total is the sum of the stored retail prices, not any current valuation.
    /// </summary>
    private void BuildPhysical()
    {
        PhysicalItems.Clear();
        decimal total = 0;
        foreach (var item in _db.GetPhysicalAssets(Scope))
        {
            PhysicalItems.Add(new PhysicalRow { Item = item });
            total += item.RetailPrice;
        }
        PhysicalTotalDisplay = total.ToString("C");
        PhysicalCountDisplay = PhysicalItems.Count.ToString();
        HasPhysical = PhysicalItems.Count > 0;
    }

    /// <summary>
    /// Validates in order: symbol, quantity above 0, price of 0 or more, then date. The first
    /// failure is reported in FormStatus and nothing is saved. Parsing uses the current culture,
    /// and "$" signs are removed from money fields.
    /// </summary>
    [RelayCommand]
    private void AddTransaction()
    {
        var symbol = NewSymbol.Trim().ToUpperInvariant();
        if (symbol.Length == 0)
        {
            FormStatus = "Enter a symbol (e.g. AAPL, BTC, VOO).";
            return;
        }
        if (!decimal.TryParse(NewQuantity.Trim(), out var quantity) || quantity <= 0)
        {
            FormStatus = "Enter a quantity greater than 0.";
            return;
        }
        if (!decimal.TryParse(NewPrice.Replace("$", "").Trim(), out var price) || price < 0)
        {
            FormStatus = "Enter a valid price per share/unit.";
            return;
        }
        // A blank or unreadable fee is not an error. TryParse leaves fees at 0.
        decimal.TryParse(NewFees.Replace("$", "").Trim(), out var fees);
        if (!DateTime.TryParse(NewAtText.Trim(), out var at))
        {
            FormStatus = "Enter a valid date (e.g. 2026-07-21 14:30).";
            return;
        }

        // Turns "📈 Stock" into "Stock". A value without a space is used as it is.
        var assetClass = NewClass.Contains(' ') ? NewClass[(NewClass.IndexOf(' ') + 1)..] : NewClass;
        // Name and sector come from AssetCatalog by symbol, not from the form.
        _db.SaveAssetTransaction(new AssetTransaction
        {
            Scope = Scope,
            AssetClass = assetClass,
            Symbol = symbol,
            Name = AssetCatalog.NameFor(symbol),
            Sector = AssetCatalog.SectorFor(symbol),
            Action = NewAction,
            Quantity = quantity,
            Price = price,
            Fees = fees,
            At = at
        });

        FormStatus = $"{NewAction} {quantity:0.####} {symbol} @ {price:C} recorded.";
        NewSymbol = NewQuantity = NewPrice = NewFees = "";
        NewAtText = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        Refresh();
    }

    /// <summary>
    /// Deletes every stored transaction whose symbol matches, ignoring case, after a warning
    /// confirmation. The full history goes, not just the open shares.
    /// </summary>
    [RelayCommand]
    private void DeleteHolding(HoldingRow row)
    {
        if (row is null) return;
        if (!Confirm(
                "Remove ALL transactions for " + row.Symbol + "? This clears its full buy/sell history.",
                "Remove holding", true))
            return;

        foreach (var t in _db.GetAssetTransactions(Scope)
                     .Where(t => t.Symbol.Equals(row.Symbol, StringComparison.OrdinalIgnoreCase)))
            _db.DeleteAssetTransaction(t.Id);
        Refresh();
    }

    /// <summary>
    /// Name, a price of 0 or more, and a readable date are required. Category and source may be
    /// blank.
    /// </summary>
    [RelayCommand]
    private void AddPhysical()
    {
        var name = PhysName.Trim();
        if (name.Length == 0)
        {
            PhysStatus = "Enter the item's name.";
            return;
        }
        if (!decimal.TryParse(PhysPrice.Replace("$", "").Trim(), out var price) || price < 0)
        {
            PhysStatus = "Enter a valid retail price.";
            return;
        }
        if (!DateTime.TryParse(PurchasedAtText.Trim(), out var purchasedAt))
        {
            PhysStatus = "Enter a valid purchase date (e.g. 2026-07-21).";
            return;
        }

        _db.SavePhysicalAsset(new PhysicalAsset
        {
            Scope = Scope,
            Name = name,
            Category = PhysCategory.Trim(),
            RetailPrice = price,
            PurchasedAt = purchasedAt,
            PurchasedFrom = PhysFrom.Trim()
        });

        PhysStatus = $"Added \"{name}\" ({price:C}).";
        PhysName = PhysCategory = PhysPrice = PhysFrom = "";
        PurchasedAtText = DateTime.Now.ToString("yyyy-MM-dd");
        Refresh();
    }

    [RelayCommand]
    private void DeletePhysical(PhysicalRow row)
    {
        if (row is null) return;
        _db.DeletePhysicalAsset(row.Item.Id);
        Refresh();
    }

    /// <summary>
    /// Rebuilds the view dropdown and the account checklist. If reading presets fails, the list
    /// becomes empty and only the Overall view remains.
    /// </summary>
    private void LoadViews()
    {
        try
        {
            _presets = _db.GetNetWorthPresets(Scope);
        }
        catch
        {
            _presets = new List<NetWorthPreset>();
        }

        var selected = SelectedPreset;
        PresetChoices.Clear();
        PresetChoices.Add(OverallView);
        foreach (var preset in _presets)
            PresetChoices.Add(preset.Name);
        // Keeps the current choice if it still exists. Otherwise the switch to Overall also runs
        // BuildNetWorth through the change hook.
        if (!PresetChoices.Contains(selected))
            SelectedPreset = OverallView;

        AccountExclusions.Clear();
        try
        {
            // Includes accounts in this scope, or every account when Scope is "All". A failure
            // while reading leaves whatever rows were added before it.
            foreach (var account in _db.GetAccounts(true)
                         .Where(a => Scope == "All" || a.Scope.Equals(Scope, StringComparison.OrdinalIgnoreCase)))
            {
                AccountExclusions.Add(new AccountExclusion
                {
                    AccountId = account.Id,
                    Label = $"{account.Name}  ·  {account.Kind}"
                });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the editor so a new view starts with nothing excluded.
    /// </summary>
    [RelayCommand]
    private void NewView()
    {
        NewViewName = "";
        ExcludeCash = ExcludeDebt = ExcludeInvested = ExcludePhysical = false;
        foreach (var exclusion in AccountExclusions)
            exclusion.IsExcluded = false;
        IsEditingView = true;
    }

    [RelayCommand]
    private void CancelView() => IsEditingView = false;

    /// <summary>
    /// A name that matches an existing preset, ignoring case, reuses its Id, so the save replaces
    /// that preset instead of adding a second one. Messages go to FormStatus.
    /// </summary>
    [RelayCommand]
    private void SaveView()
    {
        var name = NewViewName.Trim();
        if (name.Length == 0)
        {
            FormStatus = "Give the view a name, e.g. \"Without student loans\".";
            return;
        }
        if (name.Equals(OverallView, StringComparison.OrdinalIgnoreCase))
        {
            FormStatus = "That name is reserved — pick another.";
            return;
        }

        var preset = new NetWorthPreset { Scope = Scope, Name = name };
        foreach (var exclusion in AccountExclusions.Where(a => a.IsExcluded))
            preset.ExcludedAccountIds.Add(exclusion.AccountId);
        if (ExcludeCash) preset.ExcludedComponents.Add("Cash");
        if (ExcludeDebt) preset.ExcludedComponents.Add("Debt");
        if (ExcludeInvested) preset.ExcludedComponents.Add("Invested");
        if (ExcludePhysical) preset.ExcludedComponents.Add("Physical");

        var existing = _presets.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            preset.Id = existing.Id;

        _db.SaveNetWorthPreset(preset);
        IsEditingView = false;
        // Reloads first so the saved name is in PresetChoices before it is selected.
        LoadViews();
        // Re-saving the selected view raises no change, so the chart is rebuilt explicitly.
        if (SelectedPreset == name) BuildNetWorth();
        else SelectedPreset = name;
        FormStatus = "Saved the \"" + name + "\" view.";
    }

    [RelayCommand]
    private void DeleteView()
    {
        var preset = _presets.FirstOrDefault(p => p.Name == SelectedPreset);
        if (preset == null) return;
        _db.DeleteNetWorthPreset(preset.Id);
        LoadViews();
        // The deleted name is no longer listed, so LoadViews has already moved to Overall. The
        // explicit build covers the case where no change was raised.
        SelectedPreset = OverallView;
        BuildNetWorth();
    }

    /// <summary>
    /// Adds a line for the selected saved view to the lines passed in. The display is reset first,
    /// so a missing preset, a failed build or empty data leaves the view hidden.
    /// </summary>
    private void AddCustomView(List<ISeries> lines, int months)
    {
        HasCustomView = false;
        CustomNetWorthDisplay = "";
        var preset = _presets.FirstOrDefault(p => p.Name == SelectedPreset);
        if (preset == null) return;

        NetWorthSeries series;
        try
        {
            var filter = new NetWorthFilter(preset.ExcludedAccountIds, preset.ExcludedComponents);
            series = NetWorthHistory.Build(_db, Scope, months, IncludePhysical, null, filter);
        }
        catch
        {
            return;
        }
        // Needs both data points and a latest value, because the display below reads Latest.
        if (!series.HasData || series.Latest is null) return;

        lines.Add(new LineSeries<double>
        {
            Values = series.Points.Select(p => (double)p.NetWorth).ToArray(),
            Name = "This view · " + preset.Name,
            Stroke = new SolidColorPaint(SKColor.Parse("#FFB703")) { StrokeThickness = 2.6f },
            Fill = null,
            GeometrySize = 0,
            LineSmoothness = 0.4
        });
        HasCustomView = true;
        CustomNetWorthDisplay = series.Latest.NetWorth.ToString("C0");
    }

    /// <summary>
    /// A category axis with the given labels and no separator lines.
    /// </summary>
    private static Axis MakeXAxis(string[] labels) => new()
    {
        Labels = labels,
        LabelsPaint = new SolidColorPaint(TextDim),
        TextSize = 12,
        SeparatorsPaint = null
    };

    /// <summary>
    /// Starts at zero and labels ticks as whole currency.
    /// </summary>
    private static Axis MakeYAxis() => new()
    {
        LabelsPaint = new SolidColorPaint(TextDim),
        TextSize = 12,
        MinLimit = 0,
        Labeler = v => v.ToString("C0"),
        SeparatorsPaint = new SolidColorPaint(GridLine) { StrokeThickness = 1 }
    };

    /// <summary>
    /// Same labels as MakeYAxis but with no minimum, so values below zero can show.
    /// </summary>
    private static Axis MakeSignedYAxis() => new()
    {
        LabelsPaint = new SolidColorPaint(TextDim),
        TextSize = 12,
        Labeler = v => v.ToString("C0"),
        SeparatorsPaint = new SolidColorPaint(GridLine) { StrokeThickness = 1 }
    };

    /// <summary>Asks before a change that cannot be undone; the WPF half shows the box.</summary>
    private partial bool Confirm(string message, string caption, bool warning);
}
