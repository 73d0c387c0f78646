/*
 * Opens the matching details window for a directory object, either from a distinguished name
 * looked up in the directory or from object info already loaded. Each window gets a new view model
 * built from the shared services and this navigator, so a window can open further objects in turn.
 * Windows are shown before their view model loads. Failures during a lookup by name are reported
 * in a message box instead of being thrown.
 */
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.ViewModels;
using ADHelpdeskExplorer.Views;
using System.Threading.Tasks;
using System.Windows;

namespace ADHelpdeskExplorer.Services;

public sealed class DirectoryNavigationService
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly SharedServices _services;

    public DirectoryNavigationService(ActiveDirectoryService activeDirectoryService, SharedServices services)
    {
        _activeDirectoryService = activeDirectoryService;
        _services = services;
    }

    /// <summary>
    /// Blank names are ignored silently. The lookup uses the shared domain with no cancellation. A
    /// missing object, a directory error with a friendly message and any other exception each end
    /// in an information message box, and only the last is also logged.
    /// </summary>
    public async Task OpenByDistinguishedNameAsync(string? distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return;
        }

        try
        {
            var info = await _activeDirectoryService.LoadDirectoryObjectInfoAsync(distinguishedName, _services.Domain, System.Threading.CancellationToken.None);
            if (info is null)
            {
                ShowFriendlyMessage("That directory object could not be found. It may have moved or been deleted.");
                return;
            }

            // Because this is awaited inside the try, errors thrown while a window opens or loads
            // also reach the handlers below.
            await OpenAsync(info);
        }
        catch (AdOperationException ex)
        {
            ShowFriendlyMessage(ex.FriendlyMessage);
        }
        catch (System.Exception ex)
        {
            _services.Logger.Error("Directory navigation failed unexpectedly.", ex);
            ShowFriendlyMessage("The directory object could not be opened. Technical details were written to the log file.");
        }
    }

    /// <summary>
    /// Chooses a window by object kind; organizational units, containers and the domain all open
    /// the contents window, and any other kind shows a not-supported message. Called directly, it
    /// has no error handling of its own.
    /// </summary>
    public async Task OpenAsync(DirectoryObjectInfo info)
    {
        switch (info.ObjectKind)
        {
            case DirectoryObjectKind.User:
                await OpenUserAsync(info);
                break;
            case DirectoryObjectKind.Computer:
                await OpenComputerAsync(info);
                break;
            case DirectoryObjectKind.Group:
                await OpenGroupAsync(info);
                break;
            case DirectoryObjectKind.GroupPolicy:
                await OpenGpoAsync(info);
                break;
            case DirectoryObjectKind.OrganizationalUnit:
            case DirectoryObjectKind.Container:
            case DirectoryObjectKind.Domain:
                await OpenContainerAsync(info.DistinguishedName, info.DisplayName);
                break;
            default:
                ShowFriendlyMessage("This directory object type is not supported for details yet.");
                break;
        }
    }

    /// <summary>
    /// The window is shown first so it appears at once, then its contents load. It is owned by the
    /// main window, unlike the details windows opened below.
    /// </summary>
    public async Task OpenContainerAsync(string distinguishedName, string displayName)
    {
        var viewModel = new DirectoryContainerContentsViewModel(displayName, distinguishedName, _activeDirectoryService, _services, this);
        var window = new DirectoryContainerContentsWindow(viewModel)
        {
            Owner = Application.Current.MainWindow
        };

        window.Show();
        await viewModel.LoadAsync(System.Threading.CancellationToken.None);
    }

    private async Task OpenUserAsync(DirectoryObjectInfo info)
    {
        // The view model starts with only the display name and DN; LoadAsync runs after the window
        // is shown.
        var viewModel = new UserDetailsViewModel(
            new AdUserResult { DisplayName = info.DisplayName, DistinguishedName = info.DistinguishedName },
            _activeDirectoryService,
            _services.ClipboardService,
            _services.Logger,
            _services.Domain,
            _services.ConfirmationService,
            _services.PasswordResetDialogService,
            _services.OuPickerService,
            this);
        var window = new UserDetailsWindow(viewModel);
        window.Show();
        await viewModel.LoadAsync(System.Threading.CancellationToken.None);
    }

    private async Task OpenComputerAsync(DirectoryObjectInfo info)
    {
        // Both ComputerName and DisplayName are set from the object's display name.
        var viewModel = new ComputerDetailsViewModel(
            new AdComputerResult { ComputerName = info.DisplayName, DisplayName = info.DisplayName, DistinguishedName = info.DistinguishedName },
            _activeDirectoryService,
            _services.ClipboardService,
            _services.Logger,
            _services.Domain,
            _services.ConfirmationService,
            _services.OuPickerService,
            this,
            _services.ComputerManagementService);
        var window = new ComputerDetailsWindow(viewModel);
        window.Show();
        await viewModel.LoadAsync(System.Threading.CancellationToken.None);
    }

    private async Task OpenGroupAsync(DirectoryObjectInfo info)
    {
        var viewModel = new GroupDetailsViewModel(
            new AdGroupResult { Name = info.DisplayName, DistinguishedName = info.DistinguishedName },
            _activeDirectoryService,
            _services.ClipboardService,
            _services.Logger,
            _services.Domain,
            _services.ConfirmationService,
            _services.OuPickerService,
            _services.DirectoryObjectPickerService,
            this);
        var window = new GroupDetailsWindow(viewModel);
        window.Show();
        await viewModel.LoadAsync(System.Threading.CancellationToken.None);
    }

    private async Task OpenGpoAsync(DirectoryObjectInfo info)
    {
        var viewModel = new GpoDetailsViewModel(
            new AdGpoResult { DisplayName = info.DisplayName, DistinguishedName = info.DistinguishedName },
            _activeDirectoryService,
            _services.ClipboardService,
            _services.Logger,
            _services.Domain,
            _services.GpmcLauncherService,
            this);
        var window = new GpoDetailsWindow(viewModel);
        window.Show();
        await viewModel.LoadAsync(System.Threading.CancellationToken.None);
    }

    /// <summary>
    /// Every not-found and error case in this class ends here, so those cases reach the user as a
    /// message box and not as an exception.
    /// </summary>
    private static void ShowFriendlyMessage(string message)
    {
        MessageBox.Show(Application.Current.MainWindow, message, "AD Helpdesk Explorer", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
