/*
 * Checks the date and account rules in Models without a database: stepping cadences from an
 * anchor, custom day schedules and their text form, and how account kinds sort into depository and
 * debt. Plain objects are built and their members read directly, so no setup or cleanup is needed.
 */
using CynoVo.Models;
using CynoVo.Services;
using Xunit;

namespace CynoVo.Tests;

/// <summary>The rules in Models that bills, paydays and the debt and cash pages rest on.</summary>
public class ModelTests
{
    [Fact]
    public void Next_dates_clamp_to_the_month_and_skip_cadences_with_no_rhythm()
    {
        var jan31 = new DateTime(2026, 1, 31);
        // A monthly anchor on the 31st clamps to the last day of a shorter month, so February
        // gives the 28th and April the 30th.
        Assert.Equal(new DateTime(2026, 2, 28), Cadences.NextOnOrAfter(jan31, Cadence.Monthly, new DateTime(2026, 2, 1)));
        Assert.Equal(new DateTime(2026, 4, 30), Cadences.NextOnOrAfter(jan31, Cadence.Monthly, new DateTime(2026, 4, 15)));
        // Fortnightly steps 14 days from the anchor, so the 31st plus 14 lands on the 14th of the
        // next month, the first date on or after the 1st.
        Assert.Equal(new DateTime(2026, 2, 14), Cadences.NextOnOrAfter(jan31, Cadence.Fortnightly, new DateTime(2026, 2, 1)));
        Assert.Equal([new DateTime(2026, 3, 31), new DateTime(2026, 4, 30)],
            Cadences.Between(jan31, Cadence.Monthly, new DateTime(2026, 3, 1), new DateTime(2026, 5, 15)));
        // Irregular has no rhythm to step, so it yields no dates at all.
        Assert.Empty(Cadences.Between(jan31, Cadence.Irregular, jan31, jan31.AddYears(1)));

        var once = new Bill { Cadence = Cadence.Once, AnchorDate = new DateTime(2026, 5, 1) };
        Assert.Equal(new DateTime(2026, 5, 1), once.NextDue(new DateTime(2026, 4, 1)));
        // A one-off bill is due on its anchor until that day passes, after which it has no next
        // date.
        Assert.Null(once.NextDue(new DateTime(2026, 5, 2)));
        Assert.Null(new Bill { Cadence = Cadence.Irregular }.NextDue(DateTime.Today));
    }

    [Fact]
    public void Custom_day_schedules_parse_repeat_and_format_back()
    {
        var monthly = CustomDaySchedule.Parse("monthly:2026-01-30,2026-01-31");
        Assert.Equal(CustomRepeat.Monthly, monthly.Repeat);
        // Both picked days step onto 28 February, which counts once.
        Assert.Equal([new DateTime(2026, 2, 28)], monthly.Between(new DateTime(2026, 2, 1), new DateTime(2026, 2, 28)));
        Assert.Equal(new DateTime(2026, 3, 30), monthly.NextOnOrAfter(new DateTime(2026, 3, 1)));
        // Format writes the repeat word capitalised even though Parse read it in lower case.
        Assert.Equal("Monthly:2026-01-30,2026-01-31", monthly.Format());

        var bare = CustomDaySchedule.Parse("2026-06-01, 2026-02-01");
        // With no repeat prefix the schedule repeats Never, so past its latest day nothing comes
        // next.
        Assert.Equal(CustomRepeat.Never, bare.Repeat);
        Assert.Null(bare.NextOnOrAfter(new DateTime(2026, 6, 2)));

        var bill = new Bill { Cadence = Cadence.Custom, CustomDays = "Yearly:2025-07-04", Amount = 100m };
        Assert.Equal(new DateTime(2026, 7, 4), bill.NextDue(new DateTime(2026, 1, 1)));
        // A yearly custom bill of 100 costs 100 a year.
        Assert.Equal(100m, bill.AnnualCost);
    }

    [Fact]
    public void Accounts_split_into_depository_and_debt()
    {
        Assert.True(new Account { Kind = AccountKind.Cash }.IsDepository);
        Assert.True(new Account { Kind = AccountKind.Savings }.IsDepository);
        Assert.True(new Account { Kind = AccountKind.Loan }.IsDebt);
        var investment = new Account { Kind = AccountKind.Investment };
        Assert.False(investment.IsDepository || investment.IsDebt);

        var card = new Account { Kind = AccountKind.CreditCard, Balance = 1500m, CreditLimit = 5000m };
        Assert.True(card.IsDebt && !card.IsDepository);
        // Utilization is balance over limit: 1500 / 5000 = 0.3. A card with no limit has a null
        // utilization.
        Assert.Equal(0.3m, card.Utilization);
        Assert.Null(new Account { Kind = AccountKind.CreditCard, Balance = 10m }.Utilization);
    }
}
