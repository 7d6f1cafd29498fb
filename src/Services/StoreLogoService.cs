/*
 * Holds a fixed set of logo keys and the stored rules for matching a purchase to a bank debit.
 * MatchingSettings round-trips as JSON through one Db setting: Load reads it and falls back to
 * defaults when the text is empty or malformed, and Save writes the whole object back.
 * AllowsEntity screens merchant names against the exclude and include lists with a loose
 * comparison, and DescribeWindow turns the window length into display text.
 */
using CynoVo.Data;
using CynoVo.Models;

namespace CynoVo.Services;

public static class LogoManifest
{
    /// <summary>
    /// The set uses the default string comparer, so lookups are ordinal and case-sensitive against
    /// these lowercase, hyphenated keys.
    /// </summary>
    public static readonly HashSet<string> Keys = new()
    {
        "7-eleven-com","acehardware-com","adidas-com","advanceautoparts-com","ae-com","albertsons-com","aldi-us","applebees-com","arbys-com","autozone-com","belk-com","bestbuy-com","bk-com","bojangles-com","bp-com","bucees-com","burlington-com","caseys-com","chevron-com","chick-fil-a-com","chilis-com","chipotle-com","circlek-com","citgo-com","cookout-com","costco-com","culvers-com","cvs-com","dairyqueen-com","dennys-com","dickssportinggoods-com","dillards-com","dollartree-com","dominos-com","dunkindonuts-com","express-com","exxon-com","familydollar-com","fiveguys-com","foodlion-com","footlocker-com","forever21-com","gap-com","giantfood-com","hannaford-com","harborfreight-com","hardees-com","harristeeter-com","heb-com","hm-com","homedepot-com","ihop-com","ingles-markets-com","jackinthebox-com","jcpenney-com","jerseymikes-com","jimmyjohns-com","kfc-com","kohls-com","kroger-com","lidl-com","littlecaesars-com","loves-com","lowes-com","lowesfoods-com","lululemon-com","macys-com","marshalls-com","mcdonalds-com","meijer-com","mobil-com","murphyusa-com","nike-com","officedepot-com","oldnavy-com","olivegarden-com","oreillyauto-com","pandaexpress-com","panerabread-com","papajohns-com","phillips66-com","pigglywiggly-com","pizzahut-com","popeyes-com","publix-com","qdoba-com","quiktrip-com","racetrac-com","raisingcanes-com","riteaid-com","rossstores-com","safeway-com","samsclub-com","savealot-com","shakeshack-com","sheetz-com","shell-com","shoprite-com","sonicdrivein-com","speedway-com","sprouts-com","staples-com","starbucks-com","stopandshop-com","subway-com","sunoco-com","tacobell-com","target-com","texaco-com","thefreshmarket-com","tjmaxx-com","tractorsupply-com","traderjoes-com","underarmour-com","valero-com","victoriassecret-com","vons-com","wafflehouse-com","walgreens-com","walmart-com","wawa-com","wegmans-com","wendys-com","whataburger-com","wholefoodsmarket-com","wingstop-com","winndixie-com","zara-com","zaxbys-com"
    };
}

/// <summary>
/// How a purchase is matched to a bank debit.
/// </summary>
public sealed class MatchingSettings
{
    /// <summary>
    /// Load and Save share this key, so changing it leaves earlier saved settings unread.
    /// </summary>
    private const string SettingKey = "Matching.Settings";

    [System.Text.Json.Serialization.JsonPropertyName("amount_tolerance")]
    public decimal AmountTolerance { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("window_seconds")]
    public int WindowSeconds { get; set; } = 180;

    /// <summary>
    /// The window is clamped to at least one second, so a WindowSeconds of 0 or a negative value
    /// still yields a one-second TimeSpan.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public TimeSpan Window => TimeSpan.FromSeconds(Math.Max(1, WindowSeconds));

    /// <summary>Fractional gratuity on top of the bill, such as 0.25 for a 25% tip.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("tip_allowance")]
    public double TipAllowance { get; set; } = 0.25;

    [System.Text.Json.Serialization.JsonPropertyName("minimum_score")]
    public double MinimumScore { get; set; } = 0.55;

