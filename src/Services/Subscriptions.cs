namespace CynoVo.Services;

/// <summary>
/// One charge within a subscription's history — when it happened and what it cost.
/// </summary>
/// <param name="At">Date the charge was made.</param>
/// <param name="Amount">Amount charged.</param>
public sealed record SubscriptionCharge(DateTime At, decimal Amount);

/// <summary>
/// A forensic read of one recurring charge: the merchant or payee, the rhythm it charges on,
/// what it typically costs, and what it's settling on for the year.
/// </summary>
/// <param name="Merchant">The merchant as it appears on the statement, e.g. "Netflix".</param>
/// <param name="Cadence">How often it charges.</param>
/// <param name="TypicalAmount">The typical amount of one charge.</param>
/// <param name="AnnualCost">A year at the current rhythm and typical amount.</param>
/// <param name="FirstSeen">The earliest charge found for this merchant.</param>
/// <param name="LastSeen">The most recent charge.</param>
/// <param name="NextExpected">The next charge by cadence — null when the rhythm is irregular.</param>
/// <param name="ChargeCount">How many charges support it.</param>
/// <param name="Confidence">How like a recurring charge the pattern looks, 0–1.</param>
/// <param name="PriceIncrease">Amount by which the latest charge exceeds the typical one; 0 when flat.</param>
/// <param name="Charges">Every charge, oldest first — the history, most recent last.</param>
public sealed record Subscription(
    string Merchant,
    Cadence Cadence,
    decimal TypicalAmount,
    decimal AnnualCost,
    DateTime FirstSeen,
    DateTime LastSeen,
    DateTime? NextExpected,
    int ChargeCount,
    double Confidence,
    decimal PriceIncrease,
    IReadOnlyList<SubscriptionCharge> Charges)
{
    /// <summary>
    /// Any cadence not listed here reads "irregular".
    /// </summary>
    public string CadenceDisplay => Cadence switch
    {
        Cadence.Weekly => "weekly",
        Cadence.Fortnightly => "every 2 weeks",
        Cadence.Monthly => "monthly",
        Cadence.Quarterly => "quarterly",
        Cadence.Yearly => "yearly",
        _ => "irregular",
    };

    /// <summary>True when the price went up.</summary>
    public bool PriceWentUp => PriceIncrease > 0m;

    /// <summary>
    /// True when the expected next charge has been missed longer than the cadence plausibly
    /// allows — the familiar "I forgot to cancel" case.
    /// </summary>
    public bool LooksInactive
    {
        get
        {
            // Without an expected date the series never reads inactive.
            if (NextExpected is not { } due) return false;
            // Strictly greater, so the last grace day still counts as active. For a monthly charge
            // due 1 March at midnight, due plus 20 is 21 March, and it first reads inactive on 22
            // March.
            return DateTime.Today > due.AddDays(GraceDays);
        }
    }

    /// <summary>
    /// How many days past the expected date the series is allowed to run before it no longer
    /// reads as an active subscription. Weekly services are checked tightly; annual ones loosely.
    /// </summary>
    private int GraceDays => Cadence switch
    {
        Cadence.Weekly => 10,
        Cadence.Fortnightly => 16,
        Cadence.Monthly => 20,
        Cadence.Quarterly => 40,
        Cadence.Yearly => 60,
        _ => 45,
    };

    public string NextExpectedDisplay
    {
        get
        {
            if (NextExpected is null) return "unknown";
            // This is checked before the today and past-due cases so a long-missed series shows
            // its last charge rather than "any day now".
            if (LooksInactive) return $"nothing since {LastSeen:MMM d}";
            // Compares dates only, so a due time later today still reads "today".
            if (NextExpected.Value.Date == DateTime.Today) return "today";
            // Overdue but still within the grace days.
            if (NextExpected.Value < DateTime.Today) return "any day now";
            // Both sides are dates, so this is a whole-day count, e.g. due in five days gives "5
            // days".
            return $"{(NextExpected.Value.Date - DateTime.Today).Days} days";
        }
    }
}
