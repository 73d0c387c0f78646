/*
 * Logs process start and hooks two global exception handlers: UI-thread exceptions are logged,
 * reported to the user and then marked handled, while other unhandled exceptions are only logged.
 */
using System;
using System.Windows;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer;

public partial class App : Application
{
    private readonly LoggingService _logger = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _logger.Info("AD Helpdesk Explorer process started.");

        DispatcherUnhandledException += (_, args) =>
        {
            _logger.Error("Unhandled UI exception.", args.Exception);
            MessageBox.Show(
                "AD Helpdesk Explorer hit an unexpected error. Technical details were written to the log file.",
                "AD Helpdesk Explorer",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box,
            // instead of letting WPF shut it down.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed as object and need not be an Exception, so only Exception
            // instances reach the logger; this event cannot stop the process from terminating.
            if (args.ExceptionObject is Exception ex)
            {
                _logger.Error("Unhandled application exception.", ex);
            }
        };
    }
}
