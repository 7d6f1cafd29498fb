using System.Linq;
using CynoVo.Data;

namespace CynoVo.Services.Supabase;

/// <summary>
/// How an install learns that another device has newer books. With Auto Sync
/// on, it syncs by itself. Everyone else gets a banner.
/// </summary>
public static class BooksFreshness
{
    // The throttles are decided next to the spec, not somewhere convenient.
    // Numbers first so later comments can speak for themselves.
    public static readonly TimeSpan ActivatedThrottle = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan PeekEveryVisible = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan PeekEveryMinimised = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A throttled answer blocks every peek, activation or periodic, for this long.
    /// </summary>
    public static readonly TimeSpan ThrottledQuiet = TimeSpan.FromMinutes(30);

    /// <summary>
    /// When the peek schedule will consult the server. Nothing persists.
    /// </summary>
    public sealed class PeekSchedule
    {
        /// <summary>No peek happens before this moment after a throttled answer.</summary>
        public DateTimeOffset QuietUntil { get; private set; } = DateTimeOffset.MinValue;
        /// <summary>
        /// Null until the first peek, so the first activation and the first periodic check both
        /// pass at once.
        /// </summary>
        public DateTimeOffset? LastPeekAt { get; private set; }

        /// <summary>The window gaining focus never costs a request inside the throttle.</summary>
        public bool ShouldPeekOnActivated(DateTimeOffset now) =>
            now >= QuietUntil && (LastPeekAt is not { } at || now - at >= ActivatedThrottle);

        /// <summary>Visible versus minimised only changes the minimum spacing.</summary>
        public bool PeriodicDue(DateTimeOffset now, bool minimised) =>
            now >= QuietUntil && (LastPeekAt is not { } at || now - at >=
                (minimised ? PeekEveryMinimised : PeekEveryVisible));

        /// <summary>A peek's outcome was applied.</summary>
        public void Peeked(DateTimeOffset now) => LastPeekAt = now;

        /// <summary>The server throttled the peek. Go quiet for a while.</summary>
        public void Throttled(DateTimeOffset now)
        {
            LastPeekAt = now;
            // Example: throttled at 12:00 means no peek until 12:30. By then LastPeekAt is thirty
            // minutes old, so both spacing tests already pass and the next check peeks.
            QuietUntil = now + ThrottledQuiet;
        }
    }

    /// <summary>Occurrence-triggered maintenance for device sync's supporting rows.</summary>
    public sealed class ChangeDebouncer
    {
        /// <summary>
        /// Example: marks at 0s and 3s make a run due at 8s. A mark changing every 2s never goes
        /// quiet, so MaxWait forces a run at 60s. Either way a run is held to 15s after the
        /// previous one.
        /// </summary>
        public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan Spacing = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan FailedBackoff = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Only a mark different from this one counts as a change and restarts the quiet timer.
        /// </summary>
        string? _mark;
        /// <summary>
        /// LastRunAt as it stood before Started, so TooSoon and Busy can hand the slot back. Only
        /// one level is kept, so they must answer the latest Started.
        /// </summary>
        DateTimeOffset? _previousRunAt;
        public DateTimeOffset? FirstChangeAt { get; private set; }
        public DateTimeOffset? LastChangeAt { get; private set; }
        public DateTimeOffset? LastRunAt { get; private set; }
        public DateTimeOffset NotBefore { get; private set; } = DateTimeOffset.MinValue;

        /// <summary>
        /// Record that something relevant occurred. A repeated mark is not a new change;
        /// a null mark means no work is pending.
        /// </summary>
        public void Observe(string? mark, DateTimeOffset now)
        {
            // Clears the pending times but keeps LastRunAt and NotBefore, so spacing and backoff
            // still hold for the next mark.
            if (mark == null) { _mark = null; FirstChangeAt = LastChangeAt = null; return; }
            if (mark == _mark) return;
            _mark = mark;
            // Only the first change of a pending batch sets this, so MaxWait counts from the
            // earliest change.
            FirstChangeAt ??= now;
            LastChangeAt = now;
        }

        /// <summary>
        /// Run after the mark has been quiet for five seconds, under the MaxWait
        /// backstop, but never closer than fifteen seconds to the previous run.
        /// </summary>
        public bool Due(DateTimeOffset now) =>
            FirstChangeAt is { } first && LastChangeAt is { } last &&
            now >= NotBefore &&
            (LastRunAt is not { } run || now - run >= Spacing) &&
            (now - last >= Quiet || now - first >= MaxWait);

