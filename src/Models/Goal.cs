namespace CynoVo.Models;

/// <summary>
/// A savings goal the user owns: where the money is stashed — cash, a bank product, an index fund…
/// — and how much has been dedicated so far. Deliberately manual: there is no database of every
/// asset to link against, so the user records the amount they've set aside.
/// </summary>
public class Goal
{
    public long Id { get; set; }
    public string Scope { get; set; } = "Personal";
    public string Name { get; set; } = "";                 // "Cash safe", "Emergency fund", "Vacation"
    public string Icon { get; set; } = "🎯";               // any emoji the user picks
    public decimal Target { get; set; }                    // the $ amount to reach
    /// <summary>
    /// Checkpoints and fund locations both measure themselves against this figure.
    /// </summary>
    public decimal Saved { get; set; }                     // the $ amount dedicated so far
    public DateTime? TargetDate { get; set; }              // optional
    /// <summary>
    /// Zero, the default, stands for no plan.
    /// </summary>
    public decimal MonthlyPlan { get; set; }               // optional: what you intend to put in per month
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string Why { get; set; } = "";                  // the plain-language why
    public string Stakes { get; set; } = "";               // what it would cost to lose this
}

/// <summary>
/// One dated step in a goal's saving history. A deposit and a withdrawal are one thing with a sign.
/// </summary>
public class GoalContribution
{
    public long Id { get; set; }
    public long GoalId { get; set; }
    public DateTime At { get; set; } = DateTime.Now;
    public decimal Amount { get; set; }                    // positive into the goal, negative out
}

/// <summary>
/// A net-worth preset — which accounts and which component rings a scope's Net worth page counts.
/// </summary>
public class NetWorthPreset
{
    public long Id { get; set; }
    public string Scope { get; set; } = "Personal";
    public string Name { get; set; } = "";
    /// <summary>Ids of the accounts left out of the page. Empty means every account counts.</summary>
    public HashSet<long> ExcludedAccountIds { get; set; } = new();

    /// <summary>
    /// Entity names left out of the page's component rings — category names on the Personal page
    /// (Housing, Dining…), investment themes on the Business page (Food, Tech…). Empty means every
    /// entity the scope has.
    /// </summary>
    public HashSet<string> ExcludedComponents { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A checkpoint on the way to a goal: a named amount that's a reason to stop and look at the whole.
/// A point with no date is a point on the road; one with a date is timing as well as money.
/// </summary>
public class GoalCheckpoint
{
    public long Id { get; set; }
    public long GoalId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// This is compared with the goal's whole Saved amount, not with the gain since the previous
    /// checkpoint. With checkpoints at 1,000 and 2,500, both are reached once Saved is 2,500.
    /// </summary>
    public decimal Amount { get; set; }
    public DateTime? DueDate { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Once set, the checkpoint stays reached even if Saved later drops below Amount, for example
    /// after a withdrawal.
    /// </summary>
    public DateTime? ReachedAt { get; set; }

    /// <summary>Reached either when marked by hand or when the saved amount is at or past this one.</summary>
    public bool IsReached(decimal saved) => ReachedAt != null || saved >= Amount;
}

/// <summary>
/// Where the money is — a labelled slice of a goal's saved amount, by how fast it could be got at.
/// Deliberately manual: no database of every asset to link against.
/// </summary>
public class FundLocation
{
    /// <summary>
    /// Share is a fraction of Saved, not a percent. A Share of 0.25 on a Saved of 1,000.10 gives
    /// 250.025, and AmountOf rounds that to 250.02 because Math.Round rounds halves to even.
    /// </summary>
    public long Id { get; set; }
    public long GoalId { get; set; }
    /// <summary>Usually one of <see cref="FundLocationKinds.All"/>.</summary>
    public string Kind { get; set; } = FundLocationKinds.Bank;
    /// <summary>"Checking", "the bookshelf", "VTI in the brokerage"… whatever the user calls it.</summary>
    public string Name { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>This slice's share of the goal's saved amount.</summary>
    public double Share { get; set; }
    public int SortOrder { get; set; }

    /// <summary>The slice's dollars, from the goal's current saved amount.</summary>
    public decimal AmountOf(decimal saved) => Math.Round(saved * (decimal)Share, 2);
}

/// <summary>
/// A dashboard the user built: their own name for it, its place among the user's dashboards, and
/// when it was made.
/// </summary>
public class UserDashboard
{
    /// <summary>
    /// The name a new dashboard starts with.
    /// </summary>
    public const string DefaultName = "My dashboard";
    public long Id { get; set; }
    public string Scope { get; set; } = "Personal";
    public string Name { get; set; } = DefaultName;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>The PAGE key a dashboard's builder renders under — its own Setting prefix.</summary>
    public string PageKey => KeyFor(Id);
    /// <summary>
    /// The "Dash:" prefix is written here and matched in IsDashboardKey and IdFromKey, so change
    /// all three together. KeyFor(42) gives "Dash:42".
    /// </summary>
    public static string KeyFor(long id) => $"Dash:{id}";
    /// <summary>
    /// The match is ordinal and case-sensitive, so "dash:42" is not a dashboard key. A null key
    /// gives false.
    /// </summary>
    public static bool IsDashboardKey(string? pageKey) => pageKey != null && pageKey.StartsWith("Dash:", StringComparison.Ordinal);
    /// <summary>
    /// Returns 0 for a key that isn't a dashboard key or whose rest doesn't parse. "Dash:abc" gives
    /// 0 and "Dash:42" gives 42.
    /// </summary>
    public static long IdFromKey(string pageKey) => IsDashboardKey(pageKey) && long.TryParse(pageKey["Dash:".Length..], out var id) ? id : 0;
}

/// <summary>
/// Kinds are compared as exact text. A Kind outside these constants still works: Liquidity gives
/// "unknown" and Icon gives the box emoji. Renaming a constant makes existing values with the old
/// text fall to those fallbacks.
/// </summary>
public static class FundLocationKinds
{
    public const string Bank = "Bank account";
    public const string Cash = "Physical cash";
    public const string Brokerage = "Stock portfolio";
    public const string Retirement = "Retirement account";
    public const string Crypto = "Crypto";
    public const string Metals = "Precious metals";
    public const string RealEstate = "Property";
    public const string Other = "Somewhere else";
    public const int MaxPerGoal = 20;
    /// <summary>
    /// Bank comes first, matching the default Kind of a new FundLocation.
    /// </summary>
    public static readonly string[] All = [Bank, Cash, Brokerage, Retirement, Crypto, Metals, RealEstate, Other];

    /// <summary>How fast the money can be got at, in words.</summary>
    public static string Liquidity(string kind) => kind switch
    {
        Cash => "instant",
        Bank => "same day",
        Brokerage or Crypto => "a few days",
        Metals => "days, and at whatever price you can get",
        Retirement => "weeks, and usually with a penalty",
        RealEstate => "months",
        _ => "unknown",
    };

    /// <summary>One emoji per kind.</summary>
    public static string Icon(string kind) => kind switch
    {
        Bank => "🏦",
        Cash => "💵",
        Brokerage => "📈",
        Retirement => "🪺",
        Crypto => "🪙",
        Metals => "🥇",
        RealEstate => "🏠",
        _ => "📦",
    };
}
