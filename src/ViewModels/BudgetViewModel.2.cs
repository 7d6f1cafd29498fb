/*
 * Drives the Budgets page. Refresh reads this month's and last month's ledger movements and
 * rebuilds the envelope rows, including any rollover carried in. It takes the headline figures
 * from BudgetAdvisor.SafeToSpendNow, projects the month's spending from the pace so far, lists
 * only the advisor suggestions that would change a limit, and shows the paycheck plan with its
 * allocation slices. Every command writes through Db and then calls Refresh, so the page always
 * reflects storage and is never patched in place. Goal and account names are looked up by id
 * string, and an empty lookup is used when that read fails.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// The Budgets page: envelopes for this month, a read on how the month is going, and the
/// live read on what's safe to spend.
/// </summary>
public partial class BudgetViewModel : ObservableObject
{
    private readonly Db _db;
    /// <summary>
    /// Every query and every saved record passes this scope, so one instance only ever sees one set
    /// of books.
    /// </summary>
    public string Scope { get; }
    public List<string> AllocationModes { get; } = new() { "Amount", "Percent" };

    public ObservableCollection<BudgetRow> Budgets { get; } = new();
    [ObservableProperty] private bool _hasBudgets;

    [ObservableProperty] private string _incomeDisplay = "$0";
    [ObservableProperty] private string _spentDisplay = "$0";
    [ObservableProperty] private string _leftToSpendDisplay = "$0";
    [ObservableProperty] private string _perDayDisplay = "$0";
    [ObservableProperty] private string _projectionDisplay = "";
    [ObservableProperty] private string _planCaption = "";

    [ObservableProperty] private string _budgetedDisplay = "$0 budgeted across 0 categories";
    [ObservableProperty] private string _safeBasis = "";
    [ObservableProperty] private bool _safeIsNegative;
    [ObservableProperty] private string _committedDisplay = "$0";

    public ObservableCollection<SuggestionRow> Suggestions { get; } = new();
    [ObservableProperty] private bool _hasSuggestions;
    [ObservableProperty] private string _suggestionBasis = "";
    [ObservableProperty] private string _suggestionStatus = "";

    public ObservableCollection<Paycheck> Paychecks { get; } = new();
    [ObservableProperty] private bool _hasSchedules;
    [ObservableProperty] private string _paycheckBasis = "";

    [ObservableProperty] private string _newCategory = "";
    [ObservableProperty] private string _newLimit = "";
    [ObservableProperty] private bool _newRollover;
    [ObservableProperty] private string _formStatus = "";

    /// <summary>What the new slice is for: Category, Goal, Savings, or Debt.</summary>
    [ObservableProperty] private string _newTargetKind;
    [ObservableProperty] private string _newTarget = "";

    /// <summary>How the amount is given: Amount or Percent.</summary>
    [ObservableProperty] private string _newAllocationMode;
    [ObservableProperty] private string _newAllocationValue = "";
    [ObservableProperty] private string _allocationStatus = "";

    public ObservableCollection<AllocationRow> Allocations { get; } = new();
    [ObservableProperty] private bool _hasAllocations;

    /// <summary>
    /// The kind and mode backing fields are assigned directly rather than through the generated
    /// properties, so OnNewTargetKindChanged does not run during construction; Refresh runs last so
    /// the page opens populated.
    /// </summary>
    public BudgetViewModel(Db db, string scope)
    {
        _db = db;
        Scope = scope;
        CategoryChoices = SpendingAnalytics.CategoryNames(db);
        TargetChoices = new List<string> { "Category", "Goal", "Savings", "Debt" };
        _newTargetKind = "Category";
        _newAllocationMode = "Amount";
        Refresh();
    }

    public List<string> CategoryChoices { get; }
    public List<string> TargetChoices { get; }

    /// <summary>
    /// Rebuilds every collection and display from storage. For example, on March 14 monthStart is
    /// March 1, monthEnd is April 1, and lastStart is February 1.
    /// </summary>
    public void Refresh()
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var monthEnd = monthStart.AddMonths(1);
        var lastStart = monthStart.AddMonths(-1);

        var thisMonth = LedgerReader.Movements(_db, Scope, monthStart, monthEnd);
        var lastMonth = LedgerReader.Movements(_db, Scope, lastStart, monthStart);
        var spentByCategory = ByCategory(thisMonth);
        var spentByCategoryLast = ByCategory(lastMonth);

        // These totals come from the raw ledger and feed only the projection and the fallback
        // caption; the headline figures come from SafeToSpendNow.
        var income = thisMonth.Where(m => m.IsIncome).Sum(m => m.Amount);
        var spent = thisMonth.Where(m => !m.IsIncome).Sum(m => m.Amount);

        Budgets.Clear();
        foreach (var b in _db.GetBudgets(Scope))
        {
            // The lookup ignores case because ByCategory builds its dictionary with
            // OrdinalIgnoreCase, and a category with no spending reads as 0.
            var used = spentByCategory.GetValueOrDefault(b.Category);
            var carried = 0m;
            if (b.Rollover)
            {
                // What was left over last month, when last month was covered.
                var priorSpend = spentByCategoryLast.GetValueOrDefault(b.Category);
                // With a limit of 300 and 250 spent last month, 50 is carried; with 320 spent,
                // Math.Max holds it at 0 instead of carrying a deficit.
                carried = Math.Max(0, b.MonthlyLimit - priorSpend);
            }
            Budgets.Add(new BudgetRow
            {
                Id = b.Id,
                Category = b.Category,
                Limit = b.MonthlyLimit,
                Spent = used,
                Rollover = b.Rollover,
                RolloverAmount = carried,
            });
        }
        HasBudgets = Budgets.Count > 0;

        // Sums each row's EffectiveLimit, not the bare limit, and switches to the singular when
        // there is exactly one row.
        var budgeted = Budgets.Sum(b => b.EffectiveLimit);
        BudgetedDisplay = $"{budgeted:C0} budgeted across {Budgets.Count} " +
                          (Budgets.Count == 1 ? "category" : "categories");

        var safe = BudgetAdvisor.SafeToSpendNow(_db, Scope, today);
        IncomeDisplay = safe.Income.ToString("C0");
        SpentDisplay = safe.Spent.ToString("C0");
        LeftToSpendDisplay = safe.AmountDisplay;
        PerDayDisplay = safe.PerDay.ToString("C0");
        CommittedDisplay = safe.Committed.ToString("C0");
        SafeBasis = safe.Basis;
        SafeIsNegative = safe.IsNegative;

        var daysElapsed = today.Day;
        var daysThisMonth = DateTime.DaysInMonth(today.Year, today.Month);
        // A straight-line pace: 600 spent by day 10 of a 30-day month gives 600 / 10 * 30 = 1800.
        var projected = spent / Math.Max(1, daysElapsed) * daysThisMonth;
        // With no expected income there is nothing to compare against, so only the pace is shown;
        // otherwise the message states the overshoot or confirms the spending fits.
        ProjectionDisplay = safe.Income <= 0
            ? $"On pace to spend {projected:C0} this month."
            : projected > safe.Income
                ? $"On pace to spend {projected:C0} this month — {projected - safe.Income:C0} more than is expected in."
                : $"On pace to spend {projected:C0} this month — within the {safe.Income:C0} expected in.";

        // Without enough data the caption falls back to this month's ledger spending and asks for
        // income.
        PlanCaption = safe.HasEnoughData
            ? $"{safe.Income:C0} in · {safe.Spent:C0} spent · {safe.Committed:C0} still committed · {safe.DaysLeft} day(s) left this month"
            : $"{spent:C0} spent this month · log income to see what's safe to spend";

        var advice = BudgetAdvisor.Advise(_db, Scope, 12, today);
        Suggestions.Clear();
        // Only suggestions flagged IsChange are listed, so AcceptAllSuggestions never reapplies a
        // limit that would stay the same.
        foreach (var s in advice.Suggestions.Where(s => s.IsChange))
            Suggestions.Add(new SuggestionRow { Suggestion = s });
        HasSuggestions = Suggestions.Count > 0;
        SuggestionBasis = advice.Basis;

        var plan = PaycheckPlanner.Build(_db, Scope, 6, today);
        HasSchedules = plan.HasSchedules;
        PaycheckBasis = plan.Basis;
        Paychecks.Clear();
        // The plan is built with 6, but the page lists only the first four paychecks.
        foreach (var p in plan.Paychecks.Take(4)) Paychecks.Add(p);

        var goalNames = SafeGoals();
        var accountNames = SafeAccounts();
        Allocations.Clear();
        // Goal and Debt slices store an id string, so the label is resolved through the name
        // lookups; an id with no match shows a placeholder, and a category slice shows its target
        // as stored.
        foreach (var a in plan.Allocations)
            Allocations.Add(new AllocationRow
            {
                Allocation = a,
                Label = a.TargetKind switch
                {
                    AllocationTarget.Savings => "Savings",
                    AllocationTarget.Goal => goalNames.GetValueOrDefault(a.Target, "(deleted goal)"),
                    AllocationTarget.Debt => accountNames.GetValueOrDefault(a.Target, "(removed account)"),
                    _ => a.Target,
                },
            });
        HasAllocations = Allocations.Count > 0;
    }

    /// <summary>
    /// Drops income and groups case-insensitively, so spending under "Food" and "food" is summed
    /// into one entry.
    /// </summary>
    private static Dictionary<string, decimal> ByCategory(IEnumerable<Movement> movements) =>
        movements.Where(m => !m.IsIncome)
                 .GroupBy(m => m.Category, StringComparer.OrdinalIgnoreCase)
                 .ToDictionary(g => g.Key, g => g.Sum(m => m.Amount), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any exception, including ToDictionary meeting a duplicate id, returns an empty lookup, so
    /// Refresh shows placeholders instead of failing.
    /// </summary>
    private Dictionary<string, string> SafeGoals()
    {
        try { return _db.GetGoals(Scope).ToDictionary(g => g.Id.ToString(), g => g.Name); }
        catch { return new(); }
    }

    /// <summary>Accounts are keyed by id here: a debt allocation names the account it pays.</summary>
    private Dictionary<string, string> SafeAccounts()
    {
        try { return _db.GetAccounts(true).ToDictionary(a => a.Id.ToString(), a => a.Name); }
        catch { return new(); }
    }

    [RelayCommand]
    private void AddBudget()
    {
        var cat = NewCategory.Trim();
        if (cat.Length == 0) { FormStatus = "Pick or type a category."; return; }
        // A "$" is stripped first, so "$250" parses as 250; zero, negatives and unparsable text
        // are rejected.
        if (!decimal.TryParse(NewLimit.Replace("$", "").Trim(), out var limit) || limit <= 0)
        { FormStatus = "Enter a monthly limit greater than 0."; return; }

        // Saving a budget for a category that already exists reuses its Id, matched
        // case-insensitively, so the limit is replaced rather than added again; a new category
        // passes 0.
        var existing = _db.GetBudgets(Scope)
                          .FirstOrDefault(b => b.Category.Equals(cat, StringComparison.OrdinalIgnoreCase));
        _db.SaveBudget(new Budget
        {
            Id = existing?.Id ?? 0,
            Scope = Scope,
            Category = cat,
            MonthlyLimit = limit,
            Rollover = NewRollover,
        });
        FormStatus = $"{cat} budget set to {limit:C0}/mo.";
        // The form is cleared only after a successful save, so a rejected entry stays in place for
        // correction.
        NewCategory = NewLimit = "";
        NewRollover = false;
        Refresh();
    }

    [RelayCommand]
    private void DeleteBudget(BudgetRow row)
    {
        // The command parameter comes from the bound row and may be null; the null guard ignores
        // that case.
        if (row == null) return;
        _db.DeleteBudget(row.Id);
        Refresh();
    }

    [RelayCommand]
    private void AcceptSuggestion(SuggestionRow row)
    {
        if (row == null) return;
        // Applies just this one suggestion; the status text is built from the row before Refresh
        // replaces the list.
        BudgetAdvisor.Apply(_db, Scope, new[] { row.Suggestion });
        SuggestionStatus = $"{row.Category} set to {row.Suggested}.";
        Refresh();
    }

    [RelayCommand]
    private void AcceptAllSuggestions()
    {
        // Apply's return value drives the message, so a zero count reads as nothing changed.
        var n = BudgetAdvisor.Apply(_db, Scope, Suggestions.Select(s => s.Suggestion));
        SuggestionStatus = n == 0 ? "Nothing to change." : $"{n} limit(s) set from your history.";
        Refresh();
    }

    [RelayCommand]
    private void AddAllocation()
    {
        // Both "$" and "%" are stripped whatever the mode, so "10%" parses as 10;
        // NewAllocationMode alone decides whether that is an amount or a percentage.
        if (!decimal.TryParse(NewAllocationValue.Replace("$", "").Replace("%", "").Trim(), out var value)
            || value <= 0)
        { AllocationStatus = "Enter an amount or a percentage greater than 0."; return; }

        // Any text other than the three listed kinds is treated as a category.
        var kind = NewTargetKind switch
        {
            "Goal" => AllocationTarget.Goal,
            "Savings" => AllocationTarget.Savings,
            "Debt" => AllocationTarget.Debt,
            _ => AllocationTarget.Category,
        };
        var target = (NewTarget ?? "").Trim();
        // Savings needs no target and is saved with an empty one.
        if (kind != AllocationTarget.Savings && target.Length == 0)
        { AllocationStatus = "Say what this slice is for."; return; }
        if (kind == AllocationTarget.Goal)
            // The box holds the goal's name; the slice remembers the goal itself.
            target = SafeGoals().FirstOrDefault(g => g.Value.Equals(target, StringComparison.OrdinalIgnoreCase)).Key
                     ?? target;
        if (kind == AllocationTarget.Debt)
            target = SafeAccounts().FirstOrDefault(a => a.Value.Equals(target, StringComparison.OrdinalIgnoreCase)).Key
                     ?? target;

        _db.SavePaycheckAllocation(new PaycheckAllocation
        {
            Scope = Scope,
            TargetKind = kind,
            Target = kind == AllocationTarget.Savings ? "" : target,
            Mode = NewAllocationMode == "Percent" ? AllocationMode.Percent : AllocationMode.Amount,
            Value = value,
            SortOrder = Allocations.Count,
        });
        AllocationStatus = "Added. It applies to every paycheck on these books.";
        NewTarget = NewAllocationValue = "";
        Refresh();
    }

    [RelayCommand]
    private void DeleteAllocation(AllocationRow row)
    {
        if (row == null) return;
        _db.DeletePaycheckAllocation(row.Id);
        Refresh();
    }

    /// <summary>What the current kind means: categories are names, the rest are lists.</summary>
    public List<string> TargetOptions => NewTargetKind switch
    {
        "Goal" => SafeGoals().Values.ToList(),
        "Debt" => SafeAccounts().Values.ToList(),
        "Savings" => new List<string>(),
        _ => CategoryChoices,
    };

    /// <summary>
    /// TargetOptions is a computed property with no generated notification, so it is raised here by
    /// hand; the old target is cleared because it belonged to the previous kind.
    /// </summary>
    partial void OnNewTargetKindChanged(string value)
    {
        NewTarget = "";
        OnPropertyChanged(nameof(TargetOptions));
    }
}
