using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

/// <summary>
/// Splits a saving goal into checkpoints you can actually reach, and works out where a fund can be
/// reached from. Kept free of any UI code so it can be checked against numbers alone.
///
/// A planning artefact to help somebody save for something. It is not financial advice and it does not
/// predict what a fund will pay, or be worth, when a checkpoint arrives.
/// </summary>
public static class GoalPlanner
{
    /// <summary>
    /// Upper bound for the count passed to Suggest. The largest option the survey offers is also
    /// 12.
    /// </summary>
    public const int MaxCheckpoints = 12;

    // ------------------------------------------------------------------
    // Suggesting checkpoints
    // ------------------------------------------------------------------

    /// <summary>
    /// Splits the target into equal steps, rounded to something a person would read without flinching:
    /// $37,247 becomes $37,000, because nobody reads $37,247.
    /// The final checkpoint is always the real target.
    /// </summary>
    public static List<GoalCheckpoint> Suggest(Goal goal, int count = 4)
    {
        var result = new List<GoalCheckpoint>();
        if (goal.Target <= 0)
            return result;

        // A count outside 1 to 12 is pulled into range rather than rejected, so 0 still gives one
        // checkpoint at the target.
        count = Math.Clamp(count, 1, MaxCheckpoints);
        var today = DateTime.Today;
        // Zero when there is no date, or when the date is today or already past. Every DueDate is
        // then null.
        var days = goal.TargetDate is { } due && due > today ? (due - today).TotalDays : 0;

        for (int i = 1; i <= count; i++)
        {
            // Every step but the last is rounded. A target of 37,247 in four steps: 9,311.75
            // rounds to 9,300 (steps of 100), 18,623.50 to 18,500 and 27,935.25 to 28,000 (steps
            // of 500), then the last is 37,247 exactly.
            decimal amount = i == count ? goal.Target : Round(goal.Target * i / count);
            // Amounts must strictly increase, so fewer than count checkpoints can come back. A
            // target of 10 in four steps gives only 5 and 10.
            if (result.Count > 0 && amount <= result[^1].Amount)
                continue; // a clean target divides down to duplicates

            // SortOrder is read before the add, so it runs 0, 1, 2 with no gaps after skipped
            // steps. Due dates split the span evenly: 120 days in four steps lands 30, 60, 90 and
            // 120 days out. A checkpoint that Saved already covers starts out reached.
            result.Add(new GoalCheckpoint
            {
                GoalId = goal.Id,
                Name = i == count ? "Goal reached" : $"{(double)i / count:P0} of the way",
                Amount = amount,
                DueDate = days > 0 ? today.AddDays(days * i / count).Date : null,
                SortOrder = result.Count,
                ReachedAt = goal.Saved >= amount ? DateTime.Today : null,
            });
        }
        return result;
    }

    private static decimal Round(decimal amount)
    {
        // Steps of 500 from 10,000 up, 100 from 2,000, 50 from 500, 10 from 100, and 5 below that.
        decimal unit = amount >= 10000 ? 500m : amount >= 2000 ? 100m : amount >= 500 ? 50m : amount >= 100 ? 10m : 5m;
        // Never less than one unit, so a small step becomes 5 rather than 0.
        return Math.Max(unit, Math.Round(amount / unit, MidpointRounding.AwayFromZero) * unit);
    }

    // ------------------------------------------------------------------
    // Tying checkpoints back to the goal
    // ------------------------------------------------------------------

    /// <summary>
    /// Records a checkpoint as reached the first time the goal's balance gets there. Returns the ones
    /// that just came up, so the screen can say "you hit the $5,000 checkpoint" once rather than every
    /// time it is opened.
    /// </summary>
    public static List<GoalCheckpoint> MarkReached(Db db, Goal goal)
    {
        var newlyReached = new List<GoalCheckpoint>();
        foreach (var checkpoint in db.GetCheckpoints(goal.Id))
        {
            // Only a checkpoint with no ReachedAt is set. One already reached keeps its date even
            // if Saved later falls below its amount.
            if (checkpoint.ReachedAt is null && goal.Saved >= checkpoint.Amount)
            {
                checkpoint.ReachedAt = DateTime.Today;
                db.SaveCheckpoint(checkpoint);
                newlyReached.Add(checkpoint);
            }
        }
        return newlyReached;
    }

    // ------------------------------------------------------------------
    // Where a fund can be reached from
    // ------------------------------------------------------------------

    /// <summary>
    /// Shares are kept in hundredths of a percent and a mis-ticked box must not strand money that exists.
    /// Drops anything not above zero and scales the rest to sum to exactly 1.
    /// </summary>
    public static IReadOnlyList<FundLocation> Normalise(IReadOnlyList<FundLocation> locations)
    {
        // Each kept entry's Share is overwritten in place, so the caller's objects change as well
        // as the returned list.
        var list = locations.Where(l => l.Share > 0).ToList();
        if (list.Count == 0)
            return list;

        double sum = list.Sum(l => l.Share);
        if (sum <= 0)
            return list;

        double assigned = 0;
        for (int i = 0; i < list.Count; i++)
        {
            // Every share but the last is rounded to four places, which is hundredths of a
            // percent. The last takes what is left, so the shares add to 1. Three equal shares
            // give 0.3333, 0.3333 and 0.3334.
            list[i].Share = i == list.Count - 1 ? Math.Max(0, 1 - assigned) : Math.Round(list[i].Share / sum, 4);
            assigned += list[i].Share;
        }
        return list;
    }

