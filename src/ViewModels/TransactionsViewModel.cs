/*
 * Loads the transactions for one scope from TransactionAssembler, turns each into a TransactionRow
 * with tag labels and search words, and shows a filtered subset in Rows. Refresh rebuilds the full
 * list, then the category choices, then runs ApplyFilter, which fills Rows and recomputes the
 * totals and the note on what they leave out. Changing any filter property reruns ApplyFilter.
 * Detail and bulk commands write to Db and then call Refresh, which reopens the detail pane for
 * the same transaction key if it still exists. Bulk commands act only on selected rows that are
 * currently in Rows, so rows hidden by a filter are never touched.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// One transaction per physical movement of money. A purchase with its
/// receipt appears once, with the receipt still one tap away.
/// </summary>
public partial class TransactionsViewModel : ObservableObject
{
    private readonly Db _db;
    /// <summary>
    /// Called by Open and OpenDocument, chosen by the record's runtime type.
    /// </summary>
    private readonly Action<Receipt> _openReceipt;
    private readonly Action<Income> _openIncome;

    public ObservableCollection<TransactionRow> Rows { get; } = new();
    public string[] PeriodOptions { get; } =
        ["All time", "Today", "This week", "This month", "This quarter", "This year"];

    /// <summary>
    /// Full unfiltered list, rebuilt with new row objects on every Refresh, so row selection does
    /// not survive a Refresh; Rows holds the same objects, so selection does survive filter
    /// changes.
    /// </summary>
    private List<TransactionRow> _all = new();

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _typeFilter = "All";
    [ObservableProperty] private string _periodFilter = "All time";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private TransactionRow? _selectedRow;
    [ObservableProperty] private TransactionDetailViewModel? _detail;

    public TransactionsViewModel(Db db, string scope, Action<Receipt> openReceipt, Action<Income> openIncome)
    {
        _db = db;
        Scope = scope;
        _openReceipt = openReceipt;
        _openIncome = openIncome;
        // Picking a tag in this picker applies it at once to the selected rows through
        // BulkApplyTag.
        BulkTagPicker = new TagPickerViewModel(db, "Tags", "Receipt")
        {
            AddLabel = "🏷 Tag selected",
            InstantPick = BulkApplyTag
        };
        // Runs last so Scope and both callbacks are set before rows are built.
        Refresh();
    }

    public TagPickerViewModel BulkTagPicker { get; }

    public Db Db => _db;

    public string ProofreadBadge
    {
        get
        {
            try
            {
                // Queried again on every read of the property; any failure yields an empty badge
                // rather than an error, and Refresh raises the change notice for it.
                var count = _db.GetLinks("proposed").Count;
                return count == 0 ? "" : $"{count} to review";
            }
            catch
            {
                return "";
            }
        }
    }

    public string Scope { get; }
    public string Title => $"{Scope} transactions";

    public bool HasDetail => Detail != null;

    [ObservableProperty] private string _categoryFilter = "All categories";
    [ObservableProperty] private string _excludedSummary = "";

    /// <summary>
    /// Always starts with the catch-all entry; RebuildCategoryOptions keeps it first.
    /// </summary>
    public ObservableCollection<string> CategoryOptions { get; } = new() { AllCategories };

    private const string AllCategories = "All categories";

    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnTypeFilterChanged(string value) => ApplyFilter();
    partial void OnPeriodFilterChanged(string value) => ApplyFilter();
    partial void OnCategoryFilterChanged(string value) => ApplyFilter();
    /// <summary>
    /// HasDetail is computed, so it needs its own change notice whenever Detail changes.
    /// </summary>
    partial void OnDetailChanged(TransactionDetailViewModel? value) => OnPropertyChanged(nameof(HasDetail));

    public void Refresh()
    {
        // Taken before the rebuild, because the rows and the detail's instance are replaced.
        var keepSelection = Detail?.Instance.Key;
        List<TransactionInstance> all;
        // If assembling fails, nothing is changed: the old rows, filters and detail stay as they
        // were.
        try { all = TransactionAssembler.Build(_db, Scope); }
        catch { return; }

        // Built once per Refresh and shared by every ResolveTags call below.
        var index = TagTree.Index(_db.GetDefs("Tags"));
        var receiptTags = _db.GetAllDocTags("Receipt");
        var incomeTags = _db.GetAllDocTags("Income");

        (string Label, string Words) ResolveTags(Dictionary<long, List<long>> map, long docId)
        {
            // A document with no tags adds nothing to either the label or the search words.
            if (!map.TryGetValue(docId, out var ids) || ids.Count == 0) return ("", "");
            var label = string.Join(", ", ids.Select(id => TagTree.Path(id, index, " › ")).OrderBy(p => p));
            // Tag ids missing from the index give an empty name, which is dropped later by the
            // Length filter.
            var words = TagTree.ResolveWithAncestors(ids, index)
                .Select(id => index.TryGetValue(id, out var tag) ? tag.Name : "");
            return (label, string.Join(", ", words));
        }

        _all = new();
        foreach (var instance in all)
        {
            //Tags and categories, every level, go into the search words;
            //the label shown on the row is deduped.
            var labels = new List<string>();
            var searchWords = new List<string>();

            void AddTag(string display, string word)
            {
                if (display.Length > 0) labels.Add(display);
                if (word.Length > 0) searchWords.Add(word);
            }

            foreach (var ev in instance.Evidence)
            {
                // Only receipt and income evidence carries tags; other kinds add just their title
                // and detail to the search words.
                var (tags, words) = ev.Kind switch
                {
                    "Receipt" => ResolveTags(receiptTags, ev.Id),
                    "Income" => ResolveTags(incomeTags, ev.Id),
                    _ => ("", ""),
                };
                AddTag(tags, words);
                searchWords.Add(ev.Detail);
                searchWords.Add(ev.Title);
            }
            if (instance.Category.Length > 0) searchWords.Add(instance.Category);

            // Distinct removes a label that several documents of one transaction share; the search
            // words are joined by spaces, so a substring search can match any of them.
            var row = new TransactionRow
            {
                Instance = instance,
                Tags = string.Join(" · ", labels.Where(s => s.Length > 0).Distinct()),
                SearchTags = string.Join(" ", searchWords.Where(s => s.Length > 0).Distinct()),
                OnKindChanged = SaveKindChange,
            };
            // Only a row backed by a ledger entry gets its type picker seeded from the stored
            // kind.
            if (row.Entry is { } e) row.InitKind(e.Kind);
            _all.Add(row);
        }

        RebuildCategoryOptions();
        ApplyFilter();
        OnPropertyChanged(nameof(ProofreadBadge));

        // The old row object is gone, so the detail is reopened on the matching new row, or closed
        // if the transaction no longer exists.
        if (keepSelection is not null)
        {
            var again = _all.FirstOrDefault(r => r.Instance.Key == keepSelection);
            if (again is not null) OpenDetail(again);
            else CloseDetail();
        }
    }

    /// <summary>Persists what a row's type picker now shows.</summary>
    private void SaveKindChange(TransactionRow row)
    {
        // A row without a ledger entry has nothing to persist.
        if (row.Entry is not { } entry) return;
        try
        {
            CynoVo.Services.MoneyClassifier.ApplyUserCorrection(entry, row.SelectedKind);
            _db.UpdateLedgerEntry(entry);
            // The totals depend on each entry's kind, so they change with this edit.
            UpdateSummary();
        }
        catch
        {
            // A classification that will not save must not undo the edit
            // the user just made on screen.
        }
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        var search = SearchText.Trim();
        foreach (var row in _all)
        {
            // "Expenses" keeps only negative amounts and "Income" only positive ones, so a zero
            // amount passes neither; "All" or any other value matches no case and keeps the row.
            switch (TypeFilter)
            {
                case "Expenses" when row.Amount >= 0: continue;
                case "Income" when row.Amount <= 0: continue;
                case "Bank" when !row.IsLedger: continue;
            }
            if (!InPeriod(row.When, PeriodFilter)) continue;

            if (CategoryFilter != AllCategories
                && !string.Equals(row.CategoryLabel, CategoryFilter, StringComparison.OrdinalIgnoreCase))
                continue;

            // An empty or blank search keeps every row. The amount is matched in its "0.00" text
            // in the current culture: -12.5 becomes "-12.50", so "12.5" matches.
            if (search.Length > 0
                && !row.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !row.SearchTags.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !row.Amount.ToString("0.00").Contains(search))
                continue;
            Rows.Add(row);
        }
        UpdateSummary();
        IsEmpty = Rows.Count == 0;
    }

    private static bool InPeriod(DateTime when, string period)
    {
        var today = DateTime.Today;
        var day = when.Date;
        // Dates are compared without time of day; "All time" and any unknown text fall through to
        // true.
        if (period == "Today") return day == today;
        if (period == "This week")
        {
            // The start of the week comes from the current culture, so this day need not be a
            // Monday.
            var monday = StartOfWeek(today);
            return day >= monday && day < monday.AddDays(7);
        }
        if (period == "This month") return day.Year == today.Year && day.Month == today.Month;
        if (period == "This quarter")
            return day.Year == today.Year && (day.Month - 1) / 3 == (today.Month - 1) / 3;
        if (period == "This year") return day.Year == today.Year;
        return true;
    }

    private static DateTime StartOfWeek(DateTime day)
    {
        var first = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // Adding 7 keeps the offset non-negative, since C# % can return a negative value. With
        // Monday first and a Sunday: (7 + (0 - 1)) % 7 = 6, so the week starts six days back.
        var offset = (7 + (day.DayOfWeek - first)) % 7;
        return day.AddDays(-offset);
    }

    /// <summary>Rebuilds the category list from what is actually loaded.</summary>
    private void RebuildCategoryOptions()
    {
        // Deduped without regard to case, matching the case-insensitive comparison in ApplyFilter.
        var distinct = _all
            .Select(r => r.CategoryLabel)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();

        CategoryOptions.Clear();
        CategoryOptions.Add(AllCategories);
        foreach (var c in distinct) CategoryOptions.Add(c);

        // A rebuild must not silently drop a selection that still exists.
        if (!CategoryOptions.Contains(CategoryFilter)) CategoryFilter = AllCategories;
    }

    private void UpdateSummary()
    {
        decimal spent = 0, earned = 0;
        foreach (var row in Rows)
        {
            // The classified kind; only rows with no classified entry fall
            // back to the sign.
            if (row.Entry is { } e)
            {
                // A classified entry counts only when kind and sign agree; debt, transfer and
                // savings entries count in neither total. Example: -20 Expense, +100 Income and
                // -50 Transfer give spent 20, earned 100, net 80.
                if (e.Kind == MoneyKind.Expense && e.Amount < 0) spent += -e.Amount;
                else if (e.Kind == MoneyKind.Income && e.Amount > 0) earned += e.Amount;
            }
            else if (row.Amount < 0) spent += -row.Amount;
            else earned += row.Amount;
        }
        // The :C format uses the current culture's currency.
        Summary = $"{Rows.Count} transaction(s) · spent {spent:C} · earned {earned:C} · net {earned - spent:C}";

        var exclusions = new List<string>();

        var coupled = Rows.Count(r => r.IsCoupled);
        if (coupled > 0)
        {
            // Adds up every document behind the coupled rows, so the note reports documents
            // against transactions.
            var docs = Rows.Where(r => r.IsCoupled).Sum(r => r.Instance.EvidenceCount);
            exclusions.Add($"{docs} documents describe {coupled} transaction(s) and are counted once each — " +
                "click a row to see what each one contributed.");
        }

        int payments = Rows.Count(r => r.Entry is { Kind:
            MoneyKind.Debt or MoneyKind.Transfer or MoneyKind.Savings });
        if (payments > 0)
            exclusions.Add($"{payments} row(s) are debt payments, saving or transfers between your own accounts — " +
                "left out of the totals above on purpose.");

        ExcludedSummary = string.Join("  ·  ", exclusions);
    }

    [RelayCommand]
    private void OpenDetail(TransactionRow row)
    {
        SelectedRow = row;
        // The detail gets Refresh so that edits made there reload this list.
        Detail = new TransactionDetailViewModel(_db, row.Instance, Refresh);
    }

    [RelayCommand]
    private void CloseDetail()
    {
        Detail = null;
        SelectedRow = null;
    }

    [RelayCommand]
    private void Open(TransactionRow row)
    {
        if (row.Record is Receipt r) _openReceipt(r);
        else if (row.Record is Income i) _openIncome(i);
    }

    [RelayCommand]
    private void OpenDocument(EvidenceCard card)
    {
        if (card.Evidence.Record is Receipt r) _openReceipt(r);
        else if (card.Evidence.Record is Income i) _openIncome(i);
    }

    [RelayCommand]
    private void SelectAll()
    {
        // If any visible row is unselected, all are selected; otherwise all are cleared.
        var all = Rows.Any(r => !r.IsSelected);
        foreach (var r in Rows) r.IsSelected = all;
    }

    private void BulkApplyTag(TagDef tag)
    {
        foreach (var row in Rows.Where(r => r.IsSelected))
            switch (row.Record)
            {
                // Tags go on the row's Record only, and only when it is a receipt or an income
                // record; other rows are skipped.
                case Receipt r: _db.AddDocTag("Receipt", r.Id, tag.Id); break;
                case Income i: _db.AddDocTag("Income", i.Id, tag.Id); break;
            }
        Refresh();
    }

    [RelayCommand]
    private void BulkSetScope(string scope)
    {
        foreach (var row in Rows.Where(r => r.IsSelected))
            foreach (var rec in row.Records)
                switch (rec)
                {
                    case Receipt r:
                        // Besides the receipt, the store's merchant scope is set to the same
                        // value.
                        r.Scope = scope; _db.UpdateReceipt(r);
                        _db.SetMerchantScope(r.Store, scope);
                        break;
                    case Income i: i.Scope = scope; _db.UpdateIncome(i); break;
                    case LedgerEntry l: l.Scope = scope; _db.UpdateLedgerEntry(l); break;
                }
        Refresh();
    }

    /// <summary>
    /// Moves the selected receipts and pieces of income to the other division.
    /// Receipt to income drops the line items, because income has no such thing.
    /// </summary>
    [RelayCommand]
    private void BulkChangeDivision()
    {
        // Rows whose Record is neither a receipt nor income are left out of the move.
        var selected = Rows.Where(r => r.IsSelected && r.Record is Receipt or Income).ToList();
        if (selected.Count == 0)
        {
            Summary = "Select one or more receipts or income records first.";
            return;
        }

        // Counted only for the warning text; the loop below does the moving.
        var lines = selected.Select(r => r.Record).OfType<Receipt>().Sum(r => r.Items.Count);

        var confirm = Confirm(
            $"Move {selected.Count} record(s) to the other division?\n\n" +
            "Receipts become income and income becomes receipts. " +
            "Images, tags, custom fields and amounts come with them." +
            (lines > 0 ? $"\n\n{lines} line item(s) on the selected receipts will be discarded." : ""),
            "Change division", warning: false);
        if (!confirm) return;

        foreach (var row in selected)
        {
            try
            {
                // Each record is moved on its own, so the ones already moved stay moved if a later
                // one fails.
                if (row.Record is Receipt r) DocumentDivision.ReceiptToIncome(_db, r, "Pay stub");
                else if (row.Record is Income i) DocumentDivision.IncomeToReceipt(_db, i);
            }
            catch
            {
                // One record that cannot move must not stop the rest.
            }
        }
        Refresh();
    }

    [RelayCommand]
    private void BulkDelete()
    {
        var selected = Rows.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0) return;
        // Example: two rows with 3 and 1 documents give 4 > 2, so the extra warning is shown.
        var docs = selected.Sum(r => r.Instance.EvidenceCount);
        var warning = docs > selected.Count
            ? $"\n\nThat is {docs} documents in total — some of these transactions have more " +
              "than one, and every document behind them goes."
            : "";

        var confirm = Confirm(
            $"Delete {selected.Count} selected transaction(s)?{warning}",
            "Bulk delete", warning: true);
        if (!confirm) return;
        // Every record behind each selected row is deleted, not just its main one.
        foreach (var row in selected.SelectMany(r => r.Records))
            switch (row)
            {
                case Receipt r: _db.DeleteReceipt(r.Id); break;
                case Income i: _db.DeleteIncome(i.Id); break;
                case LedgerEntry l: _db.DeleteLedgerEntry(l.Id); break;
            }
        // Closing first clears Detail, so Refresh has no key to reopen on a deleted transaction.
        CloseDetail();
        Refresh();
    }

    /// <summary>Asks yes or no before a bulk command acts; the box itself is in TransactionsViewModel.Wpf.cs.</summary>
    private partial bool Confirm(string message, string caption, bool warning);
}
