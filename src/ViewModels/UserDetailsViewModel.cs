/*
 * Holds one directory user's details for a details window and runs the account actions on that
 * user. The user record is turned into labelled fields, a direct group list and a decoded photo,
 * and whenever a reloaded record replaces User, the setter rebuilds all three. Each action first
 * asks for confirmation, and for some a dialog or OU picker input, then goes through
 * RunActionAsync, which calls the directory service and then reloads through LoadAsync. IsLoading
 * and StatusMessage are shared by loads and actions. Nested groups are fetched only on request
 * into their own collection, which a reload does not clear.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;
using ADHelpdeskExplorer.Views;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class UserDetailsViewModel : ViewModelBase
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly ClipboardService _clipboardService;
    private readonly LoggingService _logger;
    private readonly DomainConnectionInfo _domain;
    private readonly ConfirmationService _confirmationService;
    private readonly PasswordResetDialogService _passwordResetDialogService;
    private readonly OuPickerService _ouPickerService;
    private readonly DirectoryNavigationService _navigationService;
    /// <summary>
    /// Current user record. After construction it is replaced only through the User setter, so the
    /// derived collections stay in step with it.
    /// </summary>
    private AdUserResult _user;
    private bool _isLoading;
    private bool _isLoadingNestedGroups;
    private ImageSource? _photoSource;
    private string _statusMessage = "Loading user details...";

    public UserDetailsViewModel(
        AdUserResult user,
        ActiveDirectoryService activeDirectoryService,
        ClipboardService clipboardService,
        LoggingService logger,
        DomainConnectionInfo domain,
        ConfirmationService confirmationService,
        PasswordResetDialogService passwordResetDialogService,
        OuPickerService ouPickerService,
        DirectoryNavigationService navigationService)
    {
        _user = user;
        _activeDirectoryService = activeDirectoryService;
        _clipboardService = clipboardService;
        _logger = logger;
        _domain = domain;
        _confirmationService = confirmationService;
        _passwordResetDialogService = passwordResetDialogService;
        _ouPickerService = ouPickerService;
        _navigationService = navigationService;

        // The refresh passes CancellationToken.None, so a refresh started here cannot be canceled.
        // Its CanExecute reads IsLoading, whose setter raises CanExecuteChanged.
        RefreshCommand = new AsyncRelayCommand(() => LoadAsync(CancellationToken.None), () => !IsLoading);
        LoadNestedGroupsCommand = new AsyncRelayCommand(LoadNestedGroupsAsync, () => !IsLoadingNestedGroups);
        CopySummaryCommand = new RelayCommand(CopySummary);
        // Command parameters are cast with as, so a parameter of the wrong type reaches the
        // handler as null.
        CopyFieldCommand = new RelayCommand(parameter => CopyText(parameter as string));
        OpenFieldCommand = new AsyncRelayCommand(parameter => OpenFieldAsync(parameter as DetailFieldViewModel));
        CopyGroupCommand = new RelayCommand(parameter => CopyGroup(parameter as AdGroupResult));
        UnlockCommand = new AsyncRelayCommand(UnlockAsync);
        ResetPasswordCommand = new AsyncRelayCommand(ResetPasswordAsync);
        ForcePasswordChangeCommand = new AsyncRelayCommand(ForcePasswordChangeAsync);
        EnableCommand = new AsyncRelayCommand(() => SetEnabledAsync(true));
        DisableCommand = new AsyncRelayCommand(() => SetEnabledAsync(false));
        MoveToOuCommand = new AsyncRelayCommand(MoveToOuAsync);

        // Fills the collections from the record passed in, so the window shows search-result data
        // before LoadAsync returns. This is called directly because the field was assigned without
        // going through the setter.
        RefreshFromUser();
    }

    public ObservableCollection<DetailFieldViewModel> Fields { get; } = new();

    public ObservableCollection<AdGroupResult> DirectGroups { get; } = new();

    public ObservableCollection<AdGroupResult> NestedGroups { get; } = new();

    public AdUserResult User
    {
        get => _user;
        private set
        {
            // Rebuilding happens only when SetProperty reports a change under default equality; a
            // value that compares equal to the old one rebuilds nothing.
            if (SetProperty(ref _user, value))
            {
                OnPropertyChanged(nameof(HeaderText));
                RefreshFromUser();
            }
        }
    }

    /// <summary>
    /// Falls back to Username when DisplayName is null, empty or whitespace.
    /// </summary>
    public string HeaderText => string.IsNullOrWhiteSpace(User.DisplayName) ? User.Username : User.DisplayName;

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand LoadNestedGroupsCommand { get; }

    public RelayCommand CopySummaryCommand { get; }

    public RelayCommand CopyFieldCommand { get; }

    public AsyncRelayCommand OpenFieldCommand { get; }

    public RelayCommand CopyGroupCommand { get; }

    public AsyncRelayCommand UnlockCommand { get; }

    public AsyncRelayCommand ResetPasswordCommand { get; }

    public AsyncRelayCommand ForcePasswordChangeCommand { get; }

    public AsyncRelayCommand EnableCommand { get; }

    public AsyncRelayCommand DisableCommand { get; }

    public AsyncRelayCommand MoveToOuCommand { get; }

    public ImageSource? PhotoSource
    {
        get => _photoSource;
        private set => SetProperty(ref _photoSource, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // Raised only on a real change, so the refresh button enables and disables with
            // loading.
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
    /// Called by the tab after the window opens, by the refresh command and by RunActionAsync after
    /// every action. ConfigureAwait(true) resumes on the UI thread, which is needed because setting
    /// User rebuilds bound ObservableCollections.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        StatusMessage = "Loading user details...";

        try
        {
            var refreshedUser = await _activeDirectoryService.LoadUserDetailsAsync(User.DistinguishedName, _domain, cancellationToken).ConfigureAwait(true);
            if (refreshedUser is null)
            {
                // The previous record stays on screen; only the status changes.
                StatusMessage = "The selected user could not be found. It may have moved or been deleted.";
                return;
            }

            User = refreshedUser;
            StatusMessage = "User details loaded.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "User detail lookup canceled.";
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected user detail error.", ex);
            StatusMessage = "User details could not be loaded. Technical details were written to the log file.";
        }
        finally
        {
            // Runs on every path, including the early return for a missing user.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs only when requested, because the nested lookup is a separate query from the user
    /// details.
    /// </summary>
    private async Task LoadNestedGroupsAsync()
    {
        IsLoadingNestedGroups = true;
        StatusMessage = "Loading nested groups...";

        try
        {
            var groups = await _activeDirectoryService
                .LoadNestedGroupsAsync(User.DistinguishedName, _domain, CancellationToken.None)
                .ConfigureAwait(true);

            // Cleared only after the query succeeds, so a failed lookup keeps the earlier list,
            // and a repeated load replaces the list instead of appending to it.
            NestedGroups.Clear();
            foreach (var group in groups)
            {
                NestedGroups.Add(group);
            }

            // For example, three returned groups give "Loaded 3 nested group(s).".
            StatusMessage = $"Loaded {NestedGroups.Count} nested group(s).";
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected nested group lookup error.", ex);
            StatusMessage = "Nested groups could not be loaded. Technical details were written to the log file.";
        }
        finally
        {
            IsLoadingNestedGroups = false;
        }
    }

    private async Task UnlockAsync()
    {
        // A declined confirmation returns before anything is changed in the directory.
        if (!_confirmationService.Confirm("Unlock user account", User.DisplayName, User.DistinguishedName))
        {
            return;
        }

        await RunActionAsync(
            "Unlocking user...",
            () => _activeDirectoryService.UnlockUserAsync(User.DistinguishedName, _domain, CancellationToken.None));
    }

    private async Task ResetPasswordAsync()
    {
        // Null means the operator canceled the dialog.
        var request = _passwordResetDialogService.Show(User.DisplayName);
        if (request is null)
        {
            return;
        }

        // Text shown in the confirmation so the operator sees the logon effect before agreeing.
        var impact = request.ForceChangeAtNextLogon
            ? "User must change password at next logon."
            : "User will not be forced to change password at next logon.";
        if (!_confirmationService.Confirm("Reset user password", User.DisplayName, User.DistinguishedName, impact))
        {
            return;
        }

        // Set only when the directory call returns, because RunActionAsync shows a failure in the
        // status instead of throwing it.
        var passwordSet = false;
        await RunActionAsync(
            "Resetting password...",
            async () =>
            {
                await _activeDirectoryService.ResetUserPasswordAsync(
                    User.DistinguishedName,
                    request.TemporaryPassword,
                    request.ForceChangeAtNextLogon,
                    _domain,
                    CancellationToken.None).ConfigureAwait(true);
                passwordSet = true;
            });

        // Only a generated password that was set is shown back, so the operator can read or copy
        // it; a password the operator typed is not shown again.
        if (request.WasGenerated && passwordSet)
        {
            var window = new TemporaryPasswordWindow(User.DisplayName, request.TemporaryPassword, _clipboardService);
            window.ShowDialog();
        }
    }

    private async Task ForcePasswordChangeAsync()
    {
        if (!_confirmationService.Confirm("Force password change at next logon", User.DisplayName, User.DistinguishedName))
        {
            return;
        }

        await RunActionAsync(
            "Updating password policy...",
            () => _activeDirectoryService.ForcePasswordChangeAsync(User.DistinguishedName, _domain, CancellationToken.None));
    }

    private async Task SetEnabledAsync(bool enabled)
    {
        // The same text serves as the confirmation title and, with "..." added, as the working
        // message, for example "Disable user account...".
        var action = enabled ? "Enable user account" : "Disable user account";
        if (!_confirmationService.Confirm(action, User.DisplayName, User.DistinguishedName))
        {
            return;
        }

        await RunActionAsync(
            $"{action}...",
            () => _activeDirectoryService.SetUserEnabledAsync(User.DistinguishedName, enabled, _domain, CancellationToken.None));
    }

    private async Task MoveToOuAsync()
    {
        // Null means the picker was canceled.
        var targetOu = _ouPickerService.Pick(_domain);
        if (targetOu is null)
        {
            return;
        }

        // For example, a chosen OU with DN "OU=Staff,DC=example,DC=com" gives "Target OU:
        // OU=Staff,DC=example,DC=com".
        var impact = "Target OU: " + targetOu.DistinguishedName;
        if (!_confirmationService.Confirm("Move user to OU", User.DisplayName, User.DistinguishedName, impact))
        {
            return;
        }

        await RunActionAsync(
            "Moving user...",
            async () =>
            {
                await _activeDirectoryService.MoveObjectAsync(User.DistinguishedName, targetOu.DistinguishedName, _domain, CancellationToken.None).ConfigureAwait(true);
                // The reload looks the user up by DN, so it must use the moved one.
                User.DistinguishedName = DistinguishedNameHelper.GetMovedDistinguishedName(User.DistinguishedName, targetOu.DistinguishedName);
            });
    }

    /// <summary>
    /// Shared wrapper for every account action. It runs the directory call, then reloads the user
    /// so the fields show the new state. AdOperationException carries a message meant for the
    /// operator; any other exception is logged and replaced with a generic status.
    /// </summary>
    private async Task RunActionAsync(string workingMessage, Func<Task> action)
    {
        // IsLoading stays true across the action and the reload. LoadAsync setting it to true
        // again causes no change notification.
        IsLoading = true;
        StatusMessage = workingMessage;

        try
        {
            await action().ConfigureAwait(true);
            // Shown only briefly, because LoadAsync replaces it with its own status.
            StatusMessage = "Action completed. Reloading details...";
            // LoadAsync catches its own errors, so an exception reaching the handlers below comes
            // from the action itself.
            await LoadAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected user action error.", ex);
            StatusMessage = "The action failed unexpectedly. Technical details were written to the log file.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds every field from scratch. The order of the AddField calls is the order shown in the
    /// window.
    /// </summary>
    private void RefreshFromUser()
    {
        Fields.Clear();
        AddField("Display name", User.DisplayName);
        AddField("Username", User.Username, canCopy: true);
        AddField("UPN", User.UserPrincipalName, canCopy: true);
        AddField("Email", User.Email, canCopy: true);
        AddField("Title", User.Title);
        AddField("Department", User.Department);
        AddField("Company", User.Company);
        AddField("Office", User.Office);
        AddField("Employee ID", User.EmployeeId);
        AddField("Employee number", User.EmployeeNumber);
        AddField("Phone", User.Phone);
        AddField("Mobile", User.Mobile);
        // Manager and parent carry an object kind and DN so OpenFieldAsync can navigate to them;
        // other fields keep Unknown and an empty DN.
        AddField("Manager", User.Manager, navigationKind: DirectoryObjectKind.User, navigationDn: User.ManagerDistinguishedName);
        AddField("Parent OU / Container", User.ParentDisplayName, navigationKind: DirectoryObjectKind.Container, navigationDn: User.ParentDistinguishedName);
        AddField("Status", User.EnabledText);
        AddField("Locked out", User.LockedOutText);
        AddField("Password last set", AdTimestampHelper.Format(User.PasswordLastSet));
        AddField("Last logon", AdTimestampHelper.Format(User.LastLogonTimestamp));
        // Shows "Not loaded" when the record has no evidence object.
        AddField("Last logon DC evidence", FormatLastLogonEvidence(User.LastLogonEvidence));
        AddField("Account expiration", AdTimestampHelper.Format(User.AccountExpiration));
        AddField("Distinguished name", User.DistinguishedName, canCopy: true);
        AddField("Object GUID", User.ObjectGuidText);
        AddField("SID", User.Sid, canCopy: true);

        DirectGroups.Clear();
        foreach (var group in User.DirectGroups)
        {
            DirectGroups.Add(group);
        }

        PhotoSource = CreatePhotoSource(User.ThumbnailPhoto);
    }

    /// <summary>
    /// A blank value is displayed as "Not set", but CopyValue keeps the raw value. CanCopy is true
    /// when there is a value or canCopy forces it. For example, an empty Email gives Value "Not
    /// set", CopyValue "" and CanCopy true, while an empty Title gives CanCopy false.
    /// </summary>
    private void AddField(
        string label,
        string? value,
        bool canCopy = false,
        DirectoryObjectKind navigationKind = DirectoryObjectKind.Unknown,
        string? navigationDn = "")
    {
        var hasValue = !string.IsNullOrWhiteSpace(value);
        Fields.Add(new DetailFieldViewModel
        {
            Label = label,
            Value = hasValue ? value! : "Not set",
            CopyValue = value,
            CanCopy = hasValue || canCopy,
            NavigationKind = navigationKind,
            NavigationDistinguishedName = navigationDn
        });
    }

    /// <summary>
    /// Copies the field's raw value first; a navigable field then also opens the related object.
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
            // Replaces the status set by CopyText.
            StatusMessage = "Copied " + field.Label + ". Opening related object...";
            // The null-forgiving operator assumes a navigable field carries a DN.
            await _navigationService.OpenByDistinguishedNameAsync(field.NavigationDistinguishedName!).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Copies a fixed subset of the fields. A null value interpolates as an empty string, so the
    /// label is followed by nothing rather than "Not set".
    /// </summary>
    private void CopySummary()
    {
        var text = new StringBuilder();
        text.AppendLine($"User: {User.DisplayName}");
        text.AppendLine($"Username: {User.Username}");
        text.AppendLine($"UPN: {User.UserPrincipalName}");
        text.AppendLine($"Email: {User.Email}");
        text.AppendLine($"Title: {User.Title}");
        text.AppendLine($"Department: {User.Department}");
        text.AppendLine($"Enabled: {User.EnabledText}");
        text.AppendLine($"Locked out: {User.LockedOutText}");
        text.AppendLine($"Last logon: {AdTimestampHelper.Format(User.LastLogonTimestamp)}");
        text.AppendLine($"Distinguished Name: {User.DistinguishedName}");
        text.AppendLine($"SID: {User.Sid}");

        CopyText(text.ToString());
    }

    /// <summary>
    /// For example, evidence with a blank DomainController gives "&lt;formatted time&gt; on No
    /// domain controller reported lastLogon. &lt;note&gt;".
    /// </summary>
    private static string FormatLastLogonEvidence(LastLogonEvidence? evidence)
    {
        if (evidence is null)
        {
            return "Not loaded";
        }

        var time = AdTimestampHelper.Format(evidence.LastLogon);
        var server = string.IsNullOrWhiteSpace(evidence.DomainController) ? "No domain controller reported lastLogon" : evidence.DomainController;
        return $"{time} on {server}. {evidence.Note}";
    }

    private void CopyGroup(AdGroupResult? group)
    {
        if (group is null)
        {
            StatusMessage = "Select a group to copy.";
            return;
        }

        // Copies the group's DN, not its display name.
        CopyText(group.DistinguishedName);
    }

    private void CopyText(string? text)
    {
        // The status reflects whether TrySetText reported success.
        StatusMessage = _clipboardService.TrySetText(text) ? "Copied to clipboard." : "Nothing was copied.";
    }

    /// <summary>
    /// Null or empty bytes mean no photo. OnLoad caching reads the whole stream during EndInit,
    /// which lets the stream be disposed when the using scope ends. Freeze makes the bitmap
    /// immutable and usable from any thread. A decode failure is logged and returns null, so the
    /// window shows no photo instead of failing.
    /// </summary>
    private ImageSource? CreatePhotoSource(byte[]? photoBytes)
    {
        if (photoBytes is null || photoBytes.Length == 0)
        {
            return null;
        }

        try
        {
            using var stream = new MemoryStream(photoBytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            _logger.Error("thumbnailPhoto could not be decoded.", ex);
            return null;
        }
    }
}
