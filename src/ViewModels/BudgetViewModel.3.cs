/*
 * Builds the monthly budget screen for one scope. Refresh reads this month's and last month's
 * ledger movements, rebuilds the budget rows with any rollover, fills the safe-to-spend and
 * projection text from BudgetAdvisor, lists suggested changes, and lays out upcoming paychecks
 * with labelled allocations. Each command that gets past its checks writes through Db and then
 * calls Refresh, so every collection and display string is rebuilt from storage rather than
 * patched. The observable collections are cleared and refilled in place, so bindings keep the same
 * instances. Goal and account lookups go through helpers that return empty maps when the read
 * fails.
 */
using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>Per-category monthly budgets and how the month is tracking.</summary>
public partial class BudgetViewModel : ObservableObject
{
    /// <summary>
    /// Shared by every read and write here; Refresh rereads it in full each time.
    /// </summary>
    readonly Db _db;
    /// <summary>
    /// Set once; it filters budgets, movements, advice, paychecks, goals and allocations, but not
    /// the account lookup.
    /// </summary>
    public string Scope { get; }

    /// <summary>
    /// These four collections are only changed by Refresh, which clears and refills each one.
    /// </summary>
    public ObservableCollection<BudgetRow> Budgets { get; } = new();
    public ObservableCollection<SuggestionRow> Suggestions { get; } = new();
    public ObservableCollection<Paycheck> Paychecks { get; } = new();
    public ObservableCollection<AllocationRow> Allocations { get; } = new();

    /// <summary>
    /// The "$0" and empty defaults show only until the constructor's call to Refresh overwrites
    /// them.
    /// </summary>
    [ObservableProperty] string _incomeDisplay = "$0";
    [ObservableProperty] string _spentDisplay = "$0";
    [ObservableProperty] string _leftToSpendDisplay = "$0";
    [ObservableProperty] string _perDayDisplay = "$0";
    [ObservableProperty] string _projectionDisplay = "";
    [ObservableProperty] string _planCaption = "";
    [ObservableProperty] bool _hasBudgets;
    [ObservableProperty] string _budgetedDisplay = "$0 budgeted across 0 categories";

    /// <summary>How the safe-to-spend number was worked out, in one line.</summary>
    [ObservableProperty] string _safeBasis = "";
    [ObservableProperty] bool _safeIsNegative;
    [ObservableProperty] string _committedDisplay = "$0";
    [ObservableProperty] bool _hasSuggestions;
    [ObservableProperty] string _suggestionBasis = "";
    [ObservableProperty] string _suggestionStatus = "";
    [ObservableProperty] bool _hasSchedules;
    [ObservableProperty] string _paycheckBasis = "";
    [ObservableProperty] bool _hasAllocations;

    /// <summary>
    /// Filled once in the constructor, so categories that appear later show up only in a new view
    /// model.
    /// </summary>
    public List<string> CategoryChoices { get; }
    public List<string> TargetChoices { get; }
    public List<string> AllocationModes { get; } = new() { "Amount", "Percent" };

    [ObservableProperty] string _newCategory = "";
    [ObservableProperty] string _newLimit = "";
    [ObservableProperty] bool _newRollover;
    [ObservableProperty] string _formStatus = "";
    [ObservableProperty] string _newTargetKind = "Category";
    [ObservableProperty] string _newTarget = "";
    [ObservableProperty] string _newAllocationMode = "Amount";
    [ObservableProperty] string _newAllocationValue = "";
    [ObservableProperty] string _allocationStatus = "";

    public BudgetViewModel(Db db, string scope)
    {
        _db = db;
        Scope = scope;
        CategoryChoices = SpendingAnalytics.CategoryNames(db);
        TargetChoices = new List<string> { "Category", "Goal", "Savings", "Debt" };
        // Assigning the backing fields directly skips the generated change hooks, so
        // OnNewTargetKindChanged does not run during construction.
        _newTargetKind = "Category";
        _newAllocationMode = "Amount";
        Refresh();
    }

