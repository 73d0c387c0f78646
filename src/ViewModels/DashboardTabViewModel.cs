/*
 * Base view model for a dashboard tab that lists directory results of one item type. Subclasses
 * supply the search, the initial load, the result metrics and the export, and this class runs
 * them. Search and initial load share one cancellation source and the IsSearching flag. Each of
 * them clears Results before filling it, then rebuilds Metrics and the export command's state.
 * Domain-wide counts are refreshed separately into DomainMetrics, and every status change is also
 * pushed to the shell through a callback.
 */
using System.Collections.ObjectModel;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;

namespace ADHelpdeskExplorer.ViewModels;

public abstract class DashboardTabViewModel<T> : ViewModelBase, IDashboardTabViewModel
{
    /// <summary>
    /// Called on every access to Domain, so each operation reads the currently connected domain
    /// rather than the one present at construction.
    /// </summary>
    private readonly Func<DomainConnectionInfo> _getDomain;
    private readonly Action<string> _setShellStatus;
    private readonly LoggingService _logger;
    /// <summary>
    /// Shared by SearchAsync and EnsureLoadedAsync, so CancelSearch stops whichever of the two is
    /// running.
    /// </summary>
    private CancellationTokenSource? _searchCancellationTokenSource;
    private bool _isSearching;
    private bool _isRefreshingStats;
    private bool _hasLoaded;
    private string _searchText = string.Empty;
    private string _statusMessage = "Ready.";
    /// <summary>
    /// LdapRootPath and DomainController of the domain whose results are shown. EnsureLoadedAsync
    /// compares it with DomainKey, so a change of domain or controller triggers a fresh auto-load.
    /// </summary>
    private string _loadedDomainKey = string.Empty;

    protected DashboardTabViewModel(
        string title,
        string iconText,
        AppSettings settings,
        ActiveDirectoryService activeDirectoryService,
        CsvExportService csvExportService,
        LoggingService logger,
        Func<DomainConnectionInfo> getDomain,
        Action<string> setShellStatus)
    {
        Title = title;
        IconText = iconText;
        Settings = settings;
        ActiveDirectoryService = activeDirectoryService;
        CsvExportService = csvExportService;
        _logger = logger;
        _getDomain = getDomain;
        _setShellStatus = setShellStatus;
        SearchCommand = new AsyncRelayCommand(SearchAsync, CanSearch);
        ExportCommand = new RelayCommand(Export, () => Results.Count > 0);
        RefreshDomainStatsCommand = new AsyncRelayCommand(RefreshDomainStatsAsync, () => !IsRefreshingStats);
        CancelSearchCommand = new RelayCommand(CancelSearch, () => IsSearching);
        // This runs the derived BuildResultMetrics before the derived constructor body has run.
        // Implementations must therefore cope with their own fields not yet set and with an empty
        // Results.
        RefreshResultMetrics();
    }

    public string Title { get; }
    public string IconText { get; }
    public AppSettings Settings { get; }
    public ObservableCollection<T> Results { get; } = new();
    public ObservableCollection<DashboardMetric> Metrics { get; } = new();
    public ObservableCollection<DashboardMetric> DomainMetrics { get; } = new();
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand ExportCommand { get; }
    public AsyncRelayCommand RefreshDomainStatsCommand { get; }
    public RelayCommand CancelSearchCommand { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                SearchCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        protected set
        {
            // The shell callback fires only when the text actually changes, so setting the same
            // message again does not re-post it.
            if (SetProperty(ref _statusMessage, value))
            {
                _setShellStatus(value);
            }
        }
    }

