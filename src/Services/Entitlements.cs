/*
 * Works out the machine's plan from two settings held in Db: a stored tier string and a trial
 * start timestamp. A stored paid tier wins outright; otherwise the plan is a trial counted in
 * calendar days from that timestamp. Reading the plan can itself write, because the first read
 * without a parseable start stamps one. The feature checks and tier writers all go back through
 * Current.
 */
using CynoVo.Data;

namespace CynoVo.Services;

/// <summary>What the current machine is entitled to.</summary>
public enum PlanTier
{
    /// <summary>14-day full trial.</summary>
    Trial,
    /// <summary>$3.99/month: document ceiling, no bank connections.</summary>
    Basic,
    /// <summary>$7.99/month: unlimited documents and bank connections.</summary>
    Pro,
    /// <summary>Trial lapsed with no paid tier.</summary>
    TrialEnded,
}

/// <param name="DaysLeftInTrial">0 once a paid tier is active.</param>
public record PlanState(PlanTier Tier, int DaysLeftInTrial)
{
    /// <summary>null means unlimited.</summary>
    public int? DocumentLimit => Tier is PlanTier.Basic ? Entitlements.BasicDocumentLimit : null;

    /// <summary>The trial includes everything.</summary>
    public bool IncludesBankConnections => Tier is PlanTier.Trial or PlanTier.Pro;
}

public static class Entitlements
{
    public const int TrialDays = 14;
    public const int BasicDocumentLimit = 500;

    public static readonly decimal BasicPricePerMonth = 3.99m;
    public static readonly decimal ProPricePerMonth = 7.99m;

    private const string TierSetting = "Plan.Tier";
    private const string TrialStartSetting = "Plan.TrialStartedAt";

    public static PlanState Current(Db db, DateTime? today = null)
    {
        var now = today ?? DateTime.UtcNow;
        // Trimmed and lower-cased, so " Pro " counts; any other value, empty included, falls
        // through to the trial clock.
        var tier = db.GetSetting(TierSetting, "").Trim().ToLowerInvariant();
        if (tier == "pro") return new PlanState(PlanTier.Pro, 0);
        if (tier == "basic") return new PlanState(PlanTier.Basic, 0);

        if (!DateTime.TryParse(db.GetSetting(TrialStartSetting, ""),
                null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var started))
        {
            // No readable start yet: the trial begins now and is saved in round-trip form, so
            // later calls count from it.
            started = now;
            db.SetSetting(TrialStartSetting, started.ToString("O"));
        }
        // Whole calendar days: started on the 1st and today the 15th gives elapsed 14 and left 0,
        // so TrialEnded.
        var elapsed = (int)(now.Date - started.Date).TotalDays;
        var left = TrialDays - elapsed;
        return left <= 0 ? new PlanState(PlanTier.TrialEnded, 0) : new PlanState(PlanTier.Trial, left);
    }

    /// <returns>(allowed, reason).</returns>
    public static (bool Allowed, string Reason) CanAddDocument(Db db)
        => CanAddDocument(Current(db), db.CountDocuments());

    public static (bool Allowed, string Reason) CanAddDocument(PlanState plan, int existingDocuments)
    {
        // With Basic's 500 limit, 499 existing documents pass and 500 are refused; unlimited tiers
        // skip the check.
        if (plan.DocumentLimit is { } limit && existingDocuments >= limit)
            return (false, $"You've reached the {limit}-document ceiling. Everything already filed " +
                           "stays exactly as it is; this only pauses new documents.");
        return (true, "");
    }

    public static bool AllowsBankConnections(Db db) => Current(db).IncludesBankConnections;

    /// <summary>Records a paid tier.</summary>
    public static PlanState Activate(Db db, PlanTier tier)
    {
        // Trial or TrialEnded write an empty tier, which falls back to the saved trial clock
        // rather than restarting it.
        db.SetSetting(TierSetting, tier == PlanTier.Basic ? "basic" : tier == PlanTier.Pro ? "pro" : "");
        return Current(db);
    }

    public static PlanState ClearPlan(Db db)
    {
        db.SetSetting(TierSetting, "");
        return Current(db);
    }
}
