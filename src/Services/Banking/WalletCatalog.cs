using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CynoVo.Services.Banking;

/// <summary>
/// A person's own account outside the wallet — PayPal, Venmo, Cash App, Apple Cash, Zelle.
///
/// These are the ones where the banking APIs fail a user for no fault of theirs. Cash App is
/// reached through Plaid once a connection already exists; the moment one is being created fresh
/// it no longer appears, and Square's own Open Banking API, which existed to fix exactly that,
/// has been deprecated and requires production approval. Zelle has no export and no balance — the
/// transfers are lines on the underlying bank. Apple Cash is Apple's rail, not a product with an
/// official API.
///
/// So each one offers whichever route actually works, and says plainly when there is nothing to
/// connect at all.
/// </summary>
public static class WalletCatalog
{
    /// <summary>
    /// Order matters: description detection returns the first wallet whose marker matches, and
    /// export detection keeps the earlier wallet on a tied hit count.
    /// </summary>
    public static readonly IReadOnlyList<Wallet> All =
    [
        new Wallet("PayPal", "💳", WalletAccess.BankLink,
            "Activity ▸ Statements ▸ Download ▸ CSV",
            "Links through Plaid like a bank. A PayPal balance and a PayPal-branded card are separate accounts there, so check both are ticked when you choose what to import.")
        {
            // Entries are compared against header cells that are trimmed, unquoted, lowercased and
            // single-spaced, so each must be written in that form to ever match.
            ExportHeaders     = ["gross", "fee", "net", "from email address", "transaction id"],
            DescriptionMarkers = ["paypal", "pp*", "payp"],
        },

        new Wallet("Venmo", "💸", WalletAccess.BankLink,
            "Settings ▸ Statement ▸ Download CSV",
            "Links through Plaid. Venmo's own export is worth having as well: it keeps the note attached to each payment, which the bank feed does not carry.")
        {
            ExportHeaders     = ["amount (total)", "amount (tip)", "funding source", "destination"],
            DescriptionMarkers = ["venmo"],
        },

        new Wallet("Cash App", "💵", WalletAccess.BankLink,
            "Activity ▸ ⋯ ▸ Export CSV",
            "Links through Plaid, as Cash App. Stock and bitcoin activity is not spending — it belongs in Assets, and is imported from the export rather than the link.")
        {
            ExportHeaders     = ["net amount", "asset type", "asset price", "asset amount"],
            DescriptionMarkers = ["cash app", "cashapp", "sq *cash", "square cash"],
        },

        new Wallet("Zelle", "⚡", WalletAccess.ThroughYourBank,
            "It has no export — the transfers are on your bank statement",
            "There is nothing to connect. Zelle moves money straight between two banks; it holds no balance and issues no statement. Every Zelle payment is already a line on the account it came out of, so linking that bank captures all of it.")
        {
            // Not detected from an export: a Zelle file is just one of the banks' own, and the
            // money is spent from that account, so it is filed under the bank it is paid from.
        },

        new Wallet("Apple Cash", "🍎", WalletAccess.ThroughYourBank,
            "Wallet ▸ Apple Cash ▸ Transaction History ▸ Export",
            "Spending shows up on the card behind Apple Cash, so a linked card already has it. The export is only worth importing if you keep a balance in Apple Cash itself."),

        new Wallet("Chime", "🏦", WalletAccess.BankLink,
            "Settings ▸ Documents ▸ Monthly statements",
            "A bank rather than a wallet, and it links like one."),
    ];

    /// <summary>
    /// The name is trimmed and compared case-insensitively, so " venmo" finds Venmo; null gives
    /// null.
    /// </summary>
    public static Wallet? Find(string? name) =>
        name == null ? null
                     : All.FirstOrDefault(w => w.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The ones that can be connected, which is what Add wallet offers.</summary>
    public static IEnumerable<Wallet> Linkable => All.Where(w => w.CanLink);

    /// <summary>
    /// Recognises a wallet from an export file's header row.
    ///
    /// This is what makes the import forgiving: someone who ticked the wrong account at the bank
    /// will not notice, but the file itself cannot be mistaken for anything else. A PayPal CSV
    /// contains a gross, a fee and a net — nothing a bank statement would ever print.
    /// </summary>
    public static Wallet? DetectExport(IEnumerable<string> headerCells)
    {
        // A cell like "\"Amount  (Total)\"" becomes "amount (total)". Null or blank cells are
        // dropped, and a repeated header collapses to one entry, so it cannot count twice.
        var cells = headerCells
            .Select(c => Regex.Replace((c ?? "").Trim().Trim('"').ToLowerInvariant(), @"\s+", " "))
            .Where(c => c.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty or all-blank header row matches nothing.
        if (cells.Count == 0) return null;

        Wallet? best = null;
        var bestHits = 0;
        foreach (var w in All)
        {
            // Wallets without export headers, such as Zelle, Apple Cash and Chime, are never
            // detected from a file.
            if (w.ExportHeaders.Length == 0) continue;
            // A header row of Date, Gross, Fee, Net gives PayPal three hits.
            var hits = w.ExportHeaders.Count(cells.Contains);
            // Two matches, not one: "net" alone appears in almost every export on earth.
            if (hits >= 2 && hits > bestHits) { best = w; bestHits = hits; }
        }
        // Null when no wallet reaches two hits.
        return best;
    }

    /// <summary>
    /// Recognises a wallet from a transaction description, for the settlements that are already on
    /// a bank account.
    /// </summary>
    /// <remarks>
    /// A PayPal charge that reached a merchant lands on the *card's* statement, not PayPal's —
    /// so no wallet ever gets checked for it, and the spend sits under "Bank cards" with the
    /// wallet nowhere in it. "Where I actually bought something from PayPal" is then impossible
    /// to answer from the money side, only from receipts.
    ///
    /// These are *settlements* of wallets the person might also import. The money still belongs on
    /// the card; only the *attribution* changes — which wallet it was paid from.
    /// </remarks>
    public static Wallet? DetectInDescription(string? description)
    {
        // Null, empty or whitespace-only descriptions match no wallet.
        if (string.IsNullOrWhiteSpace(description)) return null;
        var d = description.ToLowerInvariant();
        // Markers are plain substrings of the lowercased text, so "payp" also matches anything
        // containing "paypal", and the first wallet in catalog order wins.
        return All.FirstOrDefault(w => w.DescriptionMarkers.Any(d.Contains));
    }
}
