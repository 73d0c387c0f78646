/*
 * Inventory rows read from a remote computer: disks, user profiles, installed software, services
 * and recent events. Software can be uninstalled or repaired only when a safe command is known.
 */
namespace ADHelpdeskExplorer.Models;

/// <summary>
/// Size and free space are separate doubles in gigabytes; nothing here checks that FreeGb is at
/// most SizeGb.
/// </summary>
public sealed class WmiDiskInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string VolumeName { get; set; } = string.Empty;
    public string FileSystem { get; set; } = string.Empty;
    public double SizeGb { get; set; }
    public double FreeGb { get; set; }
}

public sealed class WmiUserProfileInfo
{
    public string Sid { get; set; } = string.Empty;
    public string LocalPath { get; set; } = string.Empty;
    /// <summary>
    /// Null when the profile has no recorded last use.
    /// </summary>
    public DateTime? LastUseTime { get; set; }
    public bool IsLoaded { get; set; }
    public bool IsSpecial { get; set; }
    /// <summary>
    /// A long because a profile can pass the about 2.1 GB that an int byte count could hold.
    /// </summary>
    public long SizeBytes { get; set; }
}

public sealed class WmiSoftwareInfo
{
    public string DisplayName { get; set; } = string.Empty;
    public string DisplayVersion { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    /// <summary>
    /// Kept as text exactly as read, not parsed into a date, so it may be empty or in any format.
    /// </summary>
    public string InstallDate { get; set; } = string.Empty;
    public string InstallLocation { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public string RegistryPath { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    /// <summary>
    /// UninstallString and QuietUninstallString hold the raw registry commands; neither one enables
    /// CanUninstall on its own.
    /// </summary>
    public string UninstallString { get; set; } = string.Empty;
    public string QuietUninstallString { get; set; } = string.Empty;
    /// <summary>
    /// Only this field and RepairCommand drive the two Can flags below; the loader leaves them
    /// empty when it has no command it will run.
    /// </summary>
    public string SafeUninstallCommand { get; set; } = string.Empty;
    public string RepairCommand { get; set; } = string.Empty;
    /// <summary>
    /// IsNullOrWhiteSpace means an empty or whitespace-only command counts as none, e.g. " " gives
    /// false.
    /// </summary>
    public bool CanUninstall => !string.IsNullOrWhiteSpace(SafeUninstallCommand);
    public bool CanRepair => !string.IsNullOrWhiteSpace(RepairCommand);
}

/// <summary>
/// The short row for service lists; WmiServiceDetails adds path, type, process id and the accept
/// flags for one service.
/// </summary>
public sealed class WmiServiceInfo
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string StartMode { get; set; } = string.Empty;
    public string StartName { get; set; } = string.Empty;
}

public sealed class WmiServiceDetails
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string StartMode { get; set; } = string.Empty;
    public string StartName { get; set; } = string.Empty;
    public string PathName { get; set; } = string.Empty;
    public string ServiceType { get; set; } = string.Empty;
    /// <summary>
    /// Stays 0 when not set, so 0 can mean either a stopped service or a value that was never read.
    /// </summary>
    public int ProcessId { get; set; }
    /// <summary>
    /// Whether the service accepts a stop or pause request; a view can use these to decide which
    /// controls to offer.
    /// </summary>
    public bool AcceptStop { get; set; }
    public bool AcceptPause { get; set; }
}

public sealed class WmiEventLogEntry
{
    public string LogName { get; set; } = string.Empty;
    /// <summary>
    /// A long here for sorting, while WmiEventLogDetails keeps the record number as a string.
    /// </summary>
    public long RecordNumber { get; set; }
    public DateTime? TimeGenerated { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Kept as text, so sorting by this column is alphabetical: "1000" sorts before "41".
    /// </summary>
    public string EventCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class WmiEventLogDetails
{
    public string LogName { get; set; } = string.Empty;
    public string RecordNumber { get; set; } = string.Empty;
    public DateTime? TimeGenerated { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string EventCode { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string Computer { get; set; } = string.Empty;
    public string InsertionStrings { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Builds a multi-line text of the main fields in a fixed order on each read; TimeGenerated
    /// uses the current culture's "g" pattern, a null time leaves "Time: " empty, and Category,
    /// InsertionStrings and Data are not included.
    /// </summary>
    public string CopySummary =>
        $"Log: {LogName}{Environment.NewLine}" +
        $"Record: {RecordNumber}{Environment.NewLine}" +
        $"Time: {TimeGenerated?.ToString("g")}{Environment.NewLine}" +
        $"Type: {Type}{Environment.NewLine}" +
        $"Source: {Source}{Environment.NewLine}" +
        $"Event ID: {EventCode}{Environment.NewLine}" +
        $"Computer: {Computer}{Environment.NewLine}" +
        $"User: {User}{Environment.NewLine}" +
        $"Message: {Message}";
}
