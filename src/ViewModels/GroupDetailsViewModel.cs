/*
 * Backs the group details window. It holds one AdGroupResult and projects it into observable
 * collections of detail fields, direct groups and members, and it exposes commands to copy values,
 * open related objects, change membership and move the group. LoadAsync fetches fresh details by
 * distinguished name and assigns Group, whose setter rebuilds the collections through
 * RefreshFromGroup. Add, remove and move each pick a target, ask for confirmation, and then run
 * through RunActionAsync, which reloads the group after the change succeeds. Nested groups load
 * only on demand into NestedGroups, which RefreshFromGroup does not rebuild. StatusMessage reports
 * every outcome, including failures.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class GroupDetailsViewModel : ViewModelBase
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly ClipboardService _clipboardService;
    private readonly LoggingService _logger;
    private readonly DomainConnectionInfo _domain;
    private readonly ConfirmationService _confirmationService;
    private readonly OuPickerService _ouPickerService;
    private readonly DirectoryObjectPickerService _directoryObjectPickerService;
    private readonly DirectoryNavigationService _navigationService;

    private AdGroupResult _group;
    private bool _isLoading;
    private bool _isLoadingNestedGroups;
    private string _statusMessage = "Loading group details...";

    public GroupDetailsViewModel(
        AdGroupResult group,
        ActiveDirectoryService activeDirectoryService,
        ClipboardService clipboardService,
        LoggingService logger,
        DomainConnectionInfo domain,
        ConfirmationService confirmationService,
        OuPickerService ouPickerService,
        DirectoryObjectPickerService directoryObjectPickerService,
        DirectoryNavigationService navigationService)
    {
        _group = group;
        _activeDirectoryService = activeDirectoryService;
        _clipboardService = clipboardService;
        _logger = logger;
        _domain = domain;
        _confirmationService = confirmationService;
        _ouPickerService = ouPickerService;
        _directoryObjectPickerService = directoryObjectPickerService;
        _navigationService = navigationService;
        // Refresh is disabled while IsLoading is true, and the IsLoading setter raises
        // CanExecuteChanged so the button enables again. CancellationToken.None means a manual
        // refresh cannot be cancelled.
        RefreshCommand = new AsyncRelayCommand(() => LoadAsync(CancellationToken.None), () => !IsLoading);
        CopySummaryCommand = new RelayCommand(CopySummary);
        // Command parameters are cast with as, so a missing or wrong-typed parameter reaches the
        // target method as null, and each method handles null on its own terms.
        CopyFieldCommand = new RelayCommand(parameter => CopyText(parameter as string));
        OpenFieldCommand = new AsyncRelayCommand(parameter => OpenFieldAsync(parameter as DetailFieldViewModel));
        CopyGroupCommand = new RelayCommand(parameter => CopyGroup(parameter as AdGroupResult));
        CopyMemberCommand = new RelayCommand(parameter => CopyMember(parameter as DirectoryMemberResult));
        OpenMemberCommand = new AsyncRelayCommand(parameter => OpenMemberAsync(parameter as DirectoryMemberResult));
        // This command is guarded by its own flag rather than IsLoading, so nested groups can load
        // while a main load or action is running.
        LoadNestedGroupsCommand = new AsyncRelayCommand(LoadNestedGroupsAsync, () => !IsLoadingNestedGroups);
        // Add and move have no can-execute guard, so they stay available while a load is in
        // progress.
        AddMemberCommand = new AsyncRelayCommand(AddMemberAsync);
        RemoveMemberCommand = new AsyncRelayCommand(parameter => RemoveMemberAsync(parameter as DirectoryMemberResult));
        MoveToOuCommand = new AsyncRelayCommand(MoveToOuAsync);
        // Fills the collections from the group passed in, so the window has data before LoadAsync
        // completes. The field was set directly above, so the Group setter does not run here.
        RefreshFromGroup();
    }

    public ObservableCollection<DetailFieldViewModel> Fields { get; } = [];

    public ObservableCollection<AdGroupResult> DirectGroups { get; } = [];

    public ObservableCollection<AdGroupResult> NestedGroups { get; } = [];

    public ObservableCollection<DirectoryMemberResult> Members { get; } = [];

    public AdGroupResult Group
    {
        get => _group;
        private set
        {
            // Only when SetProperty reports a change are HeaderText and the collections refreshed;
            // HeaderText is computed from Group, so it must be announced again.
            if (SetProperty(ref _group, value))
            {
                OnPropertyChanged(nameof(HeaderText));
                RefreshFromGroup();
            }
        }
    }

    public string HeaderText => Group.DisplayName;

    public AsyncRelayCommand RefreshCommand { get; }

    public RelayCommand CopySummaryCommand { get; }

    public RelayCommand CopyFieldCommand { get; }

    public AsyncRelayCommand OpenFieldCommand { get; }

    public RelayCommand CopyGroupCommand { get; }

    public RelayCommand CopyMemberCommand { get; }

    public AsyncRelayCommand OpenMemberCommand { get; }

    public AsyncRelayCommand LoadNestedGroupsCommand { get; }

    public AsyncRelayCommand AddMemberCommand { get; }

    public AsyncRelayCommand RemoveMemberCommand { get; }

    public AsyncRelayCommand MoveToOuCommand { get; }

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
    /// When the lookup returns null, Group and every collection keep their previous contents and
    /// only the status text changes. AdOperationException supplies a user-facing message; any other
    /// exception is logged and replaced with a generic one.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        StatusMessage = "Loading group details...";
        try
        {
            var loaded = await _activeDirectoryService.LoadGroupDetailsAsync(Group.DistinguishedName, _domain, cancellationToken);
            if (loaded is null)
            {
                StatusMessage = "The selected group could not be found. It may have moved or been deleted.";
                return;
            }

            Group = loaded;
            StatusMessage = "Group details loaded.";
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected group detail error.", ex);
            StatusMessage = "Group details could not be loaded. Technical details were written to the log file.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The returned list fully replaces NestedGroups. Only AdOperationException is caught here, so
    /// any other exception leaves this method, although the finally block still clears the loading
    /// flag.
    /// </summary>
    private async Task LoadNestedGroupsAsync()
    {
        IsLoadingNestedGroups = true;
        StatusMessage = "Loading nested groups...";
        try
        {
            var groups = await _activeDirectoryService.LoadNestedGroupsAsync(Group.DistinguishedName, _domain, CancellationToken.None);
            NestedGroups.Clear();
            foreach (var nestedGroup in groups)
            {
                NestedGroups.Add(nestedGroup);
            }

            StatusMessage = $"Loaded {NestedGroups.Count} nested group(s).";
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        finally
        {
            IsLoadingNestedGroups = false;
        }
    }

    private async Task AddMemberAsync()
    {
        // A null result means no object was picked, and the method returns without a status
        // change.
        var member = _directoryObjectPickerService.Pick(_domain);
        if (member is null)
        {
            return;
        }

        // Declining the confirmation aborts without touching the directory or the status text.
        if (!_confirmationService.Confirm("Add group member", Group.DisplayName, Group.DistinguishedName, $"Member: {member.DisplayName}\nMember DN: {member.DistinguishedName}"))
        {
            return;
        }

        await RunActionAsync("Adding member...", () => _activeDirectoryService.AddGroupMemberAsync(Group.DistinguishedName, member.DistinguishedName, _domain, CancellationToken.None));
    }

    private async Task RemoveMemberAsync(DirectoryMemberResult? member)
    {
        // The member comes from the command parameter, so a null parameter produces a prompt
        // instead of an action.
        if (member is null)
        {
            StatusMessage = "Select a member to remove.";
            return;
        }

        if (!_confirmationService.Confirm("Remove group member", Group.DisplayName, Group.DistinguishedName, $"Member: {member.DisplayName}\nMember DN: {member.DistinguishedName}"))
        {
            return;
        }

        // The lambda captures member and reads Group only when RunActionAsync invokes it.
        await RunActionAsync("Removing member...", () => _activeDirectoryService.RemoveGroupMemberAsync(Group.DistinguishedName, member.DistinguishedName, _domain, CancellationToken.None));
    }

    private async Task MoveToOuAsync()
    {
        // This moves the group object itself, not one of its members.
        var targetOu = _ouPickerService.Pick(_domain);
        if (targetOu is null)
        {
            return;
        }

        if (!_confirmationService.Confirm("Move group to OU", Group.DisplayName, Group.DistinguishedName, $"Target OU: {targetOu.DistinguishedName}"))
        {
            return;
        }

        await RunActionAsync("Moving group...", async () =>
        {
            await _activeDirectoryService.MoveObjectAsync(Group.DistinguishedName, targetOu.DistinguishedName, _domain, CancellationToken.None);
            // The reload looks the group up by DN, so it must use the moved one.
            Group.DistinguishedName = DistinguishedNameHelper.GetMovedDistinguishedName(Group.DistinguishedName, targetOu.DistinguishedName);
        });
    }

    /// <summary>
    /// Sets IsLoading, runs the change, and then reloads through LoadAsync. LoadAsync catches its
    /// own errors and sets IsLoading to false in its own finally, so the catches here see only
    /// failures from the action, and the working message is replaced by LoadAsync's status text.
    /// </summary>
    private async Task RunActionAsync(string workingMessage, Func<Task> action)
    {
        IsLoading = true;
        StatusMessage = workingMessage;
        try
        {
            await action();
            // The reload makes Fields and Members reflect the change that was just made.
            await LoadAsync(CancellationToken.None);
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected group action error.", ex);
            StatusMessage = "The action failed unexpectedly. Technical details were written to the log file.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds Fields, DirectGroups and Members in a fixed display order from the current Group.
    /// Each collection is cleared first, so repeated calls never duplicate entries.
    /// </summary>
    private void RefreshFromGroup()
    {
        Fields.Clear();
        AddField("Name", Group.Name);
        // canCopy keeps sAMAccountName, distinguished name and SID copyable even when their value
        // is blank.
        AddField("sAMAccountName", Group.SamAccountName, canCopy: true);
        AddField("Category", Group.Category);
        AddField("Scope", Group.Scope);
        AddField("Description", Group.Description);
        // Only these two fields carry a kind and a distinguished name, which OpenFieldAsync uses
        // to navigate to the related object.
        AddField("Managed by", Group.ManagedBy, navigationKind: DirectoryObjectKind.User, navigationDn: Group.ManagedByDistinguishedName);
        AddField("Parent OU / Container", Group.ParentDisplayName, navigationKind: DirectoryObjectKind.Container, navigationDn: Group.ParentDistinguishedName);
        AddField("Distinguished name", Group.DistinguishedName, canCopy: true);
        AddField("Object GUID", Group.ObjectGuidText);
        AddField("SID", Group.Sid, canCopy: true);

        DirectGroups.Clear();
        foreach (var groupMembership in Group.DirectGroups)
        {
            DirectGroups.Add(groupMembership);
        }

        Members.Clear();
        foreach (var member in Group.Members)
        {
            Members.Add(member);
        }
    }

    private void AddField(
        string label,
        string value,
        bool canCopy = false,
        DirectoryObjectKind navigationKind = DirectoryObjectKind.Unknown,
        string navigationDn = "")
    {
        // Whitespace counts as empty. For example, a Description of "  " is shown as "Not set"
        // while CopyValue keeps the raw "  ", and CanCopy is false unless canCopy was passed.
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
    /// Always copies the field's CopyValue first and navigates only when the field is navigable, so
    /// opening a field also puts its value on the clipboard.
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
            // This message replaces the one CopyText has just set.
            StatusMessage = $"Copied {field.Label}. Opening related object...";
            await _navigationService.OpenByDistinguishedNameAsync(field.NavigationDistinguishedName);
        }
    }

    private async Task OpenMemberAsync(DirectoryMemberResult? member)
    {
        if (member is null)
        {
            StatusMessage = "Select a member to open.";
            return;
        }

        // The member's distinguished name is copied before navigation starts, so it stays on the
        // clipboard whatever the navigation does.
        CopyText(member.DistinguishedName);
        await _navigationService.OpenByDistinguishedNameAsync(member.DistinguishedName);
    }

    private void CopySummary()
    {
        // Empty properties still produce their label line, for example "Description: " with
        // nothing after it.
        var builder = new StringBuilder();
        builder.AppendLine($"Group: {Group.DisplayName}");
        builder.AppendLine($"Category: {Group.Category}");
        builder.AppendLine($"Scope: {Group.Scope}");
        builder.AppendLine($"Description: {Group.Description}");
        builder.AppendLine($"Distinguished Name: {Group.DistinguishedName}");
        builder.AppendLine($"SID: {Group.Sid}");
        CopyText(builder.ToString());
    }

    private void CopyGroup(AdGroupResult? group)
    {
        CopyText(group?.DistinguishedName);
    }

    private void CopyMember(DirectoryMemberResult? member)
    {
        CopyText(member?.DistinguishedName);
    }

    private void CopyText(string? text)
    {
        // Whether text counts as copied is decided by ClipboardService.TrySetText; this method
        // only turns that result into status text.
        StatusMessage = _clipboardService.TrySetText(text)
            ? "Copied to clipboard."
            : "Nothing was copied.";
    }
}
