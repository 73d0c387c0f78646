/*
 * Converts Active Directory FILETIME values (pwdLastSet, lastLogonTimestamp, accountExpires) to
 * local times, reading 0 and the "never" value as no time, and formats times for display.
 */
using System.Globalization;

namespace ADHelpdeskExplorer.Helpers;

public static class AdTimestampHelper
{
    /// <summary>
    /// accountExpires uses 0x7FFFFFFFFFFFFFFF for an account that never expires.
    /// </summary>
    private const long Never = long.MaxValue;

    /// <summary>
    /// DateTime.FromFileTime accepts values up to the end of year 9999 in UTC.
    /// </summary>
    private static readonly long MaxFileTime = DateTime.MaxValue.ToFileTimeUtc();

    public static DateTime? FromFileTime(long? fileTime)
    {
        if (fileTime is not { } value || value <= 0 || value == Never || value > MaxFileTime)
        {
            return null;
        }

        try
        {
            return DateTime.FromFileTime(value);
        }
        catch (ArgumentOutOfRangeException)
        {
            // The local offset can still push a value near the end of the range out of it.
            return null;
        }
    }

    /// <summary>
    /// Gives "yyyy-MM-dd HH:mm" for a time, already local, and an empty string for none, so detail
    /// fields show their "Not set" text and exports leave the cell blank.
    /// </summary>
    public static string Format(DateTime? value)
    {
        return value is null ? string.Empty : value.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}
