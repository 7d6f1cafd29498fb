/*
 * Three view models back the statements, subscriptions and tag screens. StatementsViewModel loads
 * statements from Db into a cached tile list and rebuilds the institution choices. It refilters
 * that cache into Tiles whenever the search text, kind or institution changes, and Open passes the
 * chosen statement to a callback from the owner. SubscriptionsViewModel asks SubscriptionDetector
 * to scan Db for the chosen scope and wraps each result in a SubscriptionRow for display. It then
 * recomputes the totals and message lines, rescanning fully when the scope or the inactive toggle
 * changes. PickerNode is a display item that carries a depth and an optional TagDef.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

// ---- Statements -------------------------------------------------------------
public partial class StatementsViewModel : ObservableObject
{
    readonly Db _db;
    /// <summary>
    /// Navigation happens outside this class: Open invokes this callback with the selected
    /// statement.
    /// </summary>
    readonly Action<Statement> _openDetail;

    public DocumentViewOptions View { get; }

    public ObservableCollection<DocTile> Tiles { get; } = new();

    [ObservableProperty] bool _isEmpty = true;
    [ObservableProperty] string _searchText = "";
    [ObservableProperty] string _kindFilter = "All";
    [ObservableProperty] string _selectedInstitution = "All institutions";
    [ObservableProperty] string _summary = "";

    public string[] KindChoices { get; } = ["All", .. StatementKinds.All];
    public ObservableCollection<string> Institutions { get; } = new();

    /// <summary>
    /// Holds the full unfiltered tile set from the last Refresh. ApplyFilter reads only this list,
    /// so new rows in Db appear only after Refresh runs again.
    /// </summary>
    List<DocTile> _all = new();

    public StatementsViewModel(Db db, Action<Statement> openDetail)
    {
        _db = db;
        _openDetail = openDetail;
        View = new DocumentViewOptions(db, "Statements", DocLayout.MediumTiles);
        Refresh();
    }

    /// <summary>
    /// The generated setters call these hooks only when the value actually changes, which is why
    /// Refresh has to run the filter itself when nothing changes.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnKindFilterChanged(string value) => ApplyFilter();
    partial void OnSelectedInstitutionChanged(string value) => ApplyFilter();

    public void Refresh()
    {
        var records = _db.GetStatements();
        _all = records.Select(DocTile.From).ToList();

        var current = SelectedInstitution;
        Institutions.Clear();
        Institutions.Add("All institutions");
        // The sentinel always sits at index 0, followed by each distinct institution name sorted
        // alphabetically.
        foreach (var name in records.Select(r => r.Institution).Distinct().OrderBy(n => n)) Institutions.Add(name);
        // The saved choice is restored, or the sentinel if the chosen institution is gone. If that
        // changes the value, OnSelectedInstitutionChanged fires and filters. Otherwise no handler
        // fires, so the filter runs here.
        var target = Institutions.Contains(current) ? current : Institutions[0];
        if (SelectedInstitution != target) SelectedInstitution = target;
        else ApplyFilter();
    }

    void ApplyFilter()
    {
        // A blank or whitespace-only search becomes empty, so the text check is skipped and every
        // tile passes it.
        var q = SearchText.Trim().ToLowerInvariant();
        Tiles.Clear();
        foreach (var t in _all)
        {
            // Tiles whose Record is not a Statement never appear, whatever the filters are.
            if (t.Record is not Statement s) continue;
            if (KindFilter != "All" && s.Kind != KindFilter) continue;
            if (SelectedInstitution != "All institutions" && s.Institution != SelectedInstitution) continue;
            if (q.Length > 0 && !t.SearchText.Contains(q)) continue;
            Tiles.Add(t);
        }
        IsEmpty = Tiles.Count == 0;

        // The institution count uses distinct tile Titles. For example, five tiles titled A, A, B,
        // B, C give "5 statement(s) from 3 institution(s)".
        var unsorted = Tiles.Count(t => t.NeedsReview);
        Summary = Tiles.Count == 0
            ? ""
            : $"{Tiles.Count} statement(s) from {Tiles.Select(t => t.Title).Distinct().Count()} institution(s)"
              + (unsorted > 0 ? $" · {unsorted} still need an institution — open one to set it" : "");
    }

    [RelayCommand]
    void Open(DocTile tile)
    {
        // Tiles that are not backed by a Statement are ignored.
        if (tile.Record is Statement s) _openDetail(s);
    }
}

// ---- Subscriptions ----------------------------------------------------------
public sealed class SubscriptionRow
{
    /// <summary>
    /// This is a read-only projection that formats Subscription values with the current culture's
    /// currency format.
    /// </summary>
    public required Subscription Subscription { get; init; }

    public string Merchant => Subscription.Merchant;
    public string Cadence => Subscription.CadenceDisplay;
    public string Amount => Subscription.TypicalAmount.ToString("C");
    public string Annual => Subscription.AnnualCost.ToString("C");
    public string NextDue => Subscription.NextExpectedDisplay;
    public string Seen => $"{Subscription.ChargeCount} charges since {Subscription.FirstSeen:MMM yyyy}";
    /// <summary>
    /// For example, 0.874 × 100 = 87.4, which the "0" format rounds to "87% sure".
    /// </summary>
    public string Confidence => $"{Subscription.Confidence * 100d:0}% sure";
    public bool PriceWentUp => Subscription.PriceWentUp;
    public bool LooksInactive => Subscription.LooksInactive;
    /// <summary>
    /// The extra yearly cost is the increase times AnnualCost / TypicalAmount, the charges per
    /// year. For example, an increase of 2 with annual 120 and typical 10 gives 2 × 12 = 24 more a
    /// year. A TypicalAmount of 0 or less yields 0 and avoids dividing by zero.
    /// </summary>
    public string PriceNote => !PriceWentUp ? ""
        : $"↑ went up {Subscription.PriceIncrease.ToString("C")} — {(Subscription.TypicalAmount <= 0 ? 0 : Subscription.PriceIncrease * (Subscription.AnnualCost / Subscription.TypicalAmount)).ToString("C")} a year more";
    /// <summary>
    /// A row is flagged when its price rose, it looks inactive, or it costs at least 120 a year.
    /// </summary>
    public bool WorthALook => PriceWentUp || LooksInactive || Subscription.AnnualCost >= 120m;
}

public partial class SubscriptionsViewModel : ObservableObject
{
    readonly Db _db;
    public ObservableCollection<SubscriptionRow> Rows { get; } = new();
    public string[] ScopeChoices { get; } = ["Personal", "Business", "All"];

    [ObservableProperty] string _scope = "Personal";
    [ObservableProperty] string _monthlyTotal = "$0.00";
    [ObservableProperty] string _annualTotal = "$0.00";
    [ObservableProperty] string _countLine = "";
    [ObservableProperty] string _priceIncreaseLine = "";
    [ObservableProperty] bool _showInactive;
    [ObservableProperty] bool _hasPriceIncreases;
    [ObservableProperty] bool _isEmpty = true;
    [ObservableProperty] string _emptyReason = "";

    public SubscriptionsViewModel(Db db)
    {
        _db = db;
        Refresh();
    }

    /// <summary>
    /// A change here reruns the whole detector scan, not just a refilter of existing rows.
    /// </summary>
    partial void OnScopeChanged(string value) => Refresh();
    partial void OnShowInactiveChanged(bool value) => Refresh();

    public void Refresh()
    {
        var scan = SubscriptionDetector.Scan(_db, Scope);

        Rows.Clear();
        // ShowInactive changes only which rows are listed. The totals below come from the scan
        // either way.
        var shown = ShowInactive ? scan.Subscriptions : scan.Active;
        foreach (var s in shown) Rows.Add(new SubscriptionRow { Subscription = s });

        MonthlyTotal = scan.MonthlyTotal.ToString("C");
        AnnualTotal = scan.AnnualTotal.ToString("C");

        var activeCount = scan.Active.Count();
        var inactiveCount = scan.Inactive.Count();
        CountLine = activeCount == 0
            ? "No recurring charges found."
            : $"{activeCount} active subscription(s)"
              + (inactiveCount > 0 ? $" · {inactiveCount} look inactive" : "")
              + $" · {scan.AnnualTotal.ToString("C")} a year";

        HasPriceIncreases = scan.WithPriceIncreases > 0;
        // The sentence is singular for exactly one increase and plural for two or more. Zero
        // clears the line.
        PriceIncreaseLine = scan.WithPriceIncreases switch
        {
            0 => "",
            1 => "1 subscription has gone up in price since you started paying it.",
            _ => $"{scan.WithPriceIncreases} subscriptions have gone up in price since you started paying them.",
        };

        IsEmpty = Rows.Count == 0;
        // The reason is recomputed on every refresh, even when rows exist. HasLedger chooses
        // between the "nothing repeats" and "no history" messages.
        EmptyReason = HasLedger()
            ? "Nothing in your history repeats often enough or steadily enough to call a subscription. "
              + "It needs at least three charges at a regular interval for a similar amount."
            : "There's no transaction history to look through yet. Import a statement or link an account first.";
    }

    bool HasLedger()
    {
        // Any exception while reading the ledger is treated as having no history.
        try { return _db.GetLedgerEntries().Count > 0; }
        catch { return false; }
    }

    [RelayCommand]
    void Rescan() => Refresh();
}

// ---- Tags (manage the tag vocabulary) ---------------------------------------
public partial class PickerNode
{
    public string Display { get; init; } = "";
    public TagDef? Def { get; init; }
    /// <summary>
    /// Depth is the node's nesting level. ToString returns Display, so any control that renders
    /// items through ToString shows that text, and Def may be null.
    /// </summary>
    public int Depth { get; init; }

    public override string ToString() => Display;
}
