/*
 * Fills in the computer-specific parts of a dashboard tab: the overrides supply the directory
 * search, the initial load, the summary figures and the CSV writing used by the shared base.
 * Opening details builds a new navigation service and details view model for each chosen machine.
 */
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;
using ADHelpdeskExplorer.Views;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class ComputersTabViewModel : DashboardTabViewModel<AdComputerResult>
{
    /// <summary>
    /// This is called each time details open rather than once, so every window gets the services as
    /// they are at that moment.
    /// </summary>
    private readonly Func<SharedServices> _services;

    public ComputersTabViewModel(
        AppSettings settings,
        ActiveDirectoryService activeDirectoryService,
        CsvExportService csvExportService,
        LoggingService logger,
        Func<DomainConnectionInfo> getDomain,
        Action<string> setShellStatus,
        Func<SharedServices> services)
        : base("Computers", "PC", settings, activeDirectoryService, csvExportService, logger, getDomain, setShellStatus)
    {
        _services = services;
    }

    public async Task OpenDetailsAsync(AdComputerResult computer)
    {
        var services = _services();
        var navigation = new DirectoryNavigationService(ActiveDirectoryService, services);
        var detailsViewModel = new ComputerDetailsViewModel(
            computer,
            ActiveDirectoryService,
            services.ClipboardService,
            services.Logger,
            services.Domain,
            services.ConfirmationService,
            services.OuPickerService,
            navigation,
            services.ComputerManagementService);
        // The window is shown before loading is awaited, so it appears at once and fills in later.
        // The load cannot be cancelled from here.
        new ComputerDetailsWindow(detailsViewModel).Show();
        await detailsViewModel.LoadAsync(CancellationToken.None);
    }

    protected override Task<DirectoryQueryResult<AdComputerResult>> SearchCoreAsync(string searchText, CancellationToken cancellationToken) =>
        ActiveDirectoryService.SearchComputersWithMetadataAsync(searchText, Settings, Domain, cancellationToken);

    protected override Task<DirectoryQueryResult<AdComputerResult>> LoadInitialCoreAsync(CancellationToken cancellationToken) =>
        ActiveDirectoryService.LoadInitialComputersAsync(Settings, Domain, cancellationToken);

    protected override IReadOnlyList<DashboardMetric> BuildResultMetrics() => DashboardMetricHelper.ForComputers(Results);

    /// <summary>
    /// The name carries the local date, hour and minute, so exports made within the same minute get
    /// the same suggested name.
    /// </summary>
    protected override void Export() => OpenExportDialog(
        $"ad-computers-{DateTime.Now:yyyyMMdd-HHmm}.csv",
        path => CsvExportService.ExportComputers(path, Results));
}
