/*
 * Calls the planning services directly against a fresh TempDb: net worth history, goal
 * checkpoints, debt payoff plans, tax estimates and the trial entitlement. Most tests pass a fixed
 * date as "now", so the expected numbers can be worked out by hand. The goal reconcile and trial
 * tests read the real clock instead.
 */
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using Xunit;

namespace CynoVo.Tests;

/// <summary>Net worth, goals, debts, tax and the plan, through a real Db.</summary>
public class PlanningServicesTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Inserts an account and returns its id. The APR and minimum payment only matter for debts.
    /// </summary>
    private long Account(string name, AccountKind kind, decimal balance, decimal? apr = null, decimal? min = null) =>
        Db.InsertAccount(new Account { Name = name, Kind = kind, Balance = balance, AprPercent = apr, MinPayment = min });

    /// <summary>
    /// Posts a ledger entry on the account. The sign of the amount is what the balance walk undoes.
    /// </summary>
    private void Move(long account, decimal amount, DateTime at) =>
        Db.InsertLedgerEntry(new LedgerEntry { AccountId = account, Amount = amount, PostedAt = at, Description = "x", Kind = MoneyKind.Expense });

    [Fact]
    public void Net_worth_walks_back_from_today_through_the_ledger_to_each_month_end()
    {
        var now = new DateTime(2026, 3, 10);
        var checking = Account("Checking", AccountKind.Checking, 1000m);
        var card = Account("Card", AccountKind.CreditCard, 300m);
        Move(checking, 400m, new DateTime(2026, 3, 5));
        Move(checking, -100m, new DateTime(2026, 2, 20));
        Move(card, -50m, new DateTime(2026, 2, 25));          // a purchase: less was owed before it
        Db.SaveAssetTransaction(new AssetTransaction { Symbol = "ABC", Quantity = 10m, Price = 5m, Fees = 1m, At = new DateTime(2026, 1, 15) });

        // Worked walk from 10 Mar: checking 1000, and undoing the 400 from 5 Mar gives 600 at 28
        // Feb. Undoing the −100 from 20 Feb gives 700 at 31 Jan. The card owes 300 at 28 Feb and
        // 250 at 31 Jan, once the −50 purchase is undone. Invested stays 51, which is 10 × 5 plus
        // the 1 fee.
        var series = NetWorthHistory.Build(Db, "Personal", 24, false, now);

        Assert.Equal([new DateTime(2026, 1, 31), new DateTime(2026, 2, 28), now], series.Points.Select(p => p.On));
        Assert.Equal([(700m, 250m, 51m), (600m, 300m, 51m), (1000m, 300m, 51m)],
            series.Points.Select(p => (p.Cash, p.Debt, p.Invested)));
        // 1000 − 300 + 51 = 751 now, and 700 − 250 + 51 = 501 at 31 Jan.
        Assert.Equal(250m, series.Change);                     // 751 now against 501 at the end of January
    }

    [Fact]
    public void A_recorded_balance_on_a_month_end_replaces_the_walk_and_filters_drop_their_part()
    {
        var now = new DateTime(2026, 3, 10);
        var checking = Account("Checking", AccountKind.Checking, 1000m);
        var card = Account("Card", AccountKind.CreditCard, 300m);
        Move(checking, -100m, new DateTime(2026, 2, 20));
        Move(checking, -50m, new DateTime(2026, 1, 20));
        Db.SaveBalanceSnapshot(new BalanceSnapshot { AccountId = checking, Balance = 650m, AsOf = new DateTime(2026, 2, 28) });

        // The filter drops the card's account id, so no debt is counted. The snapshot of 650 on 28
        // Feb is used instead of the walked 1000. Undoing the −100 from 20 Feb gives 750 at 31
        // Jan, while the −50 from 20 Jan falls before that month end and stays.
        var series = NetWorthHistory.Build(Db, "Personal", 24, false, now,
            new NetWorthFilter(new HashSet<long> { card }, new HashSet<string>()));

        Assert.Equal([(750m, 0m), (650m, 0m), (1000m, 0m)], series.Points.Select(p => (p.Cash, p.Debt)));
        // One snapshot served as an anchor.
        Assert.Equal(1, series.AnchorCount);
    }

    [Fact]
    public void Goal_checkpoints_step_up_in_round_amounts_and_are_marked_once()
    {
        var goal = new Goal { Name = "Car", Target = 37_247m, Saved = 10_000m };
        goal.Id = Db.SaveGoal(goal);

        var steps = GoalPlanner.Suggest(goal);
        Assert.Equal([9_300m, 18_500m, 28_000m, 37_247m], steps.Select(c => c.Amount));
        // With 10,000 saved, only the 9,300 checkpoint is already reached.
        Assert.Equal([true, false, false, false], steps.Select(c => c.ReachedAt != null));

        // Clears every reached date so that MarkReached starts from nothing marked.
        foreach (var c in steps) { c.ReachedAt = null; Db.SaveCheckpoint(c); }
        goal.Saved = 20_000m;
        Assert.Equal([9_300m, 18_500m], GoalPlanner.MarkReached(Db, goal).Select(c => c.Amount));
        // A second call returns nothing, because the checkpoints were marked by the first.
        Assert.Empty(GoalPlanner.MarkReached(Db, goal));
        // 37,247 − 20,000 = 17,247 left at 1,000 a month, which needs 18 months once rounded up.
        Assert.EndsWith("get there around " + DateTime.Today.AddMonths(18).ToString("MMM yyyy") + ".",
            GoalPlanner.Reconcile(new Goal { Target = 37_247m, Saved = 20_000m, MonthlyPlan = 1000m }));
    }

    [Fact]
    public void Debt_plan_pours_the_extra_by_rate_or_by_balance()
    {
        Account("Store card", AccountKind.CreditCard, 1000m, 24m, 30m);
        Account("Car loan", AccountKind.Loan, 500m, 6m, 25m);
        Account("Paid off", AccountKind.CreditCard, 0m, 20m);
        var debts = DebtPlanner.Debts(Db, "Personal");
        // The account with a zero balance is not listed as a debt.
        Assert.Equal(["Store card", "Car loan"], debts.Select(d => d.Name));

        var avalanche = DebtPlanner.Plan(debts, "avalanche", 300m, new DateTime(2026, 1, 1));
        var snowball = DebtPlanner.Plan(debts, "snowball", 300m, new DateTime(2026, 1, 1));

        // Avalanche puts the extra on the 24% store card, while snowball starts with the smaller
        // 500 car loan. So avalanche clears the store card sooner and pays less interest overall.
        Assert.True(avalanche.Payoffs.Single(p => p.Name == "Store card").Months
                    < snowball.Payoffs.Single(p => p.Name == "Store card").Months);
        Assert.True(avalanche.TotalInterest < snowball.TotalInterest);
        Assert.True(avalanche.Feasible);
        Assert.True(DebtPlanner.Compare(Db, "Personal", 200m).InterestSaved > 0);
        Assert.False(DebtPlanner.Plan(debts, "avalanche", 40m).Feasible);
    }

    [Fact]
    public void Tax_estimate_projects_the_years_pay_against_withholding()
    {
        // 14 Mar is day 73 of 365, which is exactly 0.2 of the year.
        var today = new DateTime(2026, 3, 14);                 // day 73: a fifth of the year
        foreach (var month in new[] { 1, 2, 3 })
            Db.InsertIncome(new Income { Source = "Acme", Gross = 4000m, Net = 3044m, TaxFederal = 500m, TaxState = 150m,
                TaxSocialSecurity = 248m, TaxMedicare = 58m, ReceivedAt = new DateTime(2026, month, 1) });
        // A December 2025 paycheck that this year's estimate must ignore.
        Db.InsertIncome(new Income { Source = "Acme", Gross = 4000m, ReceivedAt = new DateTime(2025, 12, 1) });  // last year
        Db.SetSetting(TaxEstimator.ProfileSetting, JsonSerializer.Serialize(new TaxProfile(FilingStatus.Single, 5m, 0, 0, 0)));

        var tax = TaxEstimator.Estimate(Db, "Personal", today);

        Assert.True(tax.HasData);
        // Three paychecks: 3 × 500, 3 × 150 and 3 × (248 + 58).
        Assert.Equal((1500m, 450m, 918m), (tax.WithheldFederal, tax.WithheldState, tax.WithheldFica));
        // 12,000 earned so far, divided by 0.2 of the year.
        Assert.Equal(60_000m, tax.ProjectedAnnualGross);
        // Taxable 44,250 is 60,000 less 15,750. 10% of 11,925 is 1,192.50 and 12% of 32,325 is
        // 3,879, which sum to 5,071.50.
        Assert.Equal(5_071.50m, tax.EstimatedFederalTax);   // 10% to 11,925 and 12% on the rest of 44,250
        // The profile's 5% state rate on 60,000.
        Assert.Equal(3_000m, tax.EstimatedStateTax);
        // 1,500 withheld in 0.2 of a year projects to 7,500, and 5,071.50 − 7,500 = −2,428.50.
        Assert.Equal((7_500m, -2_428.50m), (tax.WithholdingPace, tax.Gap));
        // On 5 Jan 2027 no 2027 income exists yet.
        Assert.False(TaxEstimator.Estimate(Db, "Personal", new DateTime(2027, 1, 5)).HasData);
    }

    [Fact]
    public void Business_tax_is_self_employment_tax_on_the_profit_so_far()
    {
        Db.InsertLedgerEntry(new LedgerEntry { Amount = 10_000m, PostedAt = new DateTime(2026, 2, 1), Merchant = "Client", Kind = MoneyKind.Income, Scope = "Business" });
        Db.InsertLedgerEntry(new LedgerEntry { Amount = -2_000m, PostedAt = new DateTime(2026, 2, 3), Merchant = "Paper", Kind = MoneyKind.Expense, Scope = "Business" });

        var tax = TaxEstimator.Estimate(Db, "Business", new DateTime(2026, 3, 1));

        Assert.True(tax.IsBusiness);
        // Profit is 10,000 − 2,000 = 8,000. 8,000 × 0.9235 = 7,388, and 7,388 × 0.153 = 1,130.364,
        // shown as 1,130.36.
        Assert.Equal((8_000m, 1_130.36m), (tax.NetProfitYtd, tax.EstimatedSelfEmploymentTax));
        Assert.Equal(1_130.36m, tax.SetAsideSuggestion);      // the profit is under the standard deduction
    }

    [Fact]
    public void The_trial_runs_fourteen_days_from_first_use_then_caps_filing()
    {
        var start = DateTime.UtcNow;
        // The first call with this time is taken as first use, so 14 days remain.
        var plan = Entitlements.Current(Db, start);
        Assert.Equal((PlanTier.Trial, 14), (plan.Tier, plan.TrialDaysLeft));
        Assert.True(plan.IncludesBankConnections);
        Assert.Equal(1, Entitlements.Current(Db, start.AddDays(13)).TrialDaysLeft);

        var ended = Entitlements.Current(Db, start.AddDays(14));
        Assert.Equal(PlanTier.TrialEnded, ended.Tier);
        Assert.False(ended.IncludesBankConnections);
        // After the trial ends, a count of 500 documents is refused and 499 is allowed.
        Assert.False(Entitlements.CanAddDocument(ended, 500).Allowed);
        Assert.True(Entitlements.CanAddDocument(ended, 499).Allowed);
        Assert.Equal(PlanTier.TrialEnded, Entitlements.Current(Db, start.AddDays(30)).Tier);   // the clock is not restarted
        // The clock began at start, moments ago, so the real today is still inside the trial.
        Assert.Equal(PlanTier.Trial, Entitlements.Current(Db).Tier);                          // today is inside it
    }
}
