/*
 * Turns a computer name as typed or read from the directory into the plain host name that the
 * remote WMI, registry and admin share calls use.
 */
namespace ADHelpdeskExplorer.Helpers;

public static class RemoteComputerHelper
{
    /// <summary>
    /// Trims surrounding white space and removes leading backslashes, so "\\PC01 " becomes "PC01".
    /// </summary>
    public static string NormalizeComputerName(string computerName)
    {
        return (computerName ?? string.Empty).Trim().TrimStart('\\');
    }
}
