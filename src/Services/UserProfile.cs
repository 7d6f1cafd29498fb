using System.Text.Json;
using System.Text.Json.Serialization;
using CynoVo.Data;

namespace CynoVo.Services;

/// <summary>
/// Facts a household gives once, at setup. Without them every comparison degrades to an average across
/// people who don't share this life. Stored as a settings row, not extra columns, so adding a question
/// never needs a migration.
/// </summary>
public sealed partial class UserProfile
{
    private const string SettingKey = "Profile";
    private const string OfferedKey = "OnboardingOffered";

    public static readonly string[] HelpOptions =
    {
        "Create a budget", "Find my subscriptions", "Track my spending", "Lower my bills",
        "Track my net worth", "Organize my receipts", "Separate business from personal",
    };

    public static readonly string[] GoalOptions =
    {
        "Stay on top of my finances", "Grow my savings", "Pay off my debt",
        "Reduce my spending", "Something else",
    };

    public static readonly string[] SavingTargetOptions =
    {
        "To pay off debt", "An emergency fund", "A car", "A house", "A trip",
        "Retirement", "Something else", "Nothing specific yet",
    };

    public static readonly string[] LifeFactOptions =
    {
        "I currently rent", "I own a home", "I am married", "I have kids",
        "I have a car", "I pay student loans", "I have credit card debt",
        "I am self-employed", "I run a small business",
    };

    public static readonly string[] ExperienceOptions =
    {
        "I'm new to this, or it's been a long while", "I've budgeted before, just not lately",
        "I budget already and want better tools",
    };

    public static readonly string[] TimeOptions =
    {
        "As little as possible — a couple of minutes", "Ten or fifteen minutes is fine",
        "I don't mind spending real time on it",
    };

    public static readonly string[] GuidanceOptions =
    {
        "Just show me the numbers, I'll decide", "Suggest things, but let me make the call",
        "Tell me what to do next",
    };

    public static readonly string[] DebtOptions =
    {
        "Yes, there's debt besides a mortgage", "No, nothing beyond a mortgage", "I'd rather not say right now",
    };

    public static readonly string[] EmergencyBands =
    {
        "Nothing set aside yet", "Under $1,000", "Around $1,000",
        "Between $1,000 and $10,000", "$10,000 or more",
    };

    /// <summary>
    /// The JSON names are the stored keys. Renaming one orphans saved answers, and they load back
    /// as defaults.
    /// </summary>
    [JsonPropertyName("help")] public List<string> HelpWith { get; set; } = new();
    [JsonPropertyName("goals")] public List<string> Goals { get; set; } = new();
    [JsonPropertyName("saving_for")] public string SavingFor { get; set; } = "";
    [JsonPropertyName("life_facts")] public List<string> LifeFacts { get; set; } = new();
    [JsonPropertyName("experience")] public string Experience { get; set; } = "";
    [JsonPropertyName("time_per_week")] public string TimePerWeek { get; set; } = "";
    [JsonPropertyName("guidance")] public string Guidance { get; set; } = "";
    [JsonPropertyName("has_other_debt")] public string OtherDebt { get; set; } = "";
    [JsonPropertyName("emergency_band")] public string EmergencyBand { get; set; } = "";

    [JsonPropertyName("emergency_amount")] public decimal EmergencyAmount { get; set; }

