using System.Collections.Generic;
using System.Linq;
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services
{
    /// <summary>
    /// The outcome of one evaluation: the alerts newly raised, how many were resolved, and the alerts
    /// that are open afterwards.
    ///
    /// Every candidate is a kind + a stable key. For each rule, the kind and the keys that still hold
    /// are handed to ResolveAlertsExcept; a switched-off rule hands over none.
    /// </summary>
    public sealed record AlertRun(
        IReadOnlyList<Alert> Raised,
        int Resolved,
        IReadOnlyList<Alert> Open)
    {
        public static readonly AlertRun Nothing = new(System.Array.Empty<Alert>(), 0, System.Array.Empty<Alert>());

        /// <summary>How many of the open alerts the user has not read yet.</summary>
        public int UnreadCount => Open.Count(a => a.IsUnread);

        /// <summary>
        /// Urgent comes from a balance at or below zero, an unusual charge, or a shortfall within
        /// 14 days.
        /// </summary>
        public bool HasUrgent => Open.Any(a => a.Severity == AlertSeverity.Urgent);
    }

    public static class AlertEngine
    {
        /// <summary>Evaluate the rules for one workspace and refresh its alerts.</summary>
        public static AlertRun Evaluate(Db db, string scope, System.DateTime? today = null)
        {
            // Times are dropped so that day arithmetic and keys depend only on the calendar date.
            var now = (today ?? System.DateTime.Today).Date;

            List<AlertRule> rules;
            // When the rules cannot be read, nothing is resolved or raised, and the run reports no
            // open alerts even if some exist.
            try { rules = db.GetAlertRules(scope); }
            catch { return AlertRun.Nothing; }

            var raised = new List<Alert>();
            var resolved = 0;

            foreach (var rule in rules)
            {
                List<Alert> candidates;
                // A rule that throws skips ResolveAlertsExcept as well, so its open alerts stay as
                // they are rather than being cleared for lack of candidates.
                try { candidates = Candidates(db, scope, rule, now); }
                catch { continue; }                       // one rule that cannot be evaluated must not starve the rest

                // A switched-off rule stops raising, hence the empty key list below.
                if (!rule.IsEnabled) candidates = new List<Alert>();

                // Resolving runs before raising and gets the keys still holding, so those alerts
                // survive and only conditions that have ended are cleared.
                try { resolved += db.ResolveAlertsExcept(scope, rule.Kind, candidates.Select(a => a.AlertKey)); }
                catch { /* keep what is already raised */ }

                foreach (var candidate in candidates)
                {
                    try { if (db.RaiseAlert(candidate)) raised.Add(candidate); }
                    catch { /* a failed insert leaves the condition to be seen again next time */ }
                }
            }

            List<Alert> open;
            try { open = db.GetAlerts(scope, true); }
            catch { open = new List<Alert>(); }

            return new AlertRun(raised, resolved, open);
        }

        /// <summary>Evaluate both workspaces.</summary>
        public static AlertRun EvaluateAll(Db db, System.DateTime? today = null)
        {
            var raised = new List<Alert>();
            var resolved = 0;
            // These strings must match the "Business" checks used for routes.
            foreach (var scope in new[] { "Personal", "Business" })
            {
                var run = Evaluate(db, scope, today);
                raised.AddRange(run.Raised);
                resolved += run.Resolved;
            }

            List<Alert> open;
            // The per-scope open lists are discarded. The open list comes from one more read that
            // passes no scope.
            try { open = db.GetAlerts(null, true); }
            catch { open = new List<Alert>(); }
            return new AlertRun(raised, resolved, open);
        }

        /// <summary>The alerts one rule could raise today, under the threshold and scope it describes.</summary>
        private static List<Alert> Candidates(Db db, string scope, AlertRule rule, System.DateTime now)
        {
            // The kind strings must match the stored rule kinds. An unknown kind yields no
            // candidates, which still reach ResolveAlertsExcept and clear that kind's alerts.
            switch (rule.Kind)
            {
                case "low.balance":          return LowBalance(db, scope, rule, now);
                case "category.overspend":   return Overspend(db, scope, rule, now);
                case "bill.due":             return BillsDue(db, scope, rule, now);
                case "unusual.transaction":  return Unusual(db, scope, rule, now);
                case "subscription.price":   return PriceRises(db, scope, rule, now);
                case "subscription.renewal": return Renewals(db, scope, rule, now);
                case "cash.shortfall":       return Shortfall(db, scope, rule, now);
                default:                     return new List<Alert>();
            }
        }

        // ---------------------------------------------------------------- low balance

        private static List<Alert> LowBalance(Db db, string scope, AlertRule rule, System.DateTime now)
        {
            var result = new List<Alert>();

            var floor = rule.Threshold;

            foreach (var account in db.GetAccounts(false)
                         .Where(a => a.IsDepository || a.Kind == AccountKind.CreditCard)
                         .Where(a => a.Scope.Equals(scope, System.StringComparison.OrdinalIgnoreCase))
                         .Where(a => a.Balance < floor))
            {
                // An account still below the floor when the month turns gets a new key. The old
                // alert is resolved and a fresh one raised.
                result.Add(new Alert
                {
                    Scope = scope,
                    Kind = rule.Kind,
                    Severity = account.Balance <= 0 ? AlertSeverity.Urgent : AlertSeverity.Warning,
                    AlertKey = StateKey(rule.Kind, account.Id.ToString(), now),   // one alert per account per month
                    Title = $"{account.Name} is down to {account.Balance:C0}",
                    Body = $"That is below the {floor:C0} you asked to be warned at. " +
                           "Change the level on Settings ▸ Alerts.",
                    Amount = account.Balance,
                    Route = BillsRoute(scope),
                    RaisedAt = System.DateTime.Now,
                });
            }

            return result;
        }

        // ---------------------------------------------------------------- overspend

        private static List<Alert> Overspend(Db db, string scope, AlertRule rule, System.DateTime now)
        {
            var result = new List<Alert>();

            // Limits of zero or less are ignored. With none left, the empty result resolves every
            // overspend alert in the workspace.
            var budgets = db.GetBudgets(scope).Where(b => b.MonthlyLimit > 0).ToList();
            if (budgets.Count == 0) return result;

            var from = new System.DateTime(now.Year, now.Month, 1);
            // Covers the 1st of the month through today, with the end passed as the day after
            // today.
            var totals = LedgerReader.Movements(db, scope, from, now.AddDays(1))
                .Where(m => !m.IsIncome)
                .GroupBy(m => m.Category, System.StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(m => m.Amount), System.StringComparer.OrdinalIgnoreCase);

            // The rule's threshold is how close to the limit to start warning — 90% by default.
            var ratio = rule.Threshold > 0 ? rule.Threshold : 0.9m;

            foreach (var b in budgets)
            {
                // A budgeted category with no spending this month is skipped.
                if (!totals.TryGetValue(b.Category, out var spent)) continue;
                // For example, with a limit of 500 and the default 0.9, warning starts at 450.
                // Spending exactly 500 is still "nearly spent" (Notice); 520 is "20 over" (Warning).
                if (spent < b.MonthlyLimit * ratio) continue;

                var over = spent > b.MonthlyLimit;
                result.Add(new Alert
                {
                    Scope = scope,
                    Kind = rule.Kind,
                    Severity = over ? AlertSeverity.Warning : AlertSeverity.Notice,
                    AlertKey = StateKey(rule.Kind, b.Category, now),   // one alert per category per month: the figure moves, the category does not
                    Title = over
                        ? $"{b.Category} is {spent - b.MonthlyLimit:C0} over budget"
                        : $"{b.Category} is nearly spent for the month",
                    Body = $"{spent:C0} of {b.MonthlyLimit:C0} used, with {DaysLeftInMonth(now)} day(s) of the month to go.",
                    Amount = spent,
                    Route = scope == "Business" ? "BizBudget" : "PerBudget",
                    RaisedAt = System.DateTime.Now,
                });
            }

            return result;
        }

        // ---------------------------------------------------------------- bills

        private static List<Alert> BillsDue(Db db, string scope, AlertRule rule, System.DateTime now)
        {
            // The rule reads a round decimal but the number it means is whole days.
            var days = (int)System.Math.Max(1, rule.Threshold);
            // The (int) cast truncates, so a threshold of 3.7 looks 3 days ahead, and anything
            // under 1 looks 1 day ahead.
            var calendar = BillsCalendar.Build(db, scope, now, now.AddDays(days), now);

            // A bill moving to another date gets a new key, so the old alert is resolved.
            return calendar.Outgoing.Select(item => new Alert
            {
                Scope = scope,
                Kind = rule.Kind,
                Severity = item.IsAutoPay || item.DaysAway > 1 ? AlertSeverity.Notice : AlertSeverity.Warning,
                AlertKey = EventKey(rule.Kind, item.MatchKey.Length > 0 ? item.MatchKey : item.Name, item.On),
                Title = item.Name + " is due " + item.WhenDisplay,
                Body = item.AmountDisplay + (item.IsAutoPay ? ", on autopay." : ".") +
                       (item.IsEstimated ? " This one was found in your history — confirm it on the Bills page to pin the date." : ""),
                Amount = item.Amount,
                DueOn = item.On,
                Route = BillsRoute(scope),
                RaisedAt = System.DateTime.Now,
            }).ToList();
        }

        // ---------------------------------------------------------------- unusual charge

        /// <summary>
        /// A purchase in the last month that is far larger than its own merchant's history. The merchant
        /// has to have been paid before — a first-ever charge is not "unusual", it is new — and the row id
        /// is part of the key, so each purchase has an alert of its own.
        /// </summary>
        private static List<Alert> Unusual(Db db, string scope, AlertRule rule, System.DateTime now)
        {
            var result = new List<Alert>();

            // A threshold of 1 or below would flag ordinary charges, so it falls back to 3.
            var threshold = rule.Threshold > 1 ? rule.Threshold : 3m;   // "three times normal" by default
            List<LedgerEntry> entries;
            // A failed read returns an empty list rather than throwing, so Evaluate goes on to
            // resolve every open alert of this kind in the workspace.
            try
            { entries = db.GetLedgerEntries(now.AddMonths(-18), now.AddDays(1), scope); }
            catch { return result; }

            // Merchant keys shorter than 3 characters after normalising are dropped, along with
            // their charges.
            var purchases = entries
                .Where(e => e.Amount < 0 && e.Kind is MoneyKind.Expense)
                .Select(e => new { Entry = e, Key = SubscriptionDetector.NormalizeMerchant(string.IsNullOrWhiteSpace(e.Merchant) ? e.Description : e.Merchant), Size = System.Math.Abs(e.Amount) })
                .Where(x => x.Key.Length >= 3)
                .ToList();

            // Only charges dated in the last 30 days are judged. Each is compared with charges
            // posted strictly before it, which can include earlier ones inside the same 30 days.
            foreach (var candidate in purchases.Where(x => x.Entry.PostedAt.Date >= now.AddDays(-30)).ToList())
            {
                var earlier = purchases
                    .Where(x => x.Key == candidate.Key && x.Entry.PostedAt < candidate.Entry.PostedAt)
                    .Select(x => x.Size)
                    .ToList();
                if (earlier.Count < 3) continue;                        // no history to be unusual against

                // For example, earlier charges of 20, 25 and 30 give a median of 25, so with the
                // default threshold of 3 a charge of 75 or more is flagged.
                var typical = LedgerReader.Median(earlier);
                if (typical <= 0) continue;
                if (candidate.Size < typical * threshold) continue;

                var where = string.IsNullOrWhiteSpace(candidate.Entry.Merchant) ? candidate.Entry.Description : candidate.Entry.Merchant;
                // The key has no month in it, so the alert lasts while the charge stays in the
                // 30-day window and is resolved once it ages out.
                result.Add(new Alert
                {
                    Scope = scope,
                    Kind = rule.Kind,
                    Severity = AlertSeverity.Urgent,
                    AlertKey = $"{rule.Kind}:{candidate.Entry.Id}",             // that one charge, not the merchant
                    Title = $"{candidate.Size:C0} at {where} is unusual",
                    Body = $"You normally spend about {typical:C0} there, across {earlier.Count} earlier charges. " +
                           "It may be perfectly fine — a bigger shop, an annual renewal — but it is worth a look.",
                    Amount = candidate.Size,
                    DueOn = candidate.Entry.PostedAt.Date,
                    Route = scope == "Business" ? "BizTx" : "PerTx",
                    RaisedAt = System.DateTime.Now,
                });
            }

            return result;
        }

        // ---------------------------------------------------------------- subscription price rise

        private static List<Alert> PriceRises(Db db, string scope, AlertRule rule, System.DateTime now)
        {
            var scan = SubscriptionDetector.Scan(db, scope, 40);
            // A rise of less than a cent is not a rise; a larger rule threshold raises the bar.
            var smallest = System.Math.Max(0.01m, rule.Threshold);

            // The key uses LastSeen, so a rise still flagged after the next charge resolves the
            // old alert and raises a new one.
            return scan.Active
                .Where(s => s.PriceWentUp && s.PriceIncrease >= smallest)
                .Select(s =>
                {
                    // AnnualCost / TypicalAmount is the number of charges a year. For example, a
                    // rise of 2 on a typical 12 with an annual cost of 144 gives 12 charges, so 24
                    // a year. A zero amount gives 0 rather than a division by zero.
                    var yearly = s.TypicalAmount <= 0 ? 0m : s.PriceIncrease * (s.AnnualCost / s.TypicalAmount);
                    return new Alert
                    {
                        Scope = scope,
                        Kind = rule.Kind,
                        Severity = AlertSeverity.Notice,
                        AlertKey = EventKey(rule.Kind, s.Merchant, s.LastSeen),
                        Title = $"{s.Merchant} went up by {s.PriceIncrease:C}",
                        Body = $"Now {s.TypicalAmount:C} {s.CadenceDisplay} — " +
                               $"{yearly:C0} a year more than before.",
                        Amount = s.PriceIncrease,
                        Route = "Subscriptions",
                        RaisedAt = System.DateTime.Now,
                    };
                })
                .ToList();
        }

        // ---------------------------------------------------------------- renewal

        private static List<Alert> Renewals(Db db, string scope, AlertRule rule, System.DateTime now)
        {
            // The window is inclusive at both ends: from today to today plus the notice days.
            var notice = (int)System.Math.Max(1, rule.Threshold);
            var scan = SubscriptionDetector.Scan(db, scope, 40);

            return scan.Active
                .Where(s => s.NextExpected.HasValue && s.NextExpected.Value >= now && s.NextExpected.Value <= now.AddDays(notice))
                .Select(s => new Alert
                {
                    Scope = scope,
                    Kind = rule.Kind,
                    Severity = AlertSeverity.Notice,
                    AlertKey = EventKey(rule.Kind, s.Merchant, s.NextExpected!.Value),
                    Title = s.Merchant + " renews " + Relative(s.NextExpected!.Value, now),
                    Body = $"{s.TypicalAmount:C} {s.CadenceDisplay}, {s.AnnualCost:C0} a year. " +
                           "Cancel before it goes out if you no longer use it.",
                    Amount = s.TypicalAmount,
                    DueOn = s.NextExpected,
                    Route = "Subscriptions",
                    RaisedAt = System.DateTime.Now,
                })
                .ToList();
        }

        // ---------------------------------------------------------------- cash shortfall

        private static List<Alert> Shortfall(Db db, string scope, AlertRule rule, System.DateTime now)
        {
            // At least a week, so a threshold left at zero still looks ahead enough to be useful.
            var days = (int)System.Math.Max(7, rule.Threshold);
            var projection = CashflowForecast.Project(db, scope, days, null, now);

            // No data or no shortfall date means no candidates, so any open shortfall alert is
            // resolved.
            if (!projection.HasData || projection.ShortfallOn is not { } shortfallOn) return new List<Alert>();

            // TimeSpan.Days truncates to whole days. Fourteen days or fewer is Urgent.
            var away = (shortfallOn - now).Days;
            return new List<Alert>
            {
                new()
                {
                    // The key is the month of the shortfall. A date that moves within that month
                    // keeps the same alert; a move into another month replaces it.
                    Scope = scope,
                    Kind = rule.Kind,
                    Severity = away <= 14 ? AlertSeverity.Urgent : AlertSeverity.Warning,
                    AlertKey = $"{rule.Kind}:{shortfallOn:yyyy-MM}",     // one per gap, so closing it clears it
                    Title = $"You run short on {shortfallOn:ddd d MMM}",
                    Body = $"On the bills, paydays and everyday spending on record, the balance goes below zero " +
                           $"in {away} day(s). {projection.Basis}",
                    DueOn = shortfallOn,
                    Route = BillsRoute(scope),
                    RaisedAt = System.DateTime.Now,
                },
            };
        }

        // ---------------------------------------------------------------- shared

        /// <summary>The stable identity for "this condition, this month" — one row until the month turns.</summary>
        private static string StateKey(string kind, string subject, System.DateTime now)
            => $"{kind}:{subject}:{now:yyyy-MM}";

        /// <summary>Which Bills page owns a given workspace's commitments.</summary>
        private static string BillsRoute(string scope)
            => scope.Equals("Business", System.StringComparison.OrdinalIgnoreCase) ? "BizBills" : "PerBills";

        /// <summary>
        /// The identity of one recurring event — the merchant and its date, never how much it was.
        /// </summary>
        private static string EventKey(string kind, string subject, System.DateTime on)
            => $"{kind}:{SubscriptionDetector.NormalizeMerchant(subject)}:{on:yyyy-MM-dd}";

        /// <summary>
        /// Today counts: the 30th of a 30-day month gives 1, and the 1st gives 30.
        /// </summary>
        private static int DaysLeftInMonth(System.DateTime now)
            => System.DateTime.DaysInMonth(now.Year, now.Month) - now.Day + 1;

        private static string Relative(System.DateTime when, System.DateTime now)
        {
            // Past dates read as "today".
            var days = (when.Date - now.Date).Days;
            return days switch
            {
                <= 0 => "today",
                1 => "tomorrow",
                _ => $"in {days} days",
            };
        }
    }
}