    [System.Text.Json.Serialization.JsonPropertyName("match_duplicate_scans")]
    public bool MatchDuplicateScans { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("match_receipts")]
    public bool MatchReceipts { get; set; } = true;

    [System.Text.Json.Serialization.JsonPropertyName("match_income")]
    public bool MatchIncome { get; set; } = true;

    /// <summary>Merchants rejected even when the amount and time match.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("excluded_entities")]
    public List<string> ExcludedEntities { get; set; } = new();

    /// <summary>When present, only these merchants may match.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("included_entities")]
    public List<string> IncludedEntities { get; set; } = new();

    /// <summary>
    /// Windows the app offers, in seconds.
    /// </summary>
    public static readonly int[] WindowChoices =
    {
        1, 3, 5, 10, 15, 20, 30, 45, 60, 120, 180, 240, 300, 600, 900
    };

    /// <summary>"1 minute", "10 minutes", "2 hours" for a whole number of seconds.</summary>
    public static string DescribeWindow(int seconds)
    {
        // Integer division drops remainders, so 150 seconds reads "2 minutes" and 7200 reads "2
        // hours".
        if (seconds < 60) return seconds == 1 ? "1 second" : $"{seconds} seconds";
        if (seconds < 3600) return seconds == 60 ? "1 minute" : $"{seconds / 60} minutes";
        return $"{seconds / 3600} hours";
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string WindowDisplay => DescribeWindow(WindowSeconds);

    /// <summary>Whether a merchant may appear on either side of the comparison.</summary>
    public bool AllowsEntity(string name)
    {
        // A null, empty or whitespace-only name passes only when no include list is set.
        var entity = (name ?? "").Trim();
        if (entity.Length == 0) return IncludedEntities.Count == 0;
        // Exclusion is checked before inclusion, so a name that fits both lists is rejected.
        if (ExcludedEntities.Any(e => Similar(e, entity))) return false;
        if (IncludedEntities.Count == 0) return true;
        return IncludedEntities.Any(e => Similar(e, entity));
    }

    /// <summary>
    /// Case and punctuation do not distinguish REALLY GOOD PLACE from "Really Good
    /// Place", but visible letters do distinguish one store name from another.
    /// </summary>
    private static bool Similar(string a, string b)
    {
        // After normalising, either side containing the other counts as a match, so "Shell"
        // matches "SHELL OIL #123" because "SHELL" is contained in "SHELLOIL123". A name that
        // normalises to nothing never matches.
        var left = Normalize(a);
        var right = Normalize(b);
        return left.Length > 0 && right.Length > 0 &&
               (left.Equals(right, StringComparison.Ordinal) ||
                left.Contains(right, StringComparison.Ordinal) ||
                right.Contains(left, StringComparison.Ordinal));
    }

    /// <summary>
    /// Uppercases invariantly and keeps only letters and digits, so "Really Good Place!" becomes
    /// "REALLYGOODPLACE".
    /// </summary>
    internal static string Normalize(string text)
        => new string(text.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    public static MatchingSettings Load(Db db)
    {
        var stored = db.GetSetting(SettingKey, "");
        // With nothing stored, the defaults apply: a 180-second window, a 0.25 tip allowance, a
        // 0.55 minimum score, receipt and income matching on, and duplicate-scan matching off.
        if (string.IsNullOrWhiteSpace(stored)) return new MatchingSettings();
        try
        {
            // A stored JSON null yields defaults, and any property missing from the JSON keeps its
            // initialiser value. Only JsonException is caught; other exceptions propagate.
            return System.Text.Json.JsonSerializer.Deserialize<MatchingSettings>(stored) ?? new MatchingSettings();
        }
        catch (System.Text.Json.JsonException)
        {
            return new MatchingSettings();
        }
    }

    /// <summary>
    /// Properties are written under their JsonPropertyName names. The computed Window and
    /// WindowDisplay are marked JsonIgnore, so they are not stored.
    /// </summary>
    public void Save(Db db) => db.SetSetting(SettingKey, System.Text.Json.JsonSerializer.Serialize(this));
}
