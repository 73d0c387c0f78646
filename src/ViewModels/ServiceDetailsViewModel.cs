/*
 * Presents one service of a remote computer as labelled fields that can be copied, and runs the
 * confirmed start, stop, restart and startup mode change. After each action the result message is
 * shown and the service details are read again, so the fields show the state the action left.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class ServiceDetailsViewModel : ViewModelBase
{
    private readonly string _computerName;
    /// <summary>
    /// Used here only as the target named in confirmation dialogs.
    /// </summary>
    private readonly string _computerDistinguishedName;
    private readonly IComputerManagementService _computerManagementService;
    private readonly ClipboardService _clipboardService;
    private readonly LoggingService _logger;
    private readonly ConfirmationService _confirmationService;
    /// <summary>
    /// Replaced after each action when the service is read again; the Details setter then rebuilds
    /// Fields.
    /// </summary>
    private WmiServiceDetails _details;
    private bool _isLoading;
    private string _statusMessage = "Ready.";
    /// <summary>
    /// Holds the picker's value, which can differ from the Startup mode field once the user picks
    /// another mode.
    /// </summary>
    private string _selectedStartupMode;

    public ServiceDetailsViewModel(
        string computerName,
        string computerDistinguishedName,
        WmiServiceDetails details,
        IComputerManagementService computerManagementService,
        ClipboardService clipboardService,
        LoggingService logger,
        ConfirmationService confirmationService)
    {
        _computerName = computerName;
        _computerDistinguishedName = computerDistinguishedName;
        _details = details;
        _computerManagementService = computerManagementService;
        _clipboardService = clipboardService;
        _logger = logger;
        _confirmationService = confirmationService;
        // WMI reports an automatic service as "Auto"; the other modes use the names listed here.
        _selectedStartupMode = string.Equals(details.StartMode, "Auto", StringComparison.OrdinalIgnoreCase) ? "Automatic" : details.StartMode;
        // Copying stays enabled during actions; only the four remote commands depend on IsLoading.
        CopyFieldCommand = new RelayCommand(parameter => CopyField(parameter as DetailFieldViewModel));
        StartCommand = new AsyncRelayCommand(() => InvokeServiceActionAsync("Start", "Starting service..."), () => !IsLoading);
        StopCommand = new AsyncRelayCommand(() => InvokeServiceActionAsync("Stop", "Stopping service..."), () => !IsLoading);
        RestartCommand = new AsyncRelayCommand(() => InvokeServiceActionAsync("Restart", "Restarting service..."), () => !IsLoading);
        SetStartupModeCommand = new AsyncRelayCommand(SetStartupModeAsync, () => !IsLoading);
        // The Startup mode field shows the raw WMI value, for example "Auto", while the picker
        // holds "Automatic". Any other value, such as "Manual", is kept as it is in both places.
        LoadFields();
    }

    public ObservableCollection<DetailFieldViewModel> Fields { get; } = new();
    /// <summary>
    /// The chosen entry is passed unchanged to SetServiceStartupModeAsync.
    /// </summary>
    public IReadOnlyList<string> StartupModes { get; } = ["Automatic", "Manual", "Disabled"];
    public RelayCommand CopyFieldCommand { get; }
    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand StopCommand { get; }
    public AsyncRelayCommand RestartCommand { get; }
    public AsyncRelayCommand SetStartupModeCommand { get; }
    public string HeaderText => Details.DisplayName;

    public WmiServiceDetails Details
    {
        get => _details;
        private set
        {
            // A new snapshot raises HeaderText and rebuilds the field list, so both match the
            // details that were read again.
            if (SetProperty(ref _details, value))
            {
                OnPropertyChanged(nameof(HeaderText));
                LoadFields();
            }
        }
    }

    public string SelectedStartupMode
    {
        get => _selectedStartupMode;
        // The picker sets this value, but changing it sends nothing until SetStartupModeCommand
        // runs.
        set => SetProperty(ref _selectedStartupMode, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // All four remote commands re-query can-execute, so none of them can start while
            // another action runs.
            if (SetProperty(ref _isLoading, value))
            {
                StartCommand.RaiseCanExecuteChanged();
                StopCommand.RaiseCanExecuteChanged();
                RestartCommand.RaiseCanExecuteChanged();
                SetStartupModeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private void LoadFields()
    {
        // The list is cleared and refilled in the same fixed order, so after each refresh it shows
        // the same eleven rows with new values.
        Fields.Clear();
        AddField("Name", Details.Name);
        AddField("Display name", Details.DisplayName);
        AddField("Description", Details.Description);
        AddField("State", Details.State);
        AddField("Startup mode", Details.StartMode);
        AddField("Log on as", Details.StartName);
        AddField("Path", Details.PathName);
        AddField("Service type", Details.ServiceType);
        // A number is never blank, so this row always has copyable text, including 0.
        AddField("Process ID", Details.ProcessId.ToString());
        AddField("Accepts stop", Details.AcceptStop ? "Yes" : "No");
        AddField("Accepts pause", Details.AcceptPause ? "Yes" : "No");
    }

    /// <summary>
    /// Blank values display as "Not set" and cannot be copied, as in EventLogDetailsViewModel.
    /// </summary>
    private void AddField(string label, string value)
    {
        // CopyValue keeps the raw value, so "Not set" is never placed on the clipboard.
        Fields.Add(new DetailFieldViewModel
        {
            Label = label,
            Value = string.IsNullOrWhiteSpace(value) ? "Not set" : value,
            CopyValue = value,
            CanCopy = !string.IsNullOrWhiteSpace(value)
        });
    }

    private void CopyField(DetailFieldViewModel? field)
    {
        // A null field and a failed clipboard write both give "Nothing was copied."
        StatusMessage = field != null && _clipboardService.TrySetText(field.CopyValue)
            ? "Copied " + field.Label + "."
            : "Nothing was copied.";
    }

    /// <summary>
    /// The action is passed to the service and names the dialog, e.g. "Start remote service", as on
    /// the computer screen.
    /// </summary>
    private async Task InvokeServiceActionAsync(string action, string workingMessage)
    {
        var confirmed = _confirmationService.Confirm(
            action + " remote service",
            Details.DisplayName,
            _computerDistinguishedName,
            "Computer: " + _computerName + "\nService name: " + Details.Name);
        // A cancelled dialog sends nothing and leaves the status text unchanged.
        if (!confirmed)
        {
            return;
        }

        // The service name comes from the current Details at the moment the action runs.
        await RunActionAsync(workingMessage, token => _computerManagementService.InvokeServiceActionAsync(_computerName, Details.Name, action, token));
    }

    private async Task SetStartupModeAsync()
    {
        // Captured before the dialog, so the mode shown in the confirmation text is the same mode
        // that is sent.
        var startupMode = SelectedStartupMode;
        var confirmed = _confirmationService.Confirm(
            "Set remote service startup mode",
            Details.DisplayName,
            _computerDistinguishedName,
            "Computer: " + _computerName + "\nService name: " + Details.Name + "\nStartup mode: " + startupMode);
        if (!confirmed)
        {
            return;
        }

        await RunActionAsync("Setting startup mode...", token => _computerManagementService.SetServiceStartupModeAsync(_computerName, Details.Name, startupMode, token));
    }

    /// <summary>
    /// Shows the action's result message, then reads the service again and keeps the new details
    /// when it is still found. Failures become status text and IsLoading is always cleared.
    /// </summary>
    private async Task RunActionAsync(string workingMessage, Func<CancellationToken, Task<RemoteActionResult>> operation)
    {
        IsLoading = true;
        StatusMessage = workingMessage;
        try
        {
            // With CancellationToken.None, neither the action nor the re-read can be cancelled
            // from here.
            var token = CancellationToken.None;
            var result = await operation(token);
            StatusMessage = result.Message;
            // If this read throws, its error text replaces the result message, even though the
            // action itself may have completed.
            var details = await _computerManagementService.GetServiceDetailsAsync(_computerName, Details.Name, token);
            // A null read keeps the previous details on screen alongside the result message.
            if (details != null)
            {
                Details = details;
            }
        }
        catch (RemoteManagementException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Remote service action failed unexpectedly.", ex);
            StatusMessage = "The service action failed unexpectedly. Technical details were written to the log file.";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