    public void Refresh()
    {
        var today = DateTime.Today;
        // Example: on 15 March, monthStart is 1 March, monthEnd is 1 April and prevStart is 1
        // February; both windows share monthStart as their boundary.
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var monthEnd = monthStart.AddMonths(1);
        var prevStart = monthStart.AddMonths(-1);

        var thisMonth = LedgerReader.Movements(_db, Scope, monthStart, monthEnd);
        var lastMonth = LedgerReader.Movements(_db, Scope, prevStart, monthStart);

        var spentByCategory = ByCategory(thisMonth);
        var lastSpentByCategory = ByCategory(lastMonth);
        // The month's total spending across all categories, counting only non-income movements.
        var spentTotal = thisMonth.Where(m => !m.IsIncome).Sum(m => m.Amount);

        Budgets.Clear();
        foreach (var b in _db.GetBudgets(Scope))
        {
            // Gives 0 for a budgeted category with no spending; the lookup ignores case because
            // ByCategory builds the dictionary with that comparer.
            var spent = spentByCategory.GetValueOrDefault(b.Category);
            var unspent = 0m;
            if (b.Rollover)
            {
                var lastSpent = lastSpentByCategory.GetValueOrDefault(b.Category);
                // Rollover carries last month's unused limit, floored at 0 and measured against
                // the current limit: a limit of 300 with 250 spent last month gives 50, and 320
                // spent gives 0.
                unspent = Math.Max(0, b.MonthlyLimit - lastSpent);
            }
            Budgets.Add(new BudgetRow
            {
                Id = b.Id,
                Category = b.Category,
                Limit = b.MonthlyLimit,
                Spent = spent,
                Rollover = b.Rollover,
                RolloverAmount = unspent,
            });
        }

        HasBudgets = Budgets.Count > 0;
        var budgeted = Budgets.Sum(b => b.EffectiveLimit);
        // Only a count of exactly 1 says "category"; 0 and anything above 1 say "categories".
        BudgetedDisplay = $"{budgeted:C0} budgeted across {Budgets.Count} categor{(Budgets.Count == 1 ? "y" : "ies")}";

        // What is safe to spend right now, and how it was worked out.
        var safe = BudgetAdvisor.SafeToSpendNow(_db, Scope, today);
        IncomeDisplay = safe.Income.ToString("C0");
        SpentDisplay = safe.Spent.ToString("C0");
        LeftToSpendDisplay = safe.AmountDisplay;
        PerDayDisplay = safe.PerDay.ToString("C0");
        CommittedDisplay = safe.Committed.ToString("C0");
        SafeBasis = safe.Basis;
        SafeIsNegative = safe.IsNegative;

        var daysElapsed = today.Day;
        var monthDays = DateTime.DaysInMonth(today.Year, today.Month);
        // Projects spending as a straight line: 300 spent by day 10 of a 30-day month gives 300 /
        // 10 * 30 = 900. today.Day starts at 1 on the first of the month.
        var projected = daysElapsed > 0 ? spentTotal / daysElapsed * monthDays : 0;
        // There are three wordings: within expected income, over it by the difference, or a bare
        // pace line when no income is expected.
        ProjectionDisplay = safe.Income > 0
            ? projected <= safe.Income
                ? $"On pace to spend {projected:C0} this month — within the {safe.Income:C0} expected in."
                : $"On pace to spend {projected:C0} this month — {projected - safe.Income:C0} more than is expected in."
            : $"On pace to spend {projected:C0} this month.";
        // Without enough data, the caption falls back to this month's spending and a prompt to log
        // income.
        PlanCaption = safe.HasEnoughData
            ? $"{safe.Income:C0} in · {safe.Spent:C0} spent · {safe.Committed:C0} still committed · {safe.DaysLeft} day(s) left this month"
            : $"{spentTotal:C0} spent this month · log income to see what's safe to spend";

        // Proposals drafted from what was actually spent — changes only, nothing unexplained.
        var advice = BudgetAdvisor.Advise(_db, Scope, monthsBack: 12, today);
        Suggestions.Clear();
        // Suggestions that would leave a limit unchanged are dropped.
        foreach (var s in advice.Suggestions.Where(s => s.IsChange))
            Suggestions.Add(new SuggestionRow { Suggestion = s });
        HasSuggestions = Suggestions.Count > 0;
        SuggestionBasis = advice.Basis;

        // The next few paydays, and where each allocation is tracking against them.
        var paychecks = PaycheckPlanner.Build(_db, Scope, upcoming: 6, today);
        HasSchedules = paychecks.HasSchedules;
        PaycheckBasis = paychecks.Basis;
        Paychecks.Clear();
        // Six upcoming paychecks are planned, but only the first four are listed.
        foreach (var p in paychecks.Paychecks.Take(4))
            Paychecks.Add(p);

        // Built once per refresh and reused for every allocation label below.
        var goals = SafeGoals();
        var accounts = SafeAccounts();
        Allocations.Clear();
        foreach (var a in paychecks.Allocations)
        {
            // Goals and debts are stored by id and shown by name, with a fallback when the id no
            // longer resolves; category targets show their stored text.
            var label = a.TargetKind switch
            {
                AllocationTarget.Savings => "Savings",
                AllocationTarget.Goal => goals.GetValueOrDefault(a.Target, "(deleted goal)"),
                AllocationTarget.Debt => accounts.GetValueOrDefault(a.Target, "(removed account)"),
                _ => a.Target,
            };
            Allocations.Add(new AllocationRow { Allocation = a, Label = label });
        }
        HasAllocations = Allocations.Count > 0;
    }

