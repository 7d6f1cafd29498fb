using CynoVo.Data;

namespace CynoVo.Services;

/// <summary>
/// The edition ladder and its trial. Three rungs: the 14-day trial →
/// <b>Basic</b> → <b>Pro</b>. The plan is a flag stored in this machine's settings.
/// <para>
/// Basic carries a ceiling on how many documents can be filed; the bank connection
/// is Pro's.
/// </para>
/// <para>
/// The trial is counted from the first time the plan is resolved on this machine,
/// stored in its settings like everything else here. After it runs out, only
/// <i>filing again</i> is paused beyond the Basic ceiling, until a plan is picked in Settings.
/// </para>
/// </summary>
public static class Entitlements
{
    public const int TrialDays = 14;

    /// The Basic ceiling, in filed documents — whatever <see cref="Db.CountDocuments"/> counts.
    public const int BasicDocumentLimit = 500;

    // The US-dollar list prices the in-app copy quotes.
    public const decimal BasicPricePerMonth = 3.99m;
    public const decimal ProPricePerMonth = 7.99m;

    private const string TierSetting = "Plan.Tier";
    private const string TrialStartSetting = "Plan.TrialStartedAt";

    /// <summary>The plan on this machine right now, resolving a lapsed trial on the way.</summary>
    public static PlanState Current(Db db, DateTime? today = null)
    {
        var now = today ?? DateTime.UtcNow;
        // Case and whitespace are ignored. Any other value, empty included, falls through to the
        // trial.
        var stored = db.GetSetting(TierSetting, "").Trim().ToLowerInvariant();
        if (stored == "pro")
            return new PlanState(PlanTier.Pro, 0);
        if (stored == "basic")
            return new PlanState(PlanTier.Basic, 0);

        // A missing or unparseable start both restart the clock at now. The value is written with
        // "O", and AdjustToUniversal keeps it in UTC.
        if (!DateTime.TryParse(db.GetSetting(TrialStartSetting, ""), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var start))
        {
            // No trial start recorded yet: start the clock now.
            start = now;
            db.SetSetting(TrialStartSetting, start.ToString("O"));
        }

        // Counts calendar days, not elapsed hours, so the start day counts in full. For example, a
        // start on the 1st leaves 1 day on the 14th and ends the trial on the 15th.
        var daysIn = (int)(now.Date - start.Date).TotalDays;
        var left = TrialDays - daysIn;
        return left > 0
            ? new PlanState(PlanTier.Trial, left)
            : new PlanState(PlanTier.TrialEnded, 0);
    }

    /// <summary>Whether filing one more document is allowed, and why not if not — the
    /// reason is what a blocked user reads, so name the ceiling and how to clear it.</summary>
    public static (bool Allowed, string Reason) CanAddDocument(Db db) =>
        CanAddDocument(Current(db), db.CountDocuments());

    public static (bool Allowed, string Reason) CanAddDocument(PlanState plan, int existingDocuments)
    {
        // With 500 filed, the 501st is refused. Plans without a limit are never blocked here.
        if (plan.DocumentLimit is { } limit && existingDocuments >= limit)
        {
            var how = plan.Tier == PlanTier.TrialEnded
                ? "Pick a plan in Settings ▸ Account to keep filing — Pro removes the ceiling entirely."
                : "Pro removes the ceiling entirely — Settings ▸ Account.";
            return (false,
                $"You've reached Basic's {limit}-document ceiling. Everything already filed " +
                $"stays exactly as it is; this only pauses new documents. {how}");
        }

        return (true, "");
    }

    /// Whether the current plan, trial included, allows the bank connection.
    public static bool AllowsBankConnections(Db db) => Current(db).IncludesBankConnections;

    /// <summary>Record a plan upgrade on this machine. Returns the resolved state.</summary>
    public static PlanState Activate(Db db, PlanTier tier)
    {
        // Tiers other than Pro or Basic clear the flag, which falls back to the recorded trial
        // rather than starting a new one.
        db.SetSetting(TierSetting, tier == PlanTier.Pro ? "pro" : tier == PlanTier.Basic ? "basic" : "");
        return Current(db);
    }

    /// <summary>Forget the recorded plan without restarting a trial.</summary>
    public static PlanState ClearPlan(Db db)
    {
        // The trial start is kept, so a lapsed trial resolves straight back to TrialEnded.
        db.SetSetting(TierSetting, "");
        return Current(db);
    }
}
