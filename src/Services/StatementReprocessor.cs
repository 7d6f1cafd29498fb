using System.IO;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services.Import;

namespace CynoVo.Services;

/// <summary>
/// Reads filed statements again from the text they were filed with. A statement keeps its text,
/// so a change of category (or better reading rules) can be applied after the fact: a brokerage
/// statement's trades are read into Assets, and what a statement no longer feeds is withdrawn.
/// </summary>
public static class StatementReprocessor
{
    /// <summary>What applying the statements' categories came to.</summary>
    public sealed record ReprocessResult(int Statements, int TradesAdded, int TradesWithdrawn, string Message);

    /// <summary>
    /// Withdraws the trades each statement contributed, then reads them again from its stored
    /// text where its category feeds Assets.
    /// </summary>
    public static ReprocessResult ApplyAll(Db db, IEnumerable<Statement> statements)
    {
        int count = 0, added = 0, withdrawn = 0, unread = 0;
        foreach (var statement in statements)
        {
            count++;
            withdrawn += db.DeleteAssetTransactionsForStatement(statement.Id);
            statement.TradeCount = 0;

            if (statement.FeedsAssets)
            {
                var table = ReadStoredTable(statement);
                var map = table is null ? new TradeMap() : TradeReader.DetectColumns(table);
                if (table is null || !map.IsUsable)
                {
                    unread++;
                }
                else
                {
                    foreach (var trade in TradeReader.Read(table, map, statement.Scope, StatementAccounts.DedupeKey(statement)).Trades)
                    {
                        var saved = db.SaveAssetTransaction(new AssetTransaction
                        {
                            Scope = statement.Scope,
                            AssetClass = trade.AssetClass,
                            Symbol = trade.Symbol,
                            Name = trade.Name,
                            Sector = AssetCatalog.SectorFor(trade.Symbol),
                            Action = trade.Action,
                            Quantity = trade.Quantity,
                            Price = trade.Price,
                            Fees = trade.Fees,
                            At = trade.At,
                            Notes = $"Read from {statement.Institution} ({statement.SourceFile})",
                            StatementId = statement.Id,
                            SourceRef = trade.SourceRef,
                        });
                        if (saved > 0) statement.TradeCount++;
                    }
                    added += statement.TradeCount;
                }
            }
            db.UpdateStatement(statement);
        }

        var message = $"{added} trade(s) read into Assets" + (withdrawn > 0 ? $", {withdrawn} withdrawn" : "") + "."
            + (unread > 0 ? $" {unread} statement(s) had no trade table in their text." : "");
        return new ReprocessResult(count, added, withdrawn, message);
    }

    /// <summary>
    /// The table a statement's stored text reads as, or null when it has none: the text of a table
    /// (a delimited file's own, or one stored by <see cref="Flatten"/>) as that table, any other
    /// text the way a PDF's text is read. The statement's source file says which it was; a source
    /// without one is a table when every line holds a tab.
    /// </summary>
    public static TableData? ReadStoredTable(Statement statement)
    {
        var text = statement.RawText;
        if (string.IsNullOrWhiteSpace(text)) return null;
        var lines = text.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        var source = statement.SourceFile ?? "";
        if (TableSources.Contains(Path.GetExtension(source).ToLowerInvariant()) || source == "Google Sheet"
            || lines.Count >= 2 && lines.All(l => l.Contains('\t')))
            return new TableData { Rows = DelimitedTable.Parse(text).Rows, Format = "Stored table", Text = text };
        return PdfText.ReadText(text, "Stored text", "");
    }

    /// <summary>The sources whose stored text is a table's: delimited files and workbooks.</summary>
    private static readonly string[] TableSources = { ".csv", ".tsv", ".txt", ".xlsx", ".xlsm", ".xls" };

    /// <summary>
    /// A table as text, one row a line with tabs between cells, at most <paramref name="maxChars"/>
    /// long, so it can be stored with the statement and read back by <see cref="ReadStoredTable"/>.
    /// </summary>
    public static string Flatten(TableData table, int maxChars)
    {
        var text = string.Join("\n", table.Rows.Select(r => string.Join("\t", r.Select(c => c.Replace('\t', ' ').Replace('\n', ' ').Trim()))));
        return text.Length <= maxChars ? text : text[..maxChars];
    }
}