    /// <summary>
    /// Matches by prefix on the stored answer text, so this depends on the wording in DebtOptions.
    /// </summary>
    public bool DeclinedDebtQuestion => OtherDebt.StartsWith("I'd rather", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "I'm new to this, or it's been a long while" — the beginner lane.
    /// </summary>
    public bool PrefersGentlePace => Experience.StartsWith("I'm new", StringComparison.OrdinalIgnoreCase);

    [JsonPropertyName("income_band")] public string IncomeBand { get; set; } = "";
    [JsonPropertyName("household_size")] public int HouseholdSize { get; set; }
    [JsonPropertyName("age_band")] public string AgeBand { get; set; } = "";

    /// <summary>When the guided setup was completed, if it has been.</summary>
    [JsonPropertyName("completed_at")] public DateTime? CompletedAt { get; set; }

    /// <summary>Has the guided setup been completed?</summary>
    [JsonIgnore]
    public bool IsComplete => CompletedAt.HasValue;

    /// <summary>
    /// Someone who chose "skip" is asked not to resume it on every launch. Closing the window without
    /// skipping is NOT dismissal — a person can legitimately come back to finish.
    /// </summary>
    [JsonPropertyName("dismissed")] public bool Dismissed { get; set; }

    /// <summary>Should the wizard open on its own? False once completed or skipped.</summary>
    [JsonIgnore]
    public bool ShouldShowWizard => !IsComplete && !Dismissed;

    /// <summary>Did the household say anything that places them? False means "compare against everyone".</summary>
    [JsonIgnore]
    public bool HasCohort => IncomeBand.Length > 0 || HouseholdSize > 0 || AgeBand.Length > 0;

    public bool Wants(string helpOption) => HelpWith.Contains(helpOption, StringComparer.OrdinalIgnoreCase);
    public bool HasGoal(string goal) => Goals.Contains(goal, StringComparer.OrdinalIgnoreCase);
    public bool Says(string fact) => LifeFacts.Contains(fact, StringComparer.OrdinalIgnoreCase);

    /// <summary>One line describing the household the comparisons are aimed at.</summary>
    public string CohortDescription()
    {
        var parts = new List<string>();
        // Sizes of zero or below add no part. Empty bands are skipped, and with nothing given the
        // cohort falls back to everyone.
        if (HouseholdSize == 1) parts.Add("single-person households");
        else if (HouseholdSize > 1) parts.Add($"{HouseholdSize}-person households");
        if (IncomeBand.Length > 0) parts.Add("earning " + IncomeBand);
        if (AgeBand.Length > 0) parts.Add("aged " + AgeBand);
        return parts.Count == 0 ? "all US households" : string.Join(", ", parts);
    }

    public string Summary()
    {
        if (!IsComplete) return "Not filled in yet — the Recap page compares you against everyone without it.";

        var parts = new List<string>();
        if (Goals.Count > 0) parts.Add($"{Goals.Count} goal(s)");
        // "Nothing specific yet" is a SavingTargetOptions answer, but it names no target, so it is
        // left out of the summary.
        if (SavingFor.Length > 0 && SavingFor != "Nothing specific yet") parts.Add("saving for " + SavingFor.ToLowerInvariant());
        if (HasCohort) parts.Add("compared against " + CohortDescription());
        return parts.Count == 0 ? "Filled in." : string.Join(" · ", parts);
    }

    public static UserProfile Load(Db db)
    {
        var json = db.GetSetting(SettingKey, "");
        // A missing or unreadable profile loads as an empty one, which leaves the wizard eligible
        // to show.
        if (string.IsNullOrWhiteSpace(json)) return new UserProfile();
        try
        {
            // Deserialising the literal "null" gives null, which is also turned into an empty
            // profile.
            return JsonSerializer.Deserialize<UserProfile>(json) ?? new UserProfile();
        }
        catch (JsonException)
        {
            return new UserProfile();
        }
    }

    /// <summary>
    /// Writes the whole profile as one JSON value under the settings key. Fields added later simply
    /// default on older rows.
    /// </summary>
    public void Save(Db db) => db.SetSetting(SettingKey, JsonSerializer.Serialize(this));

    public static bool ShouldOfferWizard(Db db)
    {
        // Any non-empty offered flag stops the automatic offer for good, even if the profile was
        // never completed.
        if (db.GetSetting(OfferedKey, "").Length > 0) return false;
        return Load(db).ShouldShowWizard;
    }

    /// <summary>
    /// One-time flag, so the setup is not offered twice on the same install.
    /// </summary>
    public static void MarkWizardOffered(Db db) => db.SetSetting(OfferedKey, "yes");
}
