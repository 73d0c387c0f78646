/*
 * Presents one installed software entry of a remote computer as labelled fields that can be
 * copied, and runs the entry's confirmed uninstall or repair command. Each action reports the
 * service's result message, or a plain error, through StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.ViewModels;

/// <summary>
/// Holds one software entry for its whole life. Fields is built once, from the Software passed in,
/// and the two remote commands act on that same object.
/// </summary>
public sealed class SoftwareDetailsViewModel : ViewModelBase
{
    private readonly string _computerName;
    /// <summary>
    /// Used only as context text in the confirmation dialog. The remote calls themselves take
    /// _computerName.
    /// </summary>
    private readonly string _computerDistinguishedName;
    private readonly IComputerManagementService _computerManagementService;
    private readonly ClipboardService _clipboardService;
    private readonly LoggingService _logger;
    private readonly ConfirmationService _confirmationService;
    private bool _isLoading;
    /// <summary>
    /// Stays shown until a copy or a confirmed action replaces it. Declining the confirmation
    /// leaves the previous message in place.
    /// </summary>
    private string _statusMessage = "Ready.";

    public SoftwareDetailsViewModel(
        string computerName,
        string computerDistinguishedName,
        WmiSoftwareInfo software,
        IComputerManagementService computerManagementService,
        ClipboardService clipboardService,
        LoggingService logger,
        ConfirmationService confirmationService)
    {
        _computerName = computerName;
        _computerDistinguishedName = computerDistinguishedName;
        Software = software;
        _computerManagementService = computerManagementService;
        _clipboardService = clipboardService;
        _logger = logger;
        _confirmationService = confirmationService;
        // The parameter is cast with as, so anything that is not a DetailFieldViewModel arrives as
        // null and is reported as "Nothing was copied."
        CopyFieldCommand = new RelayCommand(parameter => CopyField(parameter as DetailFieldViewModel));
        // The dialog shows SafeUninstallCommand, the same text listed in Fields. CanExecute also
        // needs IsLoading to be false, so a running action blocks a second click once IsLoading
        // raises the change.
        UninstallCommand = new AsyncRelayCommand(
            () => RunConfirmedAsync("Uninstall software remotely", Software.SafeUninstallCommand, "Starting uninstall command...", token => _computerManagementService.UninstallSoftwareAsync(_computerName, Software, token)),
            () => Software.CanUninstall && !IsLoading);
        // Mirrors uninstall, using RepairCommand for the dialog and CanRepair for availability.
        RepairCommand = new AsyncRelayCommand(
            () => RunConfirmedAsync("Repair software remotely", Software.RepairCommand, "Starting repair command...", token => _computerManagementService.RepairSoftwareAsync(_computerName, Software, token)),
            () => Software.CanRepair && !IsLoading);
        // Runs after Software is assigned on the line above, because every field reads from it.
        LoadFields();
    }

    public WmiSoftwareInfo Software { get; }
    public string HeaderText => Software.DisplayName;
    public ObservableCollection<DetailFieldViewModel> Fields { get; } = new();
    public RelayCommand CopyFieldCommand { get; }
    public AsyncRelayCommand UninstallCommand { get; }
    public AsyncRelayCommand RepairCommand { get; }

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
            // Both commands are re-queried only when the flag really changed. This is how the
            // buttons disable as an action starts and come back when it ends.
            if (SetProperty(ref _isLoading, value))
            {
                UninstallCommand.RaiseCanExecuteChanged();
                RepairCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Adds all twelve rows in a fixed order, blank ones included, so every entry shows the same
    /// list of labels.
    /// </summary>
    private void LoadFields()
    {
        AddField("Name", Software.DisplayName);
        AddField("Version", Software.DisplayVersion);
        AddField("Publisher", Software.Publisher);
        AddField("Install date", Software.InstallDate);
        AddField("Install location", Software.InstallLocation);
        AddField("Architecture", Software.Architecture);
        AddField("Product code", Software.ProductCode);
        AddField("Registry path", Software.RegistryPath);
        AddField("Uninstall string", Software.UninstallString);
        AddField("Quiet uninstall string", Software.QuietUninstallString);
        AddField("Safe uninstall command", Software.SafeUninstallCommand);
        AddField("Repair command", Software.RepairCommand);
    }

    /// <summary>
    /// Blank values display as "Not set" and cannot be copied, as in EventLogDetailsViewModel.
    /// </summary>
    private void AddField(string label, string value)
    {
        // Example: a Publisher of "  " displays "Not set" and is not copyable, while CopyValue
        // still holds the raw "  ".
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
        // Short-circuit evaluation means TrySetText is never called with a null field. A false
        // return from the clipboard also ends in "Nothing was copied."
        StatusMessage = field != null && _clipboardService.TrySetText(field.CopyValue)
            ? "Copied " + field.Label + "."
            : "Nothing was copied.";
    }

    /// <summary>
    /// The dialog shows the command that will run, as the computer screen's uninstall and repair do.
    /// Declining returns before any remote call.
    /// </summary>
    private async Task RunConfirmedAsync(string action, string command, string workingMessage, Func<CancellationToken, Task<RemoteActionResult>> operation)
    {
        // The details text has two lines, for example "Computer: PC01" then "Command: msiexec.exe
        // /x {…} /qn /norestart".
        if (!_confirmationService.Confirm(action, Software.DisplayName, _computerDistinguishedName, "Computer: " + _computerName + "\nCommand: " + command))
        {
            return;
        }

        await RunActionAsync(workingMessage, operation);
    }

    /// <summary>
    /// Sets the busy flag and working message, then shows the result's message or a plain error.
    /// IsLoading is cleared in finally so the commands come back after any failure.
    /// </summary>
    private async Task RunActionAsync(string workingMessage, Func<CancellationToken, Task<RemoteActionResult>> operation)
    {
        // Set before the first await, so CanExecute is already false while the remote call runs.
        IsLoading = true;
        StatusMessage = workingMessage;
        try
        {
            // Passes CancellationToken.None, so a started action cannot be cancelled from this
            // view model.
            var result = await operation(CancellationToken.None);
            StatusMessage = result.Message;
        }
        catch (RemoteManagementException ex)
        {
            // This exception already carries a message meant for the user, so it is shown without
            // logging.
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its details, and only the generic text reaches
            // the screen.
            _logger.Error("Remote software action failed unexpectedly.", ex);
            StatusMessage = "The software action failed unexpectedly. Technical details were written to the log file.";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
