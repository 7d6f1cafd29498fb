/*
 * Serves a fixed, in-memory catalogue of short money lessons in seven categories, with lookups by
 * id and by category, suggestions drawn from a user's profile answers, and a record of which
 * lessons have been read. The lessons live in one private static array, built once, and every
 * query walks it from the start. SuggestedFor turns profile answers into lesson ids and resolves
 * each id through Find. ReadLessons and MarkRead share one settings key that holds the read ids as
 * a single pipe-joined string. MarkRead re-reads that string on every call, so the class itself
 * holds no read state between calls.
 */
using CynoVo.Data;

namespace CynoVo.Services;

/// <summary>
/// Short lessons, written for someone who has never had the taught concept explained to them in a way
/// that fits a normal day: worked examples, real numbers, the part everyone skips, and the honest answer
/// where there is one.
///
/// These are general education. Rates and figures go stale, and anything specific to a person's own taxes,
/// debt or situation is better worked out with someone who is qualified and accountable.</summary>
public static class EducationLibrary
{
    /// <summary>
    /// The seven category names used by the lessons. Every entry in All uses one of these strings
    /// exactly, and each category holds two lessons. "All" is deliberately absent: InCategory
    /// treats it as a catch-all rather than as a real category, so a list of filter choices would
    /// add it separately. Matching elsewhere uses ==, which is ordinal and case-sensitive, so
    /// "budgeting" matches no lesson.
    /// </summary>
    public static readonly string[] Categories = { "Budgeting", "Debt", "Saving", "Credit", "Spending", "Business", "Investing" };

    /// <summary>
    /// Text to show alongside the lessons. No member of this class reads it; it exists so every
    /// place that shows lesson content can use the same wording. Because it is a const, it can be
    /// used wherever a compile-time constant is required.
    /// </summary>
    public const string Disclaimer =
        "General education, not financial advice. These lessons explain how things work and what the trade-offs are; " +
        "what is right for you depends on your own circumstances, and for anything consequential it is worth talking to a professional.";

    /// <summary>
    /// The settings key under which the read-lesson ids are kept. ReadLessons and MarkRead must
    /// both use this same key, or marks written by one would be invisible to the other. The value
    /// stored under it is a single string of ids joined with '|'.
    /// </summary>
    private const string ReadKey = "Education.Read";

    /// <summary>The lessons in the order they're meant to be read.</summary>
    public static IReadOnlyList<Lesson> Lessons => All;

    /// <summary>
    /// Linear search over All for the first lesson whose Id equals the argument, using ordinal,
    /// case-sensitive comparison. It returns null for an unknown id, so callers must handle a
    /// missing lesson; SuggestedFor filters those nulls out. The shown ids are all distinct, so
    /// "first" and "only" give the same result. All is declared further down the class, but static
    /// field initialisers run before any member is used, so Find always sees the full array.
    /// </summary>
    public static Lesson? Find(string id) => All.FirstOrDefault(l => l.Id == id);

    /// <summary>
    /// "All" returns the whole array in reading order. Any other string filters lazily with an
    /// exact, case-sensitive match, so the Where runs only when the result is enumerated. An
    /// unknown or misspelled category gives an empty sequence rather than an error. For example,
    /// InCategory("Debt") yields debt-avalanche-snowball and then debt-what-apr-costs, in their
    /// order within All.
    /// </summary>
    public static IEnumerable<Lesson> InCategory(string category) =>
        category == "All" ? All : All.Where(l => l.Category == category);

