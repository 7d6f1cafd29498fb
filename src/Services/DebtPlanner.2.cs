using CynoVo.Data;

namespace CynoVo.Services;

/// The payoff plan the Planner charts. It keeps the same pot of money the user
/// is already paying each month and only changes two things: which debt it
/// lands on (<see cref="DebtMethod"/>) and whether any on top is sent at all
/// (the extra payment). Interest is charged monthly on the balance, and every
/// debt is kept current at its minimum before the rest goes anywhere — so a
/// plan is never "skip the smallest bill" dressed up as a saving.
///
/// The schedule projects from the balance on record today. It does not assume
/// rate changes, or new charges on the cards, because it has no way to know of
/// either.
public static class DebtPlanner
{
    /// Hard stop on the simulated schedule, and the value Months reports when a
    /// payment can never clear a debt. A debt that outgrows its payment does so
    /// slowly, so without a ceiling a hand-entered rate and a tiny balance can
    /// run the simulation essentially forever. Fifty years ends the run for
    /// good and is unmistakably what those rows read as — never paid off.
    private const int MaxMonths = 600;

    /// Settings keys. The method and the extra are a choice about the user's
    /// own finances, so they sit in the database with the rest of what the app
    /// remembers.
    private const string MethodKey = "DebtMethod";
    private const string ExtraKey = "DebtExtraPayment";