    /// <summary>Spending grouped by category, ignoring income rows.</summary>
    static Dictionary<string, decimal> ByCategory(IEnumerable<Movement> movements) =>
        movements
            .Where(m => !m.IsIncome)
            .GroupBy(m => m.Category, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Amount), StringComparer.OrdinalIgnoreCase);

    [RelayCommand]
    void AddBudget()
    {
        var category = NewCategory.Trim();
        if (category.Length == 0) { FormStatus = "Pick or type a category."; return; }
        // Strips "$" and spaces before parsing, so "$250" gives 250; zero, negative or unparseable
        // input is rejected with no write.
        if (!decimal.TryParse(NewLimit.Replace("$", "").Trim(), out var limit) || limit <= 0)
        { FormStatus = "Enter a monthly limit greater than 0."; return; }

        // Reuses the Id of a budget whose category matches ignoring case, or 0 when none exists;
        // the saved category takes the newly typed casing.
        var existing = _db.GetBudgets(Scope).FirstOrDefault(b =>
            b.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
        _db.SaveBudget(new Budget
        {
            Id = existing?.Id ?? 0,
            Scope = Scope,
            Category = category,
            MonthlyLimit = limit,
            Rollover = NewRollover,
        });
        FormStatus = $"{category} budget set to {limit:C0}/mo.";
        // The form is cleared only after a successful save, while the status message stays.
        NewCategory = NewLimit = "";
        NewRollover = false;
        Refresh();
    }

    [RelayCommand]
    void DeleteBudget(BudgetRow row)
    {
        if (row is null) return;
        _db.DeleteBudget(row.Id);
        Refresh();
    }

    [RelayCommand]
    void AcceptSuggestion(SuggestionRow row)
    {
        if (row is null) return;
        BudgetAdvisor.Apply(_db, Scope, new[] { row.Suggestion });
        SuggestionStatus = row.Category + " set to " + row.Suggested + ".";
        Refresh();
    }

    [RelayCommand]
    void AcceptAllSuggestions()
    {
        // Applies every suggestion currently listed; the count shown is what Apply returns.
        var applied = BudgetAdvisor.Apply(_db, Scope, Suggestions.Select(s => s.Suggestion));
        SuggestionStatus = applied == 0 ? "Nothing to change." : $"{applied} limit(s) set from your history.";
        Refresh();
    }

    [RelayCommand]
    void AddAllocation()
    {
        // Both "$" and "%" are stripped whatever the mode, so "10%" entered in Amount mode saves
        // 10 as an amount.
        if (!decimal.TryParse(NewAllocationValue.Replace("$", "").Replace("%", "").Trim(), out var value) || value <= 0)
        { AllocationStatus = "Enter an amount or a percentage greater than 0."; return; }

        // Any kind other than the three named ones is treated as a category.
        var kind = NewTargetKind switch
        {
            "Goal" => AllocationTarget.Goal,
            "Savings" => AllocationTarget.Savings,
            "Debt" => AllocationTarget.Debt,
            _ => AllocationTarget.Category,
        };

        // Goals and debts are picked by name but stored by id, so a rename does not lose them.
        var target = (NewTarget ?? "").Trim();
        // Savings is the one kind that needs no target text.
        if (kind != AllocationTarget.Savings && target.Length == 0)
        { AllocationStatus = "Say what this slice is for."; return; }
        if (kind == AllocationTarget.Goal)
            target = SafeGoals().FirstOrDefault(g => g.Value.Equals(target, StringComparison.OrdinalIgnoreCase)).Key ?? target;
        if (kind == AllocationTarget.Debt)
            target = SafeAccounts().FirstOrDefault(a => a.Value.Equals(target, StringComparison.OrdinalIgnoreCase)).Key ?? target;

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
        NewAllocationValue = NewTarget = "";
        Refresh();
    }

    [RelayCommand]
    void DeleteAllocation(AllocationRow row)
    {
        if (row is null) return;
        _db.DeletePaycheckAllocation(row.Id);
        Refresh();
    }

    /// <summary>Category, goal or account choices, matched to what the target picker is set to.</summary>
    public List<string> TargetOptions => NewTargetKind switch
    {
        "Goal" => SafeGoals().Values.ToList(),
        "Debt" => SafeAccounts().Values.ToList(),
        "Savings" => new List<string>(),
        _ => CategoryChoices,
    };

    /// <summary>
    /// Generated hook that runs when NewTargetKind changes. The old target is cleared because it
    /// may not appear in the new kind's list.
    /// </summary>
    partial void OnNewTargetKindChanged(string value)
    {
        NewTarget = "";
        OnPropertyChanged(nameof(TargetOptions));
    }

    /// <summary>Goal id → name; an id survives a rename, so allocations keep lining up.</summary>
    Dictionary<string, string> SafeGoals()
    {
        // Any failure, including a duplicate id that makes ToDictionary throw, gives an empty map,
        // so goal allocations show "(deleted goal)".
        try { return _db.GetGoals(Scope).ToDictionary(g => g.Id.ToString(), g => g.Name); }
        catch { return new(); }
    }

    Dictionary<string, string> SafeAccounts()
    {
        // Hidden accounts are included so that debt allocations pointing at them still show a
        // name.
        try { return _db.GetAccounts(includeHidden: true).ToDictionary(a => a.Id.ToString(), a => a.Name); }
        catch { return new(); }
    }
}
