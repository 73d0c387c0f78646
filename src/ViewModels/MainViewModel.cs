/*
 * Root view model of the main window. It loads settings once and builds five tab view models that
 * share that settings object, the directory service, and delegates to read the current domain, set
 * the shell status and assemble shared services. Domain discovery, at startup and on refresh,
 * replaces Domain, resets each dashboard tab's auto-load state and then loads the selected tab.
 * The search-option properties write through to Settings and save immediately on each change, and
 * selecting a tab starts its lazy load.
 */
using System.Collections.ObjectModel;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    public const int MinimumSearchCharacters = 2;
    private readonly DomainDiscoveryService _domainDiscoveryService;
    private readonly SettingsService _settingsService;
    private readonly ClipboardService _clipboardService;
    private readonly LoggingService _logger;
    private readonly ConfirmationService _confirmationService;
    private readonly PasswordResetDialogService _passwordResetDialogService;
    private readonly OuPickerService _ouPickerService;
    private readonly DirectoryObjectPickerService _directoryObjectPickerService;
    private readonly GpmcLauncherService _gpmcLauncherService;
    private readonly ComputerManagementService _computerManagementService;

    private bool _isDiscoveringDomain;
    private object? _selectedTab;
    /// <summary>
    /// Stays a not-connected placeholder until DiscoverDomainAsync assigns a discovered result.
    /// </summary>
    private DomainConnectionInfo _domain = DomainConnectionInfo.NotConnected("Detecting Active Directory domain.");
    private string _statusMessage = "Starting AD Helpdesk Explorer.";

    public ObservableCollection<object> Tabs { get; } = [];

    public MainViewModel(
        ActiveDirectoryService activeDirectoryService,
        DomainDiscoveryService domainDiscoveryService,
        SettingsService settingsService,
        CsvExportService csvExportService,
        ClipboardService clipboardService,
        LoggingService logger,
        ConfirmationService confirmationService,
        PasswordResetDialogService passwordResetDialogService,
        OuPickerService ouPickerService,
        DirectoryObjectPickerService directoryObjectPickerService,
        GpmcLauncherService gpmcLauncherService,
        ComputerManagementService computerManagementService)
    {
        ActiveDirectoryService = activeDirectoryService;
        _domainDiscoveryService = domainDiscoveryService;
        _settingsService = settingsService;
        _clipboardService = clipboardService;
        _logger = logger;
        _confirmationService = confirmationService;
        _passwordResetDialogService = passwordResetDialogService;
        _ouPickerService = ouPickerService;
        _directoryObjectPickerService = directoryObjectPickerService;
        _gpmcLauncherService = gpmcLauncherService;
        _computerManagementService = computerManagementService;
        // Settings are loaded once, and this same object is passed to the tabs. The setters below
        // change it in place, so the tabs see new options without being rebuilt.
        Settings = _settingsService.Load();

        RefreshDomainCommand = new AsyncRelayCommand(DiscoverDomainAsync, () => !IsDiscoveringDomain);

        // Domain is passed as a lambda so tabs read the current domain after each rediscovery
        // rather than the placeholder that exists at construction.
        UsersTab = new UsersTabViewModel(
            Settings,
            ActiveDirectoryService,
            csvExportService,
            logger,
            () => Domain,
            SetStatus,
            GetSharedServices);
        ComputersTab = new ComputersTabViewModel(
            Settings,
            ActiveDirectoryService,
            csvExportService,
            logger,
            () => Domain,
            SetStatus,
            GetSharedServices);
        GroupsTab = new GroupsTabViewModel(
            Settings,
            ActiveDirectoryService,
            csvExportService,
            logger,
            () => Domain,
            SetStatus,
            GetSharedServices);
        GpoTab = new GpoTabViewModel(
            Settings,
            ActiveDirectoryService,
            csvExportService,
            logger,
            () => Domain,
            SetStatus,
            GetSharedServices);
        // The OU tab takes no settings or export service, unlike the other four tabs.
        OuTab = new OuTabViewModel(
            ActiveDirectoryService,
            logger,
            () => Domain,
            SetStatus,
            GetSharedServices);

        Tabs.Add(UsersTab);
        Tabs.Add(ComputersTab);
        Tabs.Add(GroupsTab);
        Tabs.Add(GpoTab);
        Tabs.Add(OuTab);
        // Assigning through the property starts the selected tab's load at once, while Domain is
        // still the placeholder. DiscoverDomainAsync later resets auto-load state and loads the
        // tab again.
        SelectedTab = UsersTab;
    }

    public ActiveDirectoryService ActiveDirectoryService { get; }

    public AppSettings Settings { get; }

    public UsersTabViewModel UsersTab { get; }

    public ComputersTabViewModel ComputersTab { get; }

    public GroupsTabViewModel GroupsTab { get; }

    public GpoTabViewModel GpoTab { get; }

    public OuTabViewModel OuTab { get; }

    public AsyncRelayCommand RefreshDomainCommand { get; }

    public object? SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (SetProperty(ref _selectedTab, value))
            {
                // The load is started without being awaited because a property setter cannot be
                // async.
                _ = LoadSelectedTabAsync(value);
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsDiscoveringDomain
    {
        get => _isDiscoveringDomain;
        private set
        {
            if (SetProperty(ref _isDiscoveringDomain, value))
            {
                RefreshDomainCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public DomainConnectionInfo Domain
    {
        get => _domain;
        private set
        {
            if (SetProperty(ref _domain, value))
            {
                OnPropertyChanged(nameof(ConnectedDomainText));
                OnPropertyChanged(nameof(IsDomainConnected));
            }
        }
    }

    public bool IsDomainConnected => Domain.IsConnected;

    /// <summary>
    /// For example, a connected domain corp.example with no controller name shows "corp.example via
    /// auto-detected controller".
    /// </summary>
    public string ConnectedDomainText => Domain.IsConnected
        ? $"{Domain.DomainName} via {(string.IsNullOrWhiteSpace(Domain.DomainController) ? "auto-detected controller" : Domain.DomainController)}"
        : "Not connected to Active Directory";

    public bool SearchUsers
    {
        get => Settings.SearchUsers;
        set
        {
            // The comparison skips the save when a binding writes back the value already stored.
            if (Settings.SearchUsers != value)
            {
                Settings.SearchUsers = value;
                SaveSettings();
                OnPropertyChanged();
            }
        }
    }

    public bool SearchComputers
    {
        get => Settings.SearchComputers;
        set
        {
            if (Settings.SearchComputers != value)
            {
                Settings.SearchComputers = value;
                SaveSettings();
                OnPropertyChanged();
            }
        }
    }

    public bool IncludeDisabledUsers
    {
        get => Settings.IncludeDisabledUsers;
        set
        {
            if (Settings.IncludeDisabledUsers != value)
            {
                Settings.IncludeDisabledUsers = value;
                SaveSettings();
                OnPropertyChanged();
            }
        }
    }

    public bool IncludeDisabledComputers
    {
        get => Settings.IncludeDisabledComputers;
        set
        {
            if (Settings.IncludeDisabledComputers != value)
            {
                Settings.IncludeDisabledComputers = value;
                SaveSettings();
                OnPropertyChanged();
            }
        }
    }

    public int SearchResultLimit
    {
        get => Settings.SearchResultLimit;
        set
        {
            // Values are clamped to 1 through 1000, so 0 becomes 1 and 5000 becomes 1000. The
            // clamped value is what gets compared, so 5000 entered while 1000 is stored saves
            // nothing.
            var normalized = Math.Clamp(value, 1, 1000);
            if (Settings.SearchResultLimit != normalized)
            {
                Settings.SearchResultLimit = normalized;
                SaveSettings();
                OnPropertyChanged();
            }
        }
    }

    public string ManualDomainController
    {
        get => Settings.LastSelectedDomainController ?? string.Empty;
        set
        {
            // Blank input is stored as null and other input is trimmed. The case-insensitive
            // comparison means a change in letter case alone is not saved, and the getter shows
            // null as an empty string.
            var controller = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (!StringComparer.OrdinalIgnoreCase.Equals(Settings.LastSelectedDomainController, controller))
            {
                Settings.LastSelectedDomainController = controller;
                SaveSettings();
                OnPropertyChanged();
            }
        }
    }

    public async Task InitializeAsync()
    {
        _logger.Info("Application startup.");
        await DiscoverDomainAsync();
    }

    /// <summary>
    /// Also run by RefreshDomainCommand. Discovery receives Settings, so a saved manual controller
    /// is part of its input.
    /// </summary>
    public async Task DiscoverDomainAsync()
    {
        IsDiscoveringDomain = true;
        StatusMessage = "Detecting Active Directory domain...";
        try
        {
            Domain = await _domainDiscoveryService.DiscoverAsync(Settings);
            StatusMessage = Domain.Message;
            // The reset comes before the load so the selected tab queries the new domain; other
            // tabs reload when they are next selected.
            ResetTabAutoLoadState();
            await LoadSelectedTabAsync(SelectedTab);
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected domain discovery error.", ex);
            Domain = DomainConnectionInfo.NotConnected("Active Directory domain discovery failed. Technical details were written to the log file.");
            StatusMessage = Domain.Message;
        }
        finally
        {
            IsDiscoveringDomain = false;
        }
    }

    private void SetStatus(string message)
    {
        StatusMessage = message;
    }

    private async Task LoadSelectedTabAsync(object? selectedTab)
    {
        if (selectedTab is IDashboardTabViewModel dashboardTab)
        {
            await dashboardTab.EnsureLoadedAsync();
        }
    }

    private void ResetTabAutoLoadState()
    {
        foreach (var dashboardTab in Tabs.OfType<IDashboardTabViewModel>())
        {
            dashboardTab.ResetAutoLoadState();
        }
    }

    /// <summary>
    /// Each call builds a new SharedServices with a snapshot of Domain taken at that moment, while
    /// the service instances inside it are the same ones every time.
    /// </summary>
    private SharedServices GetSharedServices()
    {
        return new SharedServices
        {
            Domain = Domain,
            ClipboardService = _clipboardService,
            Logger = _logger,
            ConfirmationService = _confirmationService,
            PasswordResetDialogService = _passwordResetDialogService,
            OuPickerService = _ouPickerService,
            DirectoryObjectPickerService = _directoryObjectPickerService,
            GpmcLauncherService = _gpmcLauncherService,
            ComputerManagementService = _computerManagementService
        };
    }

    private void SaveSettings()
    {
        // Each changed option saves the whole settings object right away.
        _settingsService.Save(Settings);
    }
}
