using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services.Calculators;

/// <summary>
/// Builds the "start from my own records" suggestions for the calculator.
///
/// Each kind of record feeds one or two of the calculator's figures, and only the figures this
/// application actually holds. A price, a rate or a property tax are things the person has to
/// know for themselves.
///
/// Nothing in here writes to the database. It reads, and it proposes; the calculator decides, when
/// the person asks, whether to take a proposal. That is the whole of the review step — the
/// suggestion is applied to a copy, so answering it cannot alter a record.
///
/// A kind this file does not handle returns an empty prefill. That is not a gap in the logic: there
/// are sheets that no record feeds, and those get an empty prefill that says so.
/// </summary>
public static class ScenarioPrefill
{
    /// <summary>Everything on file that could start one kind of sheet.</summary>
    /// <param name="today">
    /// The date the last year of pay is counted back from. Injectable rather than read off the
    /// clock, so the figures do not change under a test that runs across a month boundary.
    /// </param>
    public static Prefill For(Db db, string kind, string scope = "Personal", DateTime? today = null)
    {
        // Only the date is used, so a passed-in time of day never shifts the year being counted
        // back.
        var now = (today ?? DateTime.Today).Date;

        try
        {
            return kind switch
            {
                "mortgage" => Mortgage(db, scope, now),
                "refinance" => Refinance(db, scope),
                "auto" => Auto(db, scope),
                "card" => Card(db, scope),
                "debt" => Debts(db, scope),
                "savings" => Goals(db, scope),
                "growth" => Growth(db, scope),
                "dividends" or "portfolio" => Holdings(db, scope, kind),
                _ => Prefill.None(kind, "Nothing on file feeds this one — every figure is yours to enter.")
            };
        }
        catch
        {
            // A read that fails here must not throw into the page: the calculator works with no
            // prefill at all, and an empty one is the honest way to say nothing could be offered.
            return Prefill.None(kind, "Your records could not be read just now, so nothing is offered here.");
        }
    }

    /// <summary>
    /// The inputs the sheet will open with: the ones it was going to open with, with the ticked
    /// suggestions applied over them. Never mutates <paramref name="inputs"/>.
    /// </summary>
    public static ScenarioInputs Apply(ScenarioInputs inputs, IEnumerable<PrefillSuggestion> chosen)
    {
        // The suggestions act only on the clone, so the inputs passed in stay as they were even if
        // one of them throws partway through.
        var applied = inputs.Clone();
        // Suggestions are applied in the order given, so when two write the same figure, the later
        // one wins.
        foreach (var suggestion in chosen) suggestion.Apply(applied);
        return applied;
    }

    private static Prefill Mortgage(Db db, string scope, DateTime now)
    {
        var suggestions = new List<PrefillSuggestion>();

        // This covers the twelve months ending on the given date, measured from midnight of that
        // day.
        var incomes = db.GetIncomes(now.AddMonths(-12), now)
            .Where(i => scope == "All" || i.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)).ToList();

        if (incomes.Count > 0)
        {
            // Gross where it was entered, because affordability is about what comes in before the
            // tax is taken. Where it was not, this falls back to take-home and says so — a figure
            // that is visibly a net estimate, not one passed off as a gross.
            var grossKnown = incomes.Any(p => p.Gross is > 0);
            // Once any record carries a gross figure, every record's gross is used, with net
            // filling in only where gross is missing. The label only calls the result take-home
            // when no gross was entered anywhere.
            var annual = incomes.Sum(p => grossKnown ? p.Gross ?? p.Net : p.Net);
            // Divided by the months the records fall in: 12 records summing to 54,000 give 4,500 a
            // month, and so do 3 monthly records summing to 13,500.
            var monthly = Money.Round(annual / incomes.Select(p => (p.ReceivedAt.Year, p.ReceivedAt.Month)).Distinct().Count());
            if (monthly > 0)
            {
                suggestions.Add(new PrefillSuggestion(
                    "home.grossMonthlyIncome",
                    "Gross monthly income",
                    grossKnown
                        ? $"{incomes.Count} pay record(s) over the last year"
                        : $"{incomes.Count} pay record(s) — take-home, not gross, so this is on the low side",
                    i =>
                    {
                        // The closure captures the monthly figure worked out above, so applying it
                        // later gives the same amount that was shown.
                        i.Set("home.grossMonthlyIncome", monthly);
                    },
                    monthly,
                    FigureFormat.Money));
            }
        }

