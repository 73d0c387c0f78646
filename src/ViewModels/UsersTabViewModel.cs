/*
 * The Users tab of the dashboard. The base class drives search, the initial load, metrics and
 * export, and this class supplies the user-specific queries, metrics and CSV export.
 * OpenDetailsAsync builds a details view model from the shared services, opens it in a non-modal
 * window and then loads fresh details.
 */
using System.Collections.Generic;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;
using ADHelpdeskExplorer.Views;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class UsersTabViewModel : DashboardTabViewModel<AdUserResult>
{
    private readonly Func<SharedServices> _services;

    public UsersTabViewModel(
        AppSettings settings,
        ActiveDirectoryService activeDirectoryService,
        CsvExportService csvExportService,
        LoggingService logger,
        Func<DomainConnectionInfo> getDomain,
        Action<string> setShellStatus,
        Func<SharedServices> services)
        : base("Users", "U", settings, activeDirectoryService, csvExportService, logger, getDomain, setShellStatus)
    {
        _services = services;
    }

    public async Task OpenDetailsAsync(AdUserResult user)
    {
        // Services are fetched through the delegate on each call, and each window gets its own
        // navigation service.
        var services = _services();
        var navigation = new DirectoryNavigationService(ActiveDirectoryService, services);
        var details = new UserDetailsViewModel(
            user,
            ActiveDirectoryService,
            services.ClipboardService,
            services.Logger,
            services.Domain,
            services.ConfirmationService,
            services.PasswordResetDialogService,
            services.OuPickerService,
            navigation);
        var window = new UserDetailsWindow(details);
        // Shown before loading, so the window opens with the search-result data and refreshes in
        // place.
        window.Show();
        await details.LoadAsync(CancellationToken.None).ConfigureAwait(true);
    }

    protected override Task<DirectoryQueryResult<AdUserResult>> SearchCoreAsync(string searchText, CancellationToken cancellationToken)
    {
        return ActiveDirectoryService.SearchUsersWithMetadataAsync(searchText, Settings, Domain, cancellationToken);
    }

    protected override Task<DirectoryQueryResult<AdUserResult>> LoadInitialCoreAsync(CancellationToken cancellationToken)
    {
        return ActiveDirectoryService.LoadInitialUsersAsync(Settings, Domain, cancellationToken);
    }

    protected override IReadOnlyList<DashboardMetric> BuildResultMetrics()
    {
        return DashboardMetricHelper.ForUsers(Results);
    }

    protected override void Export()
    {
        // The file name uses local time in yyyyMMdd-HHmm form. Only the current Results are
        // exported.
        OpenExportDialog($"ad-users-{DateTime.Now:yyyyMMdd-HHmm}.csv", path => CsvExportService.ExportUsers(path, Results));
    }
}
