namespace CynoVo.Services
{
    /// <summary>
    /// The activity kinds recorded on a trade, and how each one reads. Only a Buy or a Sell is a real
    /// purchase or sale. A Split or a Receive still records a lot (so shares are counted), but it is a
    /// corporate event — no money changes hands.
    /// </summary>
    public static class TradeActions
    {
        public const string Buy = "Buy";
        public const string Sell = "Sell";
        public const string Split = "Split";
        public const string Receive = "Receive";

        /// <summary>An empty or unknown action is not a sale, so it reads as a purchase.</summary>
        public static bool IsSale(string action) => Named(action, Sell);

        public static bool IsSplit(string action) => Named(action, Split);

        public static bool IsReceipt(string action) => Named(action, Receive);

        /// <summary>True for the kinds of trade that move cash or tax — a Split or a Receipt does neither.</summary>
        public static bool MovesMoney(string action) => !IsSplit(action) && !IsReceipt(action);

        /// <summary>
        /// The line for one trade — "Bought 20 VAS" or "Split: 10 VTI in".
        /// <paramref name="quantity"/> is signed (negative when shares left the account), so a split needs
        /// no separate magnitude.
        /// </summary>
        public static string Title(string action, decimal quantity, string symbol)
        {
            if (IsSplit(action))
                return $"Split: {System.Math.Abs(quantity):0.####} {symbol} {(quantity < 0 ? "out" : "in")}";

            if (IsReceipt(action))
                return $"Received {quantity:0.####} {symbol}";

            // Any action other than a sale, including an empty one, reads as "Bought".
            return $"{(IsSale(action) ? "Sold" : "Bought")} {quantity:0.####} {symbol}";
        }

        /// <summary>
        /// Null counts as empty, and surrounding spaces and letter case are ignored, so " sell " is
        /// a Sell.
        /// </summary>
        private static bool Named(string action, string name) =>
            string.Equals((action ?? "").Trim(), name, System.StringComparison.OrdinalIgnoreCase);
    }
}
