/*
 * Shows the direct children of one directory container and lets the user reload them, open a
 * selected child, or copy its distinguished name. LoadAsync asks the directory service for the
 * children of DistinguishedName in the shared services' current domain. It replaces Children only
 * after that call succeeds. Opening is handed to the navigation service, and copying goes through
 * the shared clipboard service.
 */
using System.Collections.ObjectModel;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class DirectoryContainerContentsViewModel : ViewModelBase
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly SharedServices _services;
    private readonly DirectoryNavigationService _navigationService;
    private bool _isLoading;
    private string _statusMessage = "Loading contents...";

    public ObservableCollection<DirectoryObjectInfo> Children { get; } = new();

    public DirectoryContainerContentsViewModel(
        string displayName,
        string distinguishedName,
        ActiveDirectoryService activeDirectoryService,
        SharedServices services,
        DirectoryNavigationService navigationService)
    {
        // A blank display name falls back to the leaf name taken from the distinguished name.
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? DistinguishedNameHelper.GetLeafName(distinguishedName) : displayName;
        DistinguishedName = distinguishedName;
        _activeDirectoryService = activeDirectoryService;
        _services = services;
        _navigationService = navigationService;
        // Refresh runs without a cancellation token and is disabled while a load is in progress.
        RefreshCommand = new AsyncRelayCommand(() => LoadAsync(CancellationToken.None), () => !IsLoading);
        // Both commands take the selected row as the command parameter; anything that is not a
        // DirectoryObjectInfo arrives as null.
        OpenSelectedCommand = new AsyncRelayCommand(parameter => OpenSelectedAsync(parameter as DirectoryObjectInfo));
        CopySelectedCommand = new RelayCommand(parameter => CopySelected(parameter as DirectoryObjectInfo));
    }

    public string DisplayName { get; }
    public string DistinguishedName { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand OpenSelectedCommand { get; }
    public RelayCommand CopySelectedCommand { get; }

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

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        StatusMessage = "Loading contents...";

        try
        {
            var children = await _activeDirectoryService.LoadContainerChildrenAsync(DistinguishedName, _services.Domain, cancellationToken);
            // Clearing only after the await keeps the previous list visible during loading and
            // after a failed load.
            Children.Clear();
            foreach (var child in children)
            {
                Children.Add(child);
            }

            StatusMessage = Children.Count == 0 ? "No direct child objects were found." : $"Loaded {Children.Count} direct child object(s).";
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _services.Logger.Error("Container contents load failed unexpectedly.", ex);
            StatusMessage = "Contents could not be loaded. Technical details were written to the log file.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task OpenSelectedAsync(DirectoryObjectInfo? info)
    {
        // A missing selection only sets a prompt, and the navigation service is not called.
        if (info == null)
        {
            StatusMessage = "Select an object to open.";
            return;
        }

        await _navigationService.OpenAsync(info);
    }

    private void CopySelected(DirectoryObjectInfo? info)
    {
        // The message depends only on TrySetText's result. A null selection passes a null name to
        // it.
        StatusMessage = _services.ClipboardService.TrySetText(info?.DistinguishedName)
            ? "Copied distinguished name to clipboard."
            : "Select an object to copy.";
    }
}
