using System.Collections.Generic;

namespace CynoVo.Services;

/// <summary>Where a user's spending sits relative to national averages.</summary>
public record BenchmarkRow(string Category, decimal UserMonthly, decimal NationalMonthly, double Ratio)
{
    /// <summary>
    /// Whether a ratio above 1 is the unfavourable direction. True for
    /// spending; false for the savings rate, where higher is better.
    /// </summary>
    public bool LessIsBetter { get; init; } = true;
}

/// <summary>
/// National average spending used as a plain-language reference point.
/// Figures are annual means in USD from the US Bureau of Labor Statistics
/// Consumer Expenditure Survey (2023, all households).
/// </summary>
public static class SpendingBenchmarks
{
    public const int SourceYear = 2023;
    public const string SourceName = "US Bureau of Labor Statistics, Consumer Expenditure Survey";
    /// <summary>
    /// A fraction of income, e.g. 0.047 is 4.7 percent.
    /// </summary>
    public const double NationalSavingsRate = 0.047;

    public static string Attribution =>
        $"{SourceName} ({SourceYear}). Averages for comparable US households — a reference point, not a target.";

    /// <summary>All-households annual averages.</summary>
    static readonly Dictionary<string, decimal> AllHouseholdsAnnual =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Housing"] = 25436m,
            ["Transportation"] = 13174m,
            ["Food"] = 9986m,          // food at home + food away
            ["Food & Groceries"] = 6053m,
            ["Food away from home"] = 3933m,
            ["Healthcare"] = 6159m,
            ["Entertainment"] = 3635m,
            ["Clothing"] = 2041m,
            ["Toiletries"] = 965m,
            ["Education"] = 1443m,
            ["Charity"] = 2474m,
            ["Insurance & pensions"] = 8990m,
            ["Alcohol"] = 637m,
            ["Tobacco"] = 349m,
            ["Reading"] = 111m,
            ["Snacks & Drinks"] = 1180m,
            ["Home"] = 2120m,
            ["Health & Medicine"] = 6159m,
            ["Office Supplies"] = 180m,
            ["Electronics"] = 1100m,
            ["Toys"] = 480m,
            ["Garden"] = 620m,
            ["Hardware"] = 540m,
        };

    /// <summary>
    /// Labels must match the IncomeMultiplier keys exactly, including the en dash, or no income
    /// adjustment is applied.
    /// </summary>
    public static readonly string[] IncomeBands =
        { "under $30k", "$30k–$50k", "$50k–$70k", "$70k–$100k", "$100k–$150k", "$150k+" };

    // Household consumption relative to the all-households mean, by income
    // band.
    static readonly Dictionary<string, double> IncomeMultiplier =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["under $30k"] = 0.55,
            ["$30k–$50k"] = 0.72,
            ["$50k–$70k"] = 0.88,
            ["$70k–$100k"] = 1.05,
            ["$100k–$150k"] = 1.32,
            ["$150k+"] = 1.85,
        };

    /// <summary>
    /// Labels must match the AgeMultiplier keys exactly, including the en dash, or no age
    /// adjustment is applied.
    /// </summary>
    public static readonly string[] AgeBands =
        { "under 25", "25–34", "35–44", "45–54", "55–64", "65+" };

    // Reference person age relative to all households.
    static readonly Dictionary<string, double> AgeMultiplier =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["under 25"] = 0.62,
            ["25–34"] = 0.94,
            ["35–44"] = 1.14,
            ["45–54"] = 1.17,
            ["55–64"] = 1.02,
            ["65+"] = 0.78,
        };

    /// <summary>
    /// Consumer units spend less than proportionally to size: equivalence
    /// scale size^0.6 against the 2.4-person mean. Unknown sizes count as 1.
    /// </summary>
    internal static double HouseholdMultiplier(int size) =>
        size <= 0 ? 1.0 : Math.Pow(size, 0.6) / Math.Pow(2.4, 0.6);

    /// <summary>
    /// National monthly average for a category, scaled for the user's
    /// household where its income band and age are known.
    /// </summary>
    public static decimal MonthlyFor(string category, UserProfile? profile = null)
    {
        // Categories missing from the table give 0, which Compare turns into a ratio of 0.
        if (!AllHouseholdsAnnual.TryGetValue(category, out var annual)) return 0m;

        // Multipliers compound: an unrecognised or empty band leaves its factor at 1.
        var adjusted = 1.0;
        if (profile != null)
        {
            // An empty band skips the lookup; an unknown band is ignored the same way.
            if (profile.IncomeBand.Length > 0 &&
                IncomeMultiplier.TryGetValue(profile.IncomeBand, out var m)) adjusted *= m;
            if (profile.AgeBand.Length > 0 &&
                AgeMultiplier.TryGetValue(profile.AgeBand, out var a)) adjusted *= a;
            // Household size applies on top of the band multipliers.
            adjusted *= HouseholdMultiplier(profile.HouseholdSize);
        }

        // Example: Housing 25436 with income 1.05, age 0.94 and size 2.4 (factor 1) gives 25436 ×
        // 0.987 / 12 = 2092.11.
        return Math.Round(annual * (decimal)adjusted / 12m, 2);
    }

    public static IReadOnlyCollection<string> KnownCategories => AllHouseholdsAnnual.Keys;

    public static bool Knows(string category) => AllHouseholdsAnnual.ContainsKey(category);

    /// <summary>
    /// How the user compares with the average for one category of monthly
    /// spending. Ratio 1.0 = exactly average; above 1 = spending more.
    /// </summary>
    public static BenchmarkRow Compare(string category, decimal userMonthly, UserProfile? profile = null)
    {
        var national = MonthlyFor(category, profile);
        // A national figure of 0 yields ratio 0 rather than dividing by zero; 0 therefore also
        // means "no benchmark".
        var ratio = national <= 0 ? 0.0 : (double)(userMonthly / national);
        return new BenchmarkRow(category, userMonthly, national, ratio);
    }

    /// <summary>Savings rate as a percent of income, compared to the national rate.</summary>
    public static BenchmarkRow CompareSavingsRate(double userRate) =>
        new("Savings rate",
            (decimal)Math.Round(userRate * 100.0, 1),
            (decimal)Math.Round(NationalSavingsRate * 100.0, 1),
            userRate / NationalSavingsRate)
        {
            LessIsBetter = false
        };
}
