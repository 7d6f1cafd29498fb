using System.Text.RegularExpressions;

namespace CynoVo.Services.Banking;

/// <summary>
/// Turns a guess into a name — and knows how to ask for each statement, because a
/// person faced with PayPal's twelve report types and a person who can click
/// "Download CSV" will not cost you the same amount of help.
/// </summary>
public static class WalletCatalog
{
    // The detection fields are the columns each service writes in its export,
    // which is what makes them worth recognising.
    public static readonly IReadOnlyList<Wallet> All = new[]
    {
        new Wallet(
            "PayPal", "💳", WalletAccess.BankLink,
            "Activity ▸ Statements ▸ Download ▸ CSV",
            "Links through Plaid like a bank. A PayPal balance and a PayPal-branded card are separate accounts there, so check both are ticked when you choose what to import.")
        {
            // Header names are stored lower-case with single spaces, matching how DetectExport
            // normalises the cells it is given.
            ExportHeaders = new[] { "gross", "fee", "net", "from email address", "transaction id" },
            DescriptionMarkers = new[] { "paypal", "pp*", "payp" },
        },
        new Wallet(
            "Venmo", "💸", WalletAccess.BankLink,
            "Settings ▸ Statement ▸ Download CSV",
            "Links through Plaid. Venmo's own export is worth having as well: it keeps the note attached to each payment, which the bank feed does not carry.")
        {
            ExportHeaders = new[] { "amount (total)", "amount (tip)", "funding source", "destination" },
            DescriptionMarkers = new[] { "venmo" },
        },
        new Wallet(
            "Cash App", "💵", WalletAccess.BankLink,
            "Activity ▸ ⋯ ▸ Export CSV",
            "Links through Plaid, as Cash App. Stock and bitcoin activity is not spending — it belongs in Assets, and is imported from the export rather than the link.")
        {
            ExportHeaders = new[] { "net amount", "asset type", "asset price", "asset amount" },
            DescriptionMarkers = new[] { "cash app", "cashapp", "sq *cash", "square cash" },
        },
        new Wallet(
            "Zelle", "⚡", WalletAccess.ThroughYourBank,
            "It has no export — the transfers are on your bank statement",
            "There is nothing to connect. Zelle moves money straight between two banks; it holds no balance and issues no statement. Every Zelle payment is already a line on the account it came out of, so linking that bank captures all of it."),
        new Wallet(
            "Apple Cash", "🍎", WalletAccess.ThroughYourBank,
            "Wallet ▸ Apple Cash ▸ Transaction History ▸ Export",
            "Spending shows up on the card behind Apple Cash, so a linked card already has it. The export is only worth importing if you keep a balance in Apple Cash itself."),
        new Wallet(
            "Chime", "🏦", WalletAccess.BankLink,
            "Settings ▸ Documents ▸ Monthly statements",
            "A bank rather than a wallet, and it links like one."),
    };

    /// <summary>
    /// Matches the trimmed name case-insensitively; null or an unknown name gives null.
    /// </summary>
    public static Wallet? Find(string? name)
        => name is null ? null :
           All.FirstOrDefault(w => w.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only wallets whose CanLink is true; the rest are reached through the bank they draw on.
    /// </summary>
    public static IEnumerable<Wallet> Linkable =>
        All.Where(w => w.CanLink);

    /// <summary>
    /// Which wallet wrote this export? A file should turn up as the statement it
    /// is, rather than being asked about.
    /// </summary>
    public static Wallet? DetectExport(IEnumerable<string> headerCells)
    {
        // Cells are trimmed, unquoted, lower-cased and have runs of whitespace collapsed, so "
        // \"Gross\" " and "gross" count as the same column. Null cells become empty and are
        // dropped.
        var wanted = headerCells
            .Select(c => Regex.Replace((c ?? "").Trim().Trim('"').ToLowerInvariant(), @"\s+", " "))
            .Where(c => c.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty or all-blank header row names no wallet.
        if (wanted.Count == 0) return null;

        Wallet? best = null;
        var bestHits = 0;
        foreach (var w in All)
        {
            // Wallets with no export headers, such as Zelle, can never be detected from a file.
            if (w.ExportHeaders.Length == 0) continue;
            var hits = w.ExportHeaders.Count(wanted.Contains);
            // At least two matching columns are needed, so one shared name like "fee" is not
            // enough. A tie keeps the earlier wallet in All, because later ones must strictly beat
            // it.
            if (hits >= 2 && hits > bestHits) { best = w; bestHits = hits; }
        }
        return best;
    }

    /// <summary>
    /// Finds the wallet whose marker appears in a transaction description.
    /// </summary>
    public static Wallet? DetectInDescription(string? description)
    {
        // Null, empty or whitespace descriptions match nothing.
        if (string.IsNullOrWhiteSpace(description)) return null;
        var d = description.ToLowerInvariant();
        // The first wallet in All order with any marker contained in the description wins, so the
        // order of All settles overlaps.
        return All.FirstOrDefault(w => w.DescriptionMarkers.Any(d.Contains));
    }
}
