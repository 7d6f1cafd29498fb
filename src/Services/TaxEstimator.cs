using System.Text.Json;
using CynoVo.Data;

namespace CynoVo.Services;

/// <summary>
/// Where one scope's tax stands this year. Personal reads the pay filed so far: what was
/// withheld, the gross projected to a full year, the tax that gross comes to and the gap
/// between that and the pace of withholding. Business reads the profit so far and the
/// self-employment tax on it.
/// </summary>
public sealed record TaxEstimate(bool HasData, bool IsBusiness, string Basis)
{
    public decimal WithheldTotal { get; init; }
    public decimal WithheldFederal { get; init; }
    public decimal WithheldState { get; init; }
    public decimal WithheldFica { get; init; }
    public decimal ProjectedAnnualGross { get; init; }
    public decimal EstimatedFederalTax { get; init; }
    public decimal EstimatedStateTax { get; init; }
    /// <summary>Federal withholding so far, carried on at its pace to the year's end.</summary>
    public decimal WithholdingPace { get; init; }
    /// <summary>Positive: on pace to owe this much at filing; negative: toward a refund.</summary>
    public decimal Gap { get; init; }
    public decimal NetProfitYtd { get; init; }
    public decimal EstimatedSelfEmploymentTax { get; init; }
    public decimal SetAsideSuggestion { get; init; }
}

/// <summary>
/// The year's tax from the user's <see cref="TaxProfile"/> (kept as JSON in the settings) and
/// the federal brackets and standard deductions of the current tax year (2025).
/// </summary>
public static class TaxEstimator
{
    public const string ProfileSetting = "TaxProfile";

    /// <summary>The federal rates, lowest bracket first.</summary>
    private static readonly decimal[] Rates = { 0.10m, 0.12m, 0.22m, 0.24m, 0.32m, 0.35m, 0.37m };

    /// <summary>Upper edge of each bracket below the top one, for the 10, 12, 22, 24, 32 and 35% rates.</summary>
    private static decimal[] Edges(string filing) => filing switch
    {
        FilingStatus.MarriedJoint => new[] { 23_850m, 96_950m, 206_700m, 394_600m, 501_050m, 751_600m },
        FilingStatus.HeadOfHousehold => new[] { 17_000m, 64_850m, 103_350m, 197_300m, 250_500m, 626_350m },
        _ => new[] { 11_925m, 48_475m, 103_350m, 197_300m, 250_525m, 626_350m },
    };

    private static decimal StandardDeduction(string filing) => filing switch
    {
        FilingStatus.MarriedJoint => 31_500m,
        FilingStatus.HeadOfHousehold => 23_625m,
        _ => 15_750m,
    };

    /// <summary>Social Security's share of self-employment tax stops at this much of earnings.</summary>
    private const decimal SocialSecurityWageBase = 176_100m;

    public static TaxEstimate Estimate(Db db, string scope, DateTime? today = null)
    {
        var now = (today ?? DateTime.Today).Date;
        var yearStart = new DateTime(now.Year, 1, 1);
        // How much of the year has gone, today included.
        var elapsed = (decimal)now.DayOfYear / (DateTime.IsLeapYear(now.Year) ? 366 : 365);
        var profile = LoadProfile(db);

        if (scope.Equals("Business", StringComparison.OrdinalIgnoreCase))
        {
            var movements = LedgerReader.Movements(db, scope, yearStart, now.AddDays(1));
            if (movements.Count == 0)
                return new TaxEstimate(false, true, "No business income or spending filed this year yet, so there is no profit to estimate tax on.");
            var profit = movements.Sum(m => m.IsIncome ? m.Amount : -m.Amount);
            var selfEmployment = SelfEmploymentTax(profit);
            var income = Math.Max(0, profit - selfEmployment / 2 - StandardDeduction(profile.Filing) - profile.ExtraDeductions);
            var setAside = selfEmployment + Math.Max(0, Federal(income, profile.Filing) - profile.Credits)
                           + Math.Max(0, profit) * profile.StateRatePct / 100m;
            return new TaxEstimate(true, true,
                $"From {movements.Count} business record(s) since 1 January; self-employment tax is 15.3% of 92.35% of profit.")
            {
                NetProfitYtd = Math.Round(profit, 2),
                EstimatedSelfEmploymentTax = Math.Round(selfEmployment, 2),
                SetAsideSuggestion = Math.Round(setAside, 2),
            };
        }

        var pay = db.GetIncomes(yearStart, now.AddDays(1))
            .Where(i => i.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)).ToList();
        if (pay.Count == 0)
            return new TaxEstimate(false, false, "No pay filed this year yet. Scan a pay stub and the year's tax fills in.");

        var gross = pay.Sum(i => i.Gross ?? i.Net + i.TaxTotal);
        var federalWithheld = pay.Sum(i => i.TaxFederal ?? 0);
        var projected = gross / elapsed;
        var taxable = Math.Max(0, projected - profile.NonTaxableAnnual - StandardDeduction(profile.Filing) - profile.ExtraDeductions);
        var federal = Math.Max(0, Federal(taxable, profile.Filing) - profile.Credits);
        var pace = federalWithheld / elapsed;
        return new TaxEstimate(true, false,
            $"From {pay.Count} pay record(s) since 1 January, filing {FilingStatus.Label(profile.Filing).ToLowerInvariant()}.")
        {
            WithheldTotal = Math.Round(pay.Sum(i => i.TaxTotal), 2),
            WithheldFederal = Math.Round(federalWithheld, 2),
            WithheldState = Math.Round(pay.Sum(i => i.TaxState ?? 0), 2),
            WithheldFica = Math.Round(pay.Sum(i => (i.TaxSocialSecurity ?? 0) + (i.TaxMedicare ?? 0)), 2),
            ProjectedAnnualGross = Math.Round(projected, 2),
            EstimatedFederalTax = Math.Round(federal, 2),
            EstimatedStateTax = Math.Round(Math.Max(0, projected - profile.NonTaxableAnnual) * profile.StateRatePct / 100m, 2),
            WithholdingPace = Math.Round(pace, 2),
            Gap = Math.Round(federal - pace, 2),
        };
    }

    /// <summary>The saved profile, or the default when none is saved or it cannot be read.</summary>
    internal static TaxProfile LoadProfile(Db db)
    {
        var json = db.GetSetting(ProfileSetting, "");
        if (string.IsNullOrWhiteSpace(json)) return TaxProfile.Default;
        try { return JsonSerializer.Deserialize<TaxProfile>(json) ?? TaxProfile.Default; }
        catch (JsonException) { return TaxProfile.Default; }
    }

    /// <summary>Federal income tax on a taxable amount, bracket by bracket.</summary>
    internal static decimal Federal(decimal taxable, string filing)
    {
        var edges = Edges(filing);
        decimal tax = 0, below = 0;
        for (var i = 0; i < Rates.Length && taxable > below; i++)
        {
            var top = i < edges.Length ? edges[i] : decimal.MaxValue;
            tax += (Math.Min(taxable, top) - below) * Rates[i];
            below = top;
        }
        return tax;
    }

    private static decimal SelfEmploymentTax(decimal profit)
    {
        var earnings = Math.Max(0, profit) * 0.9235m;
        return Math.Min(earnings, SocialSecurityWageBase) * 0.124m + earnings * 0.029m;
    }
}