        // Minimums on the debts on file are what those debts cost every month whether they are paid
        // down or not — which is exactly what the mortgage calculator asks when it asks how much of
        // your income is already spoken for.
        var minimums = Money.Round(DebtPlanner.Debts(db, scope).Sum(d => d.MinPayment));
        // A total of zero, which is what happens when no debts are on file, offers nothing rather
        // than a zero figure.
        if (minimums > 0)
        {
            suggestions.Add(new PrefillSuggestion(
                "home.otherMonthlyDebt",
                "Other monthly debt payments",
                "minimum payments on your cards and loans",
                i =>
                {
                    i.Set("home.otherMonthlyDebt", minimums);
                },
                minimums,
                FigureFormat.Money));
        }

        // The house being bought is usually not in the app at all, but the money that would pay for
        // part of it generally is. This is what is sitting in the savings accounts on file — a
        // starting point for the person to edit, not a recommendation of what to take out.
        var savings = LiquidSavings(db, scope);
        // Zero or a negative balance offers no deposit at all.
        if (savings > 0)
        {
            suggestions.Add(new PrefillSuggestion(
                "home.down",
                "Deposit",
                "everything in your savings accounts — a starting point, not a recommendation",
                i =>
                {
                    i.Set("home.down", savings);
                },
                savings,
                FigureFormat.Money));
        }

