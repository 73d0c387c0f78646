/*
 * Reads a remote machine's local-machine registry hive on background threads to build a software
 * inventory and a set of device-management signals. Both public methods open the remote hive, pass
 * it to private readers that each open and dispose their own subkeys, and hand the raw values to
 * parser helpers. Registry failures are sorted by one shared exception filter. The software query
 * turns them into a logged RemoteManagementException with a readable message, while the
 * device-management query logs a warning and returns a mostly empty result. Cancellation is
 * checked before or during the reads, and the hive key is disposed when each query ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using Microsoft.Win32;

namespace ADHelpdeskExplorer.Services;

public sealed class RemoteRegistryService
{
    private readonly LoggingService _logger;

    public RemoteRegistryService(LoggingService logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Runs on the thread pool, so the caller is not blocked while the remote machine is contacted;
    /// the token only stops the read between uninstall entries, not during a single registry call.
    /// </summary>
    public Task<IReadOnlyList<WmiSoftwareInfo>> GetInstalledSoftwareAsync(
        string computerName,
        CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<WmiSoftwareInfo>>(() =>
        {
            try
            {
                string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
                using RegistryKey localMachine = RegistryKey.OpenRemoteBaseKey(
                    RegistryHive.LocalMachine,
                    normalized);

                var software = new List<WmiSoftwareInfo>();
                // The 64-bit list is read first, so when the same program appears in both lists,
                // the 64-bit entry is the one that survives the grouping below.
                ReadUninstallKey(
                    localMachine,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    "64-bit",
                    software,
                    cancellationToken);
                ReadUninstallKey(
                    localMachine,
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                    "32-bit",
                    software,
                    cancellationToken);

                // Entries count as duplicates when name, version and publisher match, ignoring
                // case; for example "App|1.0|Pub" found under both paths leaves one item, the
                // first one added. The result is sorted for display using the current culture.
                return software
                    .Where(item => !string.IsNullOrWhiteSpace(item.DisplayName))
                    .GroupBy(item => $"{item.DisplayName}|{item.DisplayVersion}|{item.Publisher}", StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
            }
            catch (Exception exception) when (IsRemoteRegistryException(exception))
            {
                _logger.Error("Remote software registry query failed.", exception);
                // Only the exception types accepted by IsRemoteRegistryException are wrapped;
                // anything else, including cancellation, propagates unchanged.
                throw new RemoteManagementException(ToFriendlyMessage(exception), exception);
            }
        }, cancellationToken);
    }

    public Task<WmiDeviceManagementInfo> GetDeviceManagementInfoAsync(
        string computerName,
        string? intuneServiceState,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            try
            {
                // Checked once up front, because the readers below do not look at the token.
                cancellationToken.ThrowIfCancellationRequested();
                string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
                using RegistryKey localMachine = RegistryKey.OpenRemoteBaseKey(
                    RegistryHive.LocalMachine,
                    normalized);

                Dictionary<string, string> joinValues = ReadCloudJoinValues(localMachine);
                int enrollmentCount = CountEnrollmentKeys(localMachine);
                string intuneVersion = ReadString(
                    localMachine,
                    @"SOFTWARE\Microsoft\IntuneManagementExtension",
                    "Version");
                // Short-circuits: a non-blank version already shows the key exists, so the second
                // open only happens when no version was read.
                bool intuneKeyExists = !string.IsNullOrWhiteSpace(intuneVersion)
                                      || KeyExists(localMachine, @"SOFTWARE\Microsoft\IntuneManagementExtension");

                return DeviceManagementSignalParser.FromRegistrySignals(
                    joinValues,
                    enrollmentCount,
                    intuneKeyExists,
                    intuneServiceState,
                    intuneVersion);
            }
            catch (Exception exception) when (IsRemoteRegistryException(exception))
            {
                // Unlike the software query, a failure here is not thrown. The caller gets an
                // empty result that keeps only the service state it passed in.
                _logger.Warning($"Remote device management registry query failed: {exception.Message}");
                return new WmiDeviceManagementInfo
                {
                    IntuneManagementExtensionServiceState = intuneServiceState
                };
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Appends one item per readable subkey with a non-blank display name to the shared list. A
    /// missing path adds nothing and is not an error.
    /// </summary>
    private static void ReadUninstallKey(
        RegistryKey localMachine,
        string subKeyPath,
        string architecture,
        List<WmiSoftwareInfo> software,
        CancellationToken cancellationToken)
    {
        using RegistryKey? uninstallKey = localMachine.OpenSubKey(subKeyPath);
        if (uninstallKey is null)
        {
            return;
        }

        foreach (string subKeyName in uninstallKey.GetSubKeyNames())
        {
            cancellationToken.ThrowIfCancellationRequested();
            using RegistryKey? appKey = uninstallKey.OpenSubKey(subKeyName);
            if (appKey is null)
            {
                continue;
            }

            // Value names are matched without regard to case, as the registry does, so the parser
            // can look them up in any casing.
            var values = appKey.GetValueNames()
                .ToDictionary(name => name, name => appKey.GetValue(name), StringComparer.OrdinalIgnoreCase);
            // The source path is recorded in the form "HKLM\<path>\<subkey>" so each item can be
            // traced back to its registry location.
            WmiSoftwareInfo item = SoftwareInventoryParser.FromRegistryValues(
                $@"HKLM\{subKeyPath}\{subKeyName}",
                architecture,
                values);
            if (!string.IsNullOrWhiteSpace(item.DisplayName))
            {
                software.Add(item);
            }
        }
    }

    /// <summary>
    /// Returns the values of the first subkey under JoinInfo that can be opened, with null values
    /// turned into empty strings. Any later subkeys are ignored, and an empty dictionary means no
    /// join data was found.
    /// </summary>
    private static Dictionary<string, string> ReadCloudJoinValues(RegistryKey localMachine)
    {
        const string parentPath = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";
        using RegistryKey? parent = localMachine.OpenSubKey(parentPath);
        if (parent is null)
        {
            return new Dictionary<string, string>();
        }

        foreach (string subKeyName in parent.GetSubKeyNames())
        {
            using RegistryKey? child = parent.OpenSubKey(subKeyName);
            if (child is null)
            {
                continue;
            }

            return child.GetValueNames()
                .ToDictionary(
                    name => name,
                    name => child.GetValue(name)?.ToString() ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase);
        }

        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Counts enrollment subkeys that have a non-blank ProviderID, or a discovery URL containing
    /// the host text below. For example, three subkeys where one has a ProviderID, one only has a
    /// matching URL and one has neither give 2. A subkey that cannot be opened yields empty strings
    /// and is not counted.
    /// </summary>
    private static int CountEnrollmentKeys(RegistryKey localMachine)
    {
        using RegistryKey? enrollments = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments");
        if (enrollments is null)
        {
            return 0;
        }

        int count = 0;
        foreach (string subKeyName in enrollments.GetSubKeyNames())
        {
            using RegistryKey? enrollment = enrollments.OpenSubKey(subKeyName);
            string providerId = enrollment?.GetValue("ProviderID")?.ToString() ?? string.Empty;
            string discoveryUrl = enrollment?.GetValue("DiscoveryServiceFullURL")?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(providerId)
                || discoveryUrl.Contains("manage.microsoft.com", StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        return count;
    }

    private static string ReadString(RegistryKey localMachine, string subKeyPath, string valueName)
    {
        using RegistryKey? key = localMachine.OpenSubKey(subKeyPath);
        // Returns an empty string both when the key is missing and when the value is missing, so
        // callers cannot tell these cases apart.
        return key?.GetValue(valueName)?.ToString() ?? string.Empty;
    }

    private static bool KeyExists(RegistryKey localMachine, string subKeyPath)
    {
        using RegistryKey? key = localMachine.OpenSubKey(subKeyPath);
        return key is not null;
    }

    /// <summary>
    /// Public so other callers can classify registry failures the same way. It is used as an
    /// exception filter, so any type not listed escapes the catch blocks above.
    /// </summary>
    public static bool IsRemoteRegistryException(Exception exception)
    {
        return exception is IOException
               or UnauthorizedAccessException
               or SecurityException
               or COMException
               or Win32Exception
               or InvalidOperationException;
    }

    private static string ToFriendlyMessage(Exception exception)
    {
        // The first matching arm wins. IOException also covers its subclasses, and the last arm
        // handles any type not listed.
        return exception switch
        {
            UnauthorizedAccessException or SecurityException =>
                "Access denied reading the remote registry. The current Windows user may not have local administrator rights.",
            IOException =>
                "The remote registry could not be reached. Check Remote Registry service, firewall, DNS, and the computer state.",
            COMException =>
                "The remote registry could not be reached through RPC. Check firewall, DNS, Remote Registry service, and the computer state.",
            Win32Exception =>
                "The remote registry returned a Windows error. Check permissions, Remote Registry service, firewall, and the computer state.",
            InvalidOperationException =>
                "The remote registry query failed. Check Remote Registry service, firewall, and remote permissions.",
            _ => "Remote registry query failed. Technical details were written to the log file."
        };
    }
}
