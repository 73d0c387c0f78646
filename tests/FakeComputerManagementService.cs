/*
 * Test double of IComputerManagementService: answers every read with sample records, throws the
 * exception set for a section, and honours the cancellation token.
 */
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.Tests;

/// <summary>
/// Lets tests drive the remote computer view models without a network. Each method names a section
/// key that Failures can fail.
/// </summary>
internal sealed class FakeComputerManagementService : IComputerManagementService
{
    /// <summary>
    /// Keyed by section name, for example "Software" or "Services". The exception is returned as a
    /// faulted task, so awaiting the call rethrows it.
    /// </summary>
    public Dictionary<string, Exception> Failures { get; } = new();
    /// <summary>
    /// Controls the dsregcmd result's CollectionSucceeded flag. When false, the record comes back
    /// normally with ErrorMessage "dsregcmd failed." and no exception is thrown.
    /// </summary>
    public bool DsRegSucceeds { get; set; } = true;

    /// <summary>
    /// Cancellation is checked first and thrown synchronously, before any task exists. A failure
    /// set for the section comes next, and the sample value is only built when neither applies.
    /// </summary>
    private Task<T> Answer<T>(string section, CancellationToken cancellationToken, Func<T> value)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Failures.TryGetValue(section, out var failure) ? Task.FromException<T>(failure) : Task.FromResult(value());
    }

    /// <summary>
    /// The memory value 15.874 is what the tests expect to see rounded to "15.87 GB".
    /// </summary>
    public Task<WmiComputerOverview?> GetOverviewAsync(string computerName, CancellationToken cancellationToken)
        => Answer<WmiComputerOverview?>("Overview", cancellationToken, () => new WmiComputerOverview { ComputerName = computerName, IsReachable = true, TotalMemoryGb = 15.874 });

    /// <summary>
    /// D: differs from the hardware record's C:, so tests can tell whether Disks came from this
    /// call or from the hardware load.
    /// </summary>
    public Task<IReadOnlyList<WmiDiskInfo>> GetDisksAsync(string computerName, CancellationToken cancellationToken)
        => Answer<IReadOnlyList<WmiDiskInfo>>("Storage", cancellationToken, () => [new WmiDiskInfo { DeviceId = "D:" }]);

    public Task<IReadOnlyList<WmiUserProfileInfo>> GetProfilesAsync(string computerName, CancellationToken cancellationToken)
        => Answer<IReadOnlyList<WmiUserProfileInfo>>("Profiles", cancellationToken, () => [new WmiUserProfileInfo { LocalPath = @"C:\Users\jdoe" }]);

    public Task<IReadOnlyList<WmiSoftwareInfo>> GetSoftwareAsync(string computerName, CancellationToken cancellationToken)
        => Answer<IReadOnlyList<WmiSoftwareInfo>>("Software", cancellationToken, () => [new WmiSoftwareInfo { DisplayName = "App" }]);

    public Task<IReadOnlyList<WmiServiceInfo>> GetServicesAsync(string computerName, CancellationToken cancellationToken)
        => Answer<IReadOnlyList<WmiServiceInfo>>("Services", cancellationToken, () => [new WmiServiceInfo { Name = "Spooler" }]);

    public Task<IReadOnlyList<WmiEventLogEntry>> GetRecentEventsAsync(string computerName, CancellationToken cancellationToken)
        => Answer<IReadOnlyList<WmiEventLogEntry>>("Events", cancellationToken, () => [new WmiEventLogEntry { LogName = "System", RecordNumber = 7 }]);

    public Task<WmiDeviceManagementInfo?> GetDeviceManagementInfoAsync(string computerName, CancellationToken cancellationToken)
        => Answer<WmiDeviceManagementInfo?>("Device", cancellationToken, () => new WmiDeviceManagementInfo { EntraJoinDetected = true, TenantId = "tenant" });

    /// <summary>
    /// The hardware record carries its own disk list, which a full load uses to fill Disks.
    /// </summary>
    public Task<WmiHardwareInfo?> GetHardwareAsync(string computerName, CancellationToken cancellationToken)
        => Answer<WmiHardwareInfo?>("Hardware", cancellationToken, () =>
        {
            var hardware = new WmiHardwareInfo { Manufacturer = "Contoso" };
            hardware.LogicalDisks.Add(new WmiDiskInfo { DeviceId = "C:" });
            return hardware;
        });

    /// <summary>
    /// Echoes serviceName, so callers can check which service was asked for.
    /// </summary>
    public Task<WmiServiceDetails?> GetServiceDetailsAsync(string computerName, string serviceName, CancellationToken cancellationToken)
        => Answer<WmiServiceDetails?>("ServiceDetails", cancellationToken, () => new WmiServiceDetails { Name = serviceName });

    public Task<WmiEventLogDetails?> GetEventLogDetailsAsync(string computerName, WmiEventLogEntry entry, CancellationToken cancellationToken)
        => Answer<WmiEventLogDetails?>("EventDetails", cancellationToken, () => new WmiEventLogDetails { LogName = entry.LogName });

    public Task<DsRegStatusInfo?> GetDsRegStatusAsync(string computerName, CancellationToken cancellationToken)
        => Answer<DsRegStatusInfo?>("DsReg", cancellationToken, () => new DsRegStatusInfo { CollectionSucceeded = DsRegSucceeds, AzureAdJoined = true, ErrorMessage = DsRegSucceeds ? string.Empty : "dsregcmd failed." });

    /// <summary>
    /// Every action method succeeds with no message unless its section is listed in Failures.
    /// </summary>
    public Task<RemoteActionResult> RebootAsync(string computerName, CancellationToken cancellationToken)
        => Answer("Reboot", cancellationToken, () => new RemoteActionResult { Succeeded = true });

    public Task<RemoteActionResult> InvokeServiceActionAsync(string computerName, string serviceName, string action, CancellationToken cancellationToken)
        => Answer("ServiceAction", cancellationToken, () => new RemoteActionResult { Succeeded = true });

    public Task<RemoteActionResult> SetServiceStartupModeAsync(string computerName, string serviceName, string startupMode, CancellationToken cancellationToken)
        => Answer("StartupMode", cancellationToken, () => new RemoteActionResult { Succeeded = true });

    public Task<RemoteActionResult> UninstallSoftwareAsync(string computerName, WmiSoftwareInfo software, CancellationToken cancellationToken)
        => Answer("Uninstall", cancellationToken, () => new RemoteActionResult { Succeeded = true });

    public Task<RemoteActionResult> RepairSoftwareAsync(string computerName, WmiSoftwareInfo software, CancellationToken cancellationToken)
        => Answer("Repair", cancellationToken, () => new RemoteActionResult { Succeeded = true });

    public Task<RemoteActionResult> GatherLogsAsync(string computerName, IReadOnlyList<WmiEventLogEntry> eventEntries, CancellationToken cancellationToken)
        => Answer("GatherLogs", cancellationToken, () => new RemoteActionResult { Succeeded = true });
}