        /// <summary>A due run began; a later TooSoon returns its slot rather than adding one.</summary>
        public void Started(DateTimeOffset now)
        {
            _previousRunAt = LastRunAt;
            LastRunAt = now;
        }

        /// <summary>A successful run clears the pending change.</summary>
        public void Succeeded(DateTimeOffset now)
        {
            // _mark is kept, so observing the same mark again after success is not new work.
            LastChangeAt = FirstChangeAt = null;
            NotBefore = DateTimeOffset.MinValue;
        }

        /// <summary>The server asked a due run to wait. That request consumed no work.</summary>
        public void TooSoon(DateTimeOffset now, int retryAfterSeconds)
        {
            LastRunAt = _previousRunAt;
            // A hint of zero or less still waits one second.
            NotBefore = now.AddSeconds(Math.Max(1, retryAfterSeconds));
        }

        /// <summary>Keep the same change pending and wait at least FailedBackoff, or longer if the server asks.</summary>
        public void Failed(DateTimeOffset now, int retryAfterSeconds = 0)
        {
            // Negative hints count as zero. The hint wins only when longer: 30 gives two minutes,
            // 300 gives five. LastRunAt stays as Started set it, so Spacing applies too.
            var hinted = TimeSpan.FromSeconds(Math.Max(0, retryAfterSeconds));
            NotBefore = now + (hinted > FailedBackoff ? hinted : FailedBackoff);
        }

        /// <summary>Another process owns publication; retry later without spending a slot.</summary>
        public void Busy(DateTimeOffset now) => LastRunAt = _previousRunAt;
    }

    /// <summary>The four things that can come of a validation.</summary>
    public enum Verdict
    {
        /// <summary>Throttled: keep the cached snapshot entirely.</summary>
        None,
        /// <summary>The books are current, or they came from this computer. Remove the banner if showing.</summary>
        HideBanner,
        /// <summary>Newer books are waiting: tell the user, quietly, once per change.</summary>
        ShowBanner,
        /// <summary>Newer books are waiting and Auto Sync is on: download them.</summary>
        OpenSync,
    }

    /// <summary>
    /// The books are behind when another device has gone further than this one
    /// has pulled: rows always, files only in whole sync mode.
    /// </summary>
    public static bool IsNewer(long latestRowSeq, long latestFileSeq,
        long pulledSeq, long filesPulledSeq, SyncMode mode,
        // The newest file change this computer has already tried to apply.
        long filesFailedSeq = 0) =>
        latestRowSeq > pulledSeq || mode == SyncMode.Whole && latestFileSeq > Math.Max(filesPulledSeq, filesFailedSeq);

    /// <summary>
    /// The last write was made by another install.
    /// </summary>
    public static bool IsFromElsewhere(string? lastWriteInstallId, string thisInstall) =>
        !string.IsNullOrEmpty(lastWriteInstallId) &&
        !string.Equals(lastWriteInstallId, thisInstall, StringComparison.Ordinal);

    /// <summary>
    /// Order matters. Throttled comes first, then sync off, then nothing newer or own write. Auto
    /// Sync comes before the dismissed watermark.
    /// </summary>
    public static Verdict Decide(LedgerSync.PeekAnswer peek,
        long pulledSeq, long filesPulledSeq,
        string thisInstall, bool autoSyncOn, long dismissedSeq,
        long filesFailedSeq = 0)
    {
        // A throttled answer's sequences are never consulted.
        if (peek.Throttled) return Verdict.None;
        // Sync switched off on the server: nothing to offer.
        if (peek.ModeKnown && peek.Mode == SyncMode.Off) return Verdict.HideBanner;
        // Nothing newer, or the newest write is this install's own: no banner.
        if (!IsNewer(peek.LatestRowSeq, peek.LatestFileSeq, pulledSeq, filesPulledSeq, peek.Mode, filesFailedSeq) ||
            !IsFromElsewhere(peek.LastWriteInstallId, thisInstall))
            return Verdict.HideBanner;
        // Auto Sync ignores dismissedSeq, so dismissing a banner never stops a download.
        if (autoSyncOn) return Verdict.OpenSync;
        // Example: rows 40, files 52 give 92, and dismissed 92 hides the banner. Rows moving to
        // 41 show it again.
        return BannerSeq(peek) > dismissedSeq ? Verdict.ShowBanner : Verdict.HideBanner;
    }

