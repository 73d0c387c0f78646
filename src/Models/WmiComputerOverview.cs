/*
 * The overview of one remote computer read through WMI. UptimeText counts from the last boot to
 * now.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class WmiComputerOverview
{
    public string ComputerName { get; set; } = string.Empty;
    public bool IsReachable { get; set; }
    public string OperatingSystem { get; set; } = string.Empty;
    public string OperatingSystemVersion { get; set; } = string.Empty;
    public string BuildNumber { get; set; } = string.Empty;
    public DateTime? LastBootTime { get; set; }
    /// <summary>
    /// Recomputed against DateTime.Now on every read, so the text moves with time; it is empty when
    /// LastBootTime is null, and the subtraction ignores DateTimeKind, so LastBootTime must be
    /// local time for the result to be right.
    /// </summary>
    public string UptimeText => LastBootTime is null ? string.Empty : FormatUptime(DateTime.Now - LastBootTime.Value);
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string BiosVersion { get; set; } = string.Empty;
    public string CpuName { get; set; } = string.Empty;
    public int ProcessorCount { get; set; }
    public int LogicalProcessorCount { get; set; }
    /// <summary>
    /// A double, so a fractional amount such as 15.9 keeps its decimals; this class does no unit
    /// conversion.
    /// </summary>
    public double TotalMemoryGb { get; set; }
    public string Domain { get; set; } = string.Empty;
    public string LoggedOnUser { get; set; } = string.Empty;
    public string IpAddresses { get; set; } = string.Empty;
    public string MacAddresses { get; set; } = string.Empty;

    private static string FormatUptime(TimeSpan uptime)
    {
        // Whole days come from truncating TotalDays, and Hours and Minutes are the remainders,
        // e.g. 1 day, 5 hours and 30.9 minutes gives "1 day(s), 5 hour(s), 30 minute(s)".
        return $"{(int)uptime.TotalDays} day(s), {uptime.Hours} hour(s), {uptime.Minutes} minute(s)";
    }
}
