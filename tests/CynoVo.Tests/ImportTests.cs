/*
 * Reads statements, receipts, pay stubs and trade files that the tests write to a temporary
 * folder. The tests check column detection, the choice of amount signs, and how parsed documents
 * and trades reach the database. A table file goes through TableExtractor.Read, then a reader's
 * DetectColumns, then that reader's Read with the detected map; plain text goes straight to its
 * parser. Each test has its own TempDb and folder, and both are removed in Dispose.
 */
using System.IO.Compression;
using System.Text;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.Services.Import;
using Xunit;

namespace CynoVo.Tests;

/// <summary>Statements, receipts, pay stubs and trades read from the files the tests write.</summary>
public class ImportTests : IDisposable
{
    private readonly TempDb _t = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("cynovo-import-").FullName;
    private Db Db => _t.Db;

    public void Dispose()
    {
        _t.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Writes the text to a file in the test folder and returns its full path for the readers.
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Csv_statement_reads_into_signed_rows_and_finds_its_account()
    {
        // A title line sits above the real header, one description contains a comma inside quotes,
        // a credit has a quoted thousands separator, two rows are identical, and the last row's
        // date cannot be read.
        var path = Write("chase.csv",
            "Chase Total Checking,,,\n" +
            "Posting Date,Description,Debit,Credit\n" +
            "03/01/2024,\"CORNER GROCERY, MAIN ST\",84.20,\n" +
            "03/02/2024,PAYROLL ACME,,\"2,500.00\"\n" +
            "03/02/2024,COFFEE,4.50,\n" +
            "03/02/2024,COFFEE,4.50,\n" +
            "soon,BAD DATE,1.00,\n");

        var table = TableExtractor.Read(path);
        var map = StatementReader.DetectColumns(table);
        // Separate Debit and Credit headers select this convention, where a debit becomes a
        // negative amount and a credit a positive one.
        Assert.Equal(AmountConvention.DebitCreditColumns, map.Convention);

        var read = StatementReader.Read(table, map);
        Assert.Equal(new[] { -84.20m, 2500m, -4.50m, -4.50m }, read.Rows.Select(r => r.Amount));
        Assert.Equal("CORNER GROCERY, MAIN ST", read.Rows[0].Description);
        Assert.NotEqual(read.Rows[2].SourceRef, read.Rows[3].SourceRef);   // two coffees, both kept
        // Four rows are read and the single rejected row is the one with the unreadable date.
        Assert.Single(read.Rejected);

        // The statement's own text names the bank and the account; an account here ends in those digits.
        var statement = StatementParser.Parse("JPMorgan Chase Bank\nAccount number: XXXX XXXX 1234\nStatement period 03/01/2024 - 03/31/2024\n" +
                                              "Beginning balance $1,000.00\nEnding balance $3,407.10", Db, null, "Bank statement");
        // The masked account number yields its last four digits, and the beginning and ending
        // balances become the opening and closing balances.
        Assert.Equal(("Chase", "1234", 1000m, 3407.10m), (statement.Institution, statement.AccountLast4, statement.OpeningBalance!.Value, statement.ClosingBalance!.Value));
        Assert.Equal(new DateTime(2024, 3, 31), statement.PeriodEnd);

        // Last4 is stored with a dash, yet it is expected to match the statement's four digits.
        var mine = new Account { Id = 7, Name = "Everyday", Institution = "Chase", Kind = AccountKind.Checking, Last4 = "12-34" };
        Assert.Same(mine, StatementAccounts.Suggest(statement, new List<Account> { mine }).Match);
        // With no accounts to match, Suggest asks for preselection and offers a draft checking
        // account named from the institution and the last four digits.
        var none = StatementAccounts.Suggest(statement, new List<Account>());
        Assert.True(none.Preselect);
        Assert.Equal(("Chase ••1234", AccountKind.Checking), (none.Draft!.Name, none.Draft.Kind));
    }

    [Fact]
    public void Xlsx_statement_reads_shared_strings_dates_and_signed_amounts()
    {
        // Builds a minimal workbook by hand from four parts: the workbook naming one sheet, shared
        // strings, a style table and the sheet itself.
        var path = Path.Combine(_dir, "bank.xlsx");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            void Part(string name, string xml)
            {
                // Each part is written as UTF-8 without a byte order mark.
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write(xml);
            }
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            Part("xl/workbook.xml", $"<workbook {ns} xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Activity\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            // Cells with t="s" look up these strings by index. The header uses 0 to 2, row two
            // uses 4 for Rent and row three uses 3 for Refund.
            Part("xl/sharedStrings.xml", $"<sst {ns}><si><t>Date</t></si><si><t>Description</t></si><si><t>Amount</t></si><si><t>Refund</t></si><si><t>Rent</t></si></sst>");
            // Style index 1 selects the second xf, which has number format 14. The first column's
            // body cells carry s="1", and the test expects them to be read as dates.
            Part("xl/styles.xml", $"<styleSheet {ns}><cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/></cellXfs></styleSheet>");
            Part("xl/worksheets/sheet1.xml", $"<worksheet {ns}><sheetData>" +
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"C1\" t=\"s\"><v>2</v></c></row>" +
                "<row r=\"2\"><c r=\"A2\" s=\"1\"><v>45352</v></c><c r=\"B2\" t=\"s\"><v>4</v></c><c r=\"C2\"><v>-1200</v></c></row>" +
                "<row r=\"3\"><c r=\"A3\" s=\"1\"><v>45353</v></c><c r=\"B3\" t=\"s\"><v>3</v></c><c r=\"C3\"><v>19.99</v></c></row>" +
                "</sheetData></worksheet>");
        }

        var table = TableExtractor.Read(path);
        Assert.Equal("Excel", table.Format);
        var map = StatementReader.DetectColumns(table);
        // A single Amount column holding both negative and positive values selects the signed
        // convention, so every value keeps its sign.
        Assert.Equal(AmountConvention.SignedAmount, map.Convention);
        var rows = StatementReader.Read(table, map).Rows;
        Assert.Equal((new DateTime(2024, 3, 1), "Rent", -1200m), (rows[0].PostedAt, rows[0].Description, rows[0].Amount));
        Assert.Equal(19.99m, rows[1].Amount);
    }

    [Fact]
    public void Html_table_is_picked_over_layout_and_its_type_column_gives_the_signs()
    {
        // The first table holds only a menu cell. The second leaves its th and td tags unclosed
        // and uses the &amp; and &nbsp; entities.
        var path = Write("statement.html",
            "<html><body><table><tr><td>Menu</td></tr></table>" +
            "<table><tr><th>Date<th>Details<th>Type<th>Amount" +
            "<tr><td>2024-04-01<td>Salary &amp; bonus<td>CR<td>$3,000.00" +
            "<tr><td>2024-04-03<td>Power&nbsp;bill<td>DR<td>120.50</table></body></html>");

        var table = TableExtractor.Read(path);
        var map = StatementReader.DetectColumns(table);
        Assert.Equal(AmountConvention.TypeColumn, map.Convention);
        var rows = StatementReader.Read(table, map).Rows;
        // CR and DR in the Type column decide the sign, and the entities decode to an ampersand
        // and a plain space.
        Assert.Equal(new[] { ("Salary & bonus", 3000m), ("Power bill", -120.50m) }, rows.Select(r => (r.Description, r.Amount)));

        // One "Debit/Credit" indicator column is a type column, and a received payment is money in.
        table = TableExtractor.Read(Write("indicator.csv",
            "Date,Description,Amount,Debit/Credit\n2024-04-02,Invoice 12,250.00,Payment received\n2024-04-05,Rent,900.00,Debit\n"));
        map = StatementReader.DetectColumns(table);
        Assert.Equal(AmountConvention.TypeColumn, map.Convention);
        // "Payment received" counts as money in (250) and "Debit" as money out (-900).
        Assert.Equal(new[] { 250m, -900m }, StatementReader.Read(table, map).Rows.Select(r => r.Amount));
    }

    [Fact]
    public void Unsigned_amounts_are_guessed_and_flagged_and_a_binary_xls_is_refused()
    {
        var table = TableExtractor.Read(Write("card.csv", "Date,Description,Amount\n2024-05-01,Bookshop,12.00\n2024-05-02,Refund from bookshop,12.00\n"));
        var map = StatementReader.DetectColumns(table);
        // All amounts are positive and there is no type column, so the sign cannot be known for
        // sure.
        Assert.Equal(AmountConvention.Ambiguous, map.Convention);
        var rows = StatementReader.Read(table, map).Rows;
        // The plain purchase is guessed as money out and the one described as a refund as money
        // in, each with direction confidence under 0.6.
        Assert.Equal(new[] { -12m, 12m }, rows.Select(r => r.Amount));
        Assert.All(rows, r => Assert.True(r.DirectionConfidence < 0.6));

        var xls = Path.Combine(_dir, "old.xls");
        // These bytes are saved under an .xls name, and TableExtractor is expected to refuse the
        // file with InvalidDataException.
        File.WriteAllBytes(xls, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0, 1, 2, 3 });
        Assert.Throws<InvalidDataException>(() => TableExtractor.Read(xls));
    }

