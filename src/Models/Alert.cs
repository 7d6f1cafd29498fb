using System;

namespace CynoVo.Models
{
    /// <summary>
    /// The named alerts the ledger can raise. The kind is the key rules and alerts are
    /// stored under, so the set is closed — adding one means adding it here.
    /// </summary>
    public static class AlertKinds
    {
        /// <summary>
        /// These strings are the stored keys; changing one leaves existing rules and alerts under
        /// the old text.
        /// </summary>
        public const string LowBalance = "low.balance";
        public const string CategoryOverspend = "category.overspend";
        public const string BillDue = "bill.due";
        public const string UnusualTransaction = "unusual.transaction";
        public const string SubscriptionPriceRise = "subscription.price";
        public const string SubscriptionRenewal = "subscription.renewal";
        public const string CashShortfall = "cash.shortfall";

        /// <summary>Every kind, in the order the settings page shows them.</summary>
        public static readonly string[] All =
        {
            LowBalance,
            CategoryOverspend,
            BillDue,
            UnusualTransaction,
            SubscriptionPriceRise,
            SubscriptionRenewal,
            CashShortfall,
        };

        /// <summary>
        /// An unknown kind is shown as its own key text.
        /// </summary>
        public static string Label(string kind) => kind switch
        {
            LowBalance => "Low balance",
            CategoryOverspend => "Overspending a category",
            BillDue => "A bill is due",
            UnusualTransaction => "An unusual transaction",
            SubscriptionPriceRise => "A subscription went up",
            SubscriptionRenewal => "A subscription is renewing",
            CashShortfall => "Running short",
            _ => kind,
        };

        /// <summary>
        /// What the threshold <i>means</i> for a kind — a balance, a share, a day count
        /// or a multiplier. One number cannot serve them all, so the unit travels with it.
        /// </summary>
        public static string ThresholdLabel(string kind) => kind switch
        {
            LowBalance => "Warn below",
            CategoryOverspend => "Warn at this much of the budget",
            BillDue => "Days of notice",
            UnusualTransaction => "Times the usual charge",
            SubscriptionPriceRise => "Ignore rises under",
            SubscriptionRenewal => "Days of notice",
            CashShortfall => "Look this many days ahead",
            _ => "Threshold",
        };

        /// <summary>
        /// Whether a kind's threshold is a dollar amount.
        /// </summary>
        public static bool ThresholdIsMoney(string kind) =>
            kind == LowBalance || kind == SubscriptionPriceRise;

        /// <summary>The threshold a kind uses before anyone has set one.</summary>
        public static decimal DefaultThreshold(string kind) => kind switch
        {
            LowBalance => 100m,
            CategoryOverspend => 0.9m,
            BillDue => 5m,
            UnusualTransaction => 3m,
            SubscriptionPriceRise => 1m,
            SubscriptionRenewal => 3m,
            CashShortfall => 45m,
            _ => 0m,
        };
    }

    /// <summary>
    /// How one alert kind behaves for a scope — whether it is switched on, and its threshold.
    /// </summary>
    public class AlertRule
    {
        public long Id { get; set; }
        public string Scope { get; set; } = "Personal";
        /// <summary>
        /// One of the AlertKinds keys; both labels below come from it.
        /// </summary>
        public string Kind { get; set; } = "";
        /// <summary>
        /// On by default for a new rule.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        /// <summary>
        /// Its unit depends on Kind: dollars for low balance and price rises, a share of the budget
        /// for overspend (0.9 warns at 90%), a day count for due bills, renewals and the shortfall
        /// look-ahead, and a multiple of the usual charge for unusual transactions.
        /// </summary>
        public decimal Threshold { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string Label => AlertKinds.Label(Kind);
        public string ThresholdLabel => AlertKinds.ThresholdLabel(Kind);
    }

    /// <summary>
    /// One alert the ledger has raised, with the reading that tripped it and what the
    /// user has done about it.
    /// </summary>
    public class Alert
    {
        public long Id { get; set; }
        public string Scope { get; set; } = "Personal";
        /// <summary>
        /// With AlertKey, tells which condition this alert stands for.
        /// </summary>
        public string Kind { get; set; } = "";

        /// <summary>
        /// Which instance of the kind this is — an account, a category, a bill, a
        /// subscription — so a second overspend in another category is a second
        /// alert and not an update to the first.
        /// </summary>
        public string AlertKey { get; set; } = "";
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public AlertSeverity Severity { get; set; }

        /// <summary>The reading that tripped it.</summary>
        public decimal? Amount { get; set; }

        /// <summary>Where the card leads to.</summary>
        public string Route { get; set; } = "";

        /// <summary>When the condition stopped being the case.</summary>
        public DateTime? ResolvedAt { get; set; }

        /// <summary>
        /// The date the alert is about, where the kind has one — a bill's due day.
        /// Null where there is no date, such as an account's balance or a budget.
        /// </summary>
        public DateTime? DueOn { get; set; }

        /// <summary>
        /// When it was <b>read</b>.
        /// </summary>
        public DateTime? ReadAt { get; set; }

        /// <summary>
        /// When it was set aside. A dismissed alert stops being <i>open</i>.
        /// </summary>
        public DateTime? DismissedAt { get; set; }

        /// <summary>
        /// ReadAt plays no part in IsOpen: a read alert stays open until it is resolved or
        /// dismissed.
        /// </summary>
        public DateTime RaisedAt { get; set; } = DateTime.Now;

        /// <summary>Still to be dealt with — not resolved, not dismissed.</summary>
        public bool IsOpen => DismissedAt is null && ResolvedAt is null;

        /// <summary>Not yet looked at.</summary>
        public bool IsUnread => ReadAt is null;
    }
}
