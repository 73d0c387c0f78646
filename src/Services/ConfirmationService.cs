/*
 * Shows a modal yes/no warning over the main window that names the directory change, the target
 * name and DN, the current Windows account and any extra detail. It returns true only when Yes is
 * chosen.
 */
using System.Security.Principal;
using System.Windows;

namespace ADHelpdeskExplorer.Services;

public sealed class ConfirmationService
{
    public bool Confirm(string action, string targetName, string targetDistinguishedName, string? extraDetail = null)
    {
        var windowsUser = WindowsIdentity.GetCurrent().Name;
        var message = $"{action}\n\nTarget: {targetName}\nDN: {targetDistinguishedName}\nWindows user: {windowsUser}";
        if (!string.IsNullOrWhiteSpace(extraDetail))
        {
            message += $"\n\n{extraDetail}";
        }

        message += "\n\nContinue?";
        // No is the default button, so pressing Enter declines.
        var result = MessageBox.Show(Application.Current.MainWindow, message, "Confirm Active Directory Change", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }
}
