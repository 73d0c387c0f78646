/*
 * Opens the password reset dialog modally over the main window and returns the chosen password
 * request, or null when the dialog is cancelled.
 */
using System.Windows;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Views;

namespace ADHelpdeskExplorer.Services;

public sealed class PasswordResetDialogService
{
    public PasswordResetRequest? Show(string targetName)
    {
        var window = new PasswordResetWindow(targetName)
        {
            Owner = Application.Current.MainWindow
        };

        return window.ShowDialog() == true ? window.Result : null;
    }
}
