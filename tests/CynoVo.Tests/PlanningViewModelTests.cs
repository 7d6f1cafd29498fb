/*
 * Builds the budget, bills, goal, alert, card, debt, lesson and plan view models on a fresh TempDb
 * and checks what they show and save. Many rows are dated relative to DateTime.Today, so the tests
 * hold on any day they run. The AppPaths collection keeps the plan test's profile switching away
 * from other tests in that collection.
 */
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;
using CynoVo.ViewModels;
using Xunit;

namespace CynoVo.Tests;

/// <summary>Budgets, bills, goals, alerts and the plan, through their view models on a real Db.</summary>
[Collection("AppPaths")]
public class PlanningViewModelTests : IDisposable
{
    private readonly TempDb _t = new();
    private Db Db => _t.Db;
    /// <summary>
    /// Static, so it is read once for the class and every test in it shares the same date.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;
    public void Dispose() => _t.Dispose();

    [Fact]
    public void A_plan_is_chosen_in_the_sandbox_profile_and_refused_in_the_live_one()
    {
        var root = AppPaths.Root;
        try
        {
            AppPaths.UseProfile(root, isLive: false);
            var plan = new PlanViewModel(Db);
            Assert.Equal("Free trial", plan.PlanName);
            plan.ChooseCommand.Execute(plan.Tiers.Single(t => t.Tier == PlanTier.Basic));
            Assert.Equal(("Basic", PlanTier.Basic), (plan.PlanName, Entitlements.Current(Db).Tier));
            // Resets to the trial before switching to the live profile, so the refusal below is
            // seen against the trial.
            plan.ResetPlanCommand.Execute(null);

            AppPaths.UseProfile(root, isLive: true);
            plan.ChooseCommand.Execute(plan.Tiers.Single(t => t.Tier == PlanTier.Basic));
            Assert.Equal(("Free trial", PlanTier.Trial), (plan.PlanName, Entitlements.Current(Db).Tier));
            // In the live profile the choice is refused, and both the plan name and the stored
            // tier stay on the trial.
            Assert.Contains("once checkout is wired up", plan.Status);
        }
        finally { AppPaths.UseProfile(root, isLive: true); }
    }

    [Fact]
    public void A_budget_suggestion_is_accepted_and_a_paycheck_slice_goes_to_a_category()
    {
        var month = new DateTime(Today.Year, Today.Month, 1);
        // 400, 420 and 380 in the three previous months average 400, and the accepted limit of 440
        // is ten percent above that.
        foreach (var (back, amount) in new[] { (1, 400m), (2, 420m), (3, 380m) })
            Db.InsertLedgerEntry(MoneyServicesTests.Row(month.AddMonths(-back).AddDays(4), -amount, "GROCER", "Groceries"));
        // This month's 50 is what the budget row reports as Spent.
        Db.InsertLedgerEntry(MoneyServicesTests.Row(Today, -50m, "GROCER", "Groceries"));
        Db.UpsertPaydaySchedule(new PaydaySchedule { Source = "Acme", Cadence = PayCadence.BiWeekly, AnchorDate = Today.AddDays(2) });

        var budget = new BudgetViewModel(Db, "Personal");
        budget.AcceptSuggestionCommand.Execute(Assert.Single(budget.Suggestions));
        var row = Assert.Single(budget.Budgets);
        Assert.Equal(("Groceries", 440m, 50m), (row.Category, row.Limit, row.Spent));
        Assert.Empty(budget.Suggestions);

        budget.NewTargetKind = "Category";
        budget.NewTarget = "Groceries";
        // The value is typed with a dollar sign, which the command has to accept.
        budget.NewAllocationValue = "$75";
        budget.AddAllocationCommand.Execute(null);
        var slice = Assert.Single(budget.Allocations);
        Assert.Equal(("Groceries", "🧾", AllocationTarget.Category), (slice.Label, slice.Icon, slice.Allocation.TargetKind));
    }