        return new Prefill(
            "mortgage",
            suggestions,
            "The price, the rate and the property tax are not things this app knows. " +
            "What it can offer is your income and what you are already paying out.");
    }

    private static Prefill Refinance(Db db, string scope)
    {
        var loans = Accounts(db, scope)
            .Where(a => a.Kind == AccountKind.Loan && a.Balance > 0)
            .ToList();

        var suggestions = new List<PrefillSuggestion>();
        foreach (var loan in loans)
        {
            var name = Named(loan);
            var balance = loan.Balance;
            var apr = loan.AprPercent ?? 0m;

            suggestions.Add(new PrefillSuggestion(
                "refi.balance",
                $"{name} — balance and rate",
                apr > 0 ? $"{loan.Institution}, at {apr:0.##}%" : $"{loan.Institution} — no rate on file",
                i =>
                {
                    // The balance and the rate go in together so they always describe the same
                    // loan. When several loans are ticked, the last one applied wins.
                    i.Set("refi.balance", balance);
                    // A missing rate is read as 0 and left unset, so whatever rate the sheet
                    // already had stays in place rather than being set to zero.
                    if (apr > 0) i.Set("refi.oldApr", apr);
                },
                balance,
                FigureFormat.Money));
        }

        // The number of payments left on the loan is not recorded anywhere — an Account carries a
        // balance and a payment, not a term — so that figure is left blank for the person to know.
        return new Prefill(
            "refinance",
            suggestions,
            loans.Count == 0
                ? "No loan accounts on file, so there is nothing to offer here."
                : "How many months are left to run is not recorded anywhere — that one is yours to enter.");
    }

    private static Prefill Auto(Db db, string scope)
    {
        var suggestions = new List<PrefillSuggestion>();

        var savings = LiquidSavings(db, scope);
        if (savings > 0)
        {
            suggestions.Add(new PrefillSuggestion(
                "auto.down",
                "Deposit",
                "everything in your savings accounts",
                i =>
                {
                    i.Set("auto.down", savings);
                },
                savings,
                FigureFormat.Money));
        }

        // A loan on file is usually what is owed on the car being traded in. It is offered as a
        // trade-in payoff, for someone who is trading rather than buying out for cash.
        foreach (var loan in Accounts(db, scope).Where(a => a.Kind == AccountKind.Loan && a.Balance > 0))
        {
            var name = Named(loan);
            var balance = loan.Balance;
            suggestions.Add(new PrefillSuggestion(
                "auto.tradePayoff",
                $"Still owed on {name}",
                $"{loan.Institution} — use this if {name} is the car you are trading in",
                i =>
                {
                    i.Set("auto.tradePayoff", balance);
                },
                balance,
                FigureFormat.Money));
        }

        return new Prefill(
            "auto",
            suggestions,
            "The price, the rate and what the trade-in is worth all come from the dealer, not from here.");
    }

    private static Prefill Card(Db db, string scope)
    {
        var cards = Accounts(db, scope)
            .Where(a => a.Kind == AccountKind.CreditCard && a.Balance > 0)
            .ToList();

        // One suggestion per card, not one for the lot: whether to move a balance is about that
        // card's rate against that card's charge, so folding them together would answer a question
        // nobody asked. The name the person gave the account is what they would recognise.
        var suggestions = cards.Select(card =>
        {
            var name = Named(card);
            var balance = card.Balance;
            var apr = card.AprPercent ?? 0m;
            var minimum = card.MinPayment ?? 0m;
            var limit = card.CreditLimit ?? 0m;

            return new PrefillSuggestion(
                "card.balance",
                name,
                $"{balance:C0}" + (apr > 0 ? $" at {apr:0.##}%" : ", no rate on file")
                    + (limit > 0 ? $", limit {limit:C0}" : ""),
                i =>
                {
                    i.Set("card.balance", balance);
                    if (apr > 0) i.Set("card.apr", apr);
                    // The card's minimum is offered as the fixed payment only when one is on file.
                    // Otherwise the sheet keeps its own value.
                    if (minimum > 0) i.Set("card.fixedPayment", minimum);
                    if (limit > 0) i.Set("card.creditLimit", limit);
                },
                balance,
                FigureFormat.Money);
        }).ToList();

        return new Prefill(
            "card",
            suggestions,
            cards.Count == 0
                ? "No card balances on file, so there is nothing to offer here."
                : "Balances move. Check these against the statement before you rely on the answer.");
    }

    private static Prefill Debts(Db db, string scope)
    {
        // The card and loan balances the person would otherwise retype into the payoff calculator
        // by hand.
        var debts = DebtPlanner.Debts(db, scope);
        if (debts.Count == 0)
            return Prefill.None("debt", "No card or loan balances on file, so there is nothing to plan a payoff for.");

        var total = Money.Round(debts.Sum(d => d.Balance));
        var planned = debts.Select(PlannedDebt.From).ToList();

        var suggestions = new List<PrefillSuggestion>
        {
            new(
                "debt",
                $"All {debts.Count} of your debts",
                $"{total:C0} across {debts.Count} account(s), with the rates and minimums on file",
                inputs =>
                {
                    // A whole-debt suggestion means take them ALL, in place of whatever was there.
                    // Keeping the old rows would double a debt the person could not tell apart.
                    inputs.ClearRows("debt");
                    foreach (var debt in planned)
                        inputs.AddRow("debt", row =>
                        {
                            row.Set("name", debt.Name).Set("balance", debt.Balance)
                               .Set("apr", debt.AprPercent).Set("min", debt.MinPayment)
                               // The account these came from.
                               .Set("accountId", (int)debt.AccountId);
                        });
                },
                total,
                FigureFormat.Money)
        };

        // A debt with no rate is the one trap in this: it is planned as an interest-free debt and
        // looks cheap to clear, which it is not — the rate is simply missing from the record.
        if (debts.Any(d => d.AprPercent <= 0))
        {
            // This entry does nothing when applied, since its action is empty. It exists only to
            // show the warning next to the real suggestion.
            suggestions.Add(new PrefillSuggestion(
                "debt",
                "Rates are missing on some of these",
                "a debt with no rate on file is planned as though it were interest free, which flatters it",
                _ => { },
                0m,
                FigureFormat.Count,
                "check before running"));
        }

        return new Prefill(
            "debt",
            suggestions,
            "Taking these in replaces whatever debts are in the calculator now.");
    }

    private static Prefill Goals(Db db, string scope)
    {
        // Goals with no target are left out, because there would be no amount to plan toward.
        var goals = db.GetGoals(scope).Where(g => g.Target > 0).ToList();

        var suggestions = goals.Select(goal =>
        {
            var target = goal.Target;
            var saved = goal.Saved;
            var monthly = goal.MonthlyPlan;
            var date = goal.TargetDate;

            return new PrefillSuggestion(
                "goal.amount",
                goal.Name,
                $"{saved:C0} of {target:C0}" + (date is DateTime d ? $", wanted by {d:MMM yyyy}" : ", no date set"),
                i =>
                {
                    i.Set("goal.amount", target);
                    i.Set("goal.saved", saved);
                    // With no target date on file, the sheet keeps whatever date it already had.
                    if (date is DateTime dueBy) i.Set("goal.targetDate", dueBy);
                    // The money is already going in every month — that is the plan on the goal —
                    // so the contribution the planner adds to is the same figure, not a separate one.
                    if (monthly > 0) i.Set("goal.plannedContribution", monthly);
                },
                target,
                FigureFormat.Money);
        }).ToList();

        return new Prefill(
            "savings",
            suggestions,
            goals.Count == 0
                ? "No goals with a target on file yet."
                : "What the money earns while it waits is not recorded anywhere — enter a rate, or leave it at zero.");
    }

    private static Prefill Growth(Db db, string scope)
    {
        var savings = LiquidSavings(db, scope);
        var suggestions = new List<PrefillSuggestion>();

        if (savings > 0)
        {
            suggestions.Add(new PrefillSuggestion(
                "growth.starting",
                "Starting balance",
                "your savings and cash accounts",
                i =>
                {
                    i.Set("growth.starting", savings);
                },
                savings,
                FigureFormat.Money));
        }

        // The figure being planned forward is a compounding balance, not a portfolio — but money
        // already sitting in holdings is usually the largest thing being grown from here, and it
        // can only be what was paid for them, since there is no price feed to do better.
        var invested = CostBasis(db, scope).Sum(h => h.Value);
        // This suggestion and the savings one both write "growth.starting". If both are ticked,
        // the one applied last replaces the other rather than adding to it.
        if (invested > 0)
        {
            suggestions.Add(new PrefillSuggestion(
                "growth.starting",
                "Starting balance, from investments",
                "what you paid for your holdings — there is no price feed here, so this is cost, not value",
                i =>
                {
                    // The rounding here is done inside the closure and again for the displayed
                    // figure. Both give the same amount.
                    i.Set("growth.starting", Money.Round(invested));
                },
                Money.Round(invested),
                FigureFormat.Money));
        }

        return new Prefill(
            "growth",
            suggestions,
            "The return is the one figure nobody can look up for you.");
    }

    private static Prefill Holdings(Db db, string scope, string kind)
    {
        var holdings = CostBasis(db, scope);
        // The kind passed in is kept on the empty prefill, so either sheet says the message under
        // its own name.
        if (holdings.Count == 0)
            return Prefill.None(kind, "No holdings on file, so there is nothing to offer here.");

        var invested = Money.Round(holdings.Sum(h => h.Value));
        var suggestions = new List<PrefillSuggestion>();

        // "portfolio" fills the repeating table of holdings. Any other kind that reaches here,
        // meaning "dividends", gets one offer for each holding.
        if (kind == "portfolio")
        {
            // One suggestion for the whole book rather than one per holding, because this sheet's
            // rows are a list of holdings — and this one already IS that list, so it goes in
            // through the repeating table rather than replacing a single set of scalars.
            // Clearing first and then adding every row is the same rule the debt suggestion
            // applies, so nothing already in the sheet is mixed with what filled itself.
            suggestions.Add(new PrefillSuggestion(
                "port.holding",
                $"All {holdings.Count} of your holdings",
                $"{invested:C0} at what you paid — there is no price feed here, so edit the prices before you rely on this",
                inputs =>
                {
                    // Clearing first means the sheet holds only the holdings on file, however many
                    // times this is applied.
                    inputs.ClearRows("port.holding");
                    foreach (var holding in holdings)
                        inputs.AddRow("port.holding", row =>
                            row.Set("symbol", holding.Symbol)
                               .Set("shares", holding.Shares)
                               .Set("price", holding.AveragePrice));
                },
                invested,
                FigureFormat.Money));
        }
        else
        {
            // Dividends is a single holding, so its offer stays per-holding. Each takes the
            // figures together, so a yield is never computed against a mixture of two holdings.
            foreach (var holding in holdings)
            {
                var captured = holding;
                suggestions.Add(new PrefillSuggestion(
                    "div.shares",
                    captured.Symbol,
                    $"{captured.Shares:0.####} shares at an average cost of {captured.AveragePrice:C2}",
                    i =>
                    {
                        i.Set("div.shares", captured.Shares);
                        // There is no market price on file, so the price is the average cost too.
                        // The yield on cost and the yield on price therefore start out equal until
                        // the person edits the price.
                        i.Set("div.costBasis", captured.AveragePrice);
                        i.Set("div.price", captured.AveragePrice);
                    },
                    captured.Value,
                    FigureFormat.Money));
            }
        }

        return new Prefill(
            kind,
            suggestions,
            "Prices here are what you paid, not what anything is worth today. " +
            "This app has no price feed — put today's price in yourself before reading anything into the result.");
    }

    /// <summary>
    /// The accounts on file in this scope.
    /// An empty list rather than a throw when the read fails: an account read that goes wrong must
    /// not take the calculator down with it.
    /// </summary>
    private static List<Account> Accounts(Db db, string scope)
    {
        try
        {
            // "All" is the scope that matches everything. Any other scope is compared without
            // regard to case.
            return db.GetAccounts()
                .Where(a => scope == "All" || a.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch
        {
            return new List<Account>();
        }
    }

    /// <summary>
    /// What an account is called in a label. Most people have named their accounts themselves,
    /// so the name is the better label where there is one, and the institution is the fallback.
    /// </summary>
    private static string Named(Account account) =>
        string.IsNullOrWhiteSpace(account.Name) ? account.Institution : account.Name;

    /// <summary>
    /// Money held: savings and cash, summed.
    /// Deliberately not every account — a loan's balance and a card's balance are amounts owed,
    /// and counting those as savings would start every calculator from a figure that is wrong.
    /// </summary>
    private static decimal LiquidSavings(Db db, string scope) =>
        Money.Round(Accounts(db, scope)
            .Where(a => a.Kind is AccountKind.Savings or AccountKind.Cash)
            .Sum(a => a.Balance));

    /// <summary>
    /// What each holding cost, averaged.
    ///
    /// This is cost, not value. The average price is what was paid per share, and nothing in this
    /// application records a market price, so there is no honest way to offer what a holding is
    /// worth today — only what it cost.
    /// </summary>
    private sealed record Holding(string Symbol, decimal Shares, decimal AveragePrice)
    {
        /// <summary>Paid for the remaining shares, rounded as a money figure.</summary>
        public decimal Value => Money.Round(Shares * AveragePrice);
    }

    private static List<Holding> CostBasis(Db db, string scope)
    {
        List<AssetTransaction> rows;
        try
        {
            // A null scope asks for every scope's transactions, which matches how "All" is treated
            // elsewhere.
            rows = db.GetAssetTransactions(scope == "All" ? null : scope);
        }
        catch
        {
            // A failed read gives no holdings, so the callers fall back to their "nothing on file"
            // path.
            return new List<Holding>();
        }

        var holdings = new List<Holding>();

        // Symbols are grouped without regard to case, so "abc" and "ABC" build one holding. The
        // label keeps the spelling of whichever row came first in the group.
        foreach (var group in rows.GroupBy(t => t.Symbol, StringComparer.OrdinalIgnoreCase))
        {
            decimal shares = 0m, cost = 0m;

            // Rows are replayed in date order because a sell only means something against the buys
            // made before it.
            foreach (var t in group.OrderBy(t => t.At))
            {
                if (t.Action.Equals("Sell", StringComparison.OrdinalIgnoreCase))
                {
                    // Moving-average cost is adjusted on a sale: taking shares out removes that
                    // proportion of what they cost, not what the whole remaining lot cost per share.
                    var sold = Math.Min(t.Quantity, shares);
                    // Each share sold removes the average cost per share, so the average held over
                    // the rest is unchanged. Example: 10 shares costing 105 with 4 sold leaves 105
                    // × 6 / 10 = 63 on 6 shares, still 10.50 each. The guard matters because a
                    // sell with no shares held would otherwise divide by zero.
                    if (shares > 0) cost = Money.Round(cost * (shares - sold) / shares);
                    shares -= sold;
                }
                else
                {
                    // Any action that is not "Sell" is counted as a buy, with its price and fees
                    // added to cost.
                    shares += t.Quantity;
                    cost = Money.Round(cost + (t.Quantity * t.Price) + t.Fees); // fees are part of what was paid
                }
            }

            // A symbol with shares left but no recorded cost is dropped too, because a zero
            // average price would offer a holding worth nothing.
            if (shares <= 0 || cost <= 0) continue; // sold it all, or nothing recorded against it

            holdings.Add(new Holding(
                group.Key,
                Money.RoundShares(shares),
                Money.Round(cost / shares, 4))); // a per-share price keeps partial cents of precision
        }

        // The largest holdings come first, so the per-holding dividend offers start with the ones
        // that matter most.
        return holdings.OrderByDescending(h => h.Value).ToList();
    }
}
