/*
 * Opens a modal OU picker for the given domain, owned by the main window. It returns the chosen
 * OU, or null when the dialog is closed without confirming.
 */
using System.Windows;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Views;

namespace ADHelpdeskExplorer.Services;

public sealed class OuPickerService
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly LoggingService _logger;

    public OuPickerService(ActiveDirectoryService activeDirectoryService, LoggingService logger)
    {
        _activeDirectoryService = activeDirectoryService;
        _logger = logger;
    }

    public AdOuResult? Pick(DomainConnectionInfo domain)
    {
        var window = new OuPickerWindow(_activeDirectoryService, _logger, domain)
        {
            Owner = Application.Current.MainWindow
        };

        return window.ShowDialog() == true ? window.SelectedOu : null;
    }
}
