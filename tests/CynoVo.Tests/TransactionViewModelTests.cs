/*
 * Drives three view models against a real database, seeding receipts, incomes and CSV ledger rows
 * directly through Db. Each test then checks both the view model's state and what Db reads back.
 * xUnit builds a new class instance per test, so each test starts from a freshly initialised
 * temporary database, which Dispose deletes afterwards. Matching is exercised directly through
 * TransactionMatcher.Run and also through the settings view model's run command.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.Services.Export;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The transactions list, the statement export with its templates and the matching settings, through a real Db.</summary>
public class TransactionViewModelTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    private static readonly DateTime Today = DateTime.Today;
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Ledger rows carry their sign, so a negative amount is money out. The merchant text fills
    /// both Description and Merchant, and every row is dated today.
    /// </summary>
    private long Entry(decimal amount, string merchant, MoneyKind kind, string category = "Fuel") =>
        Db.InsertLedgerEntry(new LedgerEntry { Amount = amount, PostedAt = Today, Description = merchant, Merchant = merchant,
            Kind = kind, SourceKind = LedgerSource.Csv, Category = category });

    [Fact]
    public void The_list_filters_moves_a_row_to_business_and_deletes_every_document_behind_a_row()
    {
        Db.InsertReceipt(new Receipt { Store = "Shell Oil #123", Total = 40m, PurchasedAt = Today.AddHours(14.5) });
        Entry(-40m, "SHELL OIL", MoneyKind.Expense);
        // The receipt and the −40 SHELL OIL row on the same day are proposed as a pair. Confirming
        // that link lets the two documents show as one coupled row in the list.
        TransactionMatcher.Run(Db);
        Db.DecideLink(Db.GetLinks("proposed").Single().Id, "confirmed");
        Db.InsertReceipt(new Receipt { Store = "Cafe Luna", Total = 12m, PurchasedAt = Today.AddDays(-2) });
        Db.InsertIncome(new Income { Source = "Acme Corp", Net = 2000m, ReceivedAt = Today.AddDays(-1) });

        var vm = new TransactionsViewModel(Db, "Personal", _ => { }, _ => { });
        // The three Personal rows are the coupled Shell pair, the Cafe Luna receipt and the Acme
        // income.
        Assert.Equal(3, vm.Rows.Count);
        vm.TypeFilter = "Income";
        Assert.Equal("Acme Corp", Assert.Single(vm.Rows).Title);
        vm.TypeFilter = "All";
        vm.SearchText = "luna";
        // The lowercase search "luna" finds the receipt stored as "Cafe Luna".
        Assert.Single(vm.Rows).IsSelected = true;

        vm.BulkSetScopeCommand.Execute("Business");
        // Moving the selected row to Business takes it out of this Personal list, so nothing
        // matches "luna" any more. The new scope is written to the receipt and also remembered for
        // the merchant.
        Assert.True(vm.IsEmpty);
        Assert.Equal("Business", Db.GetReceipts().Single(r => r.Store == "Cafe Luna").Scope);
        Assert.Equal("Business", Db.GetMerchantScope("Cafe Luna"));

        vm.SearchText = "shell";
        var coupled = Assert.Single(vm.Rows);
        vm.OpenDetailCommand.Execute(coupled);
        // The coupled row's detail lists both documents behind it: the receipt and the ledger
        // entry.
        Assert.Equal(2, vm.Detail!.Documents.Count);
        coupled.IsSelected = true;
        vm.BulkDeleteCommand.Execute(null);

        // Deleting the coupled row closes the open detail and removes both documents, leaving only
        // the unrelated Cafe Luna receipt.
        Assert.False(vm.HasDetail);
        Assert.Empty(Db.GetLedgerEntries());
        Assert.Equal("Cafe Luna", Assert.Single(Db.GetReceipts()).Store);
    }

    [Fact]
    public void A_template_keeps_the_recipe_and_the_export_rebuilds_it_from_the_records()
    {
        Entry(2000m, "ACME PAYROLL", MoneyKind.Income, "Salary");
        Entry(-40m, "SHELL OIL", MoneyKind.Expense);
        var vm = new ExportStatementViewModel(Db) { Notes = "For the bank", TemplateName = "Monthly books" };
        vm.AddManualRowCommand.Execute(null);
        vm.ManualRows[0].Label = "Cash tips";
        vm.ManualRows[0].AmountText = "$50";
        vm.SaveTemplateCommand.Execute(null);
        Assert.Equal(["Monthly books"], vm.TemplateNames);

        // The purpose and manual rows are changed before loading to show that the template, not
        // the live form, restores them. PersonalReview comes back because the purpose was never
        // set before saving.
        vm.Purpose = StatementPurposes.NetWorth;
        vm.ManualRows.Clear();
        vm.LoadTemplateCommand.Execute(null);
        Assert.Equal((StatementPurposes.PersonalReview, "For the bank"), (vm.Purpose, vm.Notes));

        // The CSV goes to a unique temp file, which the finally block deletes even when an
        // assertion fails.
        vm.SaveTo = Path.Combine(Path.GetTempPath(), $"cynovo-statement-{Guid.NewGuid():N}.csv");
        try
        {
            vm.ExportCommand.Execute("Csv");
            Assert.StartsWith("Written: " + vm.SaveTo, vm.Status);
            var csv = File.ReadAllText(vm.SaveTo);
            Assert.Contains("\"Cash tips\"", csv);
            // The net is 2000 income − 40 expense + the $50 manual row = 2010, so the manual row
            // was rebuilt from the template. The expected amount is formatted with the current
            // culture.
            Assert.Contains($",\"Net for the period\",,{2010m:0.00}", csv);
        }
        finally { File.Delete(vm.SaveTo); }
    }

    [Fact]
    public async Task An_entity_ruled_out_stays_out_of_the_run_and_a_search_keeps_the_rule()
    {
        Db.EnsureEntity("Shell Oil", "Merchant");
        Db.EnsureEntity("Cafe Luna", "Merchant");
        var shell = Db.InsertReceipt(new Receipt { Store = "Shell Oil", Total = 40m, PurchasedAt = Today.AddHours(9) });
        Entry(-40m, "SHELL OIL", MoneyKind.Expense);
        Db.InsertReceipt(new Receipt { Store = "Cafe Luna", Total = 12m, PurchasedAt = Today.AddHours(10) });
        Entry(-12m, "CAFE LUNA", MoneyKind.Expense);

        var vm = new MatchingSettingsViewModel(Db);
        vm.Entities.Single(e => e.Name == "Cafe Luna").Rule = "Never";
        vm.EntitySearch = "shell";
        vm.MinimumScorePercent = 60;
        // The Never rule is stored at once, with no separate save, and narrowing the list to
        // "shell" afterwards leaves the exclusion in place.
        Assert.Equal(["Cafe Luna"], MatchingSettings.Load(Db).ExcludedEntities);

        await vm.RunNowCommand.ExecuteAsync(null);
        // Both receipts have a same-day ledger row for the same amount, but only the Shell pair is
        // proposed because Cafe Luna is excluded. The receipt becomes the link's left side.
        Assert.StartsWith("Found 1 new pair(s) to check.", vm.Status);
        var link = Assert.Single(Db.GetLinks("proposed"));
        Assert.Equal(("Receipt", shell), (link.LeftKind, link.LeftId));
    }
}
