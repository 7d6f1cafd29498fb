namespace CynoVo.Services;

/// <summary>
/// One repeating payment, pulled out of a bank's transaction feed.
/// </summary>
/// <param name="TypicalAmount">What it usually costs. Usually steady, but see <see cref="PriceIncrease"/>.</param>
/// <param name="AnnualCost">
/// What it adds up to over a year at its current rate — the number that actually
/// gets someone's attention, because a subscription rarely feels expensive week by week.
/// </param>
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
    /// <summary>The plain-language name for the cadence.</summary>
    public string CadenceDisplay => Cadence switch
    {
        Cadence.Weekly => "weekly",
        Cadence.Fortnightly => "every 2 weeks",
        Cadence.Monthly => "monthly",
        Cadence.Quarterly => "quarterly",
        Cadence.Yearly => "yearly",
        _ => "irregular"
    };

    /// <summary>True when the later charges cost more than the earlier ones — the subscription has crept up.</summary>
    public bool PriceWentUp => PriceIncrease > 0;

    /// <summary>
    /// True when we'd expect another charge but haven't seen one, which usually means
    /// the subscription has been cancelled, let lapse, or moved to another account.
    /// </summary>
    public bool LooksInactive => NextExpected is { } expected && DateTime.Today > expected.AddDays(GraceDays);

    /// <summary>
    /// How late a charge can arrive and still count as "it's still there". Weekends
    /// and bank processing mean fixed due dates slip, so this isn't zero — but it
    /// isn't generous either, or lapsed subscriptions would keep looking alive.
    /// </summary>
    private int GraceDays => Cadence switch
    {
        Cadence.Weekly => 10,
        Cadence.Fortnightly => 16,
        Cadence.Monthly => 20,
        Cadence.Quarterly => 40,
        Cadence.Yearly => 60,
        _ => 45
    };

    /// <summary>A friendly "next one is expected …", whatever the state.</summary>
    public string NextExpectedDisplay => NextExpected switch
    {
        null => "unknown",
        _ when LooksInactive => $"nothing since {LastSeen:MMM d}",
        { } d when d.Date == DateTime.Today => "today",
        { } d when d < DateTime.Today => "any day now",
        { } d when (d.Date - DateTime.Today).Days == 1 => "1 day",
        { } d => $"{(d.Date - DateTime.Today).Days} days"
    };
}

/// <summary>The whole picture: the subscriptions and what they collectively cost.</summary>
public sealed record SubscriptionScan(
    IReadOnlyList<Subscription> Subscriptions,
    decimal MonthlyTotal,
    decimal AnnualTotal,
    int WithPriceIncreases)
{
    /// <summary>Subscriptions we still think are live.</summary>
    public IEnumerable<Subscription> Active => Subscriptions.Where(s => !s.LooksInactive);

    /// <summary>Ones that appear to have stopped arriving.</summary>
    public IEnumerable<Subscription> Inactive => Subscriptions.Where(s => s.LooksInactive);
}
