using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// Management tab. Covers both lists (tags, custom fields, categories,
/// document types) and documents (every kind in one browse-and-edit grid, with
/// training actions that feed the recognition pipeline).
/// </summary>
public partial class ManageRecordsViewModel : ObservableObject
{
    private readonly Db _db;
    private readonly RecognitionTrainer _trainer;
    /// <summary>Opens a saved document in its own full editor (Receipts /
    /// Income / Statements). Any of them may be unset, in which case opening
    /// that kind does nothing.</summary>
    private readonly Action<long>? _openReceipt, _openIncome, _openStatement;

    /// <summary>Tile view of the same filtered, sorted list as
    /// <see cref="Docs"/>.</summary>
    public System.Collections.ObjectModel.ObservableCollection<DocTile> DocTiles { get; } = new();
    /// <summary>Every entity and statement institution on file, plus the
    /// institution catalog — the dropdown's choices.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> EntityChoices { get; } = new();

    [ObservableProperty] private string _bulkEntityName = "";

    private void ReloadEntityChoices()
    {
        // Cleared before the try, so a failed read leaves the dropdown empty or partly filled
        // rather than stale.
        EntityChoices.Clear();
        try
        {
            // Distinct keeps the first spelling it meets. A registered entity's casing therefore
            // wins over the same name from a statement or the catalog. Blank names and the
            // "Unknown institution" placeholder are never offered.
            foreach (var name in _db.GetEntities().Select(e => e.Name)
                         .Concat(_db.GetStatements().Select(s => s.Institution))
                         .Concat(InstitutionCatalog.Names)
                         .Where(n => !string.IsNullOrWhiteSpace(n) && n != "Unknown institution")
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                EntityChoices.Add(name);
        }
        catch { }
    }

    [RelayCommand]
    private void AddEntity()
    {
        var name = BulkEntityName.Trim();
        if (name.Length == 0) { DocStatus = "Type the name into the box first, then add it."; return; }
        // Case-insensitive, matching how the list is deduplicated: "acme" is refused when "ACME"
        // is already listed.
        if (EntityChoices.Contains(name, StringComparer.OrdinalIgnoreCase))
        { DocStatus = name + " is already on file."; return; }
        // Stored, not merely listed, so a name added through the box but
        // never applied to a document survives a reload.
        try { _db.EnsureEntity(name, "Merchant"); } catch { }
        // Inserted in order, case-insensitively, the way the list is sorted
        // when it is loaded.
        var at = 0;
        // Stops at the first entry not below the name. With [Apple, Costco], "bank" goes in at
        // index 1.
        while (at < EntityChoices.Count
               && string.Compare(EntityChoices[at], name, StringComparison.OrdinalIgnoreCase) < 0)
            at++;
        EntityChoices.Insert(at, name);
        // Written back trimmed, so Rename ticked uses exactly the name just added.
        BulkEntityName = name;
        DocStatus = "Added " + name + ". Tick the documents it belongs to and press Rename ticked.";
    }

    [RelayCommand]
    private void RenameSelectedEntity()
    {
        var name = BulkEntityName.Trim();
        if (name.Length == 0)
        { DocStatus = "Type or pick the name to rename them to first."; return; }
        var ticked = Docs.Where(d => d.Selected).ToList();
        if (ticked.Count == 0) { DocStatus = "Tick the documents to rename first."; return; }
        if (!Confirm(
                $"Rename the entity on {ticked.Count} document(s) to “{name}”?\n\n" +
                "This sets the store on receipts, the payer on income records and the " +
                "institution on statements. The scanner learns the new name for each " +
                "document's letterhead.",
                "Rename entity", false))
            return;

        // All three lists read once, rather than one query per ticked document.
        var receipts  = _db.GetReceipts().ToDictionary(r => r.Id);
        var incomes   = _db.GetIncomes().ToDictionary(i => i.Id);
        var statements = _db.GetStatements().ToDictionary(s => s.Id);

        int done = 0;
        foreach (var doc in ticked)
        {
            // A failure on one document is swallowed so the rest still get renamed. The failed one
            // is left out of done.
            try
            {
                switch (doc.Kind)
                {
                    // The guard skips a document whose Id is no longer in the freshly read list,
                    // and any unknown kind. Neither is counted in done.
                    case "Receipt" when receipts.TryGetValue(doc.Id, out var r):
                        r.Store = name; _db.UpdateReceipt(r);
                        // Each call passes that receipt's own scope for the new name. Income
                        // records teach neither a scope nor a letterhead.
                        _db.SetMerchantScope(name, r.Scope);
                        done++;
                        break;
                    case "Income" when incomes.TryGetValue(doc.Id, out var i):
                        i.Source = name; _db.UpdateIncome(i);
                        done++;
                        break;
                    case "Statement" when statements.TryGetValue(doc.Id, out var s):
                        s.Institution = name; _db.UpdateStatement(s);
                        // The detector learns this letterhead under the new
                        // name, so the old one doesn't come back on the next scan.
                        CynoVo.Services.InstitutionDetector.Learn(_db, s.RawText, name);
                        done++;
                        break;
                }
            }
            catch { }
        }
        // A registry entry for the name, so the next scan recognizes it.
        try { _db.EnsureEntity(name, done > 0 ? "Merchant" : "Other"); }
        catch { }
        // ReloadDocs overwrites DocStatus with a plain count, so the result message has to be set
        // after it.
        ReloadDocs();
        // Reloaded so a newly typed name joins the dropdown.
        ReloadEntityChoices();
        DocStatus = $"Renamed the entity on {done} document(s) to “{name}”.";
    }

    // ---------------- statement category ----------------

    public string[] StatementCategoryChoices { get; } = StatementCategories.All;
    [ObservableProperty] private string _bulkStatementCategory = "Investment Brokerage";

    [RelayCommand]
    private void ClassifySelectedStatements()
    {
        // Receipts and income records that are ticked as well are ignored here.
        var ticked = Docs.Where(d => d.Selected && d.Kind == "Statement").ToList();
        if (ticked.Count == 0)
        {
            DocStatus = "Tick some statements first — this only applies to documents filed under Statements.";
            return;
        }

        // Read once before the prompt, so the category confirmed is the one applied.
        var category = BulkStatementCategory;
        var fillsAssets = StatementCategories.FeedsAssets(category);
        if (!Confirm(
                $"Mark {ticked.Count} statement(s) as “{category}”?\n\n" +
                (fillsAssets
                    ? "Their trade lines will be read and sent to Assets, and your holdings recomputed."
                    : "Any trades they previously contributed to Assets will be withdrawn."),
                "Classify statements", false))
            return;

        var statements = _db.GetStatements().ToDictionary(s => s.Id);
        var changed = new List<Statement>();
        foreach (var doc in ticked)
        {
            // A statement deleted since the grid was loaded is skipped and not counted.
            if (!statements.TryGetValue(doc.Id, out var stmt)) continue;
            stmt.Category = category;
            // Changing the category can make the captured Kind wrong.
            stmt.Kind = CynoVo.Models.StatementKinds.KindFor(category, stmt.Kind);
            _db.UpdateStatement(stmt);
            changed.Add(stmt);
        }

        // Re-read under the new category; whatever no longer applies is withdrawn.
        var result = StatementReprocessor.ApplyAll(_db, changed);

        ReloadDocs();
        // Unset when the app hasn't wired Assets, in which case nothing is refreshed.
        OnAssetsChanged?.Invoke();
        // Reports the statements actually updated, which can be fewer than were ticked.
        DocStatus = $"Marked {changed.Count} statement(s) as {category}. {result.Message}";
    }

    [ObservableProperty] private string _proofreadBadge = "";

    /// <summary>How many proposed links are waiting for review; empty when
    /// there are none.</summary>
    public void RefreshProofreadBadge()
    {
        try
        {
            // A failed count clears the badge rather than leaving an old number showing.
            var n = _db.GetLinks("proposed").Count;
            ProofreadBadge = n == 0 ? "" : $"{n} pair(s) waiting";
        }
        catch { ProofreadBadge = ""; }
    }
    /// <summary>View options for the all-documents pane.</summary>
    public DocumentViewOptions DocView { get; }
    public Db Db => _db;

    /// <summary>Labels show an arrow on the column currently sorted by.</summary>
    public string AddedLabel  => "Recently added" + Arrow("Added");
    public string DatedLabel  => "Latest transaction" + Arrow("Dated");
    public string AmountLabel => "Largest transaction" + Arrow("Amount");
    /// <summary>
    /// Only the column being sorted by gets an arrow; ↓ means descending.
    /// </summary>
    private string Arrow(string field) => DocSort != field ? "" : (DocSortDescending ? "  ↓" : "  ↑");
    [RelayCommand]
    private void SortDocsBy(string? field)
    {
        // Same column flips the direction. A new column always starts descending. The direction is
        // set first, with _resorting raised so its change handler skips the reload. Setting
        // DocSort then triggers exactly one reload, already in the new direction.
        if (DocSort == field) DocSortDescending = !DocSortDescending;
        else { _resorting = true; DocSortDescending = true; _resorting = false; DocSort = field!; }
    }

    [ObservableProperty] private string _kind = "Tags";
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private DefRow? _newParent;
    [ObservableProperty] private string _hint = "";
    [ObservableProperty] private bool _isHierarchical = true;

    public ObservableCollection<DefRow> Rows { get; } = new();
    public ObservableCollection<DefRow> ParentChoices { get; } = new();
    public ObservableCollection<DocumentRow> Docs { get; } = new();
    [ObservableProperty] private string _docSearch = "";
    [ObservableProperty] private string _docFilter = "All";
    /// <summary>Which column the browser is ordered by: "Added", "Dated" or
    /// "Amount". "Added" is the default, so new documents come first.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AddedLabel),
        nameof(DatedLabel), nameof(AmountLabel))]
    private string _docSort = "Added";

    /// <summary>Direction of the sort, applied the same way to every column.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AddedLabel),
        nameof(DatedLabel), nameof(AmountLabel))]
    private bool _docSortDescending = true;
    [ObservableProperty] private string _docStatus = "";
    /// <summary>True when the Kind is "Documents" — switches the pane UI.</summary>
    [ObservableProperty] private bool _isDocsKind;

    public ManageRecordsViewModel(Db db,
        Action<long>? openReceipt = null, Action<long>? openIncome = null,
        Action<long>? openStatement = null)
    {
        _db = db;
        _trainer = new RecognitionTrainer(db);
        _openReceipt = openReceipt;
        _openIncome = openIncome;
        _openStatement = openStatement;
        DocView = new DocumentViewOptions(db, "AllDocuments", DocLayout.Details);
        // Kind starts as "Tags", so the first load shows the tag tree.
        Reload();
    }

    /// <summary>The app wires this to refresh Assets: a statement's category
    /// decides whether its trades land there, and that has to be reachable
    /// without editing the statement first.</summary>
    public Action? OnAssetsChanged { get; set; }

    /// <summary>
    /// Switching kinds rebuilds the whole pane, including the document grid when Documents is
    /// chosen.
    /// </summary>
    partial void OnKindChanged(string value) => Reload();

    /// <summary>True while <see cref="SortDocsBy"/> resets the direction
    /// before switching column, so the list is reloaded only once.</summary>
    private bool _resorting;
    /// <summary>
    /// While another kind is showing these only store the value. Reload calls ReloadDocs when
    /// Documents is picked, so the value takes effect then.
    /// </summary>
    partial void OnDocSearchChanged(string value) { if (IsDocsKind) ReloadDocs(); }
    partial void OnDocFilterChanged(string value) { if (IsDocsKind) ReloadDocs(); }
    partial void OnDocSortChanged(string value) { if (IsDocsKind) ReloadDocs(); }
    partial void OnDocSortDescendingChanged(bool value) { if (!_resorting && IsDocsKind) ReloadDocs(); }

    /// <summary>
    /// Any kind other than the three named falls back to the document-types table.
    /// </summary>
    private string Table => Kind switch
    {
        "Tags" => "Tags",
        "Fields" => "FieldDefs",
        "Categories" => "ItemCategories",
        _ => "DocTypes"
    };

    public void Reload()
    {
        RefreshProofreadBadge();
        IsDocsKind = Kind == "Documents";
        // Document types and documents are flat, so the prompt and parent picker drop nesting.
        IsHierarchical = Kind is not ("DocTypes" or "Documents");
        Hint = Kind switch
        {
            "Tags" => "Tags cascade: a sub-tag automatically applies its parents. Nest by choosing a parent.",
            "Fields" => "Custom fields can nest too (e.g. Warranty › Length, Warranty › Provider).",
            "Categories" => "Item categories are your own spending buckets. Add an operation to auto-apply tags whenever a category is used.",
            "Documents" => "Every document ever filed. Edit inline, open the full detail view, or select a batch of similar (verified) docs and press Retrain to teach the recognizer.",
            _ => "Document types populate the Income document-type dropdown.",
        };

        if (IsDocsKind)
        {
            // Documents: flat grid with type + tags, no add/delete-tree rows.
            Rows.Clear();
            ParentChoices.Clear();
            ReloadDocs();
            ReloadEntityChoices();
            return;
        }

        Rows.Clear();
        ParentChoices.Clear();
        // Sentinel row with no Id set. Add files under no parent when the choice is null or has Id
        // 0.
        ParentChoices.Add(new DefRow("(top level)"));
        if (Kind == "DocTypes")
        {
            foreach (var d in _db.GetDocTypes())
                Rows.Add(new DefRow(d.Name) { Id = d.Id });
            // The old parent rows were just discarded, so the selection is reset to top level.
            NewParent = ParentChoices[0];
        }
        else
        {
            // Flatten yields each definition with its nesting depth, in display order.
            foreach (var (d, depth) in TagTree.Flatten(_db.GetDefs(Table)))
            {
                // Receipt-category rows carry a rule-tag picker; applying it
                // auto-tags any receipt filed under that category.
                TagPickerViewModel? rules = null;
                if (Kind == "Categories")
                {
                    rules = new TagPickerViewModel(_db, "Tags", "Receipt");
                    rules.LoadTagIds(_db.GetCategoryRuleTags(d.Id));
                    var catId = d.Id;
                    // Every change to the applied tags is saved at once for this category. The
                    // pickers are rebuilt on each Reload.
                    rules.AppliedChanged += () =>
                        _db.SetCategoryRuleTags(catId, rules.SelectedTagIds);
                }
                Rows.Add(new DefRow(d.Name) { Id = d.Id, ParentId = d.ParentId, Depth = depth, RulePicker = rules });
                // Three spaces per level, so a depth-2 entry is indented six spaces.
                ParentChoices.Add(new DefRow(new string(' ', depth * 3) + d.Name) { Id = d.Id });
            }
            NewParent = ParentChoices[0];
        }
    }

    [RelayCommand]
    private void Add()
    {
        var name = NewName.Trim();
        // A blank name is ignored without a message.
        if (name.Length == 0) return;
        if (Kind == "DocTypes")
            _db.AddDocType(name);
        else
            _db.EnsureDef(Table, name, NewParent is null or { Id: 0 } ? null : NewParent.Id);
        NewName = "";
        Reload();
    }

    [RelayCommand]
    private void Rename(DefRow row)
    {
        // Reads the name as edited inline in the row. A blank name is ignored, and the list isn't
        // reloaded, so the row keeps what was typed.
        var name = row.Name.Trim();
        if (name.Length == 0) return;
        if (Kind == "DocTypes") _db.RenameDocType(row.Id, name);
        else _db.RenameDef(Table, row.Id, name);
    }

    [RelayCommand]
    private void Delete(DefRow row)
    {
        if (!Confirm(
                $"Delete \"{row.Name}\"{(IsHierarchical ? " and everything nested under it" : "")}? Documents already labeled with it will lose that label.",
                "Delete", true)) return;
        if (Kind == "DocTypes") _db.DeleteDocType(row.Id);
        else _db.DeleteDef(Table, row.Id);
        Reload();
    }

    [RelayCommand]
    private void ToggleRules(DefRow row)
    {
        row.RulesExpanded = !row.RulesExpanded;
    }

    private void ReloadDocs()
    {
        Docs.Clear();
        DocTiles.Clear();
        // The search is a case-insensitive substring match on the title only; empty matches
        // everything. "All", or any filter not named below, lets every kind through.
        var q = DocSearch.Trim().ToLowerInvariant();
        var filtered = _db.GetAllDocuments().Where(d =>
            (DocFilter != "Receipts" || d.Kind == "Receipt") &&
            (DocFilter != "Income" || d.Kind == "Income") &&
            (DocFilter != "Statements" || d.Kind == "Statement") &&
            (q.Length == 0 || d.Title.ToLowerInvariant().Contains(q)));
        // Amount sorts by distance from zero, so a -120.00 refund ranks above an 80.00 purchase
        // when descending.
        var sorted = DocSort switch
        {
            // IDs tie-break, as in the receipts and income lists: identical
            // distances from zero and identical dates are common here.
            "Dated" => DocSortDescending
                ? filtered.OrderByDescending(d => d.When).ThenByDescending(d => d.Id)
                : filtered.OrderBy(d => d.When).ThenBy(d => d.Id),
            "Amount" => DocSortDescending
                ? filtered.OrderByDescending(d => Math.Abs(d.Amount)).ThenByDescending(d => d.Id)
                : filtered.OrderBy(d => Math.Abs(d.Amount)).ThenBy(d => d.Id),
            _ => DocSortDescending
                ? filtered.OrderByDescending(d => d.CreatedAt).ThenByDescending(d => d.Id)
                : filtered.OrderBy(d => d.CreatedAt).ThenBy(d => d.Id),
        };
        foreach (var d in sorted)
        {
            Docs.Add(new DocumentRow
            {
                Kind = d.Kind,
                Id = d.Id,
                Title = d.Title,
                DateText = d.When.ToString("yyyy-MM-dd"),
                AmountText = d.Amount.ToString("0.00"),
                Scope = d.Scope,
                // When the document was filed, so new rows can be told apart.
                AddedText = $"added {d.CreatedAt:MMM d, yyyy}",
                ImagePath = d.ImagePath,
            });
            DocTiles.Add(new DocTile
            {
                Kind = d.Kind, Id = d.Id, Title = d.Title,
                Subtitle = d.When.ToString("MMM d, yyyy"),
                Detail = d.Kind,
                When = d.When, Amount = d.Amount, AmountText = d.Amount.ToString("C"),
                Scope = d.Scope, ImagePath = AppPaths.ResolveImage(d.ImagePath),
                AddedText = $"added {d.CreatedAt:MMM d, yyyy}",
            });
        }
        // Every reload replaces the status line with the document count.
        DocStatus = $"{Docs.Count} document(s)";
    }

    [RelayCommand] private void OpenDoc(DocumentRow row) { OpenByKind(row.Kind, row.Id); }
    [RelayCommand] private void Open(DocTile tile) { OpenByKind(tile.Kind, tile.Id); }

    /// <summary>Opens the saved document in the editor for its kind; anything
    /// that isn't a receipt or a statement goes to the income editor.</summary>
    private void OpenByKind(string kind, long id)
    {
        switch (kind)
        {
            case "Receipt":
                if (_openReceipt is null) return;
                _openReceipt(id);
                break;
            case "Statement":
                if (_openStatement is null) return;
                _openStatement(id);
                break;
            default:
                if (_openIncome is null) return;
                _openIncome(id);
                break;
        }
    }
    [RelayCommand]
    private void SaveDoc(DocumentRow row)
    {
        // Parsed with the current culture, so formats other than yyyy-mm-dd are also accepted.
        if (!DateTime.TryParse(row.DateText, out var date))
        {
            DocStatus = "\"" + row.DateText + "\" isn't a date — use yyyy-mm-dd.";
            return;
        }
        // A leading "$" is stripped first, so "$12.50" parses as 12.50.
        if (!decimal.TryParse(row.AmountText.Replace("$", "").Trim(), out var amount))
        {
            DocStatus = "\"" + row.AmountText + "\" isn't an amount.";
            return;
        }
        var title = row.Title.Trim();
        if (title.Length == 0)
        {
            DocStatus = "Title can't be empty.";
            return;
        }
        // Only title, date and amount are written. The grid isn't re-sorted until the next reload.
        _db.UpdateDocSummary(row.Kind, row.Id, title, date, amount);
        DocStatus = "Saved " + title + ".";
    }

    [RelayCommand]
    private void DeleteDoc(DocumentRow row)
    {
        if (!Confirm(
                "Delete \"" + row.Title + "\" permanently (including its line items)?",
                "Delete document", true)) return;
        // As in OpenByKind, any kind that isn't a receipt or a statement is treated as income.
        switch (row.Kind)
        {
            case "Receipt": _db.DeleteReceipt(row.Id); break;
            case "Statement": _db.DeleteStatement(row.Id); break;
            default: _db.DeleteIncome(row.Id); break;
        }
        ReloadDocs();
    }

    /// <summary>Refiles the ticked documents under another division; documents
    /// already filed there are skipped.</summary>
    [RelayCommand]
    private void MoveSelectedTo(string? target)
    {
        // Documents already of the target kind are dropped here, so they never reach Move.
        var ticked = Docs.Where(d => d.Selected && d.Kind != target).ToList();
        if (ticked.Count == 0)
        {
            DocStatus = "Tick some documents that aren't already filed under " +
                        DocumentDivision.Label(target) + " first.";
            return;
        }
        if (!Confirm(
                $"Move {ticked.Count} document(s) to {DocumentDivision.Label(target)}?\n\n" +
                "Images, tags, custom fields and amounts come with them, and the scanner " +
                "learns from each move.",
                "Change division", false)) return;

        int moved = 0, failed = 0;
        foreach (var row in ticked)
        {
            // Each move stands alone: a failure is counted and that document stays where it was.
            try { DocumentDivision.Move(_db, row.Kind, row.Id, target, null); moved++; }
            catch { failed++; }
        }
        ReloadDocs();
        DocStatus = failed == 0
            ? $"Moved {moved} document(s) to {DocumentDivision.Label(target)}."
            : $"Moved {moved}; {failed} couldn't be moved and were left alone.";
    }

    [RelayCommand]
    private void SelectAllDocs()
    {
        // Ticks when anything is unticked; unticks when everything is ticked.
        var all = Docs.Any(d => !d.Selected);
        foreach (var d in Docs) d.Selected = all;
    }

    [RelayCommand]
    private void RetrainSelected()
    {
        var ticked = Docs.Where(d => d.Selected).ToList();
        if (ticked.Count == 0)
        {
            DocStatus = "Tick the checkboxes of the documents to train from first.";
            return;
        }
        // Only receipts and income records are trained from; ticked statements are ignored.
        var receiptIds = ticked.Where(d => d.Kind == "Receipt").Select(d => d.Id).ToHashSet();
        var incomeIds = ticked.Where(d => d.Kind == "Income").Select(d => d.Id).ToHashSet();
        // The receipts table is only read when at least one receipt is ticked; the same holds for
        // income.
        var receipts = receiptIds.Count > 0
            ? _db.GetReceipts().Where(r => receiptIds.Contains(r.Id)).ToList()
            : new List<Receipt>();
        var incomes = incomeIds.Count > 0
            ? _db.GetIncomes().Where(i => incomeIds.Contains(i.Id)).ToList()
            : new List<Income>();

        var receiptStats = _trainer.TrainReceipts(receipts);
        var incomeDocs = _trainer.TrainIncomes(incomes);
        // At most four vendor names are listed. With six vendors the text reads "A, B, C, D, …".
        var names = string.Join(", ", receiptStats.Vendors.Take(4));
        // The figures are what the trainer reports, not the number of documents ticked.
        DocStatus =
            $"Retrained on {receiptStats.Docs + incomeDocs} verified doc(s)" +
            (receiptStats.Vendors.Count > 0 ? $" ({names}{(receiptStats.Vendors.Count > 4 ? ", …" : "")})" : "") +
            $" — {receiptStats.ItemPatterns} item pattern(s) and {receiptStats.Aliases} header signature(s) learned. " +
            "Future scans of these vendors will parse more accurately.";
    }

    /// <summary>Asks before a change that cannot be undone; the WPF half shows the box.</summary>
    private partial bool Confirm(string message, string caption, bool warning);
}
