/*
 * Gives one entry point for remote PC management by handing each call to a WMI, remote registry,
 * remote file or remote command helper, all created together in the constructor from one logger.
 * Most calls pass straight through. A few combine sources: WMI profiles get sizes from file scans,
 * the Intune service state from the service list feeds the registry check, and dsregcmd output is
 * parsed into a status object. Software uninstall and repair only run a stored command; otherwise
 * they return a failed result without contacting the computer.
 */
using ADHelpdeskExplorer.Helpers;
using System;
using ADHelpdeskExplorer.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ADHelpdeskExplorer.Services;

public sealed class ComputerManagementService : IComputerManagementService
{
    private readonly WmiQueryService _wmiQueryService;
    private readonly RemoteRegistryService _remoteRegistryService;
    private readonly RemoteFileService _remoteFileService;
    private readonly RemoteCommandService _remoteCommandService;

    /// <summary>
    /// The command helper is given the same WMI helper instance rather than creating its own.
    /// </summary>
    public ComputerManagementService(LoggingService logger)
    {
        _wmiQueryService = new WmiQueryService(logger);
        _remoteRegistryService = new RemoteRegistryService(logger);
        _remoteFileService = new RemoteFileService(logger);
        _remoteCommandService = new RemoteCommandService(_wmiQueryService, logger);
    }

    public Task<WmiComputerOverview> GetOverviewAsync(string computerName, CancellationToken cancellationToken)
        => _wmiQueryService.GetOverviewAsync(computerName, cancellationToken);

    public Task<IReadOnlyList<WmiDiskInfo>> GetDisksAsync(string computerName, CancellationToken cancellationToken)
        => _wmiQueryService.GetDisksAsync(computerName, cancellationToken);

