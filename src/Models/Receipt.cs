/*
 * Holds what was read from a receipt (store, date, totals and payment) together with its line
 * items, and builds the payment text a view shows.
 */
using System;
using System.Collections.Generic;

namespace CynoVo.Models
{
    /// <summary>
    /// The parsed result of a receipt photo/PDF, with its line items.
    /// </summary>
    public class Receipt
    {
        public long Id { get; set; }
        public string Store { get; set; } = "Unknown store";
        public DateTime PurchasedAt { get; set; } = DateTime.Now;
        public decimal? Subtotal { get; set; }
        public decimal? Tax { get; set; }
        public decimal Total { get; set; }

        /// <summary>
        /// No default here, unlike most strings in this class, so it can be null; PaymentDisplay
        /// treats null and blank alike.
        /// </summary>
        public string PaymentMethod { get; set; }
        public string CardLast4 { get; set; }

        public string ImagePath { get; set; }
        public string RawText { get; set; }
        public string Scope { get; set; } = "Personal";

        /// <summary>The ledger card this receipt was paid from.</summary>
        public long? CardId { get; set; }
        public string Category { get; set; } = "";
        public string Tags { get; set; } = "";
        public string CustomFields { get; set; } = "";
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public List<ReceiptItem> Items { get; set; } = new List<ReceiptItem>();

        /// <summary>
        /// A dash when no method is recorded; otherwise the method, with the masked last four only
        /// when present. For example, Visa with 1234 gives "Visa •••• 1234", and Visa alone gives
        /// "Visa".
        /// </summary>
        public string PaymentDisplay =>
            string.IsNullOrWhiteSpace(PaymentMethod)
                ? "—"
                : PaymentMethod + (string.IsNullOrWhiteSpace(CardLast4) ? "" : " •••• " + CardLast4);
    }

    public class ReceiptItem
    {
        public long Id { get; set; }
        /// <summary>
        /// Joins the item back to its Receipt's Id.
        /// </summary>
        public long ReceiptId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Starts at one, so an item read without a count is taken as a single unit.
        /// </summary>
        public decimal Quantity { get; set; } = 1m;
        public decimal? UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
        public string Category { get; set; } = "Other";
        public string Scope { get; set; } = "";
        public long? ParentItemId { get; set; }
        public long? CustomCategoryId { get; set; }
    }
}