    /// <summary>Which lessons match what the person has actually told us, rather than the whole list.</summary>
    public static IEnumerable<Lesson> SuggestedFor(UserProfile profile)
    {
        // Ids collect here in the order the checks below run. Each check is independent, so
        // several can fire for one profile. The order of the blocks therefore sets the order in
        // which suggestions come out, not the order of All.
        var ids = new List<string>();
        // Either a stated goal or a self-described situation pulls in both debt lessons. The
        // strings must match what the profile stores exactly, as far as HasGoal and Says compare
        // them. For example, a profile with the goal "Pay off my debt" and nothing else yields
        // debt-avalanche-snowball, then debt-what-apr-costs.
        if (profile.HasGoal("Pay off my debt") || profile.Says("I have credit card debt"))
            ids.AddRange(new[] { "debt-avalanche-snowball", "debt-what-apr-costs" });
        // Saving lessons are suggested either for the general goal or when the profile's SavingFor
        // answer is exactly "An emergency fund", compared with ordinal ==. Any other SavingFor
        // value, including null, does not trigger this block on its own.
        if (profile.HasGoal("Grow my savings") || profile.SavingFor == "An emergency fund")
            ids.AddRange(new[] { "save-emergency-fund", "save-sinking-funds" });
        // Spending lessons come from either the goal of reducing spending or the wish to find
        // subscriptions. Both routes add the same pair, and the Distinct at the end would collapse
        // repeats if another block ever added one of these ids too.
        if (profile.HasGoal("Reduce my spending") || profile.Wants("Find my subscriptions"))
            ids.AddRange(new[] { "spend-subscription-audit", "spend-lifestyle-creep" });
        // Only the explicit wish to create a budget triggers the budgeting pair; no goal answer
        // leads here. Combined with the debt goal, the output is the two debt lessons followed by
        // budget-why-fail and budget-zero-based, four lessons in that order.
        if (profile.Wants("Create a budget"))
            ids.AddRange(new[] { "budget-why-fail", "budget-zero-based" });
        // Any one of three answers marks the person as running their own work: two
        // self-descriptions and one wish. Each adds the same two business lessons, and because the
        // conditions are joined with ||, a profile matching all three still adds them only once
        // here.
        if (profile.Says("I am self-employed") || profile.Says("I run a small business")
            || profile.Wants("Separate business from personal"))
            ids.AddRange(new[] { "biz-separate-accounts", "biz-estimated-taxes" });
        // Credit lessons appear only when the profile asks to monitor a credit score. No block in
        // this method ever suggests the Investing lessons, so those are reachable only through
        // Lessons, Find or InCategory.
        if (profile.Wants("Monitor my credit score"))
            ids.AddRange(new[] { "credit-what-moves-score", "credit-reading-report" });
        // Distinct removes repeated ids; the shown blocks add disjoint pairs, so it matters only
        // if two blocks ever name the same lesson. Each id is resolved through Find, ids that no
        // longer exist are dropped by the null check, and Cast turns the nullable element type
        // into Lesson for the caller. A profile that matches nothing gives an empty sequence. The
        // whole chain is deferred, so the Find lookups run when the result is enumerated, not when
        // the method returns.
        return ids.Distinct().Select(Find).Where(l => l is not null).Cast<Lesson>();
    }

    // ---------- tracking ----------

