/*
 * Decodes a GPO's versionNumber into its user and computer versions and its flags into the
 * status text GPMC shows.
 */
namespace ADHelpdeskExplorer.Helpers;

public readonly record struct GpoVersion(int UserVersion, int ComputerVersion);

public static class GpoHelper
{
    /// <summary>
    /// The user version is kept in the high 16 bits and the computer version in the low 16 bits,
    /// so 0x00030005 gives user 3 and computer 5.
    /// </summary>
    public static GpoVersion DecodeVersion(int versionNumber)
    {
        var value = unchecked((uint)versionNumber);
        return new GpoVersion((int)(value >> 16), (int)(value & 0xFFFF));
    }

    public static string DecodeStatus(int flags) => flags switch
    {
        0 => "Enabled",
        1 => "User settings disabled",
        2 => "Computer settings disabled",
        3 => "All settings disabled",
        _ => $"Unknown (flags {flags})"
    };
}
