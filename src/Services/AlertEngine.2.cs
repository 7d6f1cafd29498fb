/*
 * Turns the app's stored accounts, budgets, ledger, bills, subscriptions and forecast into alert
 * rows for the Personal and Business scopes. Evaluate reads a scope's rules and sends each one to
 * a builder chosen by its Kind string. It then asks the database to resolve that kind's alerts,
 * keeping only the keys just built, and offers each candidate to RaiseAlert. The builders share no
 * state, only the key helpers. A key's shape decides when an alert may appear again: per month,
 * per dated occurrence, per ledger entry, or per shortfall month. Failures are caught at each
 * step, so one failing rule or row does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;


namespace CynoVo.Services


{
    /// <summary>
    /// Works out which warnings are true right now.
    ///
    /// The engine reads the tables the app already has and writes rows of alerts;
    /// the notification panel reads those rows back.
    /// </summary>
    public static class AlertEngine
    {
        /// <summary>
        /// Evaluate every enabled rule for one scope. Raises the alerts of a rule that is
        /// still true and resolves any that no longer are.
        /// </summary>
        public static AlertRun Evaluate(Db db, string scope, DateTime? today = null)
        {
            // Every builder compares against this midnight value, so the time of day never shifts
            // a window; a caller can pass a fixed day to evaluate as if it were that date.
            var now = (today ?? DateTime.Today).Date;
            List<AlertRule> rules;
            // If the rule list cannot be read, nothing is resolved or raised for the scope and the
            // empty run is returned.
            try { rules = db.GetAlertRules(scope); }
            catch { return AlertRun.Nothing; }

            var raised = new List<Alert>();
            var resolved = 0;

            foreach (var rule in rules)
            {
                List<Alert> found;
                // A builder that throws skips the whole rule, including the resolve step, so its
                // existing alerts stay as they are rather than being cleared.
                try { found = Candidates(db, scope, rule, now); }
                catch { continue; }
                // Candidates are still built for a disabled rule, then dropped; the empty key list
                // means the resolve call below keeps none of that kind.
                if (!rule.IsEnabled) found = new List<Alert>();

                // Resolving runs before raising so that a key still produced this time is kept,
                // while stale keys of the same kind are closed.
                try { resolved += db.ResolveAlertsExcept(scope, rule.Kind, found.Select(f => f.AlertKey)); }
                catch { }

                foreach (var alert in found)
                {
                    // Only alerts that RaiseAlert reports true for are counted as raised; a false
                    // result or an exception leaves the alert out of the run.
                    try { if (db.RaiseAlert(alert)) raised.Add(alert); }
                    catch { }
                }
            }

            List<Alert> active;
            // The active list is read after all rules have run, so it reflects this evaluation's
            // raises and resolves.
            try { active = db.GetAlerts(scope, activeOnly: true); }
            catch { active = new List<Alert>(); }

            return new AlertRun(raised, resolved, active);
        }

        /// <summary>Evaluate both scopes.</summary>
        public static AlertRun EvaluateAll(Db db, DateTime? today = null)
        {
            var raised = new List<Alert>();
            var resolved = 0;
            // Each scope's own active list is discarded here; only the raised alerts and resolved
            // counts are summed.
            foreach (var scope in new[] { "Personal", "Business" })
            {
                var run = Evaluate(db, scope, today);
                raised.AddRange(run.Raised);
                resolved += run.Resolved;
            }
            List<Alert> active;
            // The final active list is read once with a null scope instead of joining the two
            // per-scope lists.
            try { active = db.GetAlerts(null, true); }
            catch { active = new List<Alert>(); }
            return new AlertRun(raised, resolved, active);
        }

        // ---------------------------------------------------------------
        // Rules
        // ---------------------------------------------------------------

        private static List<Alert> Candidates(Db db, string scope, AlertRule rule, DateTime now)
        {
            // Kind is matched exactly, case included; an unknown kind yields no candidates, so
            // Evaluate resolves every stored alert of that kind.
            switch (rule.Kind)
            {
                case "low.balance":         return LowBalance(db, scope, rule, now);
                case "category.overspend":  return Overspend(db, scope, rule, now);
                case "bill.due":            return BillsDue(db, scope, rule, now);
                case "unusual.transaction": return Unusual(db, scope, rule, now);
                case "subscription.price":  return PriceRises(db, scope, rule, now);
                case "subscription.renewal":return Renewals(db, scope, rule, now);
                case "cash.shortfall":      return Shortfall(db, scope, rule, now);
                default:                    return new List<Alert>();
            }
        }

        private static List<Alert> LowBalance(Db db, string scope, AlertRule rule, DateTime now)
        {
            var found = new List<Alert>();
            // Threshold is a money floor here. For example, with a floor of 100, a balance of 40
            // gives a Warning and a balance of -5 gives an Urgent alert.
            var floor = rule.Threshold;

            // Only bank, savings and credit card accounts count, the scope is matched without
            // regard to case, and a balance exactly at the floor does not alert.
            foreach (var acct in db.GetAccounts(false)
                .Where(a => a.Kind is AccountKind.Bank or AccountKind.Savings or AccountKind.CreditCard)
                .Where(a => a.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))
                .Where(a => a.Balance < floor))
            {
                // Keyed with the month so the warning comes back for a NEW dip, but not
                // on every refresh while the account stays low.
                found.Add(new Alert
                {
                    Scope     = scope,
                    Kind      = rule.Kind,
                    Severity  = acct.Balance <= 0 ? AlertSeverity.Urgent : AlertSeverity.Warning,
                    AlertKey  = StateKey(rule.Kind, acct.Id.ToString(), now),
                    Title     = $"{acct.Name} is down to {acct.Balance:C0}",
                    Body      = $"That is below the {floor:C0} you asked to be warned at. " +
                                 "Change the level on Settings ▸ Alerts.",
                    Amount    = acct.Balance,
                    Route     = BillsRoute(scope),
                    RaisedAt  = DateTime.Now,
                });
            }
            return found;
        }

        private static List<Alert> Overspend(Db db, string scope, AlertRule rule, DateTime now)
        {
            var found = new List<Alert>();
            // Budgets with a zero or negative limit are ignored, and with none left no ledger
            // reading is done.
            var budgets = db.GetBudgets(scope).Where(b => b.MonthlyLimit > 0).ToList();
            if (budgets.Count == 0) return found;

            var start   = new DateTime(now.Year, now.Month, 1);
            // The window runs from the first of the month to the start of tomorrow, so all of
            // today's movements are included; income is excluded.
            var movements = LedgerReader.Movements(db, scope, start, now.AddDays(1))
                .Where(m => !m.IsIncome)
                .ToList();

            var spent = movements
                .GroupBy(m => m.Category, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(m => m.Amount), StringComparer.OrdinalIgnoreCase);

            // Threshold is a fraction of the limit, defaulting to 0.9 when not positive. With a
            // 500 limit the alert starts at 450: spending 480 gives a Notice, spending 520 a
            // Warning that says 20 over.
            var warnAt = rule.Threshold > 0 ? rule.Threshold : 0.9m;

            foreach (var b in budgets)
            {
                // A category with no spending this month stays at zero and is skipped by the check
                // below.
                spent.TryGetValue(b.Category, out var done);
                if (done < b.MonthlyLimit * warnAt) continue;

                // Spending exactly at the limit counts as nearly spent, not over.
                var pastIt = done > b.MonthlyLimit;
                found.Add(new Alert
                {
                    Scope     = scope,
                    Kind      = rule.Kind,
                    Severity  = pastIt ? AlertSeverity.Warning : AlertSeverity.Notice,
                    AlertKey  = StateKey(rule.Kind, b.Category, now),
                    Title     = pastIt
                                  ? $"{b.Category} is {done - b.MonthlyLimit:C0} over budget"
                                  : $"{b.Category} is nearly spent for the month",
                    Body      = $"{done:C0} of {b.MonthlyLimit:C0} used, with {DaysLeftInMonth(now)} day(s) of the month to go.",
                    Amount    = done,
                    Route     = scope == "Business" ? "BizBudget" : "PerBudget",
                    RaisedAt  = DateTime.Now,
                });
            }
            return found;
        }

        private static List<Alert> BillsDue(Db db, string scope, AlertRule rule, DateTime now)
        {
            // Threshold is a day count, at least 1 and truncated when cast, so 2.7 gives 2 days
            // and 0 gives 1.
            var window = (int)Math.Max(1, rule.Threshold);

            // The SAME calendar the Bills page draws, so an alert can never disagree with the
            // list it sends you to.
            var calendar = BillsCalendar.Build(db, scope, now, now.AddDays(window), reference: now);

            // Only a manual bill one day away or less becomes a Warning. The key uses the match
            // key, or the name when the match key is empty, plus the due date, so each occurrence
            // of a bill gets its own alert.
            return calendar.Outgoing.Select(item =>
            {
                // A manual bill due within a day is a warning; anything further off, or on
                // autopay, is quieter.
                return new Alert
                {
                    Scope    = scope,
                    Kind     = rule.Kind,
                    Severity = !item.IsAutoPay && item.DaysAway <= 1 ? AlertSeverity.Warning : AlertSeverity.Notice,
                    AlertKey = EventKey(rule.Kind, item.MatchKey.Length > 0 ? item.MatchKey : item.Name, item.On),
                    Title    = $"{item.Name} is due {item.WhenDisplay}",
                    Body     = $"{item.AmountDisplay}{(item.IsAutoPay ? ", on autopay." : ".")}" +
                                (item.IsEstimated ? " This one was found in your history — confirm it on the Bills page to pin the date." : ""),
                    Amount   = item.Amount,
                    DueOn    = item.On,
                    Route    = BillsRoute(scope),
                    RaisedAt = DateTime.Now,
                };
            }).ToList();
        }

        private static List<Alert> Unusual(Db db, string scope, AlertRule rule, DateTime now)
        {
            var found = new List<Alert>();
            // Threshold is a multiple of the typical charge and defaults to 3 when it is 1 or
            // less.
            var multiple = rule.Threshold > 1 ? rule.Threshold : 3.0m;

            List<LedgerEntry> entries;
            // If the ledger read fails, an empty list comes back, so Evaluate passes no keys for
            // this kind when it resolves.
            try { entries = db.GetLedgerEntries(now.AddMonths(-18), now.AddDays(1), scope); }
            catch { return found; }

            // Group by merchant. The question is "is THIS charge much more than that place
            // normally charges", and it needs at least three earlier ones to mean anything.
            var rows = entries
                .Where(e => e.Amount < 0 && (e.Kind == MoneyKind.Spending || e.Kind == MoneyKind.Expense))
                .Select(e => new
                {
                    Entry  = e,
                    Vendor = SubscriptionDetector.NormalizeMerchant(
                        string.IsNullOrWhiteSpace(e.Merchant) ? e.Description : e.Merchant),
                    Amount = Math.Abs(e.Amount),
                })
                .Where(x => x.Vendor.Length >= 3)
                .ToList();

            // Only charges posted in the last 30 days are tested, but the full 18 months of rows
            // serve as history. Rows are outgoing spending or expense entries whose normalized
            // vendor has at least three characters.
            foreach (var candidate in rows.Where(x => x.Entry.PostedAt.Date >= now.AddDays(-30)).ToList())
            {
                // History is the same normalized vendor posted strictly earlier than the
                // candidate, so each candidate is judged only against what came before it.
                var earlier = rows.Where(x => x.Vendor == candidate.Vendor && x.Entry.PostedAt < candidate.Entry.PostedAt).Select(x => x.Amount).ToList();
                if (earlier.Count < 3) continue;

                // For example, if the typical earlier amount is 22 and the multiple is 3, a charge
                // of 66 or more is flagged. A non-positive typical value never alerts.
                var typical = LedgerReader.Median(earlier);
                if (typical <= 0 || candidate.Amount < typical * multiple) continue;

                var label = string.IsNullOrWhiteSpace(candidate.Entry.Merchant) ? candidate.Entry.Description : candidate.Entry.Merchant;
                found.Add(new Alert
                {
                    Scope    = scope,
                    Kind     = rule.Kind,
                    Severity = AlertSeverity.Urgent,
                    AlertKey = $"{rule.Kind}:{candidate.Entry.Id}",
                    Title    = $"{candidate.Amount:C0} at {label} is unusual",
                    Body     = $"You normally spend about {typical:C0} there, across {earlier.Count} earlier charges. " +
                               "It may be perfectly fine — a bigger shop, an annual renewal — but it is worth a look.",
                    Amount   = candidate.Amount,
                    DueOn    = candidate.Entry.PostedAt.Date,
                    Route    = scope == "Business" ? "BizTx" : "PerTx",
                    RaisedAt = DateTime.Now,
                });
            }
            return found;
        }

        private static List<Alert> PriceRises(Db db, string scope, AlertRule rule, DateTime now)
        {
            var scan = SubscriptionDetector.Scan(db, scope, 40);
            // Threshold is the smallest rise worth reporting, with a floor of 0.01.
            var min  = Math.Max(0.01m, rule.Threshold);

            return scan.Active
                .Where(s => s.PriceWentUp && s.PriceIncrease >= min)
                .Select(s =>
                {
                    // AnnualCost divided by TypicalAmount gives charges per year. A rise of 2 on a
                    // 12 charge costing 144 a year is 12 charges, so 24 more a year; a
                    // non-positive typical amount gives 0 and avoids dividing by zero.
                    var extraPerYear = s.TypicalAmount <= 0 ? 0 : s.PriceIncrease * (s.AnnualCost / s.TypicalAmount);
                    return new Alert
                    {
                        Scope    = scope,
                        Kind     = rule.Kind,
                        Severity = AlertSeverity.Notice,
                        // Keyed on the LATEST charge, so each new rise is a new alert rather
                        // than the same one re-raised every refresh.
                        AlertKey = EventKey(rule.Kind, s.Merchant, s.LastSeen),
                        Title    = $"{s.Merchant} went up by {s.PriceIncrease:C}",
                        Body     = $"Now {s.TypicalAmount:C} {s.CadenceDisplay} — {extraPerYear:C0} a year more than before.",
                        Amount   = s.PriceIncrease,
                        Route    = "Subscriptions",
                        RaisedAt = DateTime.Now,
                    };
                })
                .ToList();
        }

        private static List<Alert> Renewals(Db db, string scope, AlertRule rule, DateTime now)
        {
            // Threshold is the notice period in days, at least 1 and truncated when cast.
            var notice = (int)Math.Max(1, rule.Threshold);
            var scan   = SubscriptionDetector.Scan(db, scope, 40);

            // Both ends of the window are inclusive, and the pattern match guarantees NextExpected
            // has a value for the lookups below.
            return scan.Active
                .Where(s => s.NextExpected is { } d && d >= now && d <= now.AddDays(notice))
                .Select(s => new Alert
                {
                    Scope    = scope,
                    Kind     = rule.Kind,
                    Severity = AlertSeverity.Notice,
                    AlertKey = EventKey(rule.Kind, s.Merchant, s.NextExpected!.Value),
                    Title    = $"{s.Merchant} renews {Relative(s.NextExpected!.Value, now)}",
                    Body     = $"{s.TypicalAmount:C} {s.CadenceDisplay}, {s.AnnualCost:C0} a year. " +
                                "Cancel before it goes out if you no longer use it.",
                    Amount   = s.TypicalAmount,
                    DueOn    = s.NextExpected,
                    Route    = "Subscriptions",
                    RaisedAt = DateTime.Now,
                })
                .ToList();
        }

        private static List<Alert> Shortfall(Db db, string scope, AlertRule rule, DateTime now)
        {
            // Threshold is the forecast horizon in days, never less than 7.
            var days = (int)Math.Max(7, rule.Threshold);
            var projection = CashflowForecast.Project(db, scope, days, reference: now);

            // A forecast with no data or no shortfall date yields no alert, so Evaluate resolves
            // any earlier shortfall alert.
            if (!projection.HasData || projection.ShortfallOn is null) return new List<Alert>();

            var on   = projection.ShortfallOn.Value;
            // Whole days until the shortfall; 14 or fewer make the alert Urgent.
            var away = (on - now).Days;

            // The key holds only the year and month of the shortfall date, so a date that moves
            // within the same month keeps the same alert, while a move into another month gives a
            // new one. No Amount is set.
            return new List<Alert>
            {
                new Alert
                {
                    Scope    = scope,
                    Kind     = rule.Kind,
                    Severity = away <= 14 ? AlertSeverity.Urgent : AlertSeverity.Warning,
                    AlertKey = $"{rule.Kind}:{on:yyyy-MM}",
                    Title    = $"You run short on {on:ddd d MMM}",
                    Body     = $"On the bills, paydays and everyday spending on record, the balance goes below zero " +
                                $"in {away} day(s). {projection.Basis}",
                    DueOn    = on,
                    Route    = BillsRoute(scope),
                    RaisedAt = DateTime.Now,
                },
            };
        }

        // ---------------------------------------------------------------
        // Keys and small helpers
        // ---------------------------------------------------------------

        /// <summary>A state alert (low balance, overspend) comes back once for each new month it is still true in.</summary>
        private static string StateKey(string kind, string subject, DateTime now) =>
            $"{kind}:{subject}:{now:yyyy-MM}";

        /// <summary>Where an alert about a bill, a balance or the calendar should take you. The two
        /// worlds have their own pages, so a personal alert should not land on the
        /// business one and vice versa.</summary>
        private static string BillsRoute(string scope) =>
            scope.Equals("Business", StringComparison.OrdinalIgnoreCase) ? "BizBills" : "PerBills";

        /// <summary>An event alert comes back once for each new occurrence of it.</summary>
        private static string EventKey(string kind, string subject, DateTime on) =>
            $"{kind}:{SubscriptionDetector.NormalizeMerchant(subject)}:{on:yyyy-MM-dd}";

        /// <summary>Days left in the given calendar month, including today.</summary>
        private static int DaysLeftInMonth(DateTime now) => DateTime.DaysInMonth(now.Year, now.Month) - now.Day + 1;

        /// <summary>
        /// Dates are compared at midnight. More than one day away reads "in n days", exactly one
        /// reads "tomorrow", and zero or a past date reads "today".
        /// </summary>
        private static string Relative(DateTime when, DateTime now)
        {
            var days = (when.Date - now.Date).Days;
            return days switch
            {
                > 1  => $"in {days} days",
                1    => "tomorrow",
                _    => "today",
            };
        }
    }
}
