namespace CynoVo.Services.Watchdog;

/// <summary>
/// One receipt line as the Watchdog would carry it, or the reason it is
/// withheld. Produced by <see cref="WatchdogDeidentifier.Prepare"/>.
/// </summary>
public sealed record WatchdogPrepared(string ItemUuid, WatchdogLine? Line, string? WithheldBecause);
