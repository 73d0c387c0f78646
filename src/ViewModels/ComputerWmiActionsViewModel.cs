/*
 * Backs a screen for one remote computer. It resolves one target name from the directory entry and
 * pulls each kind of inventory from IComputerManagementService into observable collections and
 * label/value lists. It also runs confirmed remote actions and puts each result at the top of
 * ActionResults. Every load or action goes through RunLoadAsync, which toggles IsLoading, sets
 * StatusMessage and turns remote failures into status text. Single load steps go through
 * TryRunLoadStepAsync, which records failures but lets cancellation escape so a full load stops at
 * once. All operations share one cancellation source: starting a new one cancels the previous one,
 * and Cancel reaches only the latest.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;
using ADHelpdeskExplorer.Views;

namespace ADHelpdeskExplorer.ViewModels;

/// <summary>
/// Holds the per-screen state for one computer: the shared cancellation source, the busy flag, the
/// status text and the collections the view binds to.
/// </summary>
public sealed class ComputerWmiActionsViewModel : ViewModelBase
{
    /// <summary>
    /// After construction only its DistinguishedName is read, for confirmation dialogs and for the
    /// detail windows.
    /// </summary>
    private readonly AdComputerResult _computer;
    private readonly IComputerManagementService _computerManagementService;
    private readonly ClipboardService _clipboardService;
    private readonly LoggingService _logger;
    private readonly ConfirmationService _confirmationService;
    /// <summary>
    /// Source behind the operation that is running now. LoadAsync and CreateOperationToken cancel
    /// the old one and then replace it, so Cancel can only reach the most recent operation.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private bool _isLoading;
    private string _statusMessage = "Ready.";
    /// <summary>
    /// Starts as an empty instance so Hardware is never null before the first hardware load.
    /// </summary>
    private WmiHardwareInfo _hardware = new();

    public ComputerWmiActionsViewModel(
        AdComputerResult computer,
        IComputerManagementService computerManagementService,
        ClipboardService clipboardService,
        LoggingService logger,
        ConfirmationService confirmationService)
    {
        _computer = computer;
        _computerManagementService = computerManagementService;
        _clipboardService = clipboardService;
        _logger = logger;
        _confirmationService = confirmationService;
        // Prefers the DNS host name and falls back to the plain computer name when that is null or
        // whitespace. The normalized result is the target passed to every service call.
        ComputerName = RemoteComputerHelper.NormalizeComputerName(string.IsNullOrWhiteSpace(computer.DnsHostName) ? computer.ComputerName : computer.DnsHostName);

        // A full refresh passes no outside token. LoadAsync builds its own linked source, so
        // Cancel still works during it.
        RefreshAllCommand = new AsyncRelayCommand(() => LoadAsync(CancellationToken.None), () => !IsLoading);
        // Each section refresh takes a new token from CreateOperationToken when clicked, which
        // cancels any operation still running. All refresh commands are disabled while IsLoading
        // is true.
        RefreshOverviewCommand = new AsyncRelayCommand(() => RefreshOverviewAsync(CreateOperationToken()), () => !IsLoading);
        RefreshStorageCommand = new AsyncRelayCommand(() => RefreshStorageAsync(CreateOperationToken()), () => !IsLoading);
        RefreshProfilesCommand = new AsyncRelayCommand(() => RefreshProfilesAsync(CreateOperationToken()), () => !IsLoading);
        RefreshSoftwareCommand = new AsyncRelayCommand(() => RefreshSoftwareAsync(CreateOperationToken()), () => !IsLoading);
        RefreshServicesCommand = new AsyncRelayCommand(() => RefreshServicesAsync(CreateOperationToken()), () => !IsLoading);
        RefreshEventsCommand = new AsyncRelayCommand(() => RefreshEventsAsync(CreateOperationToken()), () => !IsLoading);
        RefreshDeviceManagementCommand = new AsyncRelayCommand(() => RefreshDeviceManagementAsync(CreateOperationToken()), () => !IsLoading);
        RefreshHardwareCommand = new AsyncRelayCommand(() => RefreshHardwareAsync(CreateOperationToken()), () => !IsLoading);
        // Cancel is the inverse: it is enabled only while something is loading.
        CancelCommand = new RelayCommand(Cancel, () => IsLoading);
        CopySummaryCommand = new RelayCommand(CopySummary);
        RebootCommand = new AsyncRelayCommand(RebootAsync, () => !IsLoading);
        GatherLogsCommand = new AsyncRelayCommand(GatherLogsAsync, () => !IsLoading);
        // Service and software commands receive the selected row as the command parameter. Their
        // availability depends only on that parameter, so they are not among the commands
        // re-evaluated when IsLoading changes.
        StartServiceCommand = new AsyncRelayCommand(parameter => InvokeServiceActionAsync(parameter as WmiServiceInfo, "Start"), parameter => parameter is WmiServiceInfo);
        StopServiceCommand = new AsyncRelayCommand(parameter => InvokeServiceActionAsync(parameter as WmiServiceInfo, "Stop"), parameter => parameter is WmiServiceInfo);
        RestartServiceCommand = new AsyncRelayCommand(parameter => InvokeServiceActionAsync(parameter as WmiServiceInfo, "Restart"), parameter => parameter is WmiServiceInfo);
        // Uninstall and repair also need the row's own CanUninstall or CanRepair flag. This is why
        // a software refresh re-raises CanExecuteChanged for these two.
        UninstallSoftwareCommand = new AsyncRelayCommand(parameter => UninstallSoftwareAsync(parameter as WmiSoftwareInfo), parameter => parameter is WmiSoftwareInfo software && software.CanUninstall);
        RepairSoftwareCommand = new AsyncRelayCommand(parameter => RepairSoftwareAsync(parameter as WmiSoftwareInfo), parameter => parameter is WmiSoftwareInfo software && software.CanRepair);
        OpenSoftwareDetailsCommand = new AsyncRelayCommand(parameter => OpenSoftwareDetailsAsync(parameter as WmiSoftwareInfo), parameter => parameter is WmiSoftwareInfo);
        OpenServiceDetailsCommand = new AsyncRelayCommand(parameter => OpenServiceDetailsAsync(parameter as WmiServiceInfo), parameter => parameter is WmiServiceInfo);
        OpenEventDetailsCommand = new AsyncRelayCommand(parameter => OpenEventDetailsAsync(parameter as WmiEventLogEntry), parameter => parameter is WmiEventLogEntry);
    }

    public string ComputerName { get; }
    public ObservableCollection<DetailFieldViewModel> OverviewFields { get; } = new();
    public ObservableCollection<WmiDiskInfo> Disks { get; } = new();
    public ObservableCollection<WmiUserProfileInfo> Profiles { get; } = new();
    public ObservableCollection<WmiSoftwareInfo> Software { get; } = new();
    public ObservableCollection<WmiServiceInfo> Services { get; } = new();
    public ObservableCollection<WmiEventLogEntry> Events { get; } = new();
    public ObservableCollection<DetailFieldViewModel> DeviceManagementFields { get; } = new();
    public ObservableCollection<DetailFieldViewModel> HardwareSystemFields { get; } = new();
    /// <summary>
    /// Newest-first history of action results and failed load steps; nothing in this class removes
    /// entries.
    /// </summary>
    public ObservableCollection<RemoteActionResult> ActionResults { get; } = new();

    public WmiHardwareInfo Hardware
    {
        get => _hardware;
        private set => SetProperty(ref _hardware, value);
    }

    public AsyncRelayCommand RefreshAllCommand { get; }
    public AsyncRelayCommand RefreshOverviewCommand { get; }
    public AsyncRelayCommand RefreshStorageCommand { get; }
    public AsyncRelayCommand RefreshProfilesCommand { get; }
    public AsyncRelayCommand RefreshSoftwareCommand { get; }
    public AsyncRelayCommand RefreshServicesCommand { get; }
    public AsyncRelayCommand RefreshEventsCommand { get; }
    public AsyncRelayCommand RefreshDeviceManagementCommand { get; }
    public AsyncRelayCommand RefreshHardwareCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand CopySummaryCommand { get; }
    public AsyncRelayCommand RebootCommand { get; }
    public AsyncRelayCommand GatherLogsCommand { get; }
    public AsyncRelayCommand StartServiceCommand { get; }
    public AsyncRelayCommand StopServiceCommand { get; }
    public AsyncRelayCommand RestartServiceCommand { get; }
    public AsyncRelayCommand UninstallSoftwareCommand { get; }
    public AsyncRelayCommand RepairSoftwareCommand { get; }
    public AsyncRelayCommand OpenSoftwareDetailsCommand { get; }
    public AsyncRelayCommand OpenServiceDetailsCommand { get; }
    public AsyncRelayCommand OpenEventDetailsCommand { get; }

    /// <summary>
    /// The setter notifies only when the value actually changes. It then re-evaluates every command
    /// whose CanExecute reads IsLoading, so those buttons enable and disable together.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                RefreshAllCommand.RaiseCanExecuteChanged();
                RefreshOverviewCommand.RaiseCanExecuteChanged();
                RefreshStorageCommand.RaiseCanExecuteChanged();
                RefreshProfilesCommand.RaiseCanExecuteChanged();
                RefreshSoftwareCommand.RaiseCanExecuteChanged();
                RefreshServicesCommand.RaiseCanExecuteChanged();
                RefreshEventsCommand.RaiseCanExecuteChanged();
                RefreshDeviceManagementCommand.RaiseCanExecuteChanged();
                RefreshHardwareCommand.RaiseCanExecuteChanged();
                RebootCommand.RaiseCanExecuteChanged();
                GatherLogsCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Loads every section in a fixed order inside one busy period. Because the caller's token is
    /// linked, canceling either it or the shared source stops the load. A failing step is recorded
    /// and counted but does not stop later steps. Cancellation does stop them, because
    /// TryRunLoadStepAsync rethrows it and RunLoadAsync then reports "Operation canceled.".
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // The old source is canceled before it is disposed, so an operation still holding its
        // token is told to stop.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await RunLoadAsync("Loading remote computer information...", async token =>
        {
            // Example: if Software and Services fail and the rest succeed, failures ends at 2 and
            // the status reads "loaded with 2 issue(s)". Each of the two also has its own failed
            // row in ActionResults.
            var failures = 0;
            if (!await TryRunLoadStepAsync("Load Overview", RefreshOverviewCoreAsync, token)) failures++;
            // There is no separate storage step here; the hardware step also replaces Disks with
            // the logical disks it returns.
            if (!await TryRunLoadStepAsync("Load Hardware", RefreshHardwareCoreAsync, token)) failures++;
            if (!await TryRunLoadStepAsync("Load Profiles", RefreshProfilesCoreAsync, token)) failures++;
            if (!await TryRunLoadStepAsync("Load Software", RefreshSoftwareCoreAsync, token)) failures++;
            if (!await TryRunLoadStepAsync("Load Services", RefreshServicesCoreAsync, token)) failures++;
            if (!await TryRunLoadStepAsync("Load Event Logs", RefreshEventsCoreAsync, token)) failures++;
            if (!await TryRunLoadStepAsync("Load Intune / Entra", RefreshDeviceManagementCoreAsync, token)) failures++;
            StatusMessage = failures == 0
                ? "Remote computer information loaded."
                : $"Remote computer information loaded with {failures} issue(s). See Actions / Results.";
        }, _cancellationTokenSource.Token);
    }

    /// <summary>
    /// Starts a new, unlinked operation. The previous source is canceled and disposed, and the new
    /// token becomes the one Cancel targets.
    /// </summary>
    private CancellationToken CreateOperationToken()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();
        return _cancellationTokenSource.Token;
    }

    /// <summary>
    /// Each refresh wraps one core method in RunSingleStepAsync. The action name given here labels
    /// the ActionResults row on failure and, without its "Load " prefix, forms the success status.
    /// </summary>
    private Task RefreshOverviewAsync(CancellationToken cancellationToken) => RunSingleStepAsync("Refreshing overview...", "Load Overview", RefreshOverviewCoreAsync, cancellationToken);
    private Task RefreshStorageAsync(CancellationToken cancellationToken) => RunSingleStepAsync("Refreshing storage...", "Load Storage", RefreshStorageCoreAsync, cancellationToken);
    private Task RefreshProfilesAsync(CancellationToken cancellationToken) => RunSingleStepAsync("Refreshing profiles and sizes...", "Load Profiles", RefreshProfilesCoreAsync, cancellationToken);
    private Task RefreshSoftwareAsync(CancellationToken cancellationToken) => RunSingleStepAsync("Refreshing software inventory...", "Load Software", RefreshSoftwareCoreAsync, cancellationToken);
    private Task RefreshServicesAsync(CancellationToken cancellationToken) => RunSingleStepAsync("Refreshing services...", "Load Services", RefreshServicesCoreAsync, cancellationToken);
    private Task RefreshEventsAsync(CancellationToken cancellationToken) => RunSingleStepAsync("Refreshing recent event logs...", "Load Event Logs", RefreshEventsCoreAsync, cancellationToken);
    private Task RefreshDeviceManagementAsync(CancellationToken cancellationToken) => RunSingleStepAsync("Refreshing Intune / Entra device signals...", "Load Intune / Entra", RefreshDeviceManagementCoreAsync, cancellationToken);
    private Task RefreshHardwareAsync(CancellationToken cancellationToken) => RunSingleStepAsync("Refreshing hardware inventory...", "Load Hardware", RefreshHardwareCoreAsync, cancellationToken);

    /// <summary>
    /// Rebuilds the overview list from one service call. Clearing happens only after the call
    /// returns, so a failed or canceled fetch leaves the previous values on screen. The order of
    /// the adds is the display order and also the line order in CopySummary.
    /// </summary>
    private async Task RefreshOverviewCoreAsync(CancellationToken cancellationToken)
    {
        var overview = await _computerManagementService.GetOverviewAsync(ComputerName, cancellationToken);
        OverviewFields.Clear();
        AddOverviewField("Computer", overview.ComputerName);
        AddOverviewField("Reachable", overview.IsReachable ? "Yes" : "No");
        AddOverviewField("Operating system", overview.OperatingSystem);
        AddOverviewField("Version", overview.OperatingSystemVersion);
        AddOverviewField("Build", overview.BuildNumber);
        AddOverviewField("Last boot", AdTimestampHelper.Format(overview.LastBootTime));
        AddOverviewField("Uptime", overview.UptimeText);
        AddOverviewField("Manufacturer", overview.Manufacturer);
        AddOverviewField("Model", overview.Model);
        AddOverviewField("Serial number", overview.SerialNumber);
        AddOverviewField("BIOS", overview.BiosVersion);
        AddOverviewField("CPU", overview.CpuName);
        AddOverviewField("Processors", overview.ProcessorCount.ToString());
        AddOverviewField("Logical processors", overview.LogicalProcessorCount.ToString());
        // Shows at most two decimals and drops trailing zeros: 15.874 becomes "15.87 GB" and 16
        // becomes "16 GB".
        AddOverviewField("Memory", $"{overview.TotalMemoryGb:0.##} GB");
        AddOverviewField("Domain / workgroup", overview.Domain);
        AddOverviewField("Logged-on user", overview.LoggedOnUser);
        AddOverviewField("IP addresses", overview.IpAddresses);
        AddOverviewField("MAC addresses", overview.MacAddresses);
    }

    private async Task RefreshStorageCoreAsync(CancellationToken cancellationToken)
    {
        var disks = await _computerManagementService.GetDisksAsync(ComputerName, cancellationToken);
        ReplaceCollection(Disks, disks);
    }

    private async Task RefreshProfilesCoreAsync(CancellationToken cancellationToken)
    {
        var profiles = await _computerManagementService.GetProfilesAsync(ComputerName, cancellationToken);
        ReplaceCollection(Profiles, profiles);
    }

    private async Task RefreshSoftwareCoreAsync(CancellationToken cancellationToken)
    {
        var software = await _computerManagementService.GetSoftwareAsync(ComputerName, cancellationToken);
        ReplaceCollection(Software, software);
        // Re-raised because the new rows decide whether CanUninstall or CanRepair holds for the
        // selected entry.
        UninstallSoftwareCommand.RaiseCanExecuteChanged();
        RepairSoftwareCommand.RaiseCanExecuteChanged();
    }

    private async Task RefreshServicesCoreAsync(CancellationToken cancellationToken)
    {
        var services = await _computerManagementService.GetServicesAsync(ComputerName, cancellationToken);
        ReplaceCollection(Services, services);
    }

    private async Task RefreshEventsCoreAsync(CancellationToken cancellationToken)
    {
        var events = await _computerManagementService.GetRecentEventsAsync(ComputerName, cancellationToken);
        ReplaceCollection(Events, events);
    }

    /// <summary>
    /// Makes two calls one after the other and stores the dsreg result on the device info before
    /// filling the fields. If either call throws, the field list is left as it was.
    /// </summary>
    private async Task RefreshDeviceManagementCoreAsync(CancellationToken cancellationToken)
    {
        var info = await _computerManagementService.GetDeviceManagementInfoAsync(ComputerName, cancellationToken);
        var dsRegStatus = await _computerManagementService.GetDsRegStatusAsync(ComputerName, cancellationToken);
        info.DsRegStatus = dsRegStatus;

        DeviceManagementFields.Clear();
        AddDeviceField("Entra join detected", info.EntraJoinDetected ? "Yes" : "No");
        AddDeviceField("Tenant ID", info.TenantId);
        AddDeviceField("Join user", info.JoinUser);
        AddDeviceField("MDM enrollment detected", info.MdmEnrollmentDetected ? "Yes" : "No");
        AddDeviceField("MDM enrollment count", info.MdmEnrollmentCount.ToString());
        AddDeviceField("Intune Management Extension installed", info.IntuneManagementExtensionInstalled ? "Yes" : "No");
        AddDeviceField("Intune Management Extension service", info.IntuneManagementExtensionServiceState);
        AddDeviceField("Intune Management Extension version", info.IntuneManagementExtensionVersion);
        AddDeviceField("dsregcmd collected", dsRegStatus.CollectionSucceeded ? "Yes" : "No");
        AddDeviceField("dsreg AzureAdJoined", dsRegStatus.AzureAdJoined ? "Yes" : "No");
        AddDeviceField("dsreg DomainJoined", dsRegStatus.DomainJoined ? "Yes" : "No");
        AddDeviceField("dsreg WorkplaceJoined", dsRegStatus.WorkplaceJoined ? "Yes" : "No");
        AddDeviceField("dsreg Tenant ID", dsRegStatus.TenantId);
        AddDeviceField("dsreg Tenant name", dsRegStatus.TenantName);
        AddDeviceField("dsreg Device ID", dsRegStatus.DeviceId);
        AddDeviceField("dsreg Device name", dsRegStatus.DeviceName);
        AddDeviceField("dsreg MDM URL", dsRegStatus.MdmUrl);
        AddDeviceField("dsreg WAM default set", dsRegStatus.WamDefaultSet ? "Yes" : "No");
        AddDeviceField("dsreg NGC set", dsRegStatus.NgcSet ? "Yes" : "No");
        AddDeviceField("dsreg raw output", dsRegStatus.RawOutput);
        // A failed dsregcmd collection gets its own failed result while the step itself completes
        // normally. So LoadAsync does not count it as a failure, and the other fields are still
        // shown.
        if (!dsRegStatus.CollectionSucceeded)
        {
            AddFailedLoadResult("Collect dsregcmd status", DateTime.Now, string.IsNullOrWhiteSpace(dsRegStatus.ErrorMessage) ? "dsregcmd /status output could not be collected." : dsRegStatus.ErrorMessage);
        }
    }

    /// <summary>
    /// Setting Hardware raises its change notification for views bound to the detailed lists. The
    /// logical disks then replace Disks, so during a full load this step is what fills the storage
    /// list.
    /// </summary>
    private async Task RefreshHardwareCoreAsync(CancellationToken cancellationToken)
    {
        Hardware = await _computerManagementService.GetHardwareAsync(ComputerName, cancellationToken);
        ReplaceCollection(Disks, Hardware.LogicalDisks);

        HardwareSystemFields.Clear();
        AddHardwareField("Manufacturer", Hardware.Manufacturer);
        AddHardwareField("Model", Hardware.Model);
        AddHardwareField("System family", Hardware.SystemFamily);
        AddHardwareField("System SKU", Hardware.SystemSku);
        AddHardwareField("Product UUID", Hardware.ProductUuid);
        AddHardwareField("BIOS manufacturer", Hardware.BiosManufacturer);
        AddHardwareField("BIOS version", Hardware.BiosVersion);
        AddHardwareField("BIOS serial number", Hardware.BiosSerialNumber);
        AddHardwareField("Baseboard manufacturer", Hardware.BaseBoardManufacturer);
        AddHardwareField("Baseboard product", Hardware.BaseBoardProduct);
        AddHardwareField("Baseboard serial number", Hardware.BaseBoardSerialNumber);
    }

    /// <summary>
    /// Asks for confirmation naming both the host and its directory path, and declining returns
    /// before any remote call. If the service returns a result, RunActionAsync adds it to
    /// ActionResults.
    /// </summary>
    private async Task RebootAsync()
    {
        var confirmed = _confirmationService.Confirm(
            "Reboot computer through WMI",
            ComputerName,
            _computer.DistinguishedName,
            "This will ask the remote operating system to reboot. Unsaved user work may be lost.");
        if (!confirmed)
        {
            return;
        }

        await RunActionAsync("Sending reboot command...", token => _computerManagementService.RebootAsync(ComputerName, token));
    }

    private async Task GatherLogsAsync()
    {
            var confirmed = _confirmationService.Confirm(
                "Gather remote computer logs",
                ComputerName,
                _computer.DistinguishedName,
                "This copies accessible logs through admin shares into the app's ComputerLogs folder beside the executable when writable. Locked or inaccessible files may be skipped.");
        if (!confirmed)
        {
            return;
        }

        // Passes a snapshot of the events listed now; if events were never loaded or failed to
        // load, the array is empty. ToArray keeps a later event refresh from changing the list
        // handed to the service.
        await RunActionAsync("Gathering logs...", token => _computerManagementService.GatherLogsAsync(ComputerName, Events.ToArray(), token));
    }

    /// <summary>
    /// The action is passed to the service and also used in the texts. For example, "Start" gives
    /// the dialog title "Start remote service" and the status "Starting service...".
    /// </summary>
    private async Task InvokeServiceActionAsync(WmiServiceInfo? service, string action)
    {
        if (service is null)
        {
            StatusMessage = "Select a service first.";
            return;
        }

        var confirmed = _confirmationService.Confirm(
            action + " remote service",
            service.DisplayName,
            _computer.DistinguishedName,
            "Computer: " + ComputerName + "\nService name: " + service.Name);
        if (!confirmed)
        {
            return;
        }

        await RunActionAsync((action == "Stop" ? "Stopp" : action) + "ing service...", token => _computerManagementService.InvokeServiceActionAsync(ComputerName, service.Name, action, token));
        // Runs after the action whatever its outcome, because RunActionAsync never rethrows. The
        // list then shows the service states reported after the action.
        await RefreshServicesAsync(CreateOperationToken());
    }

    private async Task UninstallSoftwareAsync(WmiSoftwareInfo? software)
    {
        if (software is null)
        {
            StatusMessage = "Select software first.";
            return;
        }

        // The dialog shows the entry's SafeUninstallCommand text, so the person confirming sees
        // that command before approving.
        var confirmed = _confirmationService.Confirm(
            "Uninstall software remotely",
            software.DisplayName,
            _computer.DistinguishedName,
            "Computer: " + ComputerName + "\nCommand: " + software.SafeUninstallCommand);
        if (!confirmed)
        {
            return;
        }

        await RunActionAsync("Starting uninstall command...", token => _computerManagementService.UninstallSoftwareAsync(ComputerName, software, token));
    }

    private async Task RepairSoftwareAsync(WmiSoftwareInfo? software)
    {
        if (software is null)
        {
            StatusMessage = "Select software first.";
            return;
        }

        // Same flow as uninstall, but the dialog shows the RepairCommand text.
        var confirmed = _confirmationService.Confirm(
            "Repair software remotely",
            software.DisplayName,
            _computer.DistinguishedName,
            "Computer: " + ComputerName + "\nCommand: " + software.RepairCommand);
        if (!confirmed)
        {
            return;
        }

        await RunActionAsync("Starting repair command...", token => _computerManagementService.RepairSoftwareAsync(ComputerName, software, token));
    }

    /// <summary>
    /// Opens a window without any remote call, so it skips RunLoadAsync and leaves IsLoading alone.
    /// A failure while building or showing the window is logged and reported in the status line and
    /// does not propagate.
    /// </summary>
    private Task OpenSoftwareDetailsAsync(WmiSoftwareInfo? software)
    {
        if (software is null)
        {
            StatusMessage = "Select software first.";
            return Task.CompletedTask;
        }

        try
        {
            var window = new SoftwareDetailsWindow(new SoftwareDetailsViewModel(
                ComputerName,
                _computer.DistinguishedName,
                software,
                _computerManagementService,
                _clipboardService,
                _logger,
                _confirmationService));
            window.Show();
            StatusMessage = "Opened software details for " + software.DisplayName + ".";
        }
        catch (Exception ex)
        {
            _logger.Error("Software details window failed to open.", ex);
            StatusMessage = "Software details could not be opened. Technical details were written to the log file.";
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Fetches fresh details by service name before opening the window instead of reusing the list
    /// row. It runs as a load, so it cancels any other operation and disables refreshes until it
    /// finishes.
    /// </summary>
    private async Task OpenServiceDetailsAsync(WmiServiceInfo? service)
    {
        if (service is null)
        {
            StatusMessage = "Select a service first.";
            return;
        }

        await RunLoadAsync("Loading service details...", async token =>
        {
            var details = await _computerManagementService.GetServiceDetailsAsync(ComputerName, service.Name, token);
            // A null result ends here with a status message and no window.
            if (details is null)
            {
                StatusMessage = "The selected service could not be found.";
                return;
            }

            var window = new ServiceDetailsWindow(new ServiceDetailsViewModel(
                ComputerName,
                _computer.DistinguishedName,
                details,
                _computerManagementService,
                _clipboardService,
                _logger,
                _confirmationService));
            window.Show();
            StatusMessage = "Opened service details for " + details.DisplayName + ".";
        }, CreateOperationToken());
    }

    /// <summary>
    /// Works like the service details path: it fetches full details for the selected entry under a
    /// new operation token and opens the window only when the result is not null.
    /// </summary>
    private async Task OpenEventDetailsAsync(WmiEventLogEntry? entry)
    {
        if (entry is null)
        {
            StatusMessage = "Select an event first.";
            return;
        }

        await RunLoadAsync("Loading event details...", async token =>
        {
            var details = await _computerManagementService.GetEventLogDetailsAsync(ComputerName, entry, token);
            if (details is null)
            {
                StatusMessage = "The selected event could not be loaded.";
                return;
            }

            var window = new EventLogDetailsWindow(new EventLogDetailsViewModel(details, _clipboardService));
            window.Show();
            StatusMessage = $"Opened event {details.EventCode} from {details.LogName}.";
        }, CreateOperationToken());
    }

    /// <summary>
    /// Runs one step in its own busy period. On success the status drops the "Load " prefix, so
    /// "Load Intune / Entra" gives "Intune / Entra loaded.". On failure the status keeps the
    /// message set by TryRunLoadStepAsync.
    /// </summary>
    private Task RunSingleStepAsync(string workingMessage, string actionName, Func<CancellationToken, Task> operation, CancellationToken cancellationToken)
        => RunLoadAsync(workingMessage, async token =>
        {
            if (await TryRunLoadStepAsync(actionName, operation, token))
            {
                StatusMessage = actionName.Replace("Load ", string.Empty, StringComparison.Ordinal) + " loaded.";
            }
        }, cancellationToken);

    /// <summary>
    /// Returns true on success and false on a handled failure. A handled failure adds a failed
    /// ActionResults row stamped with the step's start time.
    /// </summary>
    private async Task<bool> TryRunLoadStepAsync(string actionName, Func<CancellationToken, Task> operation, CancellationToken cancellationToken)
    {
        var started = DateTime.Now;
        try
        {
            await operation(cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a canceled full load stops at this step instead of counting it as a
            // failure and moving on.
            throw;
        }
        catch (RemoteManagementException ex)
        {
            AddFailedLoadResult(actionName, started, ex.FriendlyMessage);
            StatusMessage = ex.FriendlyMessage;
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error("Remote WMI load step failed unexpectedly: " + actionName + ".", ex);
            var friendlyMessage = WmiQueryService.ToFriendlyMessage(ex);
            AddFailedLoadResult(actionName, started, friendlyMessage);
            StatusMessage = friendlyMessage;
            return false;
        }
    }

    /// <summary>
    /// Inserted at index 0 so the newest result is always at the top of the list.
    /// </summary>
    private void AddFailedLoadResult(string actionName, DateTime started, string message)
    {
        ActionResults.Insert(0, new RemoteActionResult
        {
            Action = actionName,
            Target = ComputerName,
            StartedAt = started,
            CompletedAt = DateTime.Now,
            Succeeded = false,
            Message = message
        });
    }

    /// <summary>
    /// Common wrapper for every remote load or action. It sets the busy flag and working message
    /// and maps cancellation and errors to status text. IsLoading is always cleared in finally, so
    /// the commands become usable again even after an exception.
    /// </summary>
    private async Task RunLoadAsync(string workingMessage, Func<CancellationToken, Task> operation, CancellationToken cancellationToken)
    {
        IsLoading = true;
        StatusMessage = workingMessage;
        try
        {
            await operation(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Operation canceled.";
        }
        catch (RemoteManagementException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Remote WMI action failed unexpectedly.", ex);
            StatusMessage = WmiQueryService.ToFriendlyMessage(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs an action under a new operation token. The returned result, successful or not, is added
    /// at the top of ActionResults and its message becomes the status. If the service throws
    /// instead of returning a result, nothing is added and only the status shows the error.
    /// </summary>
    private async Task RunActionAsync(string workingMessage, Func<CancellationToken, Task<RemoteActionResult>> operation)
    {
        await RunLoadAsync(workingMessage, async token =>
        {
            var result = await operation(token);
            ActionResults.Insert(0, result);
            StatusMessage = result.Message;
        }, CreateOperationToken());
    }

    /// <summary>
    /// Only signals the current source. The running operation ends with "Operation canceled." when
    /// it observes the token, and RunLoadAsync clears IsLoading at that point, not here.
    /// </summary>
    private void Cancel()
    {
        _cancellationTokenSource?.Cancel();
        StatusMessage = "Canceling remote operation...";
    }

    /// <summary>
    /// Builds a plain-text summary from the overview lines plus item counts for the other sections.
    /// The counts reflect only what is loaded now.
    /// </summary>
    private void CopySummary()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Computer: {ComputerName}");
        foreach (var field in OverviewFields)
        {
            // Uses CopyValue rather than Value, so an empty field appears blank instead of "Not
            // set".
            sb.AppendLine($"{field.Label}: {field.CopyValue}");
        }
        sb.AppendLine($"Disks: {Disks.Count}");
        sb.AppendLine($"Profiles: {Profiles.Count}");
        sb.AppendLine($"Software entries: {Software.Count}");
        sb.AppendLine($"Services: {Services.Count}");
        sb.AppendLine($"Recent events: {Events.Count}");
        sb.AppendLine($"Processors: {Hardware.Processors.Count}");
        sb.AppendLine($"Memory modules: {Hardware.MemoryModules.Count}");
        sb.AppendLine($"Network adapters: {Hardware.NetworkAdapters.Count}");
        StatusMessage = _clipboardService.TrySetText(sb.ToString()) ? "Copied WMI summary to clipboard." : "Nothing was copied.";
    }

    private void AddOverviewField(string label, string value) => OverviewFields.Add(CreateField(label, value));
    private void AddDeviceField(string label, string value) => DeviceManagementFields.Add(CreateField(label, value));
    private void AddHardwareField(string label, string value) => HardwareSystemFields.Add(CreateField(label, value));

    /// <summary>
    /// Blank or whitespace values display as "Not set" but keep their raw text as CopyValue, and
    /// copying is turned off for them.
    /// </summary>
    private static DetailFieldViewModel CreateField(string label, string value)
        => new()
        {
            Label = label,
            Value = string.IsNullOrWhiteSpace(value) ? "Not set" : value,
            CopyValue = value,
            CanCopy = !string.IsNullOrWhiteSpace(value)
        };

    /// <summary>
    /// Clears and refills the existing instance instead of assigning a new one, because the
    /// collection properties are get-only and the view stays bound to the same object. Each Add
    /// raises its own change notification.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        collection.Clear();
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}