    /// Every debt there is to clear: credit cards and loans with a balance
    /// owing, highest rate first.
    public static List<DebtLine> Debts(Db db, string scope)
    {
        IReadOnlyList<Models.Account> all;
        // A database failure shows as no debts so the Planner opens empty rather than erroring.
        try { all = db.GetAccounts(); } catch { return new List<DebtLine>(); }

        return all
            .Where(a => a.Kind is Models.AccountKind.CreditCard or Models.AccountKind.Loan)
            .Where(a => scope == "All"
                || a.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
            .Where(a => a.Balance > 0m)
            .Select(a =>
            {
                // A recorded minimum of zero or less is treated as missing; 800.00 owing with none
                // gets max(25, 16.00) = 25.00.
                var min = a.MinPayment is > 0m
                    ? a.MinPayment.Value
                    // No minimum on record: assume 2% with a $25 floor,
                    // the standard card approximation.
                    : Math.Max(25m, Math.Round(a.Balance * 0.02m, 2));
                return new DebtLine(a.Id,
                    string.IsNullOrWhiteSpace(a.Name) ? a.Institution : a.Name,
                    a.Institution, a.Balance, a.AprPercent ?? 0m, min);
            })
            .OrderByDescending(d => d.AprPercent)
            .ToList();
    }

    /// Simulate the payoff. <paramref name="method"/> picks where the spare
    /// money above the minimums goes. Deterministic: the same debts, method and
    /// payment always give the same schedule.
    public static DebtPlan Plan(
        IReadOnlyList<DebtLine> debts, string method, decimal monthlyPayment,
        DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        // With no debts the plan is empty rather than a zero-month schedule, so the method still
        // reaches the Planner with a reason to show.
        if (debts.Count == 0)
        {
            return DebtPlan.None(method,
                "No credit-card or loan balances on file, so there is nothing to pay off.");
        }

        var minTotal = debts.Sum(d => d.MinPayment);
        // A payment below the minimums is kept as entered (negatives become zero) and simulated
        // anyway; only the feasible flag and the basis text say it falls short.
        if (monthlyPayment < minTotal) monthlyPayment = Math.Max(monthlyPayment, 0m);
        var feasible = monthlyPayment >= minTotal;

        // The order the extra money is poured into.
        var ranked = method == "snowball"
            ? debts.OrderBy(d => d.Balance).ThenByDescending(d => d.AprPercent).ToList()
            : debts.OrderByDescending(d => d.AprPercent).ThenBy(d => d.Balance).ToList();

        // Keyed by account id, so two lines sharing an id would throw here; each debt is expected
        // to come from a distinct account.
        var balance = debts.ToDictionary(d => d.AccountId, d => d.Balance);
        var interest = debts.ToDictionary(d => d.AccountId, _ => 0m);
        var cleared = new Dictionary<long, int>();

        var month = 0;
        // Half a cent counts as paid off, so rounding residue from the monthly interest never
        // keeps the loop running for a balance that shows as zero.
        while (month < MaxMonths && balance.Values.Any(b => b > 0.005m))
        {
            month++;

            // 1. Interest accrues on what is still owed.
            foreach (var d in ranked)
            {
                if (balance[d.AccountId] <= 0m) continue;
                // Monthly interest is APR / 12 on the carried balance, rounded to cents: 1,000.00
                // at 24% adds 20.00 this month.
                var charge = Math.Round(balance[d.AccountId] * d.AprPercent / 100m / 12m, 2);
                balance[d.AccountId] += charge;
                interest[d.AccountId] += charge;
            }

            // 2. Every account gets its minimum (capped at what it owes).
            var left = monthlyPayment;
            foreach (var d in ranked)
            {
                // A short payment runs out part-way down the ranking, so later accounts get less
                // than their minimum or nothing that month.
                if (left <= 0m) break;
                if (balance[d.AccountId] <= 0m) continue;
                // Minimum, balance and what is left each cap the payment; a 30.00 minimum on 12.40
                // owing pays 12.40 and frees the rest for step 3.
                var pay = Math.Min(Math.Min(d.MinPayment, balance[d.AccountId]), left);
                balance[d.AccountId] -= pay;
                left -= pay;
            }

            // 3. The rest lands on the method's target, then rolls down the
            //    ranking as accounts reach zero.
            foreach (var d in ranked)
            {
                // Whatever the minimums freed up, including from accounts that just cleared, goes
                // to the first debt in the ranking still owing and spills to the next.
                if (left <= 0m) break;
                if (balance[d.AccountId] <= 0m) continue;
                var pay = Math.Min(balance[d.AccountId], left);
                balance[d.AccountId] -= pay;
                left -= pay;
            }

            // Only the first month an account reaches zero is recorded; it cannot rise again
            // because interest is skipped on zero balances.
            foreach (var d in ranked)
                if (balance[d.AccountId] <= 0.005m && !cleared.ContainsKey(d.AccountId))
                    cleared[d.AccountId] = month;
        }

        var payoffs = ranked.Select(d =>
        {
            // An account still owing after MaxMonths reports MaxMonths and no payoff date instead
            // of a misleading finish.
            var neverClears = !cleared.ContainsKey(d.AccountId);
            return new DebtPayoff(d.AccountId, d.Name, d.Balance,
                Math.Round(interest[d.AccountId], 2),
                neverClears ? MaxMonths : cleared[d.AccountId],
                neverClears ? null : now.AddMonths(cleared[d.AccountId]),
                neverClears);
        }).ToList();

        // A schedule that never clears would otherwise read as finishing
        // "after 600 months" — a number that looks like a plan.
        var anyNever = payoffs.Any(p => p.NeverClears);
        // Any never-clearing debt makes the whole plan undated; otherwise the plan lasts as long
        // as its slowest debt.
        var months = anyNever
            ? MaxMonths
            : payoffs.Count == 0 ? 0 : payoffs.Max(p => p.Months);

        return new DebtPlan(
            method, payoffs, monthlyPayment, minTotal,
            Math.Round(payoffs.Sum(p => p.InterestPaid), 2),
            months, anyNever ? null : now.AddMonths(months), feasible,
            BasisText(feasible, anyNever, minTotal, monthlyPayment, debts.Count));
    }

    /// The two numbers the Planner is built on. "Snowball vs avalanche" with
    /// no arithmetic offered is the calculator version of this screen; the
    /// difference in interest and in the date the last debt clears is the
    /// decision.
    public static DebtComparison Compare(
        Db db, string scope, decimal extra, string? method = null, DateTime? today = null)
    {
        var debts = Debts(db, scope);
        var minTotal = debts.Sum(d => d.MinPayment);
        // The chosen plan is paid only the minimums, while both comparison plans get the extra on
        // top; the savings below are what the extra buys.
        var chosen = Plan(debts, method ?? "avalanche", minTotal, today);
        var avalanche = Plan(debts, "avalanche", minTotal + Math.Max(0m, extra), today);
        var snowball = Plan(debts, "snowball", minTotal + Math.Max(0m, extra), today);
        // The comparison is against the same method with the extra, so the saving reflects the
        // extra payment rather than a method switch.
        var better = (method ?? "avalanche") == "snowball" ? snowball : avalanche;

        return new DebtComparison(avalanche, snowball, chosen,
            Math.Max(0m, chosen.TotalInterest - better.TotalInterest),
            Math.Max(0, chosen.Months - better.Months));
    }

    // ---- Persisted choices ------------------------------------------------

    public static string LoadMethod(Db db, string scope)
    {
        // Keys are per scope, such as "DebtMethod:Business", so each scope remembers its own
        // choice.
        var saved = db.GetSetting($"{MethodKey}:{scope}", "avalanche");
        // An unknown or stale saved value falls back to avalanche instead of reaching Plan.
        return DebtMethod.All.Contains(saved) ? saved : "avalanche";
    }

    public static void SaveMethod(Db db, string scope, string method)
        => db.SetSetting($"{MethodKey}:{scope}",
            DebtMethod.All.Contains(method) ? method : "avalanche");

    public static decimal LoadExtra(Db db, string scope)
    {
        var raw = db.GetSetting($"{ExtraKey}:{scope}", "0");
        // Unparseable, zero or negative saved text all read as no extra.
        return decimal.TryParse(raw, out var d) && d > 0m ? d : 0m;
    }

    public static void SaveExtra(Db db, string scope, decimal extra)
        => db.SetSetting($"{ExtraKey}:{scope}", Math.Max(0m, extra).ToString("0.##"));

    private static string BasisText(
        bool feasible, bool anyNever, decimal minimums, decimal payment, int count)
    {
        // The shortfall message takes priority: when minimums are not covered, a never-clearing
        // debt is the expected result and not separately explained.
        if (!feasible)
        {
            return $"{payment:C0} a month does not cover the {minimums:C0} of minimum payments on " +
                   $"{count} debt(s). The schedule below is what that money would do, but it is not a plan " +
                   "that keeps the accounts current.";
        }
        if (anyNever)
        {
            return "At this payment the interest on at least one debt grows faster than it is being paid " +
                   "down, so it never clears. Raising the payment, or the balance transfer nobody wants to " +
                   "think about, are the two things that change that.";
        }
        return $"{count} debt(s), {minimums:C0} of minimums, {payment:C0} a month going out. " +
               "Interest is charged monthly on the balance carried into each month.";
    }
}
