using System.Text.Json;
using CynoVo.Data;

namespace CynoVo.Services;

/// <summary>Where a user is in their paid life.</summary>
public enum PlanTier
{
    Trial,
    TrialEnded,
    Basic,
    Pro,
}

/// <summary>What the account is currently entitled to, and nothing else.</summary>
 public sealed record PlanState(PlanTier Tier, int TrialDaysLeft)
{
    // Bank connections are exactly the part real money flows through, and the part worth paying for.
    public bool IncludesBankConnections => Tier is PlanTier.Trial or PlanTier.Pro;

    /// <summary>
    /// Null means no cap. Basic and TrialEnded share the 500 limit, and the Summary text repeats
    /// that figure, so both must change together.
    /// </summary>
    public int? DocumentLimit => Tier is PlanTier.Basic or PlanTier.TrialEnded ? 500 : null;

    /// <summary>
    /// The discard arm catches Pro and any tier added later, which would show as Pro until it is
    /// given its own arm.
    /// </summary>
    public string Name => Tier switch
    {
        PlanTier.Trial      => "Free trial",
        PlanTier.TrialEnded => "Trial ended",
        PlanTier.Basic      => "Basic",
        _                   => "Pro",
    };

    public string Summary => Tier switch
    {
        PlanTier.Trial      => TrialDaysLeft == 1 ? "Last day of your trial — everything is still unlocked."
                                                  : $"{TrialDaysLeft} days left, with everything unlocked.",
        PlanTier.TrialEnded => "Your trial has ended. Everything you filed is safe and readable; new documents are " +
                               "capped at 500 until you pick a plan.",
        PlanTier.Basic      => "The whole app, up to 500 documents.",
        _                   => "Everything, without limits.",
    };
}
