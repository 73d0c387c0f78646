/*
 * The OU tab: loads the domain's tree of OUs and containers when the tab is first shown for a
 * domain, reloads it on refresh, and opens a container's contents window for a chosen node. Status
 * changes are also pushed to the shell through a callback.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class OuTabViewModel : ViewModelBase, IDashboardTabViewModel
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly LoggingService _logger;
    /// <summary>
    /// Read again on every access through Domain, so each check and each load uses the shell's
    /// current domain rather than the one in effect at construction.
    /// </summary>
    private readonly Func<DomainConnectionInfo> _getDomain;
    private readonly Action<string> _setShellStatus;
    private readonly Func<SharedServices> _services;
    private bool _isLoading;
    /// <summary>
    /// Set only after a successful load, so a failed load leaves it false and the next
    /// EnsureLoadedAsync call tries again.
    /// </summary>
    private bool _hasLoaded;
    private string _statusMessage = "Ready.";
    /// <summary>
    /// LdapRootPath and DomainController of the domain whose tree is shown, as in
    /// DashboardTabViewModel.
    /// </summary>
    private string _loadedDomainKey = string.Empty;

    public OuTabViewModel(
        ActiveDirectoryService activeDirectoryService,
        LoggingService logger,
        Func<DomainConnectionInfo> getDomain,
        Action<string> setShellStatus,
        Func<SharedServices> services)
    {
        _activeDirectoryService = activeDirectoryService;
        _logger = logger;
        _getDomain = getDomain;
        _setShellStatus = setShellStatus;
        _services = services;
        // Refresh is disabled while a load runs, and the IsLoading setter re-queries this
        // condition whenever the flag changes.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsLoading);
        // There is no can-execute check here, so a null parameter or one that is not a node
        // reaches OpenContainerAsync, which reports it in the status text.
        OpenContainerCommand = new AsyncRelayCommand(parameter => OpenContainerAsync(parameter as DirectoryContainerNode));
    }

    public string Title => "OUs";
    public string IconText => "OU";
    public ObservableCollection<DirectoryContainerNode> Nodes { get; } = new();
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand OpenContainerCommand { get; }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            // The shell callback runs only when SetProperty reports a change, so setting the same
            // message twice pushes it once.
            if (SetProperty(ref _statusMessage, value))
            {
                _setShellStatus(value);
            }
        }
    }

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

    private DomainConnectionInfo Domain => _getDomain();
    /// <summary>
    /// For a root path R and a controller D the key is "R|D". The key is compared ignoring case, so
    /// the same domain reached through a controller name in different casing still counts as
    /// loaded.
    /// </summary>
    private string DomainKey => Domain.LdapRootPath + "|" + Domain.DomainController;

    public async Task EnsureLoadedAsync()
    {
        // A connected domain whose key differs from the loaded one falls through this guard, and
        // its tree replaces the current one.
        if (!Domain.IsConnected || IsLoading || (_hasLoaded && string.Equals(_loadedDomainKey, DomainKey, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Loading OU tree...";
        // Taken before the load, so a domain switched while it runs does not claim this tree.
        var domainKey = DomainKey;
        try
        {
            var nodes = await _activeDirectoryService.LoadDirectoryContainerTreeAsync(Domain, CancellationToken.None);
            // The old nodes are cleared only after the service returns, so a failed load keeps the
            // previous tree on screen.
            Nodes.Clear();
            foreach (var node in nodes)
            {
                Nodes.Add(node);
            }

            _hasLoaded = true;
            _loadedDomainKey = domainKey;
            StatusMessage = $"Loaded {CountNodes(Nodes)} container(s).";
        }
        catch (AdOperationException ex)
        {
            // Expected directory errors show their friendly message without logging; every other
            // exception is logged below.
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("OU tree load failed unexpectedly.", ex);
            StatusMessage = "The OU tree load failed unexpectedly. Technical details were written to the log file.";
        }
        finally
        {
            // Cleared in finally so that Refresh can run again even after a failed load.
            IsLoading = false;
        }
    }

    public void ResetAutoLoadState()
    {
        _hasLoaded = false;
        _loadedDomainKey = string.Empty;
    }

    private async Task RefreshAsync()
    {
        // Clearing the state first makes the guard in EnsureLoadedAsync load again, even for the
        // domain already shown.
        ResetAutoLoadState();
        await EnsureLoadedAsync();
    }

    private async Task OpenContainerAsync(DirectoryContainerNode? node)
    {
        if (node == null)
        {
            StatusMessage = "Select a container to open.";
            return;
        }

        // A navigation service is built for each call, using whatever shared services _services
        // returns at that moment.
        await new DirectoryNavigationService(_activeDirectoryService, _services()).OpenContainerAsync(node.DistinguishedName, node.DisplayName);
    }

    /// <summary>
    /// Counts every node in the tree, children included.
    /// </summary>
    private static int CountNodes(IEnumerable<DirectoryContainerNode> nodes) => nodes.Sum(node => 1 + CountNodes(node.Children));
}
