/*
 * Tests document handling end to end against a temporary database: institution and kind detection
 * with learned corrections, receipt and income training, moving a record between the receipt,
 * income and statement divisions, fetching a shared sheet through ConnectionCenter, OCR of a drawn
 * image, and statement export in four formats. Each test gets its own TempDb and temp folder,
 * created with the instance and removed in Dispose, so tests never see each other's rows or files.
 * The Collection attribute puts these tests in xUnit's ConnectionCenter collection, so they never
 * run in parallel with other tests in it while the sheet test has a Db attached to
 * ConnectionCenter.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.Services.Export;
using CynoVo.Services.Import;
using CynoVo.Services.Security;
using SkiaSharp;
using Xunit;

namespace CynoVo.Tests;

/// <summary>Recognition and its training, moving documents between divisions, a shared sheet, OCR and statement export.</summary>
[Collection("ConnectionCenter")]
public class DocumentTests : IDisposable
{
    private readonly TempDb _t = new();
    /// <summary>
    /// This unique temp folder holds the OCR image and the exported statements, and Dispose deletes
    /// it recursively with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cynovo-docs-").FullName;
    private Db Db => _t.Db;

    public void Dispose()
    {
        _t.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// This pay stub text is shared by several tests. As written it parses as an income with net
    /// 1,820.00. With "Net Pay" renamed to "TOTAL" it parses as a receipt with that total.
    /// </summary>
    private const string PayStub = "ACME WIDGETS INC\nEarnings Statement\nPay Date: 06/14/2024\nGross Pay 2,000.00\nFederal Income Tax 180.00\nNet Pay 1,820.00";

    [Fact]
    public void Institution_and_document_type_are_detected_and_learned_from_a_correction()
    {
        // A catalogued institution is recognised from its letterhead at 0.95 confidence, along
        // with a suggested document kind.
        var chase = InstitutionDetector.Detect("JPMorgan Chase Bank, N.A.\nP O Box 182051\nBeginning balance 100.00", Db);
        Assert.Equal(("Chase", "Bank statement", 0.95), (chase.Name, chase.SuggestedKind, chase.Confidence));
        // When a hint is given, the hint names the institution even when it is padded with spaces
        // and in lower case, whatever the text says.
        Assert.Equal("Fidelity", InstitutionDetector.Detect("anything", Db, hint: " fidelity ").Name);

        // An issuer the catalog lacks is only guessed from its letterhead, until it is confirmed.
        const string letter = "MAPLE RIDGE CREDIT UNION\nMember statement\nPage 1 of 2";
        var guess = InstitutionDetector.Detect(letter, Db);
        Assert.Equal("Maple Ridge Credit Union", guess.Name);
        Assert.True(guess.Confidence < 0.6);
        // Learning maps this letterhead to the confirmed name. Afterwards the same letterhead,
        // even with extra lines appended, gives that name at 0.97 confidence.
        InstitutionDetector.Learn(Db, letter, "Maple Ridge CU");
        Assert.Equal(("Maple Ridge CU", 0.97), (InstitutionDetector.Detect(letter + "\nNew month", Db).Name, InstitutionDetector.Detect(letter, Db).Confidence));

        var classifier = new DocumentClassifier(Db);
        Assert.Equal(DocumentClassifier.PayStub, classifier.Classify(PayStub));
        Assert.Equal(DocumentClassifier.Receipt, classifier.Classify("CORNER MARKET\nSUBTOTAL 10.00\nTOTAL 10.80\nCHANGE DUE 0.00"));
        // Once every kind has been seen, a correction tips a document the keywords leave even.
        foreach (var kind in new[] { DocumentClassifier.Receipt, DocumentClassifier.PayStub, DocumentClassifier.BankStatement, DocumentClassifier.Brokerage, DocumentClassifier.Crypto })
            classifier.Learn("earlier documents", kind);
        const string odd = "Greenleaf quarterly letter: sale of shares";
        // Before any correction is learned for this text, the classifier is expected to return
        // Receipt for it.
        Assert.Equal(DocumentClassifier.Receipt, classifier.Classify(odd));
        classifier.Learn(odd, DocumentClassifier.Brokerage);
        Assert.Equal(DocumentClassifier.Brokerage, classifier.Classify(odd));
    }

    [Fact]
    public void Trained_receipts_teach_the_vendor_and_item_categories_to_the_next_scan()
    {
        // The scanned store line has a zero in place of an O, so it differs from the name
        // confirmed on the next line; training records the pair as a store alias.
        var checkedOne = ReceiptParser.Parse("C0RNER MKT #12\nMain Street\nAPPLES 3.00\nSUBTOTAL 3.00\nTAX 0.24\nTOTAL 3.24");
        checkedOne.Store = "Corner Market";
        checkedOne.Items[0].Category = "Produce";
        var trainer = new RecognitionTrainer(Db);
        // The empty Receipt contributes nothing, so the stats count one document, one item pattern
        // (APPLES as Produce) and one alias.
        var stats = trainer.TrainReceipts(new[] { checkedOne, new Receipt() });
        Assert.Equal((1, 1, 1), (stats.Docs, stats.ItemPatterns, stats.Aliases));
        // TrainIncomes returns the number of incomes it learned from, here the single pay stub.
        Assert.Equal(1, trainer.TrainIncomes(new[] { PayStubParser.Parse(PayStub, "Pay stub") }));

        var next = ReceiptParser.Parse("C0RNER MKT #12\nMain Street\nAPPLES 4.50\nSUBTOTAL 4.50\nTOTAL 4.86");
        // Apply fills the new scan from what was trained: the alias gives the store and the item
        // pattern gives APPLES its category. The scan has no TAX line, yet it is expected to carry
        // 0.36, the gap between total 4.86 and subtotal 4.50.
        trainer.Apply(next);
        Assert.Equal(("Corner Market", "Produce", 0.36m), (next.Store, next.Items[0].Category, next.Tax!.Value));
    }

    [Fact]
    public void A_document_moves_between_receipts_income_and_statements()
    {
        // Renaming the net line makes the pay stub read as a receipt totalling 1,820.00, so it can
        // be filed and then moved.
        var receipt = ReceiptParser.Parse(PayStub.Replace("Net Pay", "TOTAL"));
        Db.InsertReceipt(receipt);
        // EnsureDef returns the id of a field definition named Month. The value set under it must
        // follow the document through each move.
        var month = Db.EnsureDef("FieldDefs", "Month", null);
        Db.SetDocFields("Receipt", receipt.Id, new Dictionary<long, string> { [month] = "June" });

        // After ReceiptToIncome the receipt list is empty and one income exists, with the receipt
        // total as its net. The result reports the new id and how many item lines were discarded.
        var toIncome = DocumentDivision.ReceiptToIncome(Db, receipt);
        Assert.Equal(1, toIncome.DiscardedItems);   // "Gross Pay" read as a bought line
        Assert.Empty(Db.GetReceipts());
        var income = Assert.Single(Db.GetIncomes());
        Assert.Equal((toIncome.NewId, 1820m), (income.Id, income.Net));
        Assert.Equal("June", Db.GetDocFields("Income", income.Id)[month]);

        // The raw text is replaced with a bank statement's text before the move, so the statement
        // read from it gets an institution, last four digits, closing balance and period start.
        income.RawText = "Wells Fargo Bank\nAccount ending in 9876\nStatement period 05/01/2024 - 05/31/2024\nEnding balance $2,345.67";
        Db.UpdateIncome(income);
        var toStatement = DocumentDivision.Move(Db, DocumentDivision.Income, income.Id, DocumentDivision.Statement);
        var statement = Assert.Single(Db.GetStatements());
        Assert.Equal(("Wells Fargo", "9876", 2345.67m, new DateTime(2024, 5, 1)),
            (statement.Institution, statement.AccountLast4, statement.ClosingBalance!.Value, statement.PeriodStart!.Value));
        Assert.Equal(toStatement.NewId, statement.Id);

        // The test expects another move of the same income id out of the Income division to throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => DocumentDivision.Move(Db, DocumentDivision.Income, income.Id, DocumentDivision.Receipt));
    }

    [Fact]
    public async Task A_shared_google_sheet_is_fetched_from_the_stand_in()
    {
        // The host's URL is stored under GoogleSheets.HostSetting and the Db is attached to
        // ConnectionCenter before any fetch. The test expects FetchAsync to return the table this
        // host serves, and await using stops the host at the end.
        await using var host = await StubHost.StartAsync();
        Db.SetSetting(GoogleSheets.HostSetting, host.Url);
        ConnectionCenter.Attach(Db);

        const string link = "https://docs.google.com/spreadsheets/d/1CynoVoBudgetSheetShared0000000000000000/edit#gid=0";
        Assert.True(GoogleSheets.LooksLikeSheetUrl(link));
        // A link counts as a sheet URL only on the spreadsheet host; the same path on another host
        // does not.
        Assert.False(GoogleSheets.LooksLikeSheetUrl("https://example.com/spreadsheets/d/1CynoVoBudgetSheetShared"));
        var table = await GoogleSheets.FetchAsync(link);
        // The fetched table goes through the same column detection and row reading as a file
        // import, giving one credit and two debits.
        var rows = StatementReader.Read(table, StatementReader.DetectColumns(table)).Rows;
        Assert.Equal(new[] { 2500m, -84.20m, -41.75m }, rows.Select(r => r.Amount));

        // A sheet id that the host does not share is expected to fail with
        // InvalidOperationException instead of returning an empty table.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            GoogleSheets.FetchAsync("https://docs.google.com/spreadsheets/d/1NotSharedWithAnyone000000/edit"));

        // Imported from the Import page, the sheet's statement carries the period of its rows.
        var import = new CynoVo.ViewModels.ImportViewModel(Db, () => { }) { SheetUrl = link };
        // Fetching the sheet builds a preview; confirming it files the preview as a single
        // statement.
        await import.ImportSheetCommand.ExecuteAsync(null);
        await import.ConfirmImportCommand.ExecuteAsync(null);
        // The filed period runs from the earliest to the latest row date, and the statement date
        // equals the period end.
        var filed = Db.GetStatements().Single();
        Assert.Equal((new DateTime(2024, 3, 1), new DateTime(2024, 3, 5), new DateTime(2024, 3, 5)),
            (filed.PeriodStart, filed.PeriodEnd, filed.StatementDate));
        // The attached Db is cleared so that later tests in the collection do not reach this
        // test's database after it is disposed.
        ConnectionCenter.Attach(null!);
    }

    [Fact]
    public async Task A_photographed_receipt_is_read_by_ocr()
    {
        var path = Path.Combine(_dir, "receipt.png");
        // Draws three lines of black text on a white 900 by 300 canvas and saves it as a PNG. This
        // gives OCR a receipt image with a store, one item and a total.
        using (var surface = SKSurface.Create(new SKImageInfo(900, 300)))
        {
            surface.Canvas.Clear(SKColors.White);
            using var paint = new SKPaint { Color = SKColors.Black, TextSize = 44, IsAntialias = true };
            surface.Canvas.DrawText("CORNER MARKET", 40, 80, paint);
            surface.Canvas.DrawText("MILK 3.49", 40, 160, paint);
            surface.Canvas.DrawText("TOTAL 3.49", 40, 240, paint);
            using var png = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(path, png.ToArray());
        }

        var ocr = new OcrService();
        // EnsureReadyAsync is awaited before Extract is called. The recognised text then goes
        // through the same ReceiptParser used for typed receipts.
        await ocr.EnsureReadyAsync();
        var scan = ocr.Extract(path, 12);
        var receipt = ReceiptParser.Parse(scan.Text);
        // The TOTAL line is not counted as an item, so MILK is the only item.
        Assert.Equal(("CORNER MARKET", 3.49m, "MILK"), (receipt.Store, receipt.Total, Assert.Single(receipt.Items).Name));
    }

    [Fact]
    public void A_statement_exports_to_pdf_csv_html_and_xlsx_and_reads_back()
    {
        // The income section has sign 1 and the debt section sign -1, so the bottom line is 6,000
        // - (1,250.50 + 8,000) = -3,250.50.
        var doc = new StatementDocument("Loan application", StatementPurposes.LoanApplication, "Personal", "Jan 1, 2024 – Mar 31, 2024",
            new DateTime(2024, 4, 2, 9, 30, 0),
            new[]
            {
                new StatementSection("Income", new[] { new StatementLine("ACME Payroll", 6000m, "3 deposits over the period") }, 1),
                new StatementSection("Credit & loans", new[] { new StatementLine("Visa (card)", 1250.5m), new StatementLine("Car loan", 8000m) }, -1),
            },
            StatementPurposes.BottomLineLabel(true, true), "Figures as entered.");
        Assert.Equal(-3250.5m, doc.BottomLine);

        string Out(string ext) => Path.Combine(_dir, "statement." + ext);
        StatementPdf.Write(doc, Out("pdf"));
        StatementWriters.WriteCsv(doc, Out("csv"));
        StatementWriters.WriteHtml(doc, Out("html"));
        StatementXlsx.Write(doc, Out("xlsx"));

        // The PDF has a real text layer, so plain extraction finds the section subtotal label and
        // a line name.
        Assert.True(PdfText.HasTextLayer(Out("pdf")));
        var pdf = PdfText.Extract(Out("pdf"));
        Assert.Contains("Subtotal - Credit & loans", pdf);
        Assert.Contains("Car loan", pdf);
        var scanned = new OcrService().Extract(Out("pdf"), 1);   // a PDF with no text layer would be rendered and read so
        Assert.Contains("Car loan", scanned.Text);
        Assert.Null(scanned.TruncationNote);

        foreach (var ext in new[] { "csv", "html", "xlsx" })
        {
            // TableExtractor reads each of the three formats. Cells are trimmed before matching,
            // and the extracted text is appended so labels outside the table still match.
            var table = TableExtractor.Read(Out(ext));
            var cells = table.Rows.SelectMany(r => r).Select(c => c.Trim()).ToList();
            var all = string.Join("\n", cells) + table.Text;   // a page of HTML tables is read as its best table and its text
            Assert.Contains("ACME Payroll", all);
            Assert.Contains("Bottom line", all);
            // 1,250.50 + 8,000 = 9,250.50. Each cell is parsed as money, so the check does not
            // depend on the file's currency formatting.
            Assert.Contains(cells, c => StatementReader.ParseMoney(c) == 9250.5m);   // the debts subtotal
        }
    }
}
