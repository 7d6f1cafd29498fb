/*
 * Drives ImportViewModel the way the Scan page does: files are added, a preview is reviewed and
 * adjusted, and confirmation files the document and records a job with its status. Statements and
 * trades wait in a preview until ConfirmImportCommand runs, while a receipt text is filed as soon
 * as it is added. Each test gets a fresh TempDb and folder, and _saved counts calls to the save
 * callback given to the view model.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The Scan page's jobs, driven through ImportViewModel the way its view does.</summary>
public class ImportViewModelTests : IDisposable
{
    private readonly TempDb _t = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("cynovo-scan-").FullName;
    /// <summary>
    /// The tests check that this counter is positive after imports, and that it is exactly 1 after
    /// the online order.
    /// </summary>
    private int _saved;
    private Db Db => _t.Db;

    public void Dispose()
    {
        _t.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Every view model is built here, so its save callback always increments the counter.
    /// </summary>
    private ImportViewModel Vm() => new(Db, () => _saved++);

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task Csv_statement_is_reviewed_and_confirmed_into_the_ledger_once()
    {
        // The account is inserted first so its id appears among the account choices.
        var everyday = new Account { Name = "Everyday", Institution = "Chase", Kind = AccountKind.Checking, Scope = "Personal" };
        Db.InsertAccount(everyday);
        var path = Write("chase.csv",
            "Posting Date,Description,Debit,Credit\n" +
            "03/01/2024,CORNER GROCERY,84.20,\n" +
            "03/02/2024,PAYROLL ACME,,2500.00\n" +
            "03/03/2024,REFUND BOOKSHOP,12.00,\n" +
            "03/04/2024,COFFEE,4.50,\n");
        var vm = Vm();

        // Adding a statement file does not file it; it opens a preview of the file's rows.
        await vm.AddFilesAsync(new[] { path });
        Assert.True(vm.HasPreview);
        Assert.False(vm.IsTradePreview);
        Assert.Equal(4, vm.PreviewRows.Count);

        // Picking this account makes every imported row belong to it.
        vm.SelectedAccount = vm.AccountChoices.Single(c => c.Id == everyday.Id);
        // The refund's debit of 12 is stored as +12, with kind Income and "user" as the kind's
        // source.
        vm.ToggleRowDivisionCommand.Execute(vm.PreviewRows[2]);   // the refund is money in
        // Leaving the coffee row out keeps three of the four rows selected.
        vm.PreviewRows[3].Include = false;
        Assert.Contains("3 of 4 selected", vm.PreviewSummary);
        await vm.ConfirmImportCommand.ExecuteAsync(null);

        var job = Assert.Single(vm.Jobs);
        Assert.Equal(("✅", "Imported 3", "Statement"), (job.Icon, job.Status, job.FiledKind));
        Assert.False(vm.HasPreview);
        var rows = Db.GetLedgerEntriesForStatement(job.FiledId).OrderBy(e => e.PostedAt).ToList();
        Assert.Equal(new[] { -84.20m, 2500m, 12m }, rows.Select(e => e.Amount));
        Assert.All(rows, e => Assert.Equal(everyday.Id, e.AccountId));
        Assert.Equal((MoneyKind.Income, "user"), (rows[2].Kind, rows[2].KindSource));
        // The statement counts the three ledger entries filed from it.
        Assert.Equal(3, Db.GetStatements().Single().LedgerCount);

        // The same file again adds only the row left out before.
        await vm.AddFilesAsync(new[] { path });
        await vm.ConfirmImportCommand.ExecuteAsync(null);
        // The job detail reports the three rows skipped as already present, and the ledger reaches
        // four entries.
        Assert.Equal("Imported 1", vm.Jobs.Last().Status);
        Assert.Contains("3 were already in the ledger", vm.Jobs.Last().Detail);
        Assert.Equal(4, Db.GetLedgerEntries().Count);
        Assert.True(_saved > 0);
    }

    [Fact]
    public async Task A_csv_statement_and_a_workbook_with_a_title_row_read_again_as_they_were_imported()
    {
        // A single signed Amount column with a running balance.
        var csv = Write("chase-march.csv", "Date,Description,Amount,Balance\n03/01/2024,CORNER GROCERY,-84.20,916.80\n"
            + "03/02/2024,PAYROLL ACME CORP,2500.00,3416.80\n03/03/2024,COFFEE,-4.50,3412.30\n");
        var xlsx = Path.Combine(_dir, "april.xlsx");
        using (var zip = System.IO.Compression.ZipFile.Open(xlsx, System.IO.Compression.ZipArchiveMode.Create))
        {
            void Part(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(xml);
            }
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            // Each cell is written as an inline string, so this workbook needs no shared strings
            // part.
            string Row(params string[] cells) => "<row>" + string.Concat(cells.Select(c => $"<c t=\"inlineStr\"><is><t>{c}</t></is></c>")) + "</row>";
            Part("xl/workbook.xml", $"<workbook {ns}><sheets><sheet name=\"Activity\" sheetId=\"1\"/></sheets></workbook>");
            // The first row is a title giving the statement period, above the real header row.
            Part("xl/worksheets/sheet1.xml", $"<worksheet {ns}><sheetData>" + Row("Statement period: 04/01/2024 - 04/30/2024")
                + Row("Date", "Description", "Debit", "Credit") + Row("04/02/2024", "TRANSFER IN", "", "500.00")
                + Row("04/03/2024", "ACE HARDWARE", "63.10", "") + "</sheetData></worksheet>");
        }
        var vm = Vm();
        foreach (var (path, amounts) in new[] { (csv, new[] { -84.20m, 2500m, -4.50m }), (xlsx, new[] { 500m, -63.10m }) })
        {
            await vm.AddFilesAsync(new[] { path });
            Assert.Equal(amounts, vm.PreviewRows.Select(r => r.SignedAmount));
            await vm.ConfirmImportCommand.ExecuteAsync(null);

            // ReviewStoredStatement rebuilds the preview from the statement filed for this file,
            // and the rows must return with the same signed amounts.
            Assert.True(vm.ReviewStoredStatement(Db.GetStatements().Single(s => s.SourceFile == Path.GetFileName(path))));
            Assert.Equal(amounts, vm.PreviewRows.Select(r => r.SignedAmount));
            await vm.ConfirmImportCommand.ExecuteAsync(null);
            // Confirming the rebuilt preview adds nothing, because every row is already in the
            // ledger.
            Assert.Contains("already in the ledger", vm.Jobs.Last().Detail);
        }
        // Three entries come from the CSV and two from the workbook, 3 + 2 = 5.
        Assert.Equal(5, Db.GetLedgerEntries().Count);
    }

    [Fact]
    public async Task Receipt_text_is_filed_as_a_receipt_and_can_be_moved()
    {
        var vm = Vm();
        // With this hint the text is filed as a receipt at once, with no preview to confirm.
        vm.HintDocType = "Receipt";
        await vm.AddFilesAsync(new[] { Write("till.txt",
            "CORNER MARKET\n04/12/2024 5:42 PM\nBANANAS 1.29\nBREAD 2.50\nSUBTOTAL 3.79\nTAX 0.30\nTOTAL 4.09\nTHANK YOU") });

        var job = Assert.Single(vm.Jobs);
        Assert.Equal(("✅", "Receipt"), (job.Icon, job.FiledKind));
        var receipt = Db.GetReceipts().Single();
        Assert.Equal(("CORNER MARKET", 4.09m, 2), (receipt.Store, receipt.Total, receipt.Items.Count));
        Assert.Contains(receipt.Store, vm.RecentDocs.Single());

        // Moving to Income through the job's move options updates the job's kind and removes the
        // receipt.
        vm.ChangeDivisionCommand.Execute(job.MoveOptions.Single(o => o.Kind == "Income"));
        Assert.Equal("Income", job.FiledKind);
        Assert.Empty(Db.GetReceipts());
    }

    [Fact]
    public async Task A_receipt_is_still_filed_as_a_receipt_once_a_receipt_and_a_pay_stub_are_learned()
    {
        var vm = Vm();
        await vm.AddFilesAsync(new[]
        {
            Write("till.txt", "CORNER MARKET\n04/12/2024\nBANANAS 1.29\nSUBTOTAL 1.29\nTOTAL 1.29\nTHANK YOU"),
            Write("stub.txt", "ACME WIDGETS INC\nPay Date: 06/14/2024\nGross Pay 2000.00\nNet Pay 1820.00"),
            Write("cafe.txt", "BLUE DOOR CAFE\nMAIN STREET\nOAT MILK LATTE 5.25\nALMOND CROISSANT 4.10\nSPARKLING WATER 2.00\n"
                + "BLUEBERRY MUFFIN 3.40\nSUBTOTAL 14.75\nTOTAL 15.93\nVISA CARD\nTHANK YOU COME AGAIN"),
        });
        // The café receipt comes after a receipt and a pay stub in the same batch and is still
        // expected to be filed as a receipt.
        Assert.Equal(new[] { "Receipt", "Income", "Receipt" }, vm.Jobs.Select(j => j.FiledKind));
    }

    [Fact]
    public async Task Trades_file_is_committed_to_assets_with_its_cash_to_the_ledger()
    {
        var vm = Vm();
        await vm.AddFilesAsync(new[] { Write("trades.csv",
            "Trade Date,Action,Symbol,Description,Quantity,Price,Commission,Amount\n" +
            "01/05/2024,Buy,AAPL,APPLE INC,10,185.00,1.00,-1851.00\n" +
            "02/01/2024,Sell,AAPL,APPLE INC,4,190.00,1.00,759.00\n" +
            "02/15/2024,Dividend,AAPL,APPLE INC,,,,9.60\n") });
        // A trades file opens a trade preview, and its dividend row produces cash rows.
        Assert.True(vm.IsTradePreview && vm.HasCashRows);

        // Flipping all signs twice leaves every row as it was, so the import uses the file's own
        // signs.
        vm.FlipAllCommand.Execute(null);
        vm.FlipAllCommand.Execute(null);
        await vm.ConfirmImportCommand.ExecuteAsync(null);

        // The two trades go to assets under Personal, and the dividend becomes the single ledger
        // entry.
        Assert.Equal("Imported 2 trade(s), 1 cash", vm.Jobs.Single().Status);
        Assert.Equal(new[] { "Buy", "Sell" }, Db.GetAssetTransactions("Personal").OrderBy(t => t.At).Select(t => t.Action));
        Assert.Equal(9.60m, Db.GetLedgerEntries().Single().Amount);
        // The filed statement records the two trades.
        Assert.Equal(2, Db.GetStatements().Single().TradeCount);
    }

    [Fact]
    public void Online_order_is_read_from_its_confirmation_and_saved_as_a_receipt()
    {
        var vm = Vm();
        var order = vm.OnlineOrder;
        // With no order text pasted, saving files nothing and does not call the save callback.
        order.SaveCommand.Execute(null);
        Assert.Empty(Db.GetReceipts());   // nothing pasted, nothing filed

        order.OrderText = "Order placed 05/20/2024\nUSB-C Cable 9.99\nDesk Lamp 24.00\nSubtotal 33.99\nTax 2.72\nOrder Total 36.71";
        // Setting the text parses it right away: the order total and two items, with the subtotal,
        // tax and total lines not counted as items.
        Assert.Equal((36.71m, 2), (order.Total, order.Items.Count));
        order.Store = "Gadget Shop";
        order.Scope = "Business";
        order.SaveCommand.Execute(null);

        var receipt = Db.GetReceipts().Single();
        // Store and scope come from what was set, and the purchase date comes from the "Order
        // placed" line.
        Assert.Equal(("Gadget Shop", 36.71m, "Business", new DateTime(2024, 5, 20), 2),
            (receipt.Store, receipt.Total, receipt.Scope, receipt.PurchasedAt.Date, receipt.Items.Count));
        // A successful save clears the pasted text, lists the receipt among recent documents, and
        // calls the save callback exactly once.
        Assert.Equal("", order.OrderText);
        Assert.Contains("Gadget Shop", vm.RecentDocs.Single());
        Assert.Equal(1, _saved);
    }
}
