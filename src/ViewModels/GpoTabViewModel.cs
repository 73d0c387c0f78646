/*
 * Group Policy tab of the dashboard: the shared base class drives search, initial load, result
 * metrics and export, and this class supplies the GPO-specific directory queries, metric builder
 * and CSV writer. It also opens a non-modal details window for a chosen GPO, wiring its view model
 * from the current shared services.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;
using ADHelpdeskExplorer.Views;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class GpoTabViewModel : DashboardTabViewModel<AdGpoResult>
{
    /// <summary>
    /// Called on each open rather than once, so every details window gets the services and domain
    /// current at that moment.
    /// </summary>
    private readonly Func<SharedServices> _services;

    public GpoTabViewModel(
        AppSettings settings,
        ActiveDirectoryService activeDirectoryService,
        CsvExportService csvExportService,
        LoggingService logger,
        Func<DomainConnectionInfo> getDomain,
        Action<string> setShellStatus,
        Func<SharedServices> services)
        : base("Group Policy", "GP", settings, activeDirectoryService, csvExportService, logger, getDomain, setShellStatus)
    {
        _services = services;
    }

    public async Task OpenDetailsAsync(AdGpoResult gpo)
    {
        var services = _services();
        // Each details window gets its own navigation service.
        var navigationService = new DirectoryNavigationService(ActiveDirectoryService, services);
        var viewModel = new GpoDetailsViewModel(gpo, ActiveDirectoryService, services.ClipboardService, services.Logger, services.Domain, services.GpmcLauncherService, navigationService);
        var window = new GpoDetailsWindow(viewModel);
        // Shown before loading, so the window appears at once with the list row's data and a
        // loading status, then updates when LoadAsync finishes.
        window.Show();
        await viewModel.LoadAsync(CancellationToken.None);
    }

    protected override Task<DirectoryQueryResult<AdGpoResult>> SearchCoreAsync(string searchText, CancellationToken cancellationToken)
        => ActiveDirectoryService.SearchGposWithMetadataAsync(searchText, Settings, Domain, cancellationToken);

    protected override Task<DirectoryQueryResult<AdGpoResult>> LoadInitialCoreAsync(CancellationToken cancellationToken)
        => ActiveDirectoryService.LoadInitialGposAsync(Settings, Domain, cancellationToken);

    protected override IReadOnlyList<DashboardMetric> BuildResultMetrics()
        => DashboardMetricHelper.ForGpos(Results);

    /// <summary>
    /// The file name carries the local time to the minute, so two exports within the same minute
    /// suggest the same name.
    /// </summary>
    protected override void Export()
        => OpenExportDialog($"ad-gpos-{DateTime.Now:yyyyMMdd-HHmm}.csv", path => CsvExportService.ExportGpos(path, Results));
}
