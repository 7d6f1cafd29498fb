using System.Text.RegularExpressions;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Learns from documents the person has checked, and applies that to the next scan. Three
/// things are learned, each in its own table: the header signature a vendor's documents print
/// (vendor aliases), how each item on a vendor's receipts was categorised (learned items), and
/// the vendor's tax rate (vendor profiles).
/// </summary>
public sealed class RecognitionTrainer
{
    /// <summary>Header signatures share the alias table with plain name aliases.</summary>
    private const string SignaturePrefix = "hdr::";

    private readonly Db _db;

    public RecognitionTrainer(Db db) => _db = db;

    /// <summary>What training on a set of receipts came to.</summary>
    public sealed record ReceiptTraining(int Docs, IReadOnlyList<string> Vendors, int ItemPatterns, int Aliases);

    /// <summary>
    /// Puts what was learned onto a freshly parsed receipt: the vendor its header is known as,
    /// the category and scope each known item was given, and the vendor's usual tax when the
    /// receipt printed none.
    /// </summary>
    public void Apply(Receipt receipt)
    {
        try
        {
            var vendor = Signature(receipt.RawText) is { Length: > 0 } print ? _db.GetVendorByAlias(SignaturePrefix + print) : null;
            if (!string.IsNullOrWhiteSpace(vendor)) receipt.Store = vendor;

            foreach (var item in receipt.Items)
            {
                if (_db.LookupLearnedItem(receipt.Store, Normalize(item.Name)) is not { } learned) continue;
                if (learned.Category is { Length: > 0 } category) item.Category = category;
                if (learned.CustomCategoryId is { } custom) item.CustomCategoryId = custom;
                if (learned.Scope is { Length: > 0 } scope) item.Scope = scope;
            }

            if (receipt.Tax is null && receipt.Subtotal is { } sub && _db.GetVendorProfile(receipt.Store) is { TaxRate: { } rate })
                receipt.Tax = Math.Round(sub * (decimal)rate, 2);
        }
        catch
        {
            // A scan is filed as read when nothing can be learned from.
        }
    }

    /// <summary>Learns from receipts whose store is known: its signature, its items and its tax rate.</summary>
    public ReceiptTraining TrainReceipts(IEnumerable<Receipt> receipts)
    {
        int docs = 0, items = 0, aliases = 0;
        var vendors = new List<string>();
        foreach (var receipt in receipts)
        {
            var vendor = (receipt.Store ?? "").Trim();
            if (vendor.Length == 0 || vendor == "Unknown store") continue;
            docs++;
            if (!vendors.Contains(vendor, StringComparer.OrdinalIgnoreCase)) vendors.Add(vendor);

            if (Signature(receipt.RawText) is { Length: > 0 } print)
            {
                _db.UpsertVendorAlias(SignaturePrefix + print, vendor);
                aliases++;
            }

            foreach (var item in receipt.Items.Where(i => i.Name.Trim().Length > 0))
            {
                _db.LearnItem(vendor, Normalize(item.Name), item.Category, item.CustomCategoryId, item.Scope);
                items++;
            }

            double? rate = receipt.Tax is { } tax && receipt.Subtotal is { } sub && sub > 0 ? (double)(tax / sub) : null;
            _db.TrainVendorProfile(vendor, rate);
        }
        return new ReceiptTraining(docs, vendors, items, aliases);
    }

    /// <summary>Learns the header signature of each income document whose payer is known; returns how many.</summary>
    public int TrainIncomes(IEnumerable<Income> incomes)
    {
        var docs = 0;
        foreach (var income in incomes)
        {
            var source = (income.Source ?? "").Trim();
            if (source.Length == 0 || source == "Unknown source") continue;
            if (Signature(income.RawText) is { Length: > 0 } print) _db.UpsertVendorAlias(SignaturePrefix + print, source);
            docs++;
        }
        return docs;
    }

    /// <summary>The header of a document as the institution detector reads one.</summary>
    private static string Signature(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? ""
            : InstitutionDetector.Fingerprint(text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList());

    /// <summary>"Org. Bananas  2LB" and "ORG BANANAS 2 LB" are one item.</summary>
    private static string Normalize(string? name)
        => Regex.Replace(Regex.Replace((name ?? "").ToUpperInvariant(), @"[^A-Z0-9 ]", " "), @"\s+", " ").Trim();
}