    /// <summary>
    /// True during both a search and an initial load. It blocks new searches and auto-loads and
    /// enables the cancel command.
    /// </summary>
    public bool IsSearching
    {
        get => _isSearching;
        private set
        {
            if (SetProperty(ref _isSearching, value))
            {
                SearchCommand.RaiseCanExecuteChanged();
                CancelSearchCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsRefreshingStats
    {
        get => _isRefreshingStats;
        private set
        {
            if (SetProperty(ref _isRefreshingStats, value))
            {
                RefreshDomainStatsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    protected ActiveDirectoryService ActiveDirectoryService { get; }
    protected CsvExportService CsvExportService { get; }
    protected DomainConnectionInfo Domain => _getDomain();

    /// <summary>
    /// Receives the search text already trimmed and at least two characters long.
    /// </summary>
    protected abstract Task<DirectoryQueryResult<T>> SearchCoreAsync(string searchText, CancellationToken cancellationToken);
    protected abstract Task<DirectoryQueryResult<T>> LoadInitialCoreAsync(CancellationToken cancellationToken);
    protected abstract IReadOnlyList<DashboardMetric> BuildResultMetrics();
    protected abstract void Export();

    public async Task SearchAsync()
    {
        if (!CanSearch())
        {
            StatusMessage = $"Enter at least {MainViewModel.MinimumSearchCharacters} characters and confirm the domain is connected.";
            return;
        }

        // Any earlier token source is cancelled and disposed before a fresh one is made, so each
        // run gets its own token.
        _searchCancellationTokenSource?.Cancel();
        _searchCancellationTokenSource?.Dispose();
        _searchCancellationTokenSource = new CancellationTokenSource();

        IsSearching = true;
        // Old results and their metrics are cleared first so nothing stale shows while the query
        // runs.
        Results.Clear();
        RefreshResultMetrics();
        StatusMessage = "Searching " + GetResultLabel() + "...";
        // Taken before the query, so a domain switched while it runs does not claim these results.
        var domainKey = DomainKey;

        try
        {
            var result = await SearchCoreAsync(SearchText.Trim(), _searchCancellationTokenSource.Token);
            foreach (var item in result.Items)
            {
                Results.Add(item);
            }
            // A successful search also counts as the tab's load. A later EnsureLoadedAsync for the
            // same domain therefore keeps these results instead of replacing them.
            _hasLoaded = true;
            _loadedDomainKey = domainKey;
            RefreshResultMetrics();
            ExportCommand.RaiseCanExecuteChanged();
            StatusMessage = Results.Count == 0
                ? "No matching " + GetResultLabel() + " found."
                : BuildResultStatus("Found", Results.Count, result.LimitReached);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Search canceled.";
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error(Title + " search failed unexpectedly.", ex);
            StatusMessage = "The " + Title.ToLowerInvariant() + " search failed unexpectedly. Technical details were written to the log file.";
        }
        finally
        {
            // Runs on success, cancellation and error alike, re-enabling search and disabling the
            // cancel command.
            IsSearching = false;
        }
    }

    public async Task EnsureLoadedAsync()
    {
        // Skips when the domain is disconnected, while a search or load is running, or when
        // results were already loaded for the same domain key. The key comparison ignores case.
        if (!Domain.IsConnected || IsSearching || (_hasLoaded && string.Equals(_loadedDomainKey, DomainKey, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _searchCancellationTokenSource?.Cancel();
        _searchCancellationTokenSource?.Dispose();
        _searchCancellationTokenSource = new CancellationTokenSource();

        IsSearching = true;
        Results.Clear();
        RefreshResultMetrics();
        StatusMessage = "Loading first " + Settings.SearchResultLimit + " " + GetResultLabel() + "...";
        var domainKey = DomainKey;

        try
        {
            var result = await LoadInitialCoreAsync(_searchCancellationTokenSource.Token);
            foreach (var item in result.Items)
            {
                Results.Add(item);
            }

            _hasLoaded = true;
            _loadedDomainKey = domainKey;
            RefreshResultMetrics();
            ExportCommand.RaiseCanExecuteChanged();
            StatusMessage = Results.Count == 0
                ? "No " + GetResultLabel() + " were returned for this domain."
                : BuildResultStatus("Loaded first", Results.Count, result.LimitReached);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Load canceled.";
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error(Title + " initial load failed unexpectedly.", ex);
            StatusMessage = "The " + GetResultLabel() + " load failed unexpectedly. Technical details were written to the log file.";
        }
        finally
        {
            IsSearching = false;
        }
    }

    /// <summary>
    /// Clears the loaded marker so the next EnsureLoadedAsync reloads even for the same domain.
    /// </summary>
    public void ResetAutoLoadState()
    {
        _hasLoaded = false;
        _loadedDomainKey = string.Empty;
    }

    public void CancelSearch()
    {
        // Only signals the token. Once the core operation observes it, the
        // OperationCanceledException handler sets the final status and the finally block clears
        // IsSearching.
        _searchCancellationTokenSource?.Cancel();
        StatusMessage = "Canceling search...";
    }

    public async Task RefreshDomainStatsAsync()
    {
        IsRefreshingStats = true;
        StatusMessage = "Refreshing domain stats...";

        try
        {
            // Uses CancellationToken.None, so CancelSearch does not stop a stats refresh.
            var stats = await ActiveDirectoryService.GetDomainStatsAsync(Domain, CancellationToken.None);
            // DomainMetrics is cleared only after the stats arrive, so a failed refresh leaves the
            // previous counts visible.
            DomainMetrics.Clear();
            foreach (var metric in BuildDomainMetrics(stats))
            {
                DomainMetrics.Add(metric);
            }

            StatusMessage = $"Domain stats refreshed at {stats.RefreshedAt:g}.";
        }
        catch (AdOperationException ex)
        {
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Domain stats refresh failed unexpectedly.", ex);
            StatusMessage = "Domain stats refresh failed. Technical details were written to the log file.";
        }
        finally
        {
            IsRefreshingStats = false;
        }
    }

    protected void OpenExportDialog(string defaultFileName, Action<string> export)
    {
        try
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export " + Title,
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = defaultFileName
            };

            // ShowDialog returns true only when the user confirms a file name. Cancelling writes
            // nothing and leaves the status unchanged.
            if (dialog.ShowDialog(WpfApplication.Current.MainWindow) == true)
            {
                export(dialog.FileName);
                StatusMessage = $"Exported {Title.ToLowerInvariant()} to {dialog.FileName}.";
            }
        }
        catch (Exception ex)
        {
            _logger.Error(Title + " CSV export failed.", ex);
            StatusMessage = "CSV export failed. Technical details were written to the log file.";
        }
    }

    /// <summary>
    /// Label used in status text: a title of "Computers" gives "computers", while "Group Policy"
    /// gives "GPOs".
    /// </summary>
    private string GetResultLabel()
    {
        return string.Equals(Title, "Group Policy", StringComparison.OrdinalIgnoreCase)
            ? "GPOs"
            : Title.ToLowerInvariant();
    }

    /// <summary>
    /// Within the same domain root, a different DomainController still yields a different key and
    /// so a reload.
    /// </summary>
    private string DomainKey => Domain.LdapRootPath + "|" + Domain.DomainController;

    private bool CanSearch()
    {
        return Domain.IsConnected && !IsSearching && SearchText.Trim().Length >= MainViewModel.MinimumSearchCharacters;
    }

    /// <summary>
    /// For example, verb "Found", count 250 and limitReached true give "Found 250 " plus the label,
    /// followed by the result-limit advice.
    /// </summary>
    private string BuildResultStatus(string verb, int count, bool limitReached)
    {
        var baseMessage = $"{verb} {count} {GetResultLabel()}";
        return limitReached
            ? baseMessage + ". Result limit reached; narrow with search or raise the result limit in settings."
            : baseMessage + ".";
    }

    private void RefreshResultMetrics()
    {
        Metrics.Clear();
        foreach (var metric in BuildResultMetrics())
        {
            Metrics.Add(metric);
        }
    }

    /// <summary>
    /// A fixed list of four entries, in the order users, computers, groups, GPOs, with each count
    /// turned into text by ToString.
    /// </summary>
    private static IReadOnlyList<DashboardMetric> BuildDomainMetrics(DomainStats stats)
    {
        return new[]
        {
            new DashboardMetric { Label = "Domain Users", Value = stats.UserCount.ToString() },
            new DashboardMetric { Label = "Domain Computers", Value = stats.ComputerCount.ToString() },
            new DashboardMetric { Label = "Domain Groups", Value = stats.GroupCount.ToString() },
            new DashboardMetric { Label = "Domain GPOs", Value = stats.GpoCount.ToString() }
        };
    }
}
