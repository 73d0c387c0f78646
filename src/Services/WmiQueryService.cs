/*
 * Reads a remote computer's overview, disks, profiles, services, recent events and hardware over
 * WMI (root\cimv2), and runs the service and reboot actions through WMI methods. Every call runs on
 * the thread pool, checks the token between items, and turns WMI failures into a logged
 * RemoteManagementException with a readable message. Actions report a WMI method's non-zero return
 * value as a failed RemoteActionResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Services;

/// <summary>
/// Each public method follows the same path: it normalizes the name, opens a new connected scope
/// inside RunAsync, reads through ReadEach or Query, and maps properties through the Get helpers.
/// Those helpers turn missing or null values into empty strings, zero, false or null. No scope is
/// kept between calls. The internal members are also called from other services, so changing what
/// they do changes those callers too.
/// </summary>
public sealed class WmiQueryService
{
    /// <summary>
    /// Passed as ConnectionOptions.Timeout in CreateConnectedScope, so it limits how long Connect
    /// waits for the remote computer.
    /// </summary>
    private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Used as the EnumerationOptions timeout in ReadEach and QueryFirstObject, so it applies to
    /// each query separately rather than to a whole public call.
    /// </summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Upper bound for the Restart wait in WaitForServiceState. It is also printed in that failure
    /// message, where 60 seconds renders as "60".
    /// </summary>
    private static readonly TimeSpan ServiceStopTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Pause between state reads while waiting. The pause ends early when the token is cancelled.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Counted back from this machine's local clock, not the remote one's, when building the event
    /// cutoff.
    /// </summary>
    private const int RecentEventDays = 7;
    /// <summary>
    /// Applied twice: once to the rows read from each log, and again to the merged list returned.
    /// </summary>
    private const int MaxRecentEvents = 200;
    /// <summary>
    /// The unchecked cast is needed because the hex value is above int.MaxValue. It is compared
    /// with COMException.HResult in ToFriendlyMessage.
    /// </summary>
    private const int RpcServerUnavailable = unchecked((int)0x800706BA);

    /// <summary>
    /// Used only by RunAsync, to record the technical exception before it is replaced by a friendly
    /// message.
    /// </summary>
    private readonly LoggingService _logger;

    public WmiQueryService(LoggingService logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// IsReachable is true only on the success path. Any connection or query failure comes out as a
    /// RemoteManagementException from RunAsync, not as an overview with IsReachable false.
    /// </summary>
    public Task<WmiComputerOverview> GetOverviewAsync(string computerName, CancellationToken cancellationToken)
    {
        // Normalized before RunAsync, so the log label and the connection use the same name.
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        return RunAsync($"Remote WMI overview query for {normalized}", () =>
        {
            // Connect throws here when the computer cannot be reached, so none of the queries
            // below run.
            ManagementScope scope = CreateConnectedScope(normalized);
            // Reaching this point means the connection succeeded. The name the computer reports
            // replaces the one typed, so a stale DNS record shows up as a different name.
            var overview = new WmiComputerOverview { ComputerName = normalized, IsReachable = true };
            // Every ReadEach in this method passes maxItems 1, so only the first returned instance
            // of each class feeds the overview.
            ReadEach(scope, "SELECT CSName, Caption, Version, BuildNumber, LastBootUpTime FROM Win32_OperatingSystem", item =>
            {
                // An empty or whitespace CSName keeps the normalized name instead.
                overview.ComputerName = FirstNonBlank(GetString(item, "CSName"), normalized);
                overview.OperatingSystem = GetString(item, "Caption");
                overview.OperatingSystemVersion = GetString(item, "Version");
                overview.BuildNumber = GetString(item, "BuildNumber");
                overview.LastBootTime = GetDateTime(item, "LastBootUpTime");
            }, cancellationToken, 1);
            ReadEach(scope, "SELECT Manufacturer, Model, Domain, UserName, NumberOfProcessors, NumberOfLogicalProcessors, TotalPhysicalMemory FROM Win32_ComputerSystem", item =>
            {
                overview.Manufacturer = GetString(item, "Manufacturer");
                overview.Model = GetString(item, "Model");
                overview.Domain = GetString(item, "Domain");
                overview.LoggedOnUser = GetString(item, "UserName");
                overview.ProcessorCount = GetInt(item, "NumberOfProcessors");
                overview.LogicalProcessorCount = GetInt(item, "NumberOfLogicalProcessors");
                overview.TotalMemoryGb = ToGb(GetLong(item, "TotalPhysicalMemory"));
            }, cancellationToken, 1);
            ReadEach(scope, "SELECT SerialNumber, SMBIOSBIOSVersion FROM Win32_BIOS", item =>
            {
                overview.SerialNumber = GetString(item, "SerialNumber");
                overview.BiosVersion = GetString(item, "SMBIOSBIOSVersion");
            }, cancellationToken, 1);
            // If several processors are returned, only the first one's name is kept, because
            // maxItems is 1.
            ReadEach(scope, "SELECT Name FROM Win32_Processor", item =>
            {
                overview.CpuName = GetString(item, "Name");
            }, cancellationToken, 1);

            // Each IP-enabled adapter becomes one tuple: its IPAddress array joined by GetJoined,
            // plus its MAC.
            var addresses = Query(scope, "SELECT IPAddress, MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE", item =>
                (Ip: GetJoined(item, "IPAddress"), Mac: GetString(item, "MACAddress")), cancellationToken);
            // Blank entries are dropped when joining across adapters. For adapters giving "a, b",
            // "" and "c", the result is "a, b, c".
            overview.IpAddresses = JoinNonBlank(addresses.Select(address => address.Ip));
            // MACs are joined the same way. With no IP-enabled adapters, both fields end up as
            // empty strings.
            overview.MacAddresses = JoinNonBlank(addresses.Select(address => address.Mac));
            return overview;
        }, cancellationToken);
    }

    /// <summary>
    /// Only DriveType 3 disks are returned, in the order WMI lists them, with sizes converted to
    /// gigabytes by ToGb.
    /// </summary>
    public Task<IReadOnlyList<WmiDiskInfo>> GetDisksAsync(string computerName, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        return RunAsync<IReadOnlyList<WmiDiskInfo>>($"Remote WMI disk query for {normalized}", () =>
        {
            ManagementScope scope = CreateConnectedScope(normalized);
            return QueryLogicalDisks(scope, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Sizes are left at zero here; ComputerManagementService measures them through the admin share.
    /// </summary>
    public Task<IReadOnlyList<WmiUserProfileInfo>> GetProfilesAsync(string computerName, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        return RunAsync<IReadOnlyList<WmiUserProfileInfo>>($"Remote WMI profile query for {normalized}", () =>
        {
            ManagementScope scope = CreateConnectedScope(normalized);
            // A profile without LastUseTime gets a null time, and a missing Loaded or Special
            // reads as false. The list is sorted by LocalPath, ignoring case, using the current
            // culture.
            return Query(scope, "SELECT SID, LocalPath, LastUseTime, Loaded, Special FROM Win32_UserProfile", item => new WmiUserProfileInfo
                {
                    Sid = GetString(item, "SID"),
                    LocalPath = GetString(item, "LocalPath"),
                    LastUseTime = GetDateTime(item, "LastUseTime"),
                    IsLoaded = GetBool(item, "Loaded"),
                    IsSpecial = GetBool(item, "Special")
                }, cancellationToken)
                .OrderBy(profile => profile.LocalPath, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Every service is read without a row limit, then sorted by DisplayName, ignoring case, using
    /// the current culture.
    /// </summary>
    public Task<IReadOnlyList<WmiServiceInfo>> GetServicesAsync(string computerName, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        return RunAsync<IReadOnlyList<WmiServiceInfo>>($"Remote WMI service query for {normalized}", () =>
        {
            ManagementScope scope = CreateConnectedScope(normalized);
            return Query(scope, "SELECT Name, DisplayName, State, StartMode, StartName FROM Win32_Service", item => new WmiServiceInfo
                {
                    Name = GetString(item, "Name"),
                    DisplayName = GetString(item, "DisplayName"),
                    State = GetString(item, "State"),
                    StartMode = GetString(item, "StartMode"),
                    StartName = GetString(item, "StartName")
                }, cancellationToken)
                .OrderBy(service => service.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Errors and warnings (EventType 1 and 2) from the System and Application logs of the last
    /// few days, newest first and capped, because these logs can hold many thousands of entries.
    /// </summary>
    public Task<IReadOnlyList<WmiEventLogEntry>> GetRecentEventsAsync(string computerName, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        return RunAsync<IReadOnlyList<WmiEventLogEntry>>($"Remote WMI event log query for {normalized}", () =>
        {
            ManagementScope scope = CreateConnectedScope(normalized);
            // The cutoff is this machine's local time minus seven days, written as a DMTF string
            // that includes this machine's UTC offset.
            string since = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-RecentEventDays));
            var events = new List<WmiEventLogEntry>();
            // Both logs are queried one after the other on the same scope. A failure on either one
            // discards everything read so far and is handled by RunAsync.
            foreach (string logName in new[] { "System", "Application" })
            {
                // Each query stops after MaxRecentEvents rows, in the order WMI returns them, so
                // at most 400 rows are read in total.
                events.AddRange(Query(
                    scope,
                    $"SELECT Logfile, RecordNumber, TimeGenerated, Type, SourceName, EventCode, Message FROM Win32_NTLogEvent WHERE Logfile = '{EscapeWql(logName)}' AND EventType <= 2 AND TimeGenerated >= '{since}'",
                    item => new WmiEventLogEntry
                    {
                        LogName = GetString(item, "Logfile"),
                        RecordNumber = GetLong(item, "RecordNumber"),
                        TimeGenerated = GetDateTime(item, "TimeGenerated"),
                        Type = GetString(item, "Type"),
                        Source = GetString(item, "SourceName"),
                        EventCode = GetString(item, "EventCode"),
                        Message = GetString(item, "Message")
                    },
                    cancellationToken,
                    MaxRecentEvents));
            }

            // The two logs are merged, sorted newest first, and cut to 200 rows. Entries with a
            // null TimeGenerated sort last in this descending order.
            return events
                .OrderByDescending(entry => entry.TimeGenerated)
                .Take(MaxRecentEvents)
                .ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Fills one WmiHardwareInfo from eight queries on one scope. The single-instance classes use
    /// maxItems 1, while processors, memory modules, adapters and disks keep every row.
    /// </summary>
    public Task<WmiHardwareInfo> GetHardwareAsync(string computerName, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        return RunAsync($"Remote WMI hardware query for {normalized}", () =>
        {
            ManagementScope scope = CreateConnectedScope(normalized);
            var hardware = new WmiHardwareInfo();
            // SELECT * because SystemFamily and SystemSKUNumber are missing on older Windows
            // versions; missing properties read as empty.
            ReadEach(scope, "SELECT * FROM Win32_ComputerSystem", item =>
            {
                hardware.Manufacturer = GetString(item, "Manufacturer");
                hardware.Model = GetString(item, "Model");
                hardware.SystemFamily = GetString(item, "SystemFamily");
                hardware.SystemSku = GetString(item, "SystemSKUNumber");
            }, cancellationToken, 1);
            // Only the first Win32_ComputerSystemProduct row supplies the UUID.
            ReadEach(scope, "SELECT UUID FROM Win32_ComputerSystemProduct", item =>
            {
                hardware.ProductUuid = GetString(item, "UUID");
            }, cancellationToken, 1);
            ReadEach(scope, "SELECT Manufacturer, SMBIOSBIOSVersion, SerialNumber FROM Win32_BIOS", item =>
            {
                hardware.BiosManufacturer = GetString(item, "Manufacturer");
                hardware.BiosVersion = GetString(item, "SMBIOSBIOSVersion");
                hardware.BiosSerialNumber = GetString(item, "SerialNumber");
            }, cancellationToken, 1);
            // Board fields are read the same way as the BIOS fields. Absent values stay as empty
            // strings.
            ReadEach(scope, "SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard", item =>
            {
                hardware.BaseBoardManufacturer = GetString(item, "Manufacturer");
                hardware.BaseBoardProduct = GetString(item, "Product");
                hardware.BaseBoardSerialNumber = GetString(item, "SerialNumber");
            }, cancellationToken, 1);

            // Unlike the overview, every processor row is kept here, one WmiProcessorInfo per
            // returned instance.
            hardware.Processors.AddRange(Query(scope, "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor", item => new WmiProcessorInfo
            {
                Name = GetString(item, "Name"),
                NumberOfCores = GetInt(item, "NumberOfCores"),
                NumberOfLogicalProcessors = GetInt(item, "NumberOfLogicalProcessors"),
                MaxClockSpeedMhz = GetInt(item, "MaxClockSpeed")
            }, cancellationToken));
            // Capacity is in bytes and goes through ToGb. For example, 8589934592 becomes 8.
            hardware.MemoryModules.AddRange(Query(scope, "SELECT BankLabel, DeviceLocator, Manufacturer, PartNumber, Capacity, Speed FROM Win32_PhysicalMemory", item => new WmiMemoryModuleInfo
            {
                BankLabel = GetString(item, "BankLabel"),
                DeviceLocator = GetString(item, "DeviceLocator"),
                Manufacturer = GetString(item, "Manufacturer"),
                PartNumber = GetString(item, "PartNumber"),
                CapacityGb = ToGb(GetLong(item, "Capacity")),
                SpeedMhz = GetInt(item, "Speed")
            }, cancellationToken));
            // Array properties such as DNSServerSearchOrder are joined by GetJoined with ", " and
            // blanks are dropped. A null array gives an empty string.
            hardware.NetworkAdapters.AddRange(Query(scope, "SELECT Description, MACAddress, IPAddress, DefaultIPGateway, DNSServerSearchOrder, DHCPEnabled FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE", item => new WmiNetworkAdapterInfo
            {
                Description = GetString(item, "Description"),
                MacAddress = GetString(item, "MACAddress"),
                IpAddresses = GetJoined(item, "IPAddress"),
                DefaultGateways = GetJoined(item, "DefaultIPGateway"),
                DnsServers = GetJoined(item, "DNSServerSearchOrder"),
                DhcpEnabled = GetBool(item, "DHCPEnabled")
            }, cancellationToken));
            // Runs the same disk query as GetDisksAsync, reusing this call's scope instead of
            // opening another connection.
            hardware.LogicalDisks.AddRange(QueryLogicalDisks(scope, cancellationToken));
            return hardware;
        }, cancellationToken);
    }

    /// <summary>
    /// A service that is not found (for example removed since the list was read) raises a
    /// RemoteManagementException saying so.
    /// </summary>
    public Task<WmiServiceDetails> GetServiceDetailsAsync(string computerName, string serviceName, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        // serviceName appears in the log label as given. Only the copy placed in the WQL is
        // escaped.
        return RunAsync($"Remote WMI service details query for {normalized}\\{serviceName}", () =>
        {
            ManagementScope scope = CreateConnectedScope(normalized);
            // The Name filter is escaped by EscapeWql, and maxItems 1 stops after the first match.
            // FirstOrDefault gives null when there are no rows.
            WmiServiceDetails? details = Query(
                scope,
                $"SELECT Name, DisplayName, Description, State, StartMode, StartName, PathName, ServiceType, ProcessId, AcceptStop, AcceptPause FROM Win32_Service WHERE Name = '{EscapeWql(serviceName)}'",
                item => new WmiServiceDetails
                {
                    Name = GetString(item, "Name"),
                    DisplayName = GetString(item, "DisplayName"),
                    Description = GetString(item, "Description"),
                    State = GetString(item, "State"),
                    StartMode = GetString(item, "StartMode"),
                    StartName = GetString(item, "StartName"),
                    PathName = GetString(item, "PathName"),
                    ServiceType = GetString(item, "ServiceType"),
                    ProcessId = GetInt(item, "ProcessId"),
                    AcceptStop = GetBool(item, "AcceptStop"),
                    AcceptPause = GetBool(item, "AcceptPause")
                },
                cancellationToken,
                1).FirstOrDefault();
            // A RemoteManagementException thrown inside the operation skips the logging in
            // RunAsync, so this message reaches the caller unchanged.
            return details ?? throw new RemoteManagementException($"The service {serviceName} was not found on {normalized}.");
        }, cancellationToken);
    }

    /// <summary>
    /// Looks the entry up again by log name and record number to read the fields the list leaves
    /// out. An entry that has since been overwritten or cleared raises a RemoteManagementException.
    /// </summary>
    public Task<WmiEventLogDetails> GetEventLogDetailsAsync(string computerName, WmiEventLogEntry entry, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        // The entry supplies only LogName and RecordNumber for the lookup. All other fields are
        // read again from the remote log.
        return RunAsync($"Remote WMI event details query for {normalized} ({entry.LogName} #{entry.RecordNumber})", () =>
        {
            ManagementScope scope = CreateConnectedScope(normalized);
            // SELECT * returns every property, which the summary query leaves out. RecordNumber is
            // formatted with the invariant culture, so the number text does not depend on the
            // current culture.
            WmiEventLogDetails? details = Query(
                scope,
                $"SELECT * FROM Win32_NTLogEvent WHERE Logfile = '{EscapeWql(entry.LogName)}' AND RecordNumber = {entry.RecordNumber.ToString(CultureInfo.InvariantCulture)}",
                item => new WmiEventLogDetails
                {
                    LogName = GetString(item, "Logfile"),
                    RecordNumber = GetString(item, "RecordNumber"),
                    TimeGenerated = GetDateTime(item, "TimeGenerated"),
                    Type = GetString(item, "Type"),
                    Source = GetString(item, "SourceName"),
                    EventCode = GetString(item, "EventCode"),
                    Category = FirstNonBlank(GetString(item, "CategoryString"), GetString(item, "Category")),
                    User = GetString(item, "User"),
                    Computer = GetString(item, "ComputerName"),
                    InsertionStrings = GetValue(item, "InsertionStrings") is string[] strings ? string.Join(Environment.NewLine, strings) : string.Empty,
                    Data = GetValue(item, "Data") is byte[] data ? BitConverter.ToString(data).Replace('-', ' ') : string.Empty,
                    Message = GetString(item, "Message")
                },
                cancellationToken,
                1).FirstOrDefault();
            // Same pass-through as the service lookup: the caller sees this message, and RunAsync
            // does not log it.
            return details ?? throw new RemoteManagementException($"Event {entry.RecordNumber} was not found in the {entry.LogName} log on {normalized}. It may have been overwritten or cleared.");
        }, cancellationToken);
    }

    /// <summary>
    /// Asks the remote operating system for a normal reboot (Win32Shutdown flag 2, not forced), so
    /// applications may still hold it up.
    /// </summary>
    public Task<RemoteActionResult> RebootAsync(string computerName, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        return RunAsync($"Remote WMI reboot of {normalized}", () =>
        {
            // Taken before connecting, so the result's duration includes connection time.
            DateTime started = DateTime.Now;
            // Shutdown needs the remote shutdown privilege enabled on the connection.
            ManagementScope scope = CreateConnectedScope(normalized, enablePrivileges: true);
            using ManagementObject operatingSystem = QueryFirstObject(scope, "SELECT * FROM Win32_OperatingSystem")
                ?? throw new RemoteManagementException($"The operating system of {normalized} could not be read through WMI.");
            using ManagementBaseObject parameters = operatingSystem.GetMethodParameters("Win32Shutdown");
            parameters["Flags"] = 2;
            // Reserved is set explicitly to 0 alongside Flags before the call.
            parameters["Reserved"] = 0;
            // A return value of 0 means the command was accepted. Any other value becomes a failed
            // result that quotes it, rather than an exception.
            uint returnValue = InvokeForReturnValue(operatingSystem, "Win32Shutdown", parameters);
            return CreateResult(
                "Reboot",
                normalized,
                started,
                returnValue == 0,
                returnValue == 0
                    ? $"Reboot command sent to {normalized}."
                    : $"{normalized} refused the reboot command (WMI return value {returnValue}).");
        }, cancellationToken);
    }

    /// <summary>
    /// Start and Stop call the matching Win32_Service method. Restart stops the service, waits for
    /// it to read Stopped, then starts it; a service that was not running is simply started.
    /// </summary>
    public Task<RemoteActionResult> InvokeServiceActionAsync(string computerName, string serviceName, string action, CancellationToken cancellationToken)
    {
        // Normalized outside RunAsync so the target text in the log label and in every result
        // matches.
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        string target = $"{normalized}\\{serviceName}";
        return RunAsync($"Remote service action {action} on {target}", () =>
        {
            DateTime started = DateTime.Now;
            // For example, "Restart" gives the action name "Restart service", which is used in
            // every result of this call.
            string actionName = action + " service";
            // Checked before connecting, so an unknown action makes no WMI call and returns a
            // failed result instead of throwing.
            if (action is not ("Start" or "Stop" or "Restart"))
            {
                return CreateResult(actionName, target, started, false, $"Unknown service action: {action}.");
            }

            // The service object found next is used for the method calls, and WaitForServiceState
            // refreshes it in place.
            ManagementScope scope = CreateConnectedScope(normalized);
            using ManagementObject service = FindService(scope, normalized, serviceName);

            if (action is "Stop" or "Restart")
            {
                uint stopValue = InvokeForReturnValue(service, "StopService", null);
                // 6 means the service was not running, which is fine before a restart.
                bool stopAccepted = stopValue == 0 || (action == "Restart" && stopValue == 6);
                // For a plain Stop, return value 6 counts as a failure. Only Restart accepts it.
                if (!stopAccepted)
                {
                    return CreateResult(actionName, target, started, false, $"{serviceName} could not be stopped on {normalized} (WMI return value {stopValue}).");
                }

                // Stop does not wait for the Stopped state. Success only means the stop request
                // was accepted.
                if (action == "Stop")
                {
                    return CreateResult(actionName, target, started, true, $"Stop request sent to {serviceName} on {normalized}.");
                }

                // Only Restart reaches this point. If the wait times out, StartService is never
                // called.
                if (!WaitForServiceState(service, "Stopped", cancellationToken))
                {
                    return CreateResult(actionName, target, started, false, $"{serviceName} did not stop on {normalized} within {ServiceStopTimeout.TotalSeconds:0} seconds, so it was not started again.");
                }
            }

            // Reached directly by Start, and by Restart after the wait succeeds.
            uint startValue = InvokeForReturnValue(service, "StartService", null);
            // Only the wording differs between Start and Restart; both treat a return value of 0
            // as success.
            string verb = action == "Restart" ? "restarted" : "started";
            return startValue == 0
                ? CreateResult(actionName, target, started, true, $"{serviceName} {verb} on {normalized}.")
                : CreateResult(actionName, target, started, false, $"{serviceName} could not be started on {normalized} (WMI return value {startValue}).");
        }, cancellationToken);
    }

    /// <summary>
    /// Win32_Service.ChangeStartMode takes Automatic, Manual, Disabled, Boot or System.
    /// </summary>
    public Task<RemoteActionResult> SetServiceStartupModeAsync(string computerName, string serviceName, string startupMode, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        string target = $"{normalized}\\{serviceName}";
        return RunAsync($"Remote service startup mode change on {target}", () =>
        {
            DateTime started = DateTime.Now;
            // The start mode is changed without reading the current mode first.
            ManagementScope scope = CreateConnectedScope(normalized);
            using ManagementObject service = FindService(scope, normalized, serviceName);
            using ManagementBaseObject parameters = service.GetMethodParameters("ChangeStartMode");
            // startupMode is passed as given, with no local check. Whatever the remote side
            // returns decides success, and a non-zero value is quoted in the failed result.
            parameters["StartMode"] = startupMode;
            uint returnValue = InvokeForReturnValue(service, "ChangeStartMode", parameters);
            return CreateResult(
                "Set service startup mode",
                target,
                started,
                returnValue == 0,
                returnValue == 0
                    ? $"{serviceName} on {normalized} is now set to {startupMode}."
                    : $"The startup mode of {serviceName} on {normalized} could not be set to {startupMode} (WMI return value {returnValue}).");
        }, cancellationToken);
    }

    /// <summary>
    /// The first matching arm wins. A RemoteManagementException keeps its own message.
    /// </summary>
    public static string ToFriendlyMessage(Exception exception)
    {
        // Arms are tested top to bottom, so the access-denied, RPC and timeout arms must stay
        // above the general ManagementException arm. For example, a ManagementException with
        // ErrorCode Timedout gets the timeout text, while one with any other code shows that code.
        // Other exceptions, such as OverflowException, get the generic text.
        return exception switch
        {
            RemoteManagementException remote => remote.FriendlyMessage,
            UnauthorizedAccessException or ManagementException { ErrorCode: ManagementStatus.AccessDenied } =>
                "Access denied by the remote computer. The current Windows user may not have local administrator rights or remote WMI permissions.",
            COMException { HResult: RpcServerUnavailable } =>
                "The RPC server is unavailable. Check that the computer is on, DNS resolves it, and the firewall allows remote WMI.",
            ManagementException { ErrorCode: ManagementStatus.Timedout } or TimeoutException =>
                "The remote computer did not answer in time. Check that it is on and reachable, then try again.",
            ManagementException management =>
                $"The remote computer returned a WMI error ({management.ErrorCode}). Check the WMI service, permissions and the computer state.",
            _ => "Remote WMI query failed. Technical details were written to the log file."
        };
    }

    /// <summary>
    /// Connects to root\cimv2 on the computer with the current Windows user, packet privacy and
    /// impersonation. Shared with RemoteCommandService so both connect the same way.
    /// </summary>
    internal ManagementScope CreateConnectedScope(string computerName, bool enablePrivileges = false)
    {
        // PacketPrivacy encrypts and signs the traffic, and Impersonate lets the remote side act
        // as the current user. EnablePrivileges is true only when the reboot asks for it.
        var options = new ConnectionOptions
        {
            Impersonation = ImpersonationLevel.Impersonate,
            Authentication = AuthenticationLevel.PacketPrivacy,
            EnablePrivileges = enablePrivileges,
            Timeout = ConnectionTimeout
        };
        // The name is normalized here as well as in the public methods. A normalized name N gives
        // the path \\N\root\cimv2.
        var scope = new ManagementScope($@"\\{RemoteComputerHelper.NormalizeComputerName(computerName)}\root\cimv2", options);
        // Connect throws on failure and RunAsync turns that into a friendly message. So every
        // scope this method returns has already connected.
        scope.Connect();
        return scope;
    }

    /// <summary>
    /// Runs a WQL query and maps each result, stopping after maxItems. Shared with
    /// RemoteCommandService.
    /// </summary>
    internal static List<T> Query<T>(ManagementScope scope, string wql, Func<ManagementBaseObject, T> map, CancellationToken cancellationToken, int maxItems = int.MaxValue)
    {
        // Rows are added in WMI's order. map runs before ReadEach disposes the item, so map must
        // copy values out rather than keep the object.
        var items = new List<T>();
        ReadEach(scope, wql, item => items.Add(map(item)), cancellationToken, maxItems);
        return items;
    }

    /// <summary>
    /// Escapes a value placed inside single quotes in a WQL string.
    /// </summary>
    private static string EscapeWql(string value)
    {
        // Backslashes are doubled first, so the backslashes added before quotes are not doubled
        // again. O'Brien becomes O\'Brien, and a\b becomes a\\b.
        return value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal);
    }

    private static uint InvokeForReturnValue(ManagementObject target, string methodName, ManagementBaseObject? parameters)
    {
        using ManagementBaseObject result = target.InvokeMethod(methodName, parameters, null);
        // ReturnValue is converted with the invariant culture. The output object is disposed by
        // the using declaration as soon as the method returns.
        return Convert.ToUInt32(result["ReturnValue"], CultureInfo.InvariantCulture);
    }

    private static string GetString(ManagementBaseObject item, string name)
    {
        // Null values and missing properties both give an empty string. Other values are trimmed,
        // so "  ABC  " reads as "ABC".
        return GetValue(item, name)?.ToString()?.Trim() ?? string.Empty;
    }

    private static long GetLong(ManagementBaseObject item, string name)
    {
        // Missing or null gives 0. A value outside long's range throws OverflowException, which
        // RunAsync reports with the generic failure text.
        return GetValue(item, name) is { } value ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>
    /// Runs the work on the thread pool. WMI and other failures are logged and raised as a
    /// RemoteManagementException; cancellation and messages already meant for the user pass through.
    /// </summary>
    private Task<T> RunAsync<T>(string operationName, Func<T> operation, CancellationToken cancellationToken)
    {
        // The token is passed to Task.Run, so a token cancelled before the work starts gives a
        // cancelled task without running the operation. After that, cancellation depends on the
        // checks inside.
        return Task.Run(() =>
        {
            try
            {
                // An OperationCanceledException or RemoteManagementException thrown here leaves
                // unchanged, without being logged.
                return operation();
            }
            catch (Exception exception) when (exception is not OperationCanceledException and not RemoteManagementException)
            {
                // The technical exception is logged before the friendly message replaces it, and
                // it stays reachable as InnerException.
                _logger.Error($"{operationName} failed.", exception);
                throw new RemoteManagementException(ToFriendlyMessage(exception), exception);
            }
        }, cancellationToken);
    }

    private static void ReadEach(ManagementScope scope, string wql, Action<ManagementBaseObject> read, CancellationToken cancellationToken, int maxItems = int.MaxValue)
    {
        // Forward-only, semisynchronous enumeration keeps large results such as event logs cheap.
        var options = new EnumerationOptions { Timeout = QueryTimeout, ReturnImmediately = true, Rewindable = false };
        // The searcher and the collection are disposed when the method returns, including after
        // the break or an exception from read.
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql), options);
        using ManagementObjectCollection results = searcher.Get();
        int count = 0;
        foreach (ManagementBaseObject item in results)
        {
            // Each item is disposed right after read, so read must not keep a reference to it.
            using (item)
            {
                // Cancellation is checked before each row is read, so a cancelled call stops at
                // the next row. The current item is still disposed by the using.
                cancellationToken.ThrowIfCancellationRequested();
                read(item);
            }

            // The count is checked after reading. With maxItems 1, the first row is read, count
            // becomes 1, and the loop ends without fetching another row.
            if (++count >= maxItems)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns the first result without disposing it, so the caller can call methods on it. The
    /// caller owns that object, while the searcher and collection are disposed here.
    /// </summary>
    private static ManagementObject? QueryFirstObject(ManagementScope scope, string wql)
    {
        var options = new EnumerationOptions { Timeout = QueryTimeout, ReturnImmediately = true, Rewindable = false };
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql), options);
        using ManagementObjectCollection results = searcher.Get();
        // Cast to ManagementObject because callers need InvokeMethod and GetMethodParameters,
        // which ManagementBaseObject lacks.
        foreach (ManagementObject item in results)
        {
            return item;
        }

        // No rows gives null. Every caller here turns null into a RemoteManagementException.
        return null;
    }

    private static ManagementObject FindService(ManagementScope scope, string computerName, string serviceName)
    {
        // SELECT * loads the full instance that the later Start, Stop and ChangeStartMode calls
        // act on.
        return QueryFirstObject(scope, $"SELECT * FROM Win32_Service WHERE Name = '{EscapeWql(serviceName)}'")
               ?? throw new RemoteManagementException($"The service {serviceName} was not found on {computerName}.");
    }

    /// <summary>
    /// Re-reads the service once per poll interval until its state matches or the stop timeout
    /// passes. Cancellation ends the wait with an OperationCanceledException.
    /// </summary>
    private static bool WaitForServiceState(ManagementObject service, string state, CancellationToken cancellationToken)
    {
        // Timing starts at the first state read, after the stop request was already accepted.
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            // Get refreshes this object's properties from the remote computer, so State reflects
            // the live value on each pass.
            service.Get();
            // State is compared ignoring case, so "stopped" also matches.
            if (string.Equals(GetString(service, "State"), state, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The timeout is checked after the state read, so a service that stops just as the
            // limit passes still counts. With 60 seconds and a one-second pause, about 61 reads
            // happen before false.
            if (stopwatch.Elapsed >= ServiceStopTimeout)
            {
                return false;
            }

            // WaitOne returns early when the token is cancelled. The next line then throws
            // OperationCanceledException, which RunAsync passes through unlogged.
            cancellationToken.WaitHandle.WaitOne(PollInterval);
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    private static List<WmiDiskInfo> QueryLogicalDisks(ManagementScope scope, CancellationToken cancellationToken)
    {
        // The filter keeps only DriveType 3, which WMI uses for local fixed disks. Removable,
        // network and optical drives are left out. Size and free space go through ToGb.
        return Query(scope, "SELECT DeviceID, VolumeName, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3", item => new WmiDiskInfo
        {
            DeviceId = GetString(item, "DeviceID"),
            VolumeName = GetString(item, "VolumeName"),
            FileSystem = GetString(item, "FileSystem"),
            SizeGb = ToGb(GetLong(item, "Size")),
            FreeGb = ToGb(GetLong(item, "FreeSpace"))
        }, cancellationToken);
    }

    /// <summary>
    /// A finished action, stamped complete now. Shared with RemoteCommandService and
    /// RemoteFileService.
    /// </summary>
    internal static RemoteActionResult CreateResult(string action, string target, DateTime started, bool succeeded, string message, string output = "")
    {
        // CompletedAt is taken here, so the duration runs from the caller's started value to this
        // moment. Output defaults to empty for actions that capture no text.
        return new RemoteActionResult
        {
            Action = action,
            Target = target,
            Succeeded = succeeded,
            Message = message,
            StartedAt = started,
            CompletedAt = DateTime.Now,
            Output = output
        };
    }

    /// <summary>
    /// Looks a property up by name and returns null when the class does not have it, instead of
    /// the exception the indexer throws.
    /// </summary>
    private static object? GetValue(ManagementBaseObject item, string name)
    {
        // A linear scan matching names ignoring case, so "csname" finds CSName. Absent properties
        // and null values both return null, so callers cannot tell them apart.
        foreach (PropertyData property in item.Properties)
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    private static string GetJoined(ManagementBaseObject item, string name)
    {
        // Arrays join their non-blank items with ", ", so {"a", "", "b"} gives "a, b". Other
        // values go through GetString, so a scalar string comes back trimmed.
        return GetValue(item, name) is string[] values ? JoinNonBlank(values) : GetString(item, name);
    }

    private static int GetInt(ManagementBaseObject item, string name)
    {
        // Missing or null gives 0. A value above int.MaxValue throws OverflowException, which
        // RunAsync reports with the generic failure text.
        return GetValue(item, name) is { } value ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;
    }

    private static bool GetBool(ManagementBaseObject item, string name)
    {
        // Only a boxed true counts. Null, a missing property or any value that is not a bool reads
        // as false.
        return GetValue(item, name) is true;
    }

    private static DateTime? GetDateTime(ManagementBaseObject item, string name)
    {
        // An empty or missing DMTF string gives null instead of a conversion error. Any non-empty
        // string goes to ManagementDateTimeConverter.
        return GetValue(item, name) is string { Length: > 0 } value ? ManagementDateTimeConverter.ToDateTime(value) : null;
    }

    private static double ToGb(long bytes)
    {
        // Divides by 1024 three times and rounds to two decimals. For example, 500107862016 bytes
        // gives 465.76, and 0 gives 0.
        return Math.Round(bytes / 1024d / 1024d / 1024d, 2);
    }

    private static string JoinNonBlank(IEnumerable<string> values)
    {
        // Null, empty and whitespace entries are skipped. An all-blank input gives an empty
        // string.
        return string.Join(", ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    private static string FirstNonBlank(string value, string fallback)
    {
        // A whitespace-only value also falls back, not just null or empty.
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}
