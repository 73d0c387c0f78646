/*
 * Opens a modal directory object picker for the given domain, owned by the main window. It returns
 * the chosen object, or null when the dialog is closed without confirming.
 */
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Views;
using System.Windows;

namespace ADHelpdeskExplorer.Services;

public sealed class DirectoryObjectPickerService
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly AppSettings _settings;
    private readonly LoggingService _logger;

    public DirectoryObjectPickerService(ActiveDirectoryService activeDirectoryService, AppSettings settings, LoggingService logger)
    {
        _activeDirectoryService = activeDirectoryService;
        _settings = settings;
        _logger = logger;
    }

    public DirectoryObjectOption? Pick(DomainConnectionInfo domain)
    {
        var window = new DirectoryObjectPickerWindow(_activeDirectoryService, _settings, _logger, domain)
        {
            Owner = Application.Current.MainWindow
        };

        // ShowDialog returns a nullable bool, so both false and null give a null result.
        return window.ShowDialog() == true ? window.SelectedObject : null;
    }
}
