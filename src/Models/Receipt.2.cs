namespace CynoVo.Models;

/// <summary>
/// Whispers-app.md §3.8 — a purchased-item receipt. <see cref="Scope"/> keeps shopping that belongs to
/// the family out of a personal session, like every other thing this app stores.
/// </summary>
public class Receipt
{
    /// <summary>
    /// Zero until the row is first saved.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// The placeholder name shown when no store could be read.
    /// </summary>
    public string Store { get; set; } = "Unknown store";
    public DateTime PurchasedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Null when the receipt printed no subtotal; Total is required and never null.
    /// </summary>
    public decimal? Subtotal { get; set; }
    public decimal? Tax { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Defaults to personal, like the other stored models.
    /// </summary>
    public string Scope { get; set; } = ScopeNames.Personal;
    public string Category { get; set; } = "";
    public string? PaymentMethod { get; set; }
    /// <summary>
    /// Shown only when PaymentMethod is also set, as the " •••• " suffix.
    /// </summary>
    public string? CardLast4 { get; set; }
    /// <summary>The user's own tags, e.g. "#trip #deleteable" — displayed, filterable, never parsed.</summary>
    public string Tags { get; set; } = "";
    /// <summary>
    /// Null when the receipt was entered without an image.
    /// </summary>
    public string? ImagePath { get; set; }
    public string? RawText { get; set; }
    /// <summary>
    /// Stored as a single string; nothing in this class reads its contents.
    /// </summary>
    public string CustomFields { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Never null on a new receipt; the lines belong to this receipt through ReceiptItem.ReceiptId.
    /// </summary>
    public List<ReceiptItem> Items { get; set; } = new();

    // Presentation.
    public string PaymentDisplay => string.IsNullOrWhiteSpace(PaymentMethod)
        ? "—"
        : PaymentMethod + (string.IsNullOrWhiteSpace(CardLast4) ? "" : " •••• " + CardLast4);

    /// <summary>What the Cards page records the charge against (Whispers-app.md §3.5) — set where the
    /// receipt sits on a Card page as one of its charges.</summary>
    public long? CardId { get; set; }
}

/// <summary>A line within a <see cref="Receipt"/>: a product or service item.</summary>
public class ReceiptItem
{
    /// <summary>
    /// Zero until the row is first saved.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// The owning receipt's Id.
    /// </summary>
    public long ReceiptId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to one for lines that print no quantity.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    /// <summary>
    /// Null when only the line total was printed; LineTotal is what holds the amount.
    /// </summary>
    public decimal? UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public string Category { get; set; } = "Other";
    /// <summary>
    /// Empty by default, unlike Receipt, which defaults to personal.
    /// </summary>
    public string Scope { get; set; } = "";
    /// <summary>Whispers-app.md §14.2 — a bundle's lines name the row they belong to; every line read
    /// off the printed receipt stands alone and leaves this empty.</summary>
    public long? ParentItemId { get; set; }
    /// <summary>Whispers-app.md §3.21 — when this line has been put into a custom section, the section it
    /// is in; empty leaves the line where its receipt kept it. What the custom category is called is read
    /// off the category page it names.</summary>
    public long? CustomCategoryId { get; set; }
}
