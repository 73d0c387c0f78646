/*
 * Declares the operations for reading from and acting on one remote computer, addressed by name.
 * Every call is asynchronous and takes a cancellation token. Reads return either one nullable
 * record or a read-only list. Actions return a RemoteActionResult. Detail lookups are keyed by a
 * service name or by an event entry of the type the event list returns.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Services;

public interface IComputerManagementService
{
    /// <summary>
    /// Single-record reads are nullable, so callers must handle a null result.
    /// </summary>
    Task<WmiComputerOverview?> GetOverviewAsync(string computerName, CancellationToken cancellationToken);
    Task<IReadOnlyList<WmiDiskInfo>> GetDisksAsync(string computerName, CancellationToken cancellationToken);
    Task<IReadOnlyList<WmiUserProfileInfo>> GetProfilesAsync(string computerName, CancellationToken cancellationToken);
    Task<IReadOnlyList<WmiSoftwareInfo>> GetSoftwareAsync(string computerName, CancellationToken cancellationToken);
    Task<IReadOnlyList<WmiServiceInfo>> GetServicesAsync(string computerName, CancellationToken cancellationToken);
    Task<IReadOnlyList<WmiEventLogEntry>> GetRecentEventsAsync(string computerName, CancellationToken cancellationToken);
    Task<WmiDeviceManagementInfo?> GetDeviceManagementInfoAsync(string computerName, CancellationToken cancellationToken);
    Task<WmiHardwareInfo?> GetHardwareAsync(string computerName, CancellationToken cancellationToken);
    Task<WmiServiceDetails?> GetServiceDetailsAsync(string computerName, string serviceName, CancellationToken cancellationToken);
    /// <summary>
    /// Takes an entry of the type GetRecentEventsAsync returns, not a log name or id.
    /// </summary>
    Task<WmiEventLogDetails?> GetEventLogDetailsAsync(string computerName, WmiEventLogEntry entry, CancellationToken cancellationToken);
    Task<DsRegStatusInfo?> GetDsRegStatusAsync(string computerName, CancellationToken cancellationToken);
    Task<RemoteActionResult> RebootAsync(string computerName, CancellationToken cancellationToken);
    /// <summary>
    /// The action and startup mode are plain strings, so this contract does not fix their accepted
    /// values.
    /// </summary>
    Task<RemoteActionResult> InvokeServiceActionAsync(string computerName, string serviceName, string action, CancellationToken cancellationToken);
    Task<RemoteActionResult> SetServiceStartupModeAsync(string computerName, string serviceName, string startupMode, CancellationToken cancellationToken);
    /// <summary>
    /// Uninstall and repair take the whole software record rather than a name.
    /// </summary>
    Task<RemoteActionResult> UninstallSoftwareAsync(string computerName, WmiSoftwareInfo software, CancellationToken cancellationToken);
    Task<RemoteActionResult> RepairSoftwareAsync(string computerName, WmiSoftwareInfo software, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a list of event entries, such as those GetRecentEventsAsync returns.
    /// </summary>
    Task<RemoteActionResult> GatherLogsAsync(string computerName, IReadOnlyList<WmiEventLogEntry> eventEntries, CancellationToken cancellationToken);
}
