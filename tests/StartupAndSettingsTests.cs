/*
 * The start as MainWindow joins it, the settings the main view model saves, the dashboard tab
 * rules that run before any directory call, and the log file every failure message points to.
 */
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Tests;

/// <summary>
/// Every test here builds real services, so settings and log files land in the temp data folder
/// that TestSetup points XDG_DATA_HOME at before any test runs.
/// </summary>
public sealed class StartupAndSettingsTests
{
    private static MainViewModel CreateMainViewModel(LoggingService logger, SettingsService settingsService)
    {
        // Built as MainWindow builds it.
        var adService = new ActiveDirectoryService(logger);
        var clipboardService = new ClipboardService(logger);
        // Loaded once before the view model exists, so the object picker is handed whatever the
        // settings file held at construction time, not later changes.
        var initialSettings = settingsService.Load();
        return new MainViewModel(
            adService,
            new DomainDiscoveryService(logger),
            settingsService,
            new CsvExportService(),
            clipboardService,
            logger,
            new ConfirmationService(),
            new PasswordResetDialogService(),
            new OuPickerService(adService, logger),
            new DirectoryObjectPickerService(adService, initialSettings, logger),
            new GpmcLauncherService(logger),
            new ComputerManagementService(logger));
    }

    [Fact]
    public async Task Startup_without_a_domain_ends_not_connected_with_the_discovery_message()
    {
        var logger = new LoggingService();
        var viewModel = CreateMainViewModel(logger, new SettingsService(logger));

        // No domain is reachable in the test environment, so discovery fails and the view model
        // must settle in its disconnected state rather than throw.
        await viewModel.InitializeAsync();

        Assert.False(viewModel.IsDomainConnected);
        Assert.False(viewModel.IsDiscoveringDomain);
        Assert.Equal("Not connected to Active Directory", viewModel.ConnectedDomainText);
        Assert.False(string.IsNullOrWhiteSpace(viewModel.Domain.Message));
        Assert.Equal(viewModel.Domain.Message, viewModel.StatusMessage);
        // Expects five tabs, with the users tab selected and left empty until a search runs.
        Assert.Equal(5, viewModel.Tabs.Count);
        Assert.Same(viewModel.UsersTab, viewModel.SelectedTab);
        Assert.Empty(viewModel.UsersTab.Results);
        Assert.Equal("Ready.", viewModel.UsersTab.StatusMessage);
        Assert.Empty(viewModel.OuTab.Nodes);
    }

    [Fact]
    public void Options_save_through_the_settings_file_and_load_back()
    {
        var logger = new LoggingService();
        var settingsService = new SettingsService(logger);
        var viewModel = CreateMainViewModel(logger, settingsService);

        // No explicit save call follows: each setter is expected to write the settings file at
        // once, which the Load below checks.
        viewModel.SearchComputers = false;
        viewModel.IncludeDisabledUsers = true;
        viewModel.SearchResultLimit = 5000;
        viewModel.ManualDomainController = "  dc1.corp.example  ";

        var saved = settingsService.Load();
        Assert.False(saved.SearchComputers);
        Assert.True(saved.IncludeDisabledUsers);
        // The limit is clamped on save: 5000 is stored as 1000 here, and 0 later becomes 1.
        Assert.Equal(1000, saved.SearchResultLimit);
        // The controller name is trimmed on save, and an all-blank name is stored as null.
        Assert.Equal("dc1.corp.example", saved.LastSelectedDomainController);

        viewModel.SearchResultLimit = 0;
        viewModel.ManualDomainController = "   ";
        saved = settingsService.Load();
        Assert.Equal(1, saved.SearchResultLimit);
        Assert.Null(saved.LastSelectedDomainController);
    }

    [Fact]
    public void A_corrupt_settings_file_falls_back_to_defaults()
    {
        var settingsService = new SettingsService(new LoggingService());
        // The settings folder may not exist yet in a fresh temp data folder, and WriteAllText
        // needs it.
        Directory.CreateDirectory(Path.GetDirectoryName(settingsService.SettingsPath)!);
        File.WriteAllText(settingsService.SettingsPath, "{ not json");

        var settings = settingsService.Load();

        Assert.True(settings.SearchUsers);
        Assert.True(settings.SearchComputers);
        Assert.False(settings.IncludeDisabledUsers);
        // Only the range is checked, so the test holds whatever default limit the settings model
        // uses.
        Assert.InRange(settings.SearchResultLimit, 1, 1000);
    }

    [Fact]
    public async Task Dashboard_search_and_initial_load_need_a_connected_domain_and_two_characters()
    {
        const string prompt = "Enter at least 2 characters and confirm the domain is connected.";
        var logger = new LoggingService();
        var domain = DomainConnectionInfo.NotConnected("Not connected.");
        var shellStatus = new List<string>();
        // The domain is read through a closure, so reassigning the local below changes what the
        // tab sees. Shell status messages are collected in the list, and the details delegate
        // throws, so any call to it fails the test.
        var tab = new UsersTabViewModel(new AppSettings(), new ActiveDirectoryService(logger), new CsvExportService(), logger, () => domain, shellStatus.Add, () => throw new InvalidOperationException("No details here."));

        tab.SearchText = "jo";
        await tab.SearchAsync();
        Assert.Equal(prompt, tab.StatusMessage);
        // Exactly one shell message proves the refused search reported once and did nothing else.
        Assert.Equal([prompt], shellStatus);

        // A load would replace the prompt with its own status.
        await tab.EnsureLoadedAsync();
        Assert.Equal(prompt, tab.StatusMessage);

        domain = new DomainConnectionInfo { IsConnected = true, DomainName = "corp.example", LdapRootPath = "LDAP://DC=corp,DC=example" };
        // Trimmed, " j " is a single character, so the search is refused even with a connected
        // domain.
        tab.SearchText = " j ";
        await tab.SearchAsync();
        Assert.Equal(prompt, tab.StatusMessage);
        Assert.Empty(tab.Results);
        Assert.False(tab.IsSearching);
    }

    [Fact]
    public void Log_lines_with_level_message_and_exception_land_in_the_log_folder()
    {
        // A unique marker picks this run's lines out of the shared daily log file, which other
        // tests also write to.
        var marker = Guid.NewGuid().ToString("N");

        new LoggingService().Error("Lookup failed " + marker, new InvalidOperationException("inner " + marker));
        new LoggingService().Warning("Slow " + marker);

        // The file name carries the local date, matching the per-day file name the logger is
        // expected to use.
        var logFile = Path.Combine(new AppPathService().LogDirectory.DirectoryPath, $"ADHelpdeskExplorer-{DateTime.Now:yyyyMMdd}.log");
        var text = File.ReadAllText(logFile);
        // Each line starts with a millisecond timestamp followed by the bracketed level in
        // capitals.
        Assert.Matches(@"\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} \[ERROR\] Lookup failed " + marker, text);
        Assert.Contains("System.InvalidOperationException: inner " + marker, text);
        Assert.Contains("[WARNING] Slow " + marker, text);
    }
}
