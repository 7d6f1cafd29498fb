namespace CynoVo.Services.Watchdog;

/// <summary>Where this program's server-side pieces live on the backend.</summary>
public static class AppChannel
{
    /// <summary>The schema that holds the Watchdog Program's mailbox functions.</summary>
    public const string WatchdogSchema = "watchdog";
}
