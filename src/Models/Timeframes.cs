namespace CynoVo.Models;

/// <summary>
/// The timeframes a widget can picture things over, from a week to the whole year so far.
/// </summary>
public static class Timeframes
{
    /// <summary>
    /// A tile stores one of these strings in its Timeframe. Label shows any value not in this list,
    /// Days30 included, as the last 30 days.
    /// </summary>
    public const string ThisWeek  = "week";
    public const string Days30    = "30d";
    public const string Days90    = "90d";
    public const string Months12  = "12m";
    public const string YearToDate = "YTD";

    /// <summary>Every timeframe.</summary>
    public static readonly string[] All = { ThisWeek, Days30, Days90, Months12, YearToDate };

    /// <summary>What the timeframe is called when it is shown.</summary>
    public static string Label(string timeframe) => timeframe switch
    {
        ThisWeek   => "This week",
        Days90     => "Last 90 days",
        Months12   => "Last 12 months",
        YearToDate => "This year so far",
        _          => "Last 30 days"
    };
}
