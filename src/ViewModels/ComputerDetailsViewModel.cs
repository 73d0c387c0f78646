/*
 * Backs the detail window for one computer account by turning the current AdComputerResult into
 * copyable, sometimes navigable fields and a direct group list, with commands to reload, load
 * nested groups, copy, enable or disable, move to another OU and open WMI actions. The constructor
 * fills the lists from the snapshot it is given, and LoadAsync fetches a fresh snapshot by
 * distinguished name, whose assignment to Computer rebuilds the lists. Directory-changing actions
 * ask for confirmation and then run through RunActionAsync, which reloads on success.
 * StatusMessage is the one feedback line every path writes to, and IsLoading gates the refresh
 * command.
 */
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;
using System.Collections.ObjectModel;
using System.Text;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class ComputerDetailsViewModel : ViewModelBase
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly ClipboardService _clipboardService;
    private readonly LoggingService _logger;
    private readonly DomainConnectionInfo _domain;
    private readonly ConfirmationService _confirmationService;
    private readonly OuPickerService _ouPickerService;
    private readonly DirectoryNavigationService _navigationService;
    private readonly IComputerManagementService _computerManagementService;
    /// <summary>
    /// Snapshot currently shown, replaced by each successful reload; its DistinguishedName is the
    /// key for every lookup and action.
    /// </summary>
    private AdComputerResult _computer;
    private bool _isLoading;
    private bool _isLoadingNestedGroups;
    /// <summary>
    /// Starts with the same text LoadAsync sets, so the window reads as loading before the first
    /// load begins.
    /// </summary>
    private string _statusMessage = "Loading computer details...";

    public ComputerDetailsViewModel(
        AdComputerResult computer,
        ActiveDirectoryService activeDirectoryService,
        ClipboardService clipboardService,
        LoggingService logger,
        DomainConnectionInfo domain,
        ConfirmationService confirmationService,
        OuPickerService ouPickerService,
        DirectoryNavigationService navigationService,
        IComputerManagementService computerManagementService)
    {
        _computer = computer;
        _activeDirectoryService = activeDirectoryService;
        _clipboardService = clipboardService;
        _logger = logger;
        _domain = domain;
        _confirmationService = confirmationService;
        _ouPickerService = ouPickerService;
        _navigationService = navigationService;
        _computerManagementService = computerManagementService;

        // Refresh is disabled while IsLoading is true; the IsLoading setter raises
        // CanExecuteChanged so bound buttons re-evaluate.
        RefreshCommand = new AsyncRelayCommand(() => LoadAsync(CancellationToken.None), () => !IsLoading);
        LoadNestedGroupsCommand = new AsyncRelayCommand(LoadNestedGroupsAsync, () => !IsLoadingNestedGroups);
        CopySummaryCommand = new RelayCommand(CopySummary);
        // The copy command expects the raw string as its parameter; any other parameter type
        // reaches CopyText as null.
        CopyFieldCommand = new RelayCommand(parameter => CopyText(parameter as string));
        OpenFieldCommand = new AsyncRelayCommand(parameter => OpenFieldAsync(parameter as DetailFieldViewModel));
        CopyGroupCommand = new RelayCommand(parameter => CopyGroup(parameter as AdGroupResult));
        EnableCommand = new AsyncRelayCommand(() => SetEnabledAsync(true));
        DisableCommand = new AsyncRelayCommand(() => SetEnabledAsync(false));
        MoveToOuCommand = new AsyncRelayCommand(MoveToOuAsync);
        WmiActionsCommand = new AsyncRelayCommand(OpenWmiActionsAsync);

        // Fill the fields from the passed snapshot at once so the window has content before
        // LoadAsync is called.
        RefreshFromComputer();
    }

    public ObservableCollection<DetailFieldViewModel> Fields { get; } = [];
    public ObservableCollection<AdGroupResult> DirectGroups { get; } = [];
    public ObservableCollection<AdGroupResult> NestedGroups { get; } = [];

    public AdComputerResult Computer
    {
        get => _computer;
        private set
        {
            // Only when SetProperty reports a change are the header notified and the lists
            // rebuilt; HeaderText is computed from Computer, so it needs its own notification.
            if (SetProperty(ref _computer, value))
            {
                OnPropertyChanged(nameof(HeaderText));
                RefreshFromComputer();
            }
        }
    }

    public string HeaderText => Computer.ComputerName;
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand LoadNestedGroupsCommand { get; }
    public RelayCommand CopySummaryCommand { get; }
    public RelayCommand CopyFieldCommand { get; }
    public AsyncRelayCommand OpenFieldCommand { get; }
    public RelayCommand CopyGroupCommand { get; }
    public AsyncRelayCommand EnableCommand { get; }
    public AsyncRelayCommand DisableCommand { get; }
    public AsyncRelayCommand MoveToOuCommand { get; }
    public AsyncRelayCommand WmiActionsCommand { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsLoadingNestedGroups
    {
        get => _isLoadingNestedGroups;
        private set
        {
            if (SetProperty(ref _isLoadingNestedGroups, value))
            {
                LoadNestedGroupsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Replaces the snapshot with a fresh directory read; a null result keeps the old snapshot and
    /// only changes the message. Cancellation, directory errors and other exceptions each set their
    /// own message, and only the last kind is logged.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        StatusMessage = "Loading computer details...";

        try
        {
            var result = await _activeDirectoryService.LoadComputerDetailsAsync(Computer.DistinguishedName, _domain, cancellationToken);
            if (result is null)
            {
                StatusMessage = "The selected computer could not be found. It may have moved or been deleted.";
                return;
            }

            // Assigning through the property rebuilds Fields and DirectGroups.
            Computer = result;
            StatusMessage = "Computer details loaded.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Computer detail lookup canceled.";
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected computer detail error.", ex);
            StatusMessage = "Computer details could not be loaded. Technical details were written to the log file.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Nested groups are fetched only on request. The list is cleared after the lookup returns, so
    /// a failed lookup leaves earlier results visible.
    /// </summary>
    private async Task LoadNestedGroupsAsync()
    {
        IsLoadingNestedGroups = true;
        StatusMessage = "Loading nested groups...";

        try
        {
            var groups = await _activeDirectoryService.LoadNestedGroupsAsync(Computer.DistinguishedName, _domain, CancellationToken.None);
            NestedGroups.Clear();
            foreach (var group in groups)
            {
                NestedGroups.Add(group);
            }

            // For three groups this reads "Loaded 3 nested group(s).".
            StatusMessage = $"Loaded {NestedGroups.Count} nested group(s).";
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected nested computer group lookup error.", ex);
            StatusMessage = "Nested groups could not be loaded. Technical details were written to the log file.";
        }
        finally
        {
            IsLoadingNestedGroups = false;
        }
    }

    /// <summary>
    /// The action text serves as the confirmation title and, with an ellipsis, as the working
    /// message, e.g. "Disable computer account...". Declining returns without touching the
    /// directory.
    /// </summary>
    private async Task SetEnabledAsync(bool enabled)
    {
        var action = enabled ? "Enable computer account" : "Disable computer account";
        if (!_confirmationService.Confirm(action, Computer.ComputerName, Computer.DistinguishedName))
        {
            return;
        }

        await RunActionAsync($"{action}...", () => _activeDirectoryService.SetComputerEnabledAsync(Computer.DistinguishedName, enabled, _domain, CancellationToken.None));
    }

    private async Task MoveToOuAsync()
    {
        // A null pick means the picker was dismissed, so no confirmation is shown.
        var targetOu = _ouPickerService.Pick(_domain);
        if (targetOu is null)
        {
            return;
        }

        if (!_confirmationService.Confirm("Move computer to OU", Computer.ComputerName, Computer.DistinguishedName, $"Target OU: {targetOu.DistinguishedName}"))
        {
            return;
        }

        await RunActionAsync("Moving computer...", async () =>
        {
            await _activeDirectoryService.MoveObjectAsync(Computer.DistinguishedName, targetOu.DistinguishedName, _domain, CancellationToken.None);
            // The reload looks the computer up by DN, so it must use the moved one.
            Computer.DistinguishedName = DistinguishedNameHelper.GetMovedDistinguishedName(Computer.DistinguishedName, targetOu.DistinguishedName);
        });
    }

    /// <summary>
    /// The window is shown before its data loads, so it appears at once and fills in when LoadAsync
    /// finishes.
    /// </summary>
    private async Task OpenWmiActionsAsync()
    {
        var viewModel = new ComputerWmiActionsViewModel(Computer, _computerManagementService, _clipboardService, _logger, _confirmationService);
        var window = new Views.ComputerWmiActionsWindow(viewModel);
        window.Show();
        await viewModel.LoadAsync(CancellationToken.None);
    }

    /// <summary>
    /// Shared runner for directory-changing actions: it shows the working message, runs the action,
    /// then reloads so the fields reflect the change. LoadAsync catches its own errors and clears
    /// IsLoading in its finally before this method ends, so the catches here only see failures from
    /// the action, and this finally covers the case where the action throws and LoadAsync never
    /// runs.
    /// </summary>
    private async Task RunActionAsync(string workingMessage, Func<Task> action)
    {
        IsLoading = true;
        StatusMessage = workingMessage;

        try
        {
            await action();
            StatusMessage = "Action completed. Reloading details...";
            await LoadAsync(CancellationToken.None);
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected computer action error.", ex);
            StatusMessage = "The action failed unexpectedly. Technical details were written to the log file.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds the fields in a fixed display order and copies DirectGroups from the snapshot,
    /// clearing both first so a reload does not duplicate rows. Only Managed by and Parent OU carry
    /// a kind and DN for navigation.
    /// </summary>
    private void RefreshFromComputer()
    {
        Fields.Clear();
        AddField("Computer name", Computer.ComputerName, canCopy: true);
        AddField("DNS hostname", Computer.DnsHostName, canCopy: true);
        AddField("Operating system", Computer.OperatingSystem);
        AddField("OS version", Computer.OperatingSystemVersion);
        AddField("Description", Computer.Description);
        AddField("Managed by", Computer.ManagedBy, navigationKind: DirectoryObjectKind.User, navigationDn: Computer.ManagedByDistinguishedName);
        AddField("Parent OU / Container", Computer.ParentDisplayName, navigationKind: DirectoryObjectKind.Container, navigationDn: Computer.ParentDistinguishedName);
        AddField("Last logon", AdTimestampHelper.Format(Computer.LastLogonTimestamp));
        AddField("Assigned user hint", Computer.LikelyAssignedUser);
        AddField("Status", Computer.EnabledText);
        AddField("Distinguished name", Computer.DistinguishedName, canCopy: true);
        AddField("Object GUID", Computer.ObjectGuidText);
        AddField("SID", Computer.Sid, canCopy: true);

        DirectGroups.Clear();
        foreach (var group in Computer.DirectGroups)
        {
            DirectGroups.Add(group);
        }
    }

    /// <summary>
    /// Empty or whitespace values display as "Not set" while CopyValue keeps the raw value. CanCopy
    /// is true when there is a value or the caller forces it: Description "" gives false, SID ""
    /// with canCopy true gives true with an empty CopyValue, and "PC01" is copyable either way.
    /// </summary>
    private void AddField(string label, string value, bool canCopy = false, DirectoryObjectKind navigationKind = DirectoryObjectKind.Unknown, string navigationDn = "")
    {
        var hasValue = !string.IsNullOrWhiteSpace(value);
        Fields.Add(new DetailFieldViewModel
        {
            Label = label,
            Value = hasValue ? value : "Not set",
            CopyValue = value,
            CanCopy = hasValue || canCopy,
            NavigationKind = navigationKind,
            NavigationDistinguishedName = navigationDn
        });
    }

    /// <summary>
    /// Copies any non-null field first; when the field reports IsNavigable, the status is replaced
    /// by the opening message and the related object is opened by its DN.
    /// </summary>
    private async Task OpenFieldAsync(DetailFieldViewModel? field)
    {
        if (field is null)
        {
            StatusMessage = "Select a detail to copy.";
            return;
        }

        CopyText(field.CopyValue);

        if (field.IsNavigable)
        {
            StatusMessage = $"Copied {field.Label}. Opening related object...";
            await _navigationService.OpenByDistinguishedNameAsync(field.NavigationDistinguishedName);
        }
    }

    /// <summary>
    /// Built from raw values, so an unset attribute appears as a bare label such as "Description: "
    /// rather than "Not set".
    /// </summary>
    private void CopySummary()
    {
        var text = new StringBuilder()
            .AppendLine($"Computer: {Computer.ComputerName}")
            .AppendLine($"DNS Hostname: {Computer.DnsHostName}")
            .AppendLine($"Operating System: {Computer.OperatingSystem}")
            .AppendLine($"Description: {Computer.Description}")
            .AppendLine($"Assigned User Hint: {Computer.LikelyAssignedUser}")
            .AppendLine($"Last Logon: {AdTimestampHelper.Format(Computer.LastLogonTimestamp)}")
            .AppendLine($"Distinguished Name: {Computer.DistinguishedName}")
            .AppendLine($"SID: {Computer.Sid}")
            .ToString();

        CopyText(text);
    }

    /// <summary>
    /// Copies the group's distinguished name; a null group means nothing is selected.
    /// </summary>
    private void CopyGroup(AdGroupResult? group)
    {
        if (group is null)
        {
            StatusMessage = "Select a group to copy.";
            return;
        }

        CopyText(group.DistinguishedName);
    }

    /// <summary>
    /// Every copy path ends here, so the clipboard result replaces whatever StatusMessage showed
    /// before.
    /// </summary>
    private void CopyText(string? text)
    {
        StatusMessage = _clipboardService.TrySetText(text)
            ? "Copied to clipboard."
            : "Nothing was copied.";
    }
}