    /// <summary>
    /// One plain sentence about how quickly the fund can be touched: the part held as cash or in a bank
    /// can be reached the same day, the rest has to be sold or withdrawn first. A fund spread over
    /// several kinds of holding sits between the two, and saying so beats announcing "success!".
    /// </summary>
    public static string DescribeAccess(IReadOnlyList<FundLocation> locations)
    {
        if (locations.Count == 0)
            return "";

        double reachable = locations
            .Where(l => l.Kind is "Physical cash" or "Bank account")
            .Sum(l => l.Share);

        // The thresholds allow for the four-place rounding from Normalise. Kinds count only on an
        // exact text match.
        return reachable >= 0.999
            ? "All of it is reachable the same day."
            : reachable <= 0.001
                ? "None of this is reachable the same day — it all has to be sold or withdrawn first."
                : $"{reachable:P0} is reachable the same day; the rest has to be sold or withdrawn first.";
    }

    /// <summary>
    /// One sentence on what is left to save and whether the monthly plan gets there by the target date.
    /// </summary>
    public static string Reconcile(Goal goal)
    {
        decimal remaining = Math.Max(0m, goal.Target - goal.Saved);
        if (remaining == 0)
            return "Already there.";

        // With no monthly plan there is no pace to project. A monthly figure is given only when
        // the date is still ahead.
        if (goal.MonthlyPlan <= 0)
            return goal.TargetDate is { } plain && plain > DateTime.Today
                ? $"{remaining:C0} to go by {plain:MMM yyyy} — that is {Monthly(remaining, plain):C0} a month."
                : $"{remaining:C0} to go.";

        // Whole months, rounded up: 4,650 at 400 a month is 11.625, so 12.
        int months = (int)Math.Ceiling(remaining / goal.MonthlyPlan);
        var reached = DateTime.Today.AddMonths(months);
        if (goal.TargetDate is not { } due)
            return $"At {goal.MonthlyPlan:C0} a month you get there around {reached:MMM yyyy}.";

        // Compared as full dates, so landing later in the due date's own month counts as after it.
        return reached <= due
            ? $"At {goal.MonthlyPlan:C0} a month you get there around {reached:MMM yyyy} — " +
              $"comfortably before {due:MMM yyyy}."
            : $"At {goal.MonthlyPlan:C0} a month this lands around {reached:MMM yyyy}, after your {due:MMM yyyy} date. " +
              $"Hitting the date needs {Monthly(remaining, due):C0} a month — or move the date.";
    }

    private static decimal Monthly(decimal remaining, DateTime due)
    {
        // Counts calendar months and ignores the day, so any day in March to any day in December
        // is 9. The minimum of 1 keeps a date in the current month from dividing by zero. 4,650
        // over 9 months is 516.67, rounded up to 517.
        int months = Math.Max(1, (due.Year - DateTime.Today.Year) * 12 + due.Month - DateTime.Today.Month);
        return Math.Ceiling(remaining / months);
    }

    // ------------------------------------------------------------------
    // The survey
    // ------------------------------------------------------------------

    /// <summary>
    /// One question per field, worded the way it is asked. Questions with no Options take free text.
    /// Kept as data rather than as controls.
    /// </summary>
    public static readonly Question[] Survey =
    [
        new("Name",        "What are you saving for?",
            "Specific beats tidy. \"Three months of rent\" is a goal; \"savings\" is a wish.", []),
        new("Why",         "Why this, and why now?",
            "The sentence you will read back to yourself in a month when you would rather spend it.", []),
        new("Target",      "How much does it need to be?",
            "A real figure, not a round one — if three months of rent is $4,650, say $4,650.", []),
        new("TargetDate",  "When do you want it by?",
            "A date makes it a plan. No date is fine too, and the checkpoints simply have no due dates.", []),
        new("MonthlyPlan", "How much can you put aside each month?",
            "What you can actually manage, not what would be impressive.", []),
        new("Stakes",      "What happens if you do not get there?",
            "The honest answer, not the dramatic one. Sometimes it is \"nothing much\" — that is worth knowing too.", []),
        new("Checkpoints", "Break it into checkpoints?",
            "A big number is easy to bounce off. Smaller ones in front of it are easier to walk towards.",
            ["No checkpoints", "2", "4", "6", "12"]),
    ];

    public sealed record Question(string Field, string Prompt, string Help, string[] Options)
    {
        /// <summary>
        /// An empty Options array marks free text. A null Options would throw here.
        /// </summary>
        public bool IsFreeText => Options.Length == 0;
    }
}