    [Fact]
    public void Statement_text_without_columns_is_read_by_pattern_taking_the_year_from_its_period()
    {
        // Each line holds a month and day, a description, the amount and a running balance, but no
        // year.
        const string body = "03/04 GROCERY OUTLET 45.10 954.90\n03/09 DIRECT DEPOSIT ACME 1,200.00 2,154.90\n";
        // The statement period line supplies the year for both rows.
        var dated = PdfText.ReadText("Statement period: 03/01/2024 to 03/31/2024\n" + body, "PDF", "text layer");
        var rows = StatementReader.Read(dated, StatementReader.DetectColumns(dated)).Rows;
        Assert.Equal(new[] { new DateTime(2024, 3, 4), new DateTime(2024, 3, 9) }, rows.Select(r => r.PostedAt));

        // Without a period line neither row can be dated: YearUnknown counts both rows, and
        // WhyNoRows says so.
        var undated = PdfText.ReadText(body, "Scan", "");
        Assert.Equal(2, undated.Scan!.YearUnknown);
        Assert.Contains("no year", undated.Scan.WhyNoRows());
    }

    [Fact]
    public void Receipt_text_is_parsed_into_store_items_and_totals()
    {
        // Covers an address block, a date with a time, a quantity line with a unit price, an item
        // code prefix, the totals, a card line and a closing line.
        var receipt = ReceiptParser.Parse(
            "CORNER MARKET\n123 Main St\nSpringfield, IL 62701\n04/12/2024 5:42 PM\n" +
            "BANANAS 1.29\n2 @ 3.49 ORGANIC MILK 6.98\n012345678 BREAD 2.50\n" +
            "SUBTOTAL 10.77\nTAX 0.86\nTOTAL 11.63\nVISA XXXX1234 11.63\nTHANK YOU");

        Assert.Equal(("CORNER MARKET", 10.77m, 0.86m, 11.63m), (receipt.Store, receipt.Subtotal!.Value, receipt.Tax!.Value, receipt.Total));
        // 5:42 PM becomes 17:42 on the purchase date.
        Assert.Equal(new DateTime(2024, 4, 12, 17, 42, 0), receipt.PurchasedAt);
        // The card line gives the payment method and the last four digits, and it is not taken as
        // an item.
        Assert.Equal(("Visa", "1234"), (receipt.PaymentMethod, receipt.CardLast4));
        // The leading number on the bread line is dropped. SUBTOTAL, TAX, TOTAL and THANK YOU are
        // not items.
        Assert.Equal(new[] { "BANANAS", "ORGANIC MILK", "BREAD" }, receipt.Items.Select(i => i.Name));
        // "2 @ 3.49" gives quantity 2 and unit price 3.49, with 6.98 as the line total.
        Assert.Equal((2m, 3.49m, 6.98m), (receipt.Items[1].Quantity, receipt.Items[1].UnitPrice!.Value, receipt.Items[1].LineTotal));
    }