    [Fact]
    public void A_suggestion_counts_the_last_day_of_last_month_and_an_uncategorised_budget_counts_blank_spending()
    {
        var month = new DateTime(Today.Year, Today.Month, 1);
        Db.InsertLedgerEntry(MoneyServicesTests.Row(month.AddMonths(-2).AddDays(4), -100m, "DINER", "Dining"));
        Db.InsertLedgerEntry(MoneyServicesTests.Row(month.AddMonths(-1).AddDays(4), -55m, "DINER", "Dining"));
        // The last day of last month, so last month's dining totals 55 + 45 = 100. That matches
        // the month two back, and the suggestion is 110.
        Db.InsertLedgerEntry(MoneyServicesTests.Row(month.AddDays(-1), -45m, "DINER", "Dining"));
        Db.InsertLedgerEntry(MoneyServicesTests.Row(Today, -25m, "KIOSK", ""));

        var budget = new BudgetViewModel(Db, "Personal");
        Assert.Equal(("Dining", 110m), (budget.Suggestions[0].Category, budget.Suggestions[0].Suggestion.Suggested));
        // The last category choice is expected to be the uncategorised one, since the new budget
        // then counts the 25 with a blank category.
        budget.NewCategory = budget.CategoryChoices[^1];
        budget.NewLimit = "50";
        budget.AddBudgetCommand.Execute(null);
        Assert.Equal(25m, Assert.Single(budget.Budgets).Spent);
    }

    [Fact]
    public void A_bill_added_is_due_on_its_calendar_day()
    {
        var bills = new BillsViewModel(Db, "Personal");
        bills.NewName = "Phone";
        bills.NewAmount = "40";
        bills.NewDue = Today.ToString("yyyy-MM-dd");
        bills.AddBillCommand.Execute(null);

        Assert.Equal("Phone", Assert.Single(bills.Bills).Name);
        Assert.Equal(("Phone", Today), (bills.Upcoming[0].Name, bills.Upcoming[0].Item.On));
        var cell = bills.Cells.Single(c => c.Day.Date == Today);
        // Due amounts are shown with a minus sign (U+2212) and whole currency.
        Assert.Equal($"−{40m:C0}", cell.DueText);
    }

    [Fact]
    public void A_goal_takes_a_contribution_reaches_a_checkpoint_and_says_where_it_is_held()
    {
        var goals = new GoalsViewModel(Db, "Personal");
        goals.NewName = "Trip";
        goals.NewTarget = "1000";
        goals.NewSaved = "100";
        goals.AddGoalCommand.Execute(null);
        // The checkpoints are made while 100 is saved.
        goals.AddCheckpointsCommand.Execute(goals.Goals[0]);

        goals.Goals[0].ContributeText = "250";
        goals.ContributeCommand.Execute(goals.Goals[0]);
        var goal = Assert.Single(goals.Goals);
        Assert.Equal(350m, goal.Saved);
        // The opening 100 is recorded as the first contribution.
        Assert.Equal([100m, 250m], Db.GetGoalContributions(goal.Goal.Id).Select(c => c.Amount));
        Assert.Equal([true, false, false, false], goal.Checkpoints.Select(c => c.Reached));
        // Asks for 500 out of a saved 350, so the recorded withdrawal is −350.
        goal.ContributeText = "-500";   // more than is saved: only what was there comes out
        goals.ContributeCommand.Execute(goal);
        Assert.Equal([100m, 250m, -350m], Db.GetGoalContributions(goal.Goal.Id).Select(c => c.Amount));
        // The goal is read again from Goals after the command.
        goal = Assert.Single(goals.Goals);

        goals.EditFundsCommand.Execute(goal);
        goal.Locations[0].Name = "Ally";
        goals.SaveFundsCommand.Execute(goal);
        // The renamed fund location is stored as the goal's only one.
        Assert.Equal("Ally", Assert.Single(Db.GetFundLocations(goal.Goal.Id)).Name);
    }

    [Fact]
    public void An_alert_is_raised_and_dismissed_and_a_rule_switched_off_raises_nothing()
    {
        // A checking balance of 50 is low enough to raise the single alert.
        Db.InsertAccount(new Account { Name = "Checking", Kind = AccountKind.Checking, Balance = 50m });
        var alerts = new AlertsViewModel(Db);
        var row = Assert.Single(alerts.Rows);
        Assert.Equal($"Checking is down to {50m:C0}", row.Title);
        alerts.DismissCommand.Execute(row);
        Assert.Empty(alerts.Rows);
        // Showing dismissed alerts brings the dismissed one back into Rows.
        alerts.ShowDismissed = true;
        Assert.Single(alerts.Rows);

        Db.InsertAccount(new Account { Name = "Till", Kind = AccountKind.Cash, Balance = 20m, Scope = "Business" });
        var settings = new AlertSettingsViewModel(Db);
        settings.BusinessRules.Single(r => r.Label == AlertKinds.Label(AlertKinds.LowBalance)).IsEnabled = false;
        settings.CheckNowCommand.Execute(null);
        // The business cash account at 20 would trip the low-balance rule, but with that rule
        // switched off the check finds nothing new.
        Assert.StartsWith("0 new", settings.Status);
    }