    /// <summary>The banner's watermark: rows and files live in different sequences, and any visible movement counts.</summary>
    public static long BannerSeq(LedgerSync.PeekAnswer peek) =>
        peek.LatestRowSeq + peek.LatestFileSeq;

    /// <summary>The banner's words.</summary>
    public static string BannerText(string label, string? platform,
        DateTimeOffset? lastWriteAt, DateTimeOffset now)
    {
        // A missing write time reads "recently" rather than a duration.
        var ago = lastWriteAt is { } at ? Ago(at, now) : "recently";
        return $"{DeviceName(label, platform)} changed your books {ago}. Sync to see the latest.";
    }

    /// <summary>
    /// What a device without a name is called.
    /// </summary>
    public const string FallbackLabel = "Another device";

    /// <summary>
    /// Examples: (" Kitchen ", "iOS") gives "Kitchen (iPhone)". ("Work PC", "windows") gives "Work
    /// PC". A null or blank label gives FallbackLabel with no platform added.
    /// </summary>
    public static string DeviceName(string label, string? platform)
    {
        var name = label?.Trim();
        if (string.IsNullOrEmpty(name)) return FallbackLabel;
        // A missing or unrecognised platform gives null, and the trimmed label is used alone.
        var what = PlatformName(platform);
        if (what == null) return name;
        // A name that already says what the machine is is its own name,
        // taken as a whole and not split apart: "Windows (Windows)" is no gain.
        return new[] { "Windows", "iPhone", "iPad", "Android", "Mac", "PC" }.Any(p =>
            name.Contains(p, StringComparison.OrdinalIgnoreCase))
            ? name : $"{name} ({what})";
    }

    /// <summary>The platform recorded against a device, worded for one.</summary>
    public static string? PlatformName(string? platform) => platform?.Trim().ToLowerInvariant() switch
    {
        "windows" or "win32" or "win" => "Windows",
        "ios" or "iphone" => "iPhone",
        "ipados" or "ipad" => "iPad",
        "android" => "Android",
        "macos" or "mac" or "darwin" => "Mac",
        _ => null
    };

    /// <summary>Roughly how long ago, in the units a person carries in their head.</summary>
    public static string Ago(DateTimeOffset when, DateTimeOffset now)
    {
        var d = now - when;
        // A write time in the future gives a negative span and lands here.
        if (d < TimeSpan.FromMinutes(1)) return "just now";
        // Truncated, not rounded: 119 seconds reads "1 minute ago".
        if (d < TimeSpan.FromHours(1)) return $"{(int)d.TotalMinutes} minute{((int)d.TotalMinutes is 1 ? "" : "s")} ago";
        if (d < TimeSpan.FromDays(1)) return $"{(int)d.TotalHours} hour{((int)d.TotalHours is 1 ? "" : "s")} ago";
        // From 24 up to 48 hours.
        if (d < TimeSpan.FromDays(2)) return "yesterday";
        if (d < TimeSpan.FromDays(7)) return $"{(int)d.TotalDays} days ago";
        // Seven days or more shows day and abbreviated month with no year, in English month names
        // whatever the user's culture.
        return "on " + when.ToLocalTime().ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// What the Settings card shows in each tier, and whether its toggle still
    /// writes a device setting. The tier test is <see cref="LedgerSync.IsProTier"/>.
    /// </summary>
    public sealed record AutoSyncCard(bool Enabled, bool IsOn, string Helper, bool ShowPlansLink);

    /// <summary>
    /// Outside Pro the card is always disabled and off whatever localOn says, and it offers the
    /// plans link.
    /// </summary>
    public static AutoSyncCard CardFor(string? tier, bool localOn) =>
        LedgerSync.IsProTier(tier) ? new AutoSyncCard(true, localOn, ProHelper, false)
                                   : new AutoSyncCard(false, false, NotProHelper, true);

    public const string ProHelper = "Changes upload as you make them, and your other devices load them when they open.";
    public const string NotProHelper = "Auto Sync is part of Pro. On your plan, press Sync on each device; the app tells you when another device has newer changes.";
}