    /// <summary>
    /// Sizes are measured one profile at a time, in list order, and written onto the profile
    /// objects themselves. Profiles with a blank local path are skipped and their size is left
    /// unchanged. Cancellation is checked before each scan, so a cancel stops between profiles and
    /// ends the call with an exception instead of partial results.
    /// </summary>
    public async Task<IReadOnlyList<WmiUserProfileInfo>> GetProfilesAsync(string computerName, CancellationToken cancellationToken)
    {
        // ToArray takes a single snapshot, so the sizing loop and the returned list hold the same
        // objects.
        var profiles = (await _wmiQueryService.GetProfilesAsync(computerName, cancellationToken)).ToArray();
        foreach (var profile in profiles.Where(profile => !string.IsNullOrWhiteSpace(profile.LocalPath)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            profile.SizeBytes = await _remoteFileService.GetRemoteDirectorySizeAsync(computerName, profile.LocalPath, cancellationToken);
        }

        return profiles;
    }

    public Task<IReadOnlyList<WmiSoftwareInfo>> GetSoftwareAsync(string computerName, CancellationToken cancellationToken)
        => _remoteRegistryService.GetInstalledSoftwareAsync(computerName, cancellationToken);

    public Task<IReadOnlyList<WmiServiceInfo>> GetServicesAsync(string computerName, CancellationToken cancellationToken)
        => _wmiQueryService.GetServicesAsync(computerName, cancellationToken);

    public Task<IReadOnlyList<WmiEventLogEntry>> GetRecentEventsAsync(string computerName, CancellationToken cancellationToken)
        => _wmiQueryService.GetRecentEventsAsync(computerName, cancellationToken);

    /// <summary>
    /// Builds device management info from the registry, adding the Intune Management Extension
    /// service state when the service list can be read.
    /// </summary>
    public async Task<WmiDeviceManagementInfo> GetDeviceManagementInfoAsync(string computerName, CancellationToken cancellationToken)
    {
        // Starts empty so that a failed service query finds no Intune service and passes an empty
        // state.
        var services = Array.Empty<WmiServiceInfo>();
        try
        {
            services = (await _wmiQueryService.GetServicesAsync(computerName, cancellationToken)).ToArray();
        }
        catch
        {
            // Registry checks below are still useful if the remote service list cannot be read.
        }

        // The service name is matched case-insensitively; if it is absent the registry check
        // receives an empty string.
        var intuneService = services.FirstOrDefault(service => string.Equals(service.Name, "IntuneManagementExtension", StringComparison.OrdinalIgnoreCase));
        return await _remoteRegistryService.GetDeviceManagementInfoAsync(computerName, intuneService?.State ?? string.Empty, cancellationToken);
    }

    public Task<WmiHardwareInfo> GetHardwareAsync(string computerName, CancellationToken cancellationToken)
        => _wmiQueryService.GetHardwareAsync(computerName, cancellationToken);

    public Task<WmiServiceDetails> GetServiceDetailsAsync(string computerName, string serviceName, CancellationToken cancellationToken)
        => _wmiQueryService.GetServiceDetailsAsync(computerName, serviceName, cancellationToken);

    public Task<WmiEventLogDetails> GetEventLogDetailsAsync(string computerName, WmiEventLogEntry entry, CancellationToken cancellationToken)
        => _wmiQueryService.GetEventLogDetailsAsync(computerName, entry, cancellationToken);

    /// <summary>
    /// Runs dsregcmd /status on the remote computer and parses its text output.
    /// </summary>
    public async Task<DsRegStatusInfo> GetDsRegStatusAsync(string computerName, CancellationToken cancellationToken)
    {
        var result = await _remoteCommandService.RunCommandForOutputAsync(computerName, "dsregcmd /status", "Collect dsregcmd status", cancellationToken);
        // On failure the raw output is kept with the message, so any partial output can still be
        // shown.
        if (!result.Succeeded)
        {
            return new DsRegStatusInfo
            {
                CollectionSucceeded = false,
                ErrorMessage = result.Message,
                RawOutput = result.Output
            };
        }

        var status = DsRegStatusParser.Parse(result.Output);
        // The flag is set after parsing, so it is true whatever the parser left in it.
        status.CollectionSucceeded = true;
        return status;
    }

    public Task<RemoteActionResult> RebootAsync(string computerName, CancellationToken cancellationToken)
        => _wmiQueryService.RebootAsync(computerName, cancellationToken);

    public Task<RemoteActionResult> InvokeServiceActionAsync(string computerName, string serviceName, string action, CancellationToken cancellationToken)
        => _wmiQueryService.InvokeServiceActionAsync(computerName, serviceName, action, cancellationToken);

    public Task<RemoteActionResult> SetServiceStartupModeAsync(string computerName, string serviceName, string startupMode, CancellationToken cancellationToken)
        => _wmiQueryService.SetServiceStartupModeAsync(computerName, serviceName, startupMode, cancellationToken);

    /// <summary>
    /// Runs the stored quiet uninstall command remotely. A blank command gives a failed result with
    /// no remote call.
    /// </summary>
    public Task<RemoteActionResult> UninstallSoftwareAsync(string computerName, WmiSoftwareInfo software, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(software.SafeUninstallCommand))
        {
            return _remoteCommandService.RunCommandAsync(computerName, software.SafeUninstallCommand, $"Uninstall {software.DisplayName}", cancellationToken);
        }

        // The target is the normalised computer name and the display name joined by a backslash.
        // Both timestamps are taken at once because nothing was run.
        return Task.FromResult(new RemoteActionResult
        {
            Action = "Uninstall software",
            Target = $"{RemoteComputerHelper.NormalizeComputerName(computerName)}\\{software.DisplayName}",
            Succeeded = false,
            Message = "No safe quiet uninstall command is available for this application.",
            StartedAt = DateTime.Now,
            CompletedAt = DateTime.Now
        });
    }

    /// <summary>
    /// Follows the uninstall pattern but keys on the repair command; its failure message ties
    /// repair to a known MSI product code.
    /// </summary>
    public Task<RemoteActionResult> RepairSoftwareAsync(string computerName, WmiSoftwareInfo software, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(software.RepairCommand))
        {
            return _remoteCommandService.RunCommandAsync(computerName, software.RepairCommand, $"Repair {software.DisplayName}", cancellationToken);
        }

        return Task.FromResult(new RemoteActionResult
        {
            Action = "Repair software",
            Target = $"{RemoteComputerHelper.NormalizeComputerName(computerName)}\\{software.DisplayName}",
            Succeeded = false,
            Message = "Repair is only available when an MSI product code is known.",
            StartedAt = DateTime.Now,
            CompletedAt = DateTime.Now
        });
    }

    /// <summary>
    /// Passes the chosen event entries, with the computer name, to the file helper.
    /// </summary>
    public Task<RemoteActionResult> GatherLogsAsync(string computerName, IReadOnlyList<WmiEventLogEntry> eventEntries, CancellationToken cancellationToken)
        => _remoteFileService.GatherLogsAsync(computerName, eventEntries, cancellationToken);
}
