/*
 * Lists the 51 two-letter codes, the 50 states and DC, each paired with its name, and IsKnown
 * checks a typed code against that list.
 */
namespace CynoVo.Services.Watchdog;

/// <summary>
/// The 50 states plus the District of Columbia, as two-letter codes.
/// </summary>
public static class WatchdogStates
{
    /// <summary>
    /// Entries follow alphabetical order by name, so DC sits between Delaware and Florida.
    /// </summary>
    public static readonly (string Code, string Name)[] All =
    {
        ("AL","Alabama"), ("AK","Alaska"), ("AZ","Arizona"), ("AR","Arkansas"),
        ("CA","California"), ("CO","Colorado"), ("CT","Connecticut"), ("DE","Delaware"),
        ("DC","District of Columbia"), ("FL","Florida"), ("GA","Georgia"), ("HI","Hawaii"),
        ("ID","Idaho"), ("IL","Illinois"), ("IN","Indiana"), ("IA","Iowa"),
        ("KS","Kansas"), ("KY","Kentucky"), ("LA","Louisiana"), ("ME","Maine"),
        ("MD","Maryland"), ("MA","Massachusetts"), ("MI","Michigan"), ("MN","Minnesota"),
        ("MS","Mississippi"), ("MO","Missouri"), ("MT","Montana"), ("NE","Nebraska"),
        ("NV","Nevada"), ("NH","New Hampshire"), ("NJ","New Jersey"), ("NM","New Mexico"),
        ("NY","New York"), ("NC","North Carolina"), ("ND","North Dakota"), ("OH","Ohio"),
        ("OK","Oklahoma"), ("OR","Oregon"), ("PA","Pennsylvania"), ("RI","Rhode Island"),
        ("SC","South Carolina"), ("SD","South Dakota"), ("TN","Tennessee"), ("TX","Texas"),
        ("UT","Utah"), ("VT","Vermont"), ("VA","Virginia"), ("WA","Washington"),
        ("WV","West Virginia"), ("WI","Wisconsin"), ("WY","Wyoming"),
    };

    /// <summary>
    /// Null or any length other than two is rejected before the scan, and the comparison ignores
    /// case, so "dc" counts as known.
    /// </summary>
    public static bool IsKnown(string? code)
        => code is not null && code.Length == 2 && All.Any(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase));
}
