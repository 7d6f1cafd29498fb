/*
 * Drives the income, receipt and statement list view models and the income detail with its tag
 * picker against a TempDb. Covered are search, summaries, saving, deleting, tag paths, filters and
 * a layout that a new view model sees again. Rows are inserted before each view model is built.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The income, receipts and statements panes, an income's detail and its tag picker, through a real Db.</summary>
public class DocumentViewModelTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    /// <summary>
    /// Captured once for the class, so the inserted incomes and the expected saved date use the
    /// same day.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;
    public void Dispose() => _t.Dispose();

    [Fact]
    public void An_income_opens_and_saves_its_detail_and_a_receipt_is_found_by_search()
    {
        Db.InsertIncome(new Income { Source = "Acme Corp", Net = 2000m, ReceivedAt = Today });
        Db.InsertIncome(new Income { Source = "Side Gig", Net = 300m, ReceivedAt = Today.AddDays(-3) });
        Db.InsertReceipt(new Receipt { Store = "Corner Market", Total = 12.5m, PurchasedAt = Today,
            Items = [new ReceiptItem { Name = "Whole Milk", LineTotal = 4.5m }, new ReceiptItem { Name = "Bread", LineTotal = 8m }] });
        Db.InsertReceipt(new Receipt { Store = "Hardware Barn", Total = 40m, PurchasedAt = Today });

        Income? opened = null;
        // The search text is trimmed and matched regardless of case, so only one income produces a
        // tile.
        var incomes = new IncomeViewModel(Db, i => opened = i) { SearchText = "  ACME " };
        var tile = Assert.Single(incomes.Tiles);
        // The expected text uses :C, so it follows the current culture's currency format.
        Assert.Equal($"1 record(s) · {2000m:C} net total", incomes.Summary);
        incomes.OpenCommand.Execute(tile);
        Assert.Equal("Acme Corp", opened!.Source);

        var back = false;
        // NetText includes a currency sign and a thousands separator; DateText holds text that is
        // not a date.
        var detail = new IncomeDetailViewModel(opened, Db, () => back = true) { NetText = "$2,150.00", DateText = "not a date" };
        detail.SaveCommand.Execute(null);
        var saved = Db.GetIncomes().Single(i => i.Source == "Acme Corp");
        Assert.Equal((2150m, Today), (saved.Net, saved.ReceivedAt));   // an unreadable date keeps the old one
        // Saving also registers the income's source as an entity.
        Assert.Contains(Db.GetEntities(), e => e.Name == "Acme Corp");
        // Delete removes this income and calls the back callback; the other income remains.
        detail.DeleteCommand.Execute(null);
        Assert.True(back);
        Assert.Single(Db.GetIncomes());

        // The search matches an item name as well as the store, so the receipt holding Whole Milk
        // is found.
        var receipts = new ReceiptsViewModel(Db, _ => { }) { SearchText = "milk" };
        Assert.Equal("Corner Market", Assert.Single(receipts.Tiles).Title);
        Assert.Equal($"1 receipt(s) · {12.5m:C} total", receipts.Summary);
    }

    [Fact]
    public void A_tag_picked_in_the_detail_is_saved_under_its_path()
    {
        var food = Db.EnsureDef("Tags", "Food", null);
        var groceries = Db.EnsureDef("Tags", "Groceries", food);
        var income = new Income { Source = "Acme Corp", Net = 100m };
        Db.InsertIncome(income);

        var detail = new IncomeDetailViewModel(income, Db, () => { });
        // The popup is opened before searching, as the view does. The text groc then matches one
        // node, displayed with its parent path.
        detail.TagPicker.IsPopupOpen = true;
        detail.TagPicker.SearchText = "groc";
        var node = Assert.Single(detail.TagPicker.Filtered);
        Assert.Equal("Food › Groceries", node.Display);
        detail.TagPicker.ApplyCommand.Execute(node);
        detail.TagPicker.ApplyCommand.Execute(node);   // a tag already applied is not added twice
        detail.SaveCommand.Execute(null);

        // Only the leaf tag id is stored and the Tags text is the leaf name; the full path is
        // rebuilt when the income is reopened.
        Assert.Equal([groceries], Db.GetDocTagIds("Income", income.Id));
        Assert.Equal("Groceries", Db.GetIncomes().Single().Tags);
        var reopened = new IncomeDetailViewModel(Db.GetIncomes().Single(), Db, () => { });
        Assert.Equal("Food › Groceries", Assert.Single(reopened.TagPicker.Applied).Path);
    }

    [Fact]
    public void Statements_filter_by_institution_and_count_the_unrecognised_ones()
    {
        Db.InsertStatement(new Statement { Institution = "First Bank", ClosingBalance = 900m, RawText = "" });
        Db.InsertStatement(new Statement { Institution = "Unknown institution", Kind = StatementKinds.Card, RawText = "" });

        var statements = new StatementsViewModel(Db, _ => { });
        // The institution choices begin with an All entry, followed by each distinct institution.
        Assert.Equal(["All institutions", "First Bank", "Unknown institution"], statements.Institutions);
        // A statement whose institution is "Unknown institution" counts as still needing one.
        Assert.Equal("2 statement(s) from 2 institution(s) · 1 still need an institution — open one to set it", statements.Summary);

        statements.KindFilter = StatementKinds.Card;
        // Filtering to card statements leaves only the unknown-institution statement, and it is
        // flagged for review.
        Assert.True(Assert.Single(statements.Tiles).NeedsReview);
        statements.KindFilter = "All";
        statements.SelectedInstitution = "First Bank";
        Assert.Equal(900m, Assert.Single(statements.Tiles).Amount);
        statements.View.Layout = DocLayout.Details;
        Assert.True(new StatementsViewModel(Db, _ => { }).View.IsDetails);   // the pane's layout is remembered
    }
}