    [Fact]
    public void A_card_shows_its_month_of_receipts_its_account_use_and_its_rates()
    {
        // Writes the card row straight into the test database file through its own SQLite
        // connection, closed before Db reads it.
        using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_t.File}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO Cards (Nickname, Bank, Network, CardType, Last4, CreditLimit, BaseRate, DiningRate, CreatedAt) " +
                              "VALUES ('Everyday', 'Chase', 'VISA', 'Credit', '4821', 5000, 1.5, 3, '2024-01-01');";
            cmd.ExecuteNonQuery();
        }
        var card = Db.GetCards().Single();
        Db.InsertAccount(new Account { Name = "Everyday card", Kind = AccountKind.CreditCard, Balance = 1500m, CreditLimit = 5000m, CardId = card.Id });
        Db.InsertReceipt(new Receipt { Store = "Diner", Total = 42m, PurchasedAt = Today, CardId = card.Id });
        // This receipt has no card, so it stays out of the card's monthly spend.
        Db.InsertReceipt(new Receipt { Store = "Other card", Total = 9m, PurchasedAt = Today });

        var row = Assert.Single(new CardsViewModel(Db).Cards);
        // A 1,500 balance against a 5,000 limit is 30% used.
        Assert.Equal((42m.ToString("C"), 5000m.ToString("C0"), 30d), (row.SpendMonthDisplay, row.LimitDisplay, row.UtilizationPct));
        Assert.Contains("3% dining", row.RatesDisplay);
        Assert.Contains("1.5% everything else", row.RatesDisplay);
    }

    [Fact]
    public void A_debt_plan_takes_the_extra_and_the_method_and_keeps_both()
    {
        Db.InsertAccount(new Account { Name = "Card", Kind = AccountKind.CreditCard, Balance = 2000m, AprPercent = 24m, MinPayment = 60m });
        Db.InsertAccount(new Account { Name = "Loan", Kind = AccountKind.Loan, Balance = 500m, AprPercent = 6m, MinPayment = 50m });

        var debts = new DebtViewModel(Db, "Personal");
        Assert.Equal(["Card", "Loan"], debts.Debts.Select(d => d.Name));
        debts.Extra = "lots";
        debts.ApplyCommand.Execute(null);
        // "lots" is not a number, so the plan is not applied and the status asks for the extra.
        Assert.Contains("Enter the extra", debts.Status);

        debts.Extra = "$200";
        debts.ApplyCommand.Execute(null);
        // Switching the method picks the snowball plan from the existing comparison without
        // applying again.
        debts.Method = DebtMethod.Snowball;
        Assert.Same(debts.Comparison!.Snowball, debts.Plan);
        // The 200 extra plus the minimums of 60 and 50.
        Assert.Equal(310m, debts.Plan.MonthlyPayment);
        Assert.True(debts.Comparison.InterestSaved > 0);

        var again = new DebtViewModel(Db, "Personal");
        // A new view model reads back both choices, and the extra is kept without its dollar sign.
        Assert.Equal((DebtMethod.Snowball, "200"), (again.Method, again.Extra));
        // Snowball clears the smallest balance first.
        var payoffs = again.Plan.Payoffs.ToDictionary(p => p.Name, p => p.Months);
        Assert.True(payoffs["Loan"] < payoffs["Card"]);
    }

    [Fact]
    public void A_lesson_is_found_by_category_and_stays_marked_read()
    {
        var learn = new EducationViewModel(Db);
        learn.Category = "Debt";
        // Every lesson left after filtering belongs to the Debt category.
        Assert.All(learn.Lessons, l => Assert.Equal("Debt", l.Category));
        learn.Selected = learn.Lessons.First(l => l.NavPage != null);
        // Setting IsRead stores it, which the new view model below relies on.
        learn.IsRead = true;

        var again = new EducationViewModel(Db) { Category = "Debt" };
        again.Selected = again.Lessons.First(l => l.Id == learn.Selected.Id);
        Assert.True(again.IsRead);
        // Progress counts lessons read out of the whole library, not only the filtered list.
        Assert.StartsWith($"1 of {EducationLibrary.Lessons.Count} lessons read", again.Progress);
    }
}
