/*
 * Supplies the Groups tab's group-specific search, initial load, metrics and CSV export to the
 * shared dashboard tab base, and opens group detail windows. Shared services come from a delegate
 * called each time a window opens, so every window gets the domain that is current at that moment.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class GroupsTabViewModel : DashboardTabViewModel<AdGroupResult>
{
    private readonly Func<SharedServices> _services;

    public GroupsTabViewModel(
        AppSettings settings,
        ActiveDirectoryService activeDirectoryService,
        CsvExportService csvExportService,
        LoggingService logger,
        Func<DomainConnectionInfo> getDomain,
        Action<string> setShellStatus,
        Func<SharedServices> services)
        : base("Groups", "G", settings, activeDirectoryService, csvExportService, logger, getDomain, setShellStatus)
    {
        _services = services;
    }

    /// <summary>
    /// Creates a new navigation service and view model for each call and shows the window without
    /// blocking. The window first shows the data from the search result and is filled in when
    /// LoadAsync finishes.
    /// </summary>
    public async Task OpenDetailsAsync(AdGroupResult group)
    {
        var services = _services();
        var navigation = new DirectoryNavigationService(ActiveDirectoryService, services);
        var viewModel = new GroupDetailsViewModel(
            group,
            ActiveDirectoryService,
            services.ClipboardService,
            services.Logger,
            services.Domain,
            services.ConfirmationService,
            services.OuPickerService,
            services.DirectoryObjectPickerService,
            navigation);
        var window = new Views.GroupDetailsWindow(viewModel);
        window.Show();
        await viewModel.LoadAsync(CancellationToken.None);
    }

    protected override Task<DirectoryQueryResult<AdGroupResult>> SearchCoreAsync(string searchText, CancellationToken cancellationToken)
    {
        return ActiveDirectoryService.SearchGroupsWithMetadataAsync(searchText, Settings, Domain, cancellationToken);
    }

    protected override Task<DirectoryQueryResult<AdGroupResult>> LoadInitialCoreAsync(CancellationToken cancellationToken)
    {
        return ActiveDirectoryService.LoadInitialGroupsAsync(Settings, Domain, cancellationToken);
    }

    protected override IReadOnlyList<DashboardMetric> BuildResultMetrics()
    {
        return DashboardMetricHelper.ForGroups(Results);
    }

    protected override void Export()
    {
        // The yyyyMMdd-HHmm stamp changes once per minute, so two exports in the same minute
        // suggest the same file name.
        OpenExportDialog($"ad-groups-{DateTime.Now:yyyyMMdd-HHmm}.csv", path => CsvExportService.ExportGroups(path, Results));
    }
}