    [Fact]
    public void Pay_stub_text_is_parsed_and_year_to_date_lines_are_left_alone()
    {
        var income = PayStubParser.Parse(
            "ACME WIDGETS INC\nEarnings Statement\nPay Date: 06/14/2024\n" +
            "YTD Gross Pay 24,000.00\nGross Pay 2,000.00\nFederal Income Tax 180.00\nSocial Security 124.00\n" +
            "Medicare 29.00\nState Tax 60.00\nNet Pay 1,607.00", "Pay stub");

        // The YTD Gross Pay line comes first, but the current period's 2,000 is taken as gross.
        Assert.Equal(("ACME WIDGETS INC", 2000m, 1607m), (income.Source, income.Gross!.Value, income.Net));
        // TaxTotal sums the four deductions, 180 + 124 + 29 + 60 = 393, which also equals gross
        // minus net.
        Assert.Equal(393m, income.TaxTotal);
        Assert.Equal(new DateTime(2024, 6, 14), income.ReceivedAt);
    }

    [Fact]
    public void Trades_are_read_with_cash_rows_and_imported_into_assets()
    {
        // A title line precedes the header. The rows are a buy and a sell with commission, a
        // dividend with only an amount, and a split with only a quantity.
        var path = Write("trades.csv",
            "Brokerage export\n" +
            "Trade Date,Action,Symbol,Description,Quantity,Price,Commission,Amount\n" +
            "01/05/2024,Buy,AAPL,APPLE INC,10,185.00,1.00,-1851.00\n" +
            "02/01/2024,Sell,AAPL,APPLE INC,4,190.00,1.00,759.00\n" +
            "02/15/2024,Dividend,AAPL,APPLE INC,,,,9.60\n" +
            "03/01/2024,Stock Split,NVDA,NVIDIA,30,,,\n");

        var table = TableExtractor.Read(path);
        var map = TradeReader.DetectColumns(table);
        Assert.True(map.IsUsable);
        var read = TradeReader.Read(table, map, "Personal");
        // The dividend is not a trade, and the Stock Split action is read as Split.
        Assert.Equal(new[] { ("AAPL", "Buy", 10m), ("AAPL", "Sell", 4m), ("NVDA", "Split", 30m) },
            read.Trades.Select(t => (t.Symbol, t.Action, t.Quantity)));
        // Gross value is quantity times price, 10 × 185 = 1,850. The 1.00 commission is kept apart
        // as fees, which together match the -1,851 amount.
        Assert.Equal(1850m, read.Trades[0].GrossValue);
        Assert.Equal(1m, read.Trades[0].Fees);
        // The dividend row comes back as cash instead.
        Assert.Equal(9.60m, Assert.Single(read.Cash).Amount);

        // The plain CSV importer skips the dividend and files the split as a $0 purchase.
        var result = BrokerageCsvImporter.Import(path, "Portfolio", Db);
        Assert.Equal((3, 1), (result.Imported, result.Skipped));
        // Transactions are ordered by time so the actions compare in file order.
        Assert.Equal(new[] { "Buy", "Sell", "Buy" }, Db.GetAssetTransactions("Portfolio").OrderBy(t => t.At).Select(t => t.Action));
    }