    public static HashSet<string> ReadLessons(Db db)
    {
        // Reads the stored string, passing an empty string as the fallback. The result is parsed
        // afresh on every call, so the returned set is a new object, and changes to it are not
        // saved unless they are written back, as MarkRead does.
        var raw = db.GetSetting(ReadKey, "");
        // A blank or whitespace-only value gives an empty set. Otherwise the string is split on
        // '|', and RemoveEmptyEntries drops the gaps left by doubled or trailing pipes, so "a||b|"
        // gives two ids. Entries are not trimmed. Both branches build the set with
        // OrdinalIgnoreCase, so "Budget-Why-Fail" and "budget-why-fail" count as one read lesson.
        // For example, a stored "budget-why-fail|debt-what-apr-costs" yields a set of two ids.
        return string.IsNullOrWhiteSpace(raw)
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : raw.Split('|', StringSplitOptions.RemoveEmptyEntries)
                 .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets or clears one lesson's read flag by rewriting the whole stored list. The id is not
    /// checked against All, so any string can be stored. The id must not contain '|', because the
    /// join below would turn it into two entries on the next read; every shown id uses only
    /// lowercase letters and hyphens.
    /// </summary>
    public static void MarkRead(Db db, string lessonId, bool read)
    {
        // Starts from the current persisted set rather than from a cached copy, so marks made
        // elsewhere since the last call are kept when this call writes back.
        var set = ReadLessons(db);
        // Both operations are idempotent. Adding an id that is already present, or removing one
        // that is absent, leaves the set unchanged, and the same string is written back. Matching
        // is case-insensitive, so the casing of lessonId does not decide whether an existing mark
        // is found.
        if (read) set.Add(lessonId);
        else set.Remove(lessonId);
        // Writes the full set back as one pipe-joined string. HashSet iteration order is not
        // defined, so the stored order can differ from the order in which lessons were marked;
        // nothing here depends on that order. Clearing the last mark writes an empty string, which
        // ReadLessons turns back into an empty set.
        db.SetSetting(ReadKey, string.Join("|", set));
    }

    /// <summary>
    /// Sums ReadMinutes across every lesson in All, read or not. It is recomputed on each access
    /// rather than stored. For example, three lessons of 5, 4 and 3 minutes would give 12.
    /// Subtracting the read ones would need ReadLessons, which this property does not consult.
    /// </summary>
    public static int TotalReadMinutes => All.Sum(l => l.ReadMinutes);

    // ----------------------------------------------------------------------
    // The lessons themselves. Order here is reading order within each category.
    // ----------------------------------------------------------------------
    private static readonly Lesson[] All =
    {
        new("budget-why-fail", "Budgeting", "Why most budgets fail in week three",
            "The four methods that survive contact with real life, and how to tell which one fits you.", 5,
            new[]
            {
                "Almost every abandoned budget failed the same way: it was a forecast, not a plan. Someone sat down, wrote what they thought they spent, and produced a document that was wrong within a fortnight. The problem was never discipline. It was that the numbers came from optimism instead of history.",

                "A budget built from your last three months of actual spending starts out roughly right. It will still be wrong — December is not July, and cars break — but it will be wrong by tens of dollars rather than hundreds, and a plan that is nearly right is one you can adjust rather than abandon.",

                "There are four methods that reliably survive. **Envelope** gives every category a fixed amount and stops when it is gone; it works when your problem is specific categories running away from you. **50/30/20** splits take-home pay into needs, wants and savings; it works when you want structure without tracking every line. **Zero-based** assigns every dollar a job before the month starts, including the dollars going to savings; it works when your income is steady and you want maximum control. **Pay-yourself-first** moves savings out on payday and lets the rest be spent freely; it works when you hate tracking and just want the saving to happen.",

                "None of them is better than the others in the abstract. The one that fits is the one whose failure mode you can live with: envelope budgets feel restrictive, 50/30/20 is vague at the edges, zero-based collapses if your income is irregular, and pay-yourself-first leaves you blind to where the rest went.",

                "The honest test is a month. Pick one, run it for four weeks against real numbers, and see which parts you actually did. What you skipped tells you more about the right method than any amount of reading.",
            },
            new[]
            {
                "Build from your last three months, not from what you think you spend",
                "Four methods survive real use: envelope, 50/30/20, zero-based, pay-yourself-first",
                "Choose by which failure mode you can tolerate, not by which sounds best",
                "Run one for a month before deciding it doesn't work",
            },
            "PerBudget", "Open your budget"),

        new("budget-zero-based", "Budgeting", "Zero-based budgeting in twenty minutes",
            "Give every dollar a job before the month starts. Here's the actual procedure.", 4,
            new[]
            {
                "Zero-based means your income minus every assignment equals zero. Not zero in your account — zero unassigned. Savings, debt payments and fun money are all assignments, so a month where you save $600 still balances to zero.",

                "Start with the income you are confident about. If you are salaried, that is your take-home. If your income varies, use the lowest of your last six months; budgeting the average guarantees that half your months break.",

                "Next, list the bills that are the same every month — rent, insurance, phone, subscriptions. These are the easy part because you already know them. Then the ones that vary but are unavoidable: groceries, fuel, utilities. Use your own three-month average for each, rounded up.",

                "What is left is the number that matters. Split it between debt above about 7% interest, savings, and spending you actually enjoy. If that number is negative, you have found the real problem, and no amount of category tinkering will fix it — it is an income or a fixed-cost problem.",

                "Finally, accept that you will reassign mid-month. That is not failure; it is the method working. Moving $40 from restaurants to car repair is a decision you made on purpose, which is the entire point.",
            },
            new[]
            {
                "Income minus every assignment equals zero — savings counts as an assignment",
                "If your income varies, budget the lowest recent month, not the average",
                "A negative leftover is an income or fixed-cost problem, not a category problem",
                "Reassigning mid-month is the method working, not breaking",
            },
            "PerBudget", "Open your budget"),

        new("debt-avalanche-snowball", "Debt", "Avalanche or snowball: which actually saves money",
            "One is mathematically better. The other finishes more often. Here's how to choose.", 5,
            new[]
            {
                "Both methods say the same thing about most of your debt: pay the minimum on everything. They differ only in where the extra money goes.",

                "**Avalanche** sends the extra to the highest interest rate first. This is mathematically optimal — it always costs less in total interest, sometimes by a lot. On $18,000 spread across a 24% card, an 11% personal loan and a 5% car loan, avalanche can save four figures compared to paying them evenly.",

                "**Snowball** sends the extra to the smallest balance first, regardless of rate. It costs more in interest. It also has better completion rates in practice, because clearing a debt entirely is a visible win and visible wins keep people going. A method you finish beats a method you abandon in month five.",

                "The way to choose is to run both and look at the gap. If avalanche saves you $200 over the whole payoff, take the snowball and enjoy the momentum. If it saves $2,400, the maths is too loud to ignore — take the avalanche and find your motivation somewhere else.",

                "One caveat that overrides both: if any debt is at a genuinely punishing rate — payday loans, some store cards, anything above roughly 25% — that one goes first no matter what its balance is. Interest at that level compounds faster than any psychological benefit can justify.",
            },
            new[]
            {
                "Both pay minimums on everything; they differ only in where extra money goes",
                "Avalanche always costs less interest; snowball is finished more often",
                "Run both, look at the gap — under a few hundred dollars, take the momentum",
                "Anything above ~25% APR goes first regardless of method",
            },
            "PerTx", "See your debt payments"),

        new("debt-what-apr-costs", "Debt", "What an APR really costs you",
            "The number on the statement, translated into dollars and months.", 4,
            new[]
            {
                "An APR is an annual rate, but credit card interest compounds monthly, so 24% APR is really about 2% a month on whatever balance is left. On a $5,000 balance that is roughly $100 the first month — before you have bought anything new.",

                "This is why minimum payments feel like running in sand. A typical minimum is around 2% of the balance, which on a 24% card is almost exactly the interest. Pay the minimum and the balance barely moves; on $5,000 it can take over 20 years and cost more in interest than the original purchases.",

                "The useful mental conversion is: divide the APR by 12 to get the monthly rate, multiply by your balance, and that is what standing still costs you this month. A 19.99% card with $3,000 on it costs about $50 a month to simply not pay off.",

                "Interest also explains why the order of operations matters more than the amount. An extra $100 against a 24% card saves you $24 a year, every year, until the balance is gone. The same $100 in a savings account at 4% earns $4. That is not a close call, and it stays true until the high-rate debt is finished.",

                "The exception is a genuine 0% promotional period. Money there costs nothing until the promotion ends — but note the date, because deferred interest on some store cards is retroactive and can arrive as a single large charge.",
            },
            new[]
            {
                "Divide APR by 12 for the monthly rate; multiply by balance for the cost of standing still",
                "Minimum payments on a high-rate card are roughly equal to the interest",
                "$100 against a 24% card beats $100 into 4% savings, every time",
                "0% promotions are genuinely free — but diarise the end date",
            },
            "Cards", "Review your cards"),

        new("save-emergency-fund", "Saving", "How big should an emergency fund be?",
            "\"Three to six months\" is a slogan. Here's how to work out your own number.", 5,
            new[]
            {
                "The usual advice is three to six months of expenses. It is not wrong, but it is a range wide enough to be useless, and the number it should be depends on things specific to you.",

                "Start with expenses, not income. What you need is the cost of a month where you earn nothing but still have to live: rent, food, utilities, insurance, minimum debt payments, transport. Not restaurants, not subscriptions, not holidays. For most people this is 60–75% of what they normally spend, which makes the target smaller and more achievable than it first looks.",

                "Then adjust for how replaceable your income is. A salaried employee in a field that is hiring might reasonably hold three months. A freelancer with lumpy income, or anyone whose skills take a while to place, is closer to six or nine. Two earners in unrelated industries need less than one earner supporting a household, because both losing work at once is unlikely.",

                "Adjust again for what else could go wrong. An old car, an old roof, or a chronic health condition all argue for more. A new car under warranty and employer health coverage argue for less.",

                "One practical note: the first $1,000 does more work than any subsequent $1,000, because it converts the most common emergencies — a car repair, a vet bill, an insurance deductible — from a credit card problem into an inconvenience. Get that first, then build toward the real target.",
            },
            new[]
            {
                "Base it on bare-bones expenses, not income — usually 60–75% of normal spending",
                "Less replaceable income means a bigger fund; two unrelated earners need less",
                "Old car, old roof, or health conditions all argue for more",
                "The first $1,000 does the most work — get that before optimising the target",
            },
            "PerGoals", "Set up a goal"),

        new("save-sinking-funds", "Saving", "Sinking funds: the reason December hurts",
            "Annual costs are not surprises. Treating them as monthly ones changes everything.", 3,
            new[]
            {
                "Every year, the same things cost money and the same people are surprised. Car registration, insurance premiums paid annually, holidays, birthdays, the dentist, back-to-school. None of these is an emergency. They are all scheduled, and the only thing that makes them painful is arriving as a lump.",

                "A sinking fund converts a lump into a monthly cost. Add up the annual total — say $2,400 across insurance, holidays, car registration and gifts — divide by twelve, and $200 a month is a budget line like any other. When December arrives, the money is already there.",

                "The bookkeeping matters less than the separation. Some people use separate savings accounts per goal, some use one account and a spreadsheet, some use their budgeting app's goal feature. What matters is that the money is not sitting in checking looking spendable.",

                "The reason this works where willpower does not is that it removes the decision. You are not choosing to save for Christmas in March; you set it up once and it happens. Almost every durable financial habit has that shape.",
            },
            new[]
            {
                "Annual costs are scheduled, not emergencies — they only hurt as lumps",
                "Total them, divide by twelve, treat as an ordinary monthly budget line",
                "Keep the money out of checking, where it looks spendable",
                "It works because it removes the monthly decision",
            },
            "PerGoals", "Set up a goal"),

        new("credit-what-moves-score", "Credit", "What actually moves a credit score",
            "Five factors, in order of weight, and the myths that waste people's time.", 5,
            new[]
            {
                "Scores are built from five things, and they are not equally weighted. **Payment history** is roughly 35% — whether you pay on time, and how badly you have missed in the past. **Amounts owed** is about 30%, dominated by utilisation: your balances as a share of your limits. **Length of history** is around 15%. **New credit** and **credit mix** are about 10% each.",

                "That ordering has a practical consequence. Paying on time and keeping utilisation low account for around two-thirds of the score. Almost everything else people worry about is inside the remaining third.",

                "Utilisation is the fastest lever, because it is recalculated every statement. Getting total balances under about 30% of total limits helps; under 10% helps more. It does not require paying less — it requires paying before the statement closes rather than before the due date, since the statement balance is usually what gets reported.",

                "Two persistent myths waste real effort. The first is that carrying a small balance helps; it does not, and it costs interest. The second is that checking your own score hurts it; it does not — your own check is a soft inquiry. Only applications create hard inquiries, and those matter modestly and briefly.",

                "One thing genuinely worth protecting is your oldest account. Closing it shortens your average history and removes its limit from your utilisation calculation, so a card you no longer use may still be worth keeping open if it is free to hold.",
            },
            new[]
            {
                "Payment history (~35%) and utilisation (~30%) are two-thirds of the score",
                "Pay before the statement closes, not just before the due date",
                "Carrying a balance does not help; checking your own score does not hurt",
                "Closing your oldest card shortens history and raises utilisation",
            }),

        new("credit-reading-report", "Credit", "How to read a credit report",
            "What's on it, what to check, and how to fix what's wrong.", 4,
            new[]
            {
                "A report is not a score. It is the underlying record: who has lent to you, how much, whether you paid, and who has looked. The score is a number calculated from it. Disputes are about the report, because fixing the record is what changes the number.",

                "In the US you are entitled to free reports from each of the three bureaus — Equifax, Experian and TransUnion — through the official annual service. Get all three, because they do not always hold the same information, and an error on one may not appear on the others.",

                "Check four things. First, that every account listed is actually yours. Second, that balances and limits are roughly right, since a limit reported too low inflates your utilisation. Third, that anything marked late really was late. Fourth, that closed accounts show as closed, and by whom.",

                "Errors are more common than people expect, and the process for fixing them is defined by law. Dispute with the bureau in writing, include what is wrong and why, and attach anything that supports it. They generally have 30 days to investigate. Disputing with the lender at the same time tends to be faster.",

                "Negative items mostly age off after seven years — bankruptcies take longer. Nothing legitimate can be removed early, and any service promising otherwise is selling you a dispute letter you could write yourself.",
            },
            new[]
            {
                "The report is the record; the score is calculated from it — dispute the record",
                "Get all three bureaus; they don't always hold the same information",
                "Check accounts are yours, limits are right, and late marks are real",
                "Most negatives age off in seven years; nobody can remove them faster",
            }),

        new("spend-subscription-audit", "Spending", "The subscription audit",
            "The average household leaks real money through things it forgot it bought.", 3,
            new[]
            {
                "Subscriptions are designed to be forgotten. The pricing is small enough not to trigger a decision, the billing is automatic, and the cancellation is usually two more clicks than the signup. None of that is accidental.",

                "The audit is mechanical. Pull twelve months of statements — twelve, not three, because annual renewals hide outside a quarterly view. List every charge that repeats. Against each one, write what you used it for in the last month. Not what you might use it for; what you did.",

                "Then sort by annual cost rather than monthly, because monthly pricing is the thing that made it invisible in the first place. A $16 service is $192 a year, which is a different conversation than \"sixteen dollars\".",

                "Cancel the ones with nothing in the usage column. For the rest, check whether you are on a plan you have outgrown in either direction — an annual plan you barely touch, or three separate services whose bundle costs less.",

                "One thing worth doing while you are in there: note the renewal dates of what you keep. Most price increases arrive at renewal, and the moment you notice one is the moment you have the most leverage to leave.",
            },
            new[]
            {
                "Pull twelve months, not three — annual renewals hide in a quarterly view",
                "Write down what you actually used it for, not what you might",
                "Sort by annual cost; monthly pricing is what made it invisible",
                "Note renewal dates — price rises arrive there, and so does your leverage",
            },
            "Subscriptions", "See your subscriptions"),

        new("spend-lifestyle-creep", "Spending", "Lifestyle creep, and why raises disappear",
            "How spending quietly expands to fill income, and the one habit that stops it.", 4,
            new[]
            {
                "Most people can remember earning noticeably less than they do now and not feeling noticeably poorer. That gap is lifestyle creep: spending expanding to match income, in increments too small to notice individually.",

                "It happens through upgrades that never get downgraded. A better apartment, a newer car, delivery instead of cooking, the higher tier of everything. Each was affordable when you made it, and none of them ever gets revisited, so the floor of your fixed costs ratchets upward permanently while the raises are one-off events.",

                "The consequence is that a higher income does not automatically produce more savings, and can produce less resilience — a bigger fixed-cost base means a job loss hurts sooner.",

                "The habit that works is deciding the split before the money arrives. When a raise lands, assign a fixed share of it — half is a common choice — to saving or debt before adjusting anything else. You still get a raise. You just get it on purpose, in two parts, rather than discovering later that it went somewhere.",

                "It is also worth periodically re-examining the fixed costs specifically, because those are the ones that ratchet. Variable spending self-corrects when you pay attention; a subscription tier and a car payment do not.",
            },
            new[]
            {
                "Spending expands to fill income in increments too small to notice",
                "Upgrades become permanent fixed costs; raises are one-off events",
                "Decide the split before a raise arrives — half to saving is a common rule",
                "Re-examine fixed costs specifically; variable spending self-corrects",
            }),

        new("biz-separate-accounts", "Business", "Separating business from personal",
            "Why mixing them costs money at tax time, and the minimum setup that fixes it.", 4,
            new[]
            {
                "If you earn anything self-employed, the single highest-return piece of admin is a separate account for it. Not for tidiness — for the deductions you will otherwise fail to claim and the hours you will otherwise spend reconstructing a year from memory.",

                "Mixed accounts cost money in a specific way. At tax time you have to identify every business expense among hundreds of personal ones, and the realistic outcome is that you find the big obvious ones and miss the small recurring ones. Software, fees, mileage, a share of your phone bill — individually trivial, collectively substantial, and completely invisible in a mixed statement.",

                "The minimum setup is one business checking account and one card used only for business. Pay yourself by transferring to your personal account rather than spending directly from the business one; that transfer is a clean record of your own drawings.",

                "Keep the receipts too, not just the statements. A statement line proves money moved and to whom; it does not prove what was bought, which is what substantiates a deduction if anyone ever asks.",

                "If you are a sole proprietor, none of this requires forming a company — a separate account in your own name is enough. If you do form an entity, the separation stops being merely useful and becomes necessary, since commingling funds can undermine the liability protection the entity exists to give you.",
            },
            new[]
            {
                "The cost of mixing is missed small recurring deductions, not untidiness",
                "One business account and one business card is the whole minimum setup",
                "Pay yourself by transfer, so drawings are a clean record",
                "Keep receipts — a statement line doesn't prove what was bought",
            },
            "BizTx", "Open business transactions"),

        new("biz-estimated-taxes", "Business", "Quarterly estimated taxes without the panic",
            "Who owes them, how to size them, and the safe-harbour rule that removes the guesswork.", 5,
            new[]
            {
                "Employees have tax withheld from every paycheque. Self-employed people do not, so the US system asks them to pay in four instalments across the year. Miss them and you owe an underpayment penalty even if you settle the full amount in April.",

                "Broadly, you are expected to make estimated payments if you will owe about $1,000 or more when you file. Self-employment also carries self-employment tax on top of income tax, which is the part that surprises people most — it is roughly 15.3% of net earnings, covering both halves of Social Security and Medicare.",

                "A rough working figure many freelancers use is 25–30% of net profit set aside for federal, plus whatever your state takes. That is a starting point for cash-flow planning, not a calculation: your actual rate depends on your bracket, deductions, filing status and any other income in the household.",

                "The safe harbour is the part worth knowing, because it removes most of the forecasting. Generally, if you pay in at least 100% of last year's total tax — 110% at higher incomes — you avoid the underpayment penalty regardless of how the current year turns out. For anyone with volatile income, paying last year's number in four equal parts is far simpler than predicting this year.",

                "Practically: open a separate savings account, move your set-aside percentage the day each payment lands rather than monthly, and diarise the four due dates. Treating tax as a cost of each individual invoice is what stops it feeling like a bill.",

                "This is a summary of how the mechanism works, not a computation of what you owe. Rates, thresholds and rules change, and a professional is worth the fee the first year.",
            },
            new[]
            {
                "Self-employment tax (~15.3% of net earnings) is on top of income tax",
                "Set aside on each payment received, not monthly — it stops feeling like a bill",
                "The safe harbour: paying 100% of last year's tax generally avoids the penalty",
                "This is how the mechanism works, not what you personally owe",
            },
            "BizOverview", "Open business overview"),

        new("invest-cost-basis", "Investing", "Cost basis, and why it matters at tax time",
            "What you paid determines what you owe. Here's how it's tracked and where it goes wrong.", 4,
            new[]
            {
                "Cost basis is what you paid for something, including fees. When you sell, your gain is proceeds minus basis, and that gain is what is taxed. Get the basis wrong and you either overpay tax or understate income, and both are avoidable with records you already have.",

                "It gets complicated when you buy the same holding repeatedly. Ten shares at $50 and ten more at $150 is $2,000 of basis across twenty shares. Sell ten of them and which ten did you sell? The default in the US is usually FIFO — first in, first out — so the $50 shares go first and the gain is larger. Specifying particular lots at sale can change the tax meaningfully, but you have to do it at the time.",

                "Crypto is the same rule with more record-keeping, because trades are frequent, fractional and spread across exchanges. Basis follows the asset, not the exchange, so moving coins between platforms does not reset anything — it just makes the paperwork harder if you have not kept the history.",

                "Two things quietly adjust basis and get missed. Reinvested dividends are purchases, and each one adds basis; forgetting them means paying tax on money you already paid tax on. Stock splits divide basis across the new share count without changing the total.",

                "The practical takeaway is unglamorous: keep every trade confirmation, and keep the history when you change brokers. Brokers report basis for most assets now, but transferred positions and older holdings are frequently reported as unknown, and reconstructing a decade of purchases later is genuinely painful.",
            },
            new[]
            {
                "Gain is proceeds minus basis; basis includes fees",
                "FIFO is usually the default — specifying lots at sale can change the tax",
                "Reinvested dividends add basis; forgetting them means paying tax twice",
                "Keep confirmations, and keep history when you switch brokers",
            },
            "PerAssets", "Open your portfolio"),

        new("invest-dca", "Investing", "Dollar-cost averaging, honestly",
            "What buying on a schedule does and doesn't do for you.", 3,
            new[]
            {
                "Dollar-cost averaging means investing a fixed amount on a fixed schedule regardless of price. Every paycheque, the same amount goes in. It is what almost every workplace retirement plan does by default.",

                "The mechanical effect is that a fixed dollar amount buys more units when prices are low and fewer when prices are high, so your average cost per unit ends up below the average price over the period. That is arithmetic, not a strategy.",

                "What it is usually sold as, though, is a way to beat lump-sum investing, and the evidence does not support that. In markets that rise more often than they fall, investing everything immediately wins more often than spreading it out, simply because the money is invested for longer.",

                "The real case for it is behavioural, and it is a good one. Investing on a schedule removes the decision, and removing the decision removes the temptation to wait for a better moment — which is where most self-inflicted damage happens. It also matches how income actually arrives, since most people are investing from wages rather than a windfall.",

                "So: a sound default, for reasons of consistency rather than of returns. If you happen to be deploying a lump sum, the argument for spreading it out is about your own nerves, not about the maths.",
            },
            new[]
            {
                "Fixed amounts buy more units when cheap — that part is arithmetic",
                "It does not usually beat lump-sum investing; time in the market wins",
                "The real benefit is removing the decision, and therefore the waiting",
                "It matches how income arrives, which is why it's a sound default",
            }),
    };
}
