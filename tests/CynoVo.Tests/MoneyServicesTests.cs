/*
 * Runs the money-planning services over a temporary database and checks the figures each one
 * returns. The database is seeded with ledger rows, incomes, bills, payday schedules, goals and
 * paycheck allocations. Row builds ledger entries that default to a Personal expense, and Charges
 * and Pay repeat a charge or a paycheck on given days before today, so each test reads as a short
 * history. All dates are relative to today, so the numbers hold on any run day. Where a month
 * boundary can change the outcome, as in the safe-to-spend test, the expected value is computed
 * the same way.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using Xunit;

namespace CynoVo.Tests;

/// <summary>Bills, paydays, repeating charges, budgets, paychecks, the forecast and alerts, through a real Db.</summary>
public class MoneyServicesTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    private static readonly DateTime Today = DateTime.Today;
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Amounts follow the ledger's sign, so Charges passes -amount and spending is stored as a
    /// negative.
    /// </summary>
    internal static LedgerEntry Row(DateTime at, decimal amount, string merchant, string category = "Streaming",
        MoneyKind kind = MoneyKind.Expense, string scope = "Personal") =>
        new() { PostedAt = at, Amount = amount, Merchant = merchant, Description = merchant, Category = category,
                Scope = scope, Kind = kind, SourceKind = LedgerSource.Csv };

    /// <summary>The same charge on each of the given days ago.</summary>
    private void Charges(string merchant, decimal amount, params int[] daysAgo)
    {
        foreach (var d in daysAgo) Db.InsertLedgerEntry(Row(Today.AddDays(-d), -amount, merchant));
    }

    private void Pay(decimal net, params int[] daysAgo)
    {
        foreach (var d in daysAgo) Db.InsertIncome(new Income { Source = "Acme", Net = net, ReceivedAt = Today.AddDays(-d) });
    }

    [Fact]
    public void Bills_calendar_places_bills_and_paydays_income_first()
    {
        Db.SaveBill(new Bill { Name = "Rent", Amount = 1200m, Category = "Housing", AnchorDate = Today.AddDays(3) });
        Db.UpsertPaydaySchedule(new PaydaySchedule { Source = "Acme", Cadence = PayCadence.Weekly, AnchorDate = Today.AddDays(3) });
        // Sorted, the pays are 1000, 1100 and 1200, so the middle value of 1100 is what the coming
        // payday is expected to bring.
        Pay(1000m, 40); Pay(1200m, 30); Pay(1100m, 20);

        var outlook = BillsCalendar.Build(Db, "Personal", Today, Today.AddDays(6), Today);

        // Both items fall on the same day, and the income sorts ahead of the bill.
        Assert.Equal(["Acme", "Rent"], outlook.Items.Select(i => i.Name));
        Assert.All(outlook.Items, i => Assert.Equal(Today.AddDays(3), i.On));
        Assert.Equal(1100m, outlook.TotalIncoming);            // the middle of what Acme has paid
        Assert.Equal(1200m, outlook.TotalDue);
        Assert.Equal("in 3 days", outlook.Outgoing.Single().WhenDisplay);
        // The month grid holds 42 cells, six weeks of seven days, for whatever month today falls
        // in.
        Assert.Equal(42, BillsCalendar.Month(Db, "Personal", Today.Year, Today.Month, Today).Count);
    }

    [Fact]
    public void A_found_charge_shows_until_a_bill_even_a_muted_one_covers_it()
    {
        // Four charges about 30 days apart give a steady beat. The newest is 5 days ago, so the
        // next is expected about 25 days ahead, inside the 45-day window.
        Charges("NETFLIX", 15.99m, 95, 65, 35, 5);
        var found = BillsCalendar.Next(Db, "Personal", 45, Today);
        var item = Assert.Single(found.Outgoing);
        Assert.True(item.IsEstimated);
        Assert.Equal("NETFLIX", Assert.Single(found.Unconfirmed).MatchKey);

        // A bill with the same MatchKey covers the found charge even while muted, and as a muted
        // bill it adds no item of its own.
        Db.SaveBill(new Bill { Name = "Netflix", MatchKey = "NETFLIX", Amount = 15.99m, IsMuted = true });
        var covered = BillsCalendar.Next(Db, "Personal", 45, Today);
        Assert.Empty(covered.Items);
        Assert.Empty(covered.Unconfirmed);
    }

    [Fact]
    public void Recurring_detection_tells_subscriptions_from_variable_bills_and_shopping()
    {
        Charges("SPOTIFY", 11.99m, 92, 61, 31, 1);
        foreach (var (d, amount) in new[] { (90, 60m), (60, 95m), (30, 75m) })
            Db.InsertLedgerEntry(Row(Today.AddDays(-d), -amount, "CITY POWER", "Utilities"));
        // Gaps of 6, 35 and 7 days between these charges fit no cadence.
        Charges("CORNER CAFE", 4m, 50, 44, 9, 2);              // no steady beat

        var found = RecurringDetector.Scan(Db, "Personal", 40, Today);

        Assert.Equal(2, found.Count);
        var spotify = found.Single(c => c.MatchKey == "SPOTIFY");
        // The annual cost is twelve monthly charges: 11.99 × 12 = 143.88.
        Assert.Equal((RecurringKind.Subscription, Cadence.Monthly, 143.88m), (spotify.Kind, spotify.Cadence, spotify.AnnualCost));
        Assert.True(spotify.NextExpected >= Today);
        var power = found.Single(c => c.MatchKey == "CITY POWER");
        Assert.True(power.AmountVaries);
        // The typical amount is (60 + 95 + 75) / 3 = 76.67 after rounding; low and high are the
        // extremes.
        Assert.Equal((60m, 95m, 76.67m), (power.LowAmount, power.HighAmount, power.TypicalAmount));
    }

    [Fact]
    public void Subscription_scan_reads_a_price_step_as_a_rise_not_scatter()
    {
        // Three charges of 10 followed by two of 13 read as a price step of 3, and the typical
        // amount follows the new price.
        Charges("STREAMCO", 10m, 150, 120, 90);
        Charges("STREAMCO", 13m, 60, 30);

        var scan = SubscriptionDetector.Scan(Db, "Personal");

        var sub = Assert.Single(scan.Active);
        Assert.True(sub.PriceWentUp);
        Assert.Equal((13m, 3m, Cadence.Monthly), (sub.TypicalAmount, sub.PriceIncrease, sub.Cadence));
        Assert.Equal(1, scan.WithPriceIncreases);

        Charges("TUNESCO", 8m, 150, 120);
        Charges("TUNESCO", 11m, 90, 60, 30);   // the rise came three charges ago
        // The second subscription's rise came earlier, yet it still counts, making two with
        // increases.
        Assert.Equal(2, SubscriptionDetector.Scan(Db, "Personal").WithPriceIncreases);
    }

    [Fact]
    public void Budget_advice_suggests_from_whole_past_months_and_applies_once()
    {
        var month = new DateTime(Today.Year, Today.Month, 1);
        // Three whole past months spent 400, 420 and 380, so the typical month is 400. The
        // suggestion of 440 is that plus 10%.
        foreach (var (back, amount) in new[] { (1, 400m), (2, 420m), (3, 380m) })
            Db.InsertLedgerEntry(Row(month.AddMonths(-back).AddDays(4), -amount, "GROCER", "Groceries"));
        Db.InsertLedgerEntry(Row(Today, -900m, "GROCER", "Groceries"));   // this month is not measured

        var suggestion = Assert.Single(BudgetAdvisor.Suggest(Db, "Personal", 12, Today));
        Assert.Equal((400m, 440m, 3), (suggestion.TypicalMonth, suggestion.Suggested, suggestion.MonthsSeen));
        Assert.False(suggestion.HasLimit);

        Assert.Equal(1, BudgetAdvisor.Apply(Db, "Personal", [suggestion]));
        Assert.Equal(440m, Assert.Single(Db.GetBudgets("Personal")).MonthlyLimit);
        // After Apply the suggestion equals the stored limit, so IsChange is false.
        Assert.False(Assert.Single(BudgetAdvisor.Suggest(Db, "Personal", 12, Today)).IsChange);
        Assert.Equal(0, BudgetAdvisor.Apply(Db, "Personal", [suggestion]));   // unchanged limits are not rewritten
    }

    [Fact]
    public void Safe_to_spend_is_income_less_spending_bills_to_come_and_goal_plans()
    {
        Db.InsertLedgerEntry(Row(Today, 3000m, "ACME PAYROLL", "Income", MoneyKind.Income));
        Db.InsertLedgerEntry(Row(Today, -500m, "GROCER", "Groceries"));
        Db.SaveGoal(new Goal { Name = "Trip", Target = 2000m, MonthlyPlan = 200m });
        var monthEnd = new DateTime(Today.Year, Today.Month, 1).AddMonths(1).AddDays(-1);
        // The bill can be due later this month only when today is not the month's last day, so the
        // bill and its 100 are added only then.
        var billDue = monthEnd > Today;
        if (billDue) Db.SaveBill(new Bill { Name = "Phone", Amount = 100m, AnchorDate = monthEnd });

        var safe = BudgetAdvisor.SafeToSpendNow(Db, "Personal", Today);

        // With the bill, 3000 - 500 - 200 - 100 = 2200 is left. Days left include today, so on the
        // 20th of a 30-day month that is 11 days.
        var left = 3000m - 500m - 200m - (billDue ? 100m : 0m);
        Assert.Equal(left, safe.Amount);
        Assert.Equal((monthEnd - Today).Days + 1, safe.DaysLeft);
        // The per-day figure is the amount divided by the days left, rounded to cents.
        Assert.Equal(Math.Round(left / safe.DaysLeft, 2), safe.PerDay);
        Assert.True(safe.HasEnoughData);
    }

    [Fact]
    public void Paycheck_plan_splits_each_pay_and_counts_the_bills_before_the_next()
    {
        // BiWeekly from an anchor two days out gives paydays at +2, +16 and +30 for three checks.
        Db.UpsertPaydaySchedule(new PaydaySchedule { Source = "Acme", Cadence = PayCadence.BiWeekly, AnchorDate = Today.AddDays(2) });
        Pay(2000m, 12, 26, 40);
        var goal = Db.SaveGoal(new Goal { Name = "Trip", Target = 3000m });
        // Savings takes 10% of 2000, which is 200, and the goal a fixed 150, so 350 is allocated.
        // SortOrder puts the goal slice after savings.
        Db.SavePaycheckAllocation(new PaycheckAllocation { TargetKind = AllocationTarget.Savings, Mode = AllocationMode.Percent, Value = 10m });
        Db.SavePaycheckAllocation(new PaycheckAllocation { TargetKind = AllocationTarget.Goal, Target = goal.ToString(),
            Mode = AllocationMode.Amount, Value = 150m, SortOrder = 1 });
        Db.SaveBill(new Bill { Name = "Rent", Amount = 1200m, AnchorDate = Today.AddDays(5) });

        var plan = PaycheckPlanner.Build(Db, "Personal", 3, Today);

        Assert.Equal([Today.AddDays(2), Today.AddDays(16), Today.AddDays(30)], plan.Paychecks.Select(p => p.On));
        var first = plan.Paychecks[0];
        Assert.Equal(["Savings", "Trip"], first.Slices.Select(s => s.Label));
        // Left to spend is 2000 - 350 - 1200 = 450, since rent falls due at +5, before the next
        // pay at +16.
        Assert.Equal((2000m, 350m, 1200m, 450m), (first.Expected, first.Allocated, first.BillsBefore, first.LeftToSpend));
        Assert.Equal(0m, plan.Paychecks[1].BillsBefore);     // rent falls in the first pay's stretch only
    }

    [Fact]
    public void Cash_flow_forecast_finds_the_first_day_below_zero()
    {
        Db.InsertAccount(new Account { Name = "Checking", Kind = AccountKind.Checking, Balance = 500m });
        Db.InsertAccount(new Account { Name = "Brokerage", Kind = AccountKind.Investment, Balance = 90000m });
        Db.SaveBill(new Bill { Name = "Car", Amount = 800m, Cadence = Cadence.Once, AnchorDate = Today.AddDays(10) });

        // The 800 bill on day 10 takes 500 down to -300, which is both the lowest point and the
        // first day below zero.
        var projection = CashflowForecast.Project(Db, "Personal", 30, null, Today);
        Assert.Equal(500m, projection.StartingBalance);       // only the cash accounts start the walk
        Assert.Equal(Today.AddDays(10), projection.ShortfallOn);
        Assert.Equal(-300m, projection.LowestBalance);

        // A one-off 1000 on day 5 lifts the walk to 1500, so it ends at 700 after the bill, with
        // no shortfall.
        var helped = CashflowForecast.Project(Db, "Personal", 30,
            new CashflowAssumptions(OneOffAmount: 1000m, OneOffOn: Today.AddDays(5)), Today);
        Assert.Null(helped.ShortfallOn);
        Assert.Equal(700m, helped.Days[^1].Balance);
    }

    [Fact]
    public void Alerts_are_raised_once_and_resolved_when_the_condition_ends()
    {
        var id = Db.InsertAccount(new Account { Name = "Checking", Kind = AccountKind.Checking, Balance = 40m });
        // A card balance of -20 also counts as low and ranks Urgent against the checking account's
        // Warning at 40. The investment account raises no low-balance alert.
        Db.InsertAccount(new Account { Name = "Card", Kind = AccountKind.CreditCard, Balance = -20m });
        Db.InsertAccount(new Account { Name = "Brokerage", Kind = AccountKind.Investment, Balance = 10m });

        var first = AlertEngine.Evaluate(Db, "Personal", Today);
        var low = first.Open.Where(a => a.Kind == AlertKinds.LowBalance).OrderBy(a => a.Title).ToList();
        // Titles are compared only up to and including " to", so the amount part of each title
        // does not matter.
        Assert.Equal(["Card is down to", "Checking is down to"], low.Select(a => a.Title[..(a.Title.IndexOf(" to") + 3)]));
        Assert.Equal([AlertSeverity.Urgent, AlertSeverity.Warning], low.Select(a => a.Severity));
        Assert.Empty(AlertEngine.Evaluate(Db, "Personal", Today).Raised);   // still true: nothing new

        var account = Db.GetAccounts().Single(a => a.Id == id);
        // Raising the checking balance ends its condition, so that alert is resolved while the
        // card's stays open.
        account.Balance = 5000m;
        Db.UpdateAccount(account);
        var after = AlertEngine.Evaluate(Db, "Personal", Today);
        Assert.Equal(1, after.Resolved);
        Assert.Equal("Card", Assert.Single(after.Open, a => a.Kind == AlertKinds.LowBalance).Title[..4]);
    }

    [Fact]
    public void Switching_a_rule_off_resolves_what_it_raised()
    {
        Db.SaveBill(new Bill { Name = "Water", Amount = 45m, AnchorDate = Today.AddDays(1) });
        var due = Assert.Single(AlertEngine.Evaluate(Db, "Personal", Today).Open, a => a.Kind == AlertKinds.BillDue);
        Assert.Equal(AlertSeverity.Warning, due.Severity);       // due tomorrow, not on autopay
        Assert.Equal("Water is due tomorrow", due.Title);

        var rule = Db.GetAlertRules("Personal").Single(r => r.Kind == AlertKinds.BillDue);
        // Disabling the rule and saving it makes the next evaluation resolve the open bill alert
        // rather than leave it open.
        rule.IsEnabled = false;
        Db.SaveAlertRule(rule);
        var run = AlertEngine.Evaluate(Db, "Personal", Today);
        Assert.DoesNotContain(run.Open, a => a.Kind == AlertKinds.BillDue);
        Assert.Equal(1, run.Resolved);
    }
}