    [Fact]
    public void Reprocessing_a_brokerage_statement_reads_its_stored_trades_and_withdraws_them_when_it_is_not_one()
    {
        var table = TableExtractor.Read(Write("fid.csv", "Symbol,Action,Quantity,Price,Date\nVTI,Buy,3,250.00,2024-01-02\nBND,Buy,5,72.00,2024-01-02\n"));
        // Flatten stores the table as the statement's raw text, which reprocessing then reads the
        // trades from.
        var statement = new Statement { Institution = "Fidelity", Kind = StatementKinds.Brokerage, RawText = StatementReprocessor.Flatten(table, 5000) };
        Db.InsertStatement(statement);

        // Reprocessing the brokerage statement reads both trades and adds them under the Personal
        // portfolio.
        var result = StatementReprocessor.ApplyAll(Db, new[] { statement });
        Assert.Equal(2, result.TradesAdded);
        Assert.Equal(new[] { "BND", "VTI" }, Db.GetAssetTransactions("Personal").Select(t => t.Symbol).OrderBy(s => s));

        // With its category set to Bank, the statement is reprocessed as non-brokerage, and the
        // two trades it had added are withdrawn.
        statement.Category = StatementCategories.Bank;
        Assert.Equal(2, StatementReprocessor.ApplyAll(Db, new[] { statement }).TradesWithdrawn);
        Assert.Empty(Db.GetAssetTransactions("Personal"));
    }
}
