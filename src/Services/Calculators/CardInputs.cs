using System;

namespace CynoVo.Services.Calculators;

/// <summary>
/// What the card calculator needs, pulled out of the scenario's loose key/value <see cref="ScenarioInputs"/>.
///
/// The scenario object takes whatever a tab types without judging it; the calculator wants a typed record
/// it can trust. This is the seam between the two — the same shape as <see cref="HouseInputs"/>, because a
/// card is the same creature: a balance that accrues interest and is paid back a little at a time. The
/// difference is the minimum-payment rule, which for a card is "a percentage of the balance, or a floor,
/// plus the month's interest", and the absence of a schedule changing the amortisation (a card's interest
/// rate is fixed by its issuer, not re-agreed).
/// </summary>
public sealed record CardInputs(
    decimal Balance = 0m,
    decimal AprPercent = 0m,
    // ── The minimum payment ───────────────────────────────────────────────
    //    Most cards demand the larger of a small percentage of the balance and a flat floor, and that the
    //    minimum also covers that month's interest. This is the single number most often got wrong — a real
    //    card's minimum stops a balance ever clearing if you assume a different one.
    decimal MinimumPercent = 1m,
    bool MinimumIncludesInterest = true,
    decimal MinimumFloor = 25m,
    // ── What's paid past the minimum ──────────────────────────────────────
    decimal ExtraMonthly = 0m,
    decimal FixedPayment = 0m,
    // ── What the card grows by ────────────────────────────────────────────
    //    A card is not a loan you only ever reduce: you can charge it back up to the limit. A monthly figure
    //    of new spending recreates that — nothing here claims to know what you buy next month.
    decimal NewMonthlyCharges = 0m,
    decimal CreditLimit = 0m,
    // ── A date to aim at (optional) ───────────────────────────────────────
    //    "Clear it by such-and-such a month" turns the answer around: how much a month must go towards this
    //    card to get there on time. Absent ⇒ nothing to solve for.
    DateTime? TargetDate = null)
{
    /// <summary>
    /// These strings are the saved scenario keys, read by From and written by ToInputs; renaming
    /// one leaves values already saved under the old key unread.
    /// </summary>
    public const string KeyBalance = "card.balance";
    public const string KeyApr = "card.apr";
    public const string KeyMinPercent = "card.minPercent";
    public const string KeyMinPlusInterest = "card.minPlusInterest";
    public const string KeyMinFloor = "card.minFloor";
    public const string KeyExtra = "card.extraMonthly";
    public const string KeyFixed = "card.fixedPayment";
    public const string KeyNewCharges = "card.newMonthlyCharges";
    public const string KeyLimit = "card.creditLimit";
    public const string KeyTargetDate = "card.targetDate";

    /// <summary>Loose scenario values → a typed card description.</summary>
    public static CardInputs From(ScenarioInputs i) => new(
        Balance: i.Money(KeyBalance),
        AprPercent: i.Percent(KeyApr),
        MinimumPercent: i.Percent(KeyMinPercent, fallback: 1m),
        MinimumIncludesInterest: i.Bool(KeyMinPlusInterest, fallback: true),
        // £25 is a fair description of what most cards put under a small balance; a card with a lower floor
        // says so.
        MinimumFloor: i.Money(KeyMinFloor, fallback: 25m),
        ExtraMonthly: i.Money(KeyExtra),
        FixedPayment: i.Money(KeyFixed),
        NewMonthlyCharges: i.Money(KeyNewCharges),
        CreditLimit: i.Money(KeyLimit),
        TargetDate: i.Date(KeyTargetDate));

    public ScenarioInputs ToInputs()
    {
        var inputs = new ScenarioInputs()
            .Set(KeyBalance, Balance)
            .Set(KeyApr, AprPercent)
            .Set(KeyMinPercent, MinimumPercent)
            .Set(KeyMinPlusInterest, MinimumIncludesInterest)
            .Set(KeyMinFloor, MinimumFloor)
            .Set(KeyExtra, ExtraMonthly)
            .Set(KeyFixed, FixedPayment)
            .Set(KeyNewCharges, NewMonthlyCharges)
            .Set(KeyLimit, CreditLimit);

        // With no target date no key is written, so the saved scenario carries no target at all
        // rather than a placeholder date.
        if (TargetDate is { } date)
        {
            inputs.Set(KeyTargetDate, date);
        }

        return inputs;
    }

    /// <summary>
    /// The minimum a card will demand against this balance and this month's interest.
    /// Never more than the balance itself — a card will not ask for more than is owed.
    /// </summary>
    public decimal MinimumOn(decimal balance, decimal interest)
    {
        // A cleared or credit balance demands nothing; without this check, the cap below would
        // return a negative balance as the minimum.
        if (balance <= 0)
        {
            return 0;
        }

        // Example: balance 1,000 at 1% gives 10, plus 15 of interest gives 25, and a floor of 25
        // leaves 25. Only this sum is rounded, never the floor, and the interest is ignored when
        // MinimumIncludesInterest is false.
        var basic = Money.PercentOf(balance, Money.AtLeastZero(MinimumPercent))
                  + (MinimumIncludesInterest ? interest : 0);
        // The cap keeps the floor from overshooting a small balance: 18 owed against a 25 floor
        // demands 18.
        return Math.Min(balance, Math.Max(Money.AtLeastZero(MinimumFloor), Money.Round(basic)));
    }
}
