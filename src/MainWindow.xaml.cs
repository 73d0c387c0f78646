/*
 * Builds the application's service graph by hand and passes it to the main view model, which
 * becomes the window's data context. Loading the window starts the view model's initialization,
 * and saving the settings dialog runs domain discovery again.
 */
using System.Windows;
using ADHelpdeskExplorer.Services;
using ADHelpdeskExplorer.ViewModels;
using ADHelpdeskExplorer.Views;

namespace ADHelpdeskExplorer;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow()
    {
        InitializeComponent();

        // These services share one LoggingService instance, separate from the one App creates for
        // its exception handlers.
        var logger = new LoggingService();
        var settingsService = new SettingsService(logger);
        var adService = new ActiveDirectoryService(logger);
        var clipboardService = new ClipboardService(logger);
        // Settings are loaded before the picker service is built, so DirectoryObjectPickerService
        // receives them as they stand at this point.
        var initialSettings = settingsService.Load();
        var confirmationService = new ConfirmationService();
        var passwordResetDialogService = new PasswordResetDialogService();
        var ouPickerService = new OuPickerService(adService, logger);
        var directoryObjectPickerService = new DirectoryObjectPickerService(adService, initialSettings, logger);
        var gpmcLauncherService = new GpmcLauncherService(logger);
        var computerManagementService = new ComputerManagementService(logger);
        _viewModel = new MainViewModel(
            adService,
            new DomainDiscoveryService(logger),
            settingsService,
            new CsvExportService(),
            clipboardService,
            logger,
            confirmationService,
            passwordResetDialogService,
            ouPickerService,
            directoryObjectPickerService,
            gpmcLauncherService,
            computerManagementService);
        DataContext = _viewModel;
    }

    /// <summary>
    /// An event handler has to be async void; an exception from InitializeAsync is raised on the
    /// dispatcher, where App's handler logs it.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
    }

    private async void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // The dialog shares the main view model, so settings edited in it act on the same instance
        // that runs discovery below.
        var dialog = new SettingsView
        {
            Owner = this,
            DataContext = _viewModel
        };

        // ShowDialog returns a nullable bool, and only an explicit true counts as saved, so
        // closing or cancelling the dialog skips rediscovery.
        var saved = dialog.ShowDialog() == true;
        if (saved)
        {
            await _viewModel.DiscoverDomainAsync();
        }
    }
}
