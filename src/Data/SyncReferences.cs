using CynoVo.Models.Sync;

namespace CynoVo.Data;

/// <summary>
/// The columns of the synced tables that hold another row's local id, which sync sends as that
/// row's Uuid under <see cref="RefKey"/>, and the columns that hold a file's name.
/// </summary>
public static class SyncReferences
{
    /// <summary>A reference whose table is named by a kind column beside the id (a document's kind).</summary>
    public sealed record PolyRef(string KindColumn, string IdColumn);

    /// <summary>Per table: column to the table it refers to.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Simple =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["Accounts"] = new Dictionary<string, string> { ["CardId"] = "Cards" },
            ["Tags"] = new Dictionary<string, string> { ["ParentId"] = "Tags" },
            ["FieldDefs"] = new Dictionary<string, string> { ["ParentId"] = "FieldDefs" },
            ["ItemCategories"] = new Dictionary<string, string> { ["ParentId"] = "ItemCategories" },
            ["Receipts"] = new Dictionary<string, string> { ["CardId"] = "Cards" },
            ["Items"] = new Dictionary<string, string>
            {
                ["ReceiptId"] = "Receipts", ["ParentItemId"] = "Items", ["CustomCategoryId"] = "ItemCategories",
            },
            ["AssetTransactions"] = new Dictionary<string, string> { ["StatementId"] = "Statements" },
            ["LedgerEntries"] = new Dictionary<string, string> { ["AccountId"] = "Accounts" },
            ["GoalCheckpoints"] = new Dictionary<string, string> { ["GoalId"] = "Goals" },
            ["FundLocations"] = new Dictionary<string, string> { ["GoalId"] = "Goals" },
            ["GoalContributions"] = new Dictionary<string, string> { ["GoalId"] = "Goals" },
            ["Bills"] = new Dictionary<string, string> { ["AccountId"] = "Accounts" },
            ["BalanceSnapshots"] = new Dictionary<string, string> { ["AccountId"] = "Accounts" },
        };

    /// <summary>Per table: the references whose target depends on a kind column.</summary>
    public static readonly IReadOnlyDictionary<string, PolyRef[]> Polymorphic =
        new Dictionary<string, PolyRef[]>(StringComparer.Ordinal)
        {
            ["DocumentLinks"] = [new("LeftKind", "LeftId"), new("RightKind", "RightId")],
            ["DocVerifications"] = [new("DocKind", "DocId")],
            ["LedgerEntries"] = [new("SourceKind", "SourceId")],
        };

    /// <summary>Per table: the columns holding a file's name.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> FileColumns =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Receipts"] = ["ImagePath"],
            ["Incomes"] = ["ImagePath"],
            ["Statements"] = ["ImagePath"],
        };

    /// <summary>The order rows are applied in: a parent before the rows that refer to it.</summary>
    public static readonly string[] ApplyOrder = SyncSchema.TransportedTables;

    /// <summary>The order local changes are sent in, the same, so the other side can resolve each reference.</summary>
    public static readonly string[] PushOrder = ApplyOrder;

    /// <summary>The payload key a reference column travels under.</summary>
    public static string RefKey(string column) => "Ref:" + column;

    /// <summary>The table a document kind (or a ledger row's source kind) names, or null for a kind with no table.</summary>
    public static string? TargetOfKind(string? kind) => kind?.ToLowerInvariant() switch
    {
        "receipt" => "Receipts",
        "income" => "Incomes",
        "statement" => "Statements",
        _ => null,
    };
}
