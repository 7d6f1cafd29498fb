using System;
using System.Globalization;

namespace CynoVo.Data
{
    /// <summary>
    /// The stamps sync puts on changes, and the last-write-wins comparison between them.
    /// </summary>
    public static class SyncClock
    {
        /// <summary>
        /// One format, everywhere a change is stamped, sent, received or compared.
        ///
        /// Fixed width in UTC, so the same true instant is always the identical string
        /// and a value that round-trips through SQLite is still byte-for-byte equal to
        /// the one that was written.
        /// </summary>
        public const string Format = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        /// <summary>
        /// The Unix epoch in the stamp format: older than any real change.
        /// </summary>
        public const string Never = "1970-01-01T00:00:00.000Z";

        /// <summary>Parses any DateTimeOffset form as UTC; false for anything else.</summary>
        public static bool TryParse(string? text, out DateTimeOffset instant)
        {
            // The out parameter must be assigned before the early return. A blank or null stamp
            // reports the default instant along with false.
            instant = default;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // AssumeUniversal reads a stamp with no offset as UTC rather than local time, and
            // AdjustToUniversal moves any offset to zero. For example, 14:00+02:00 becomes 12:00Z.
            return DateTimeOffset.TryParse(
                text.Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out instant);
        }

        /// <summary>Canonical text for a parsed instant, to the millisecond.</summary>
        public static string Stamp(DateTimeOffset instant) =>
            instant.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture);

        /// <summary>
        /// One canonical form, the same whichever platform's writer produced it.
        /// Text that does not parse is returned as it is, and null as empty.
        /// </summary>
        public static string Normalise(string? text) => TryParse(text, out var t) ? Stamp(t) : text ?? "";

        /// <summary>
        /// Whether an incoming change to a row is NEWER than the copy already here, which is the only question last-write-wins ever asks.
        ///
        /// Equal is not newer, so replaying a change is harmless. The stamps are compared as instants,
        /// not as text.
        /// </summary>
        public static bool IsNewer(string? incoming, string? existing)
        {
            // An unreadable incoming stamp never wins, not even over an unreadable existing one.
            if (!TryParse(incoming, out var offered))
            {
                return false;
            }
            // An existing stamp that cannot be read loses to any readable incoming one.
            if (!TryParse(existing, out var current))
            {
                return true;
            }
            // Both sides are truncated to whole milliseconds, just as the "fff" format truncates.
            // For example, 0.1234 s and 0.1239 s both become 123 ms and compare equal, so the
            // incoming one is not newer.
            return Millis(offered) > Millis(current);
        }

        /// <summary>
        /// Whole milliseconds in UTC, so instants finer than the stamp format compare as the stamps do.
        /// </summary>
        private static long Millis(DateTimeOffset instant) => instant.UtcTicks / TimeSpan.TicksPerMillisecond;
    }
}
