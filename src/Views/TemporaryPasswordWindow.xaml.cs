/*
 * Displays a generated temporary password for a named target in a window owned by the main window,
 * with one button that copies the password currently in the box through ClipboardService and one
 * that closes the window.
 */
using ADHelpdeskExplorer.Services;
using System.Windows;

namespace ADHelpdeskExplorer.Views;

public partial class TemporaryPasswordWindow : Window
{
    private readonly ClipboardService _clipboardService;

    public TemporaryPasswordWindow(string targetName, string password, ClipboardService clipboardService)
    {
        InitializeComponent();
        _clipboardService = clipboardService;
        TargetText.Text = targetName;
        PasswordBox.Text = password;
        Owner = Application.Current.MainWindow;
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        _clipboardService.TrySetText(PasswordBox.Text);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
