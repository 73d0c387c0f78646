/*
 * Dialog that collects a temporary password for resetting the named account. It opens with an
 * 18-character generated password, and staff can switch to typing their own twice. Reset checks
 * the chosen value and returns it in Result together with the change-at-next-logon and
 * was-generated flags.
 */
using System.Windows;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Views;

public partial class PasswordResetWindow : Window
{
    public PasswordResetWindow(string targetName)
    {
        InitializeComponent();
        TargetText.Text = targetName;
        GeneratedPasswordBox.Text = PasswordGenerator.GenerateTemporaryPassword(18);
    }

    public PasswordResetRequest? Result { get; private set; }

    private void PasswordMode_Changed(object sender, RoutedEventArgs e)
    {
        // Skips the update if the mode event fires before the password boxes exist, as can happen
        // while InitializeComponent is still building the window.
        if (ManualPasswordBox == null)
        {
            return;
        }

        var manual = ManualOption.IsChecked == true;
        ManualPasswordBox.IsEnabled = manual;
        ManualConfirmBox.IsEnabled = manual;
        GeneratedPasswordBox.IsEnabled = !manual;
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        ValidationText.Text = string.Empty;

        var manual = ManualOption.IsChecked == true;
        var temporaryPassword = manual ? ManualPasswordBox.Password : GeneratedPasswordBox.Text;

        // The match check comes first and uses an ordinal comparison, so any difference in case or
        // character counts as a mismatch.
        if (manual && !string.Equals(ManualPasswordBox.Password, ManualConfirmBox.Password, StringComparison.Ordinal))
        {
            ValidationText.Text = "The manual passwords do not match.";
            return;
        }

        // The minimum of 8 characters applies to both modes, including a generated password the
        // user has edited.
        if (temporaryPassword.Length < 8)
        {
            ValidationText.Text = "The temporary password must be at least 8 characters.";
            return;
        }

        Result = new PasswordResetRequest
        {
            TemporaryPassword = temporaryPassword,
            ForceChangeAtNextLogon = ForceChangeBox.IsChecked == true,
            WasGenerated = !manual
        };
        // Result is set only after both checks pass, so a cancelled dialog leaves it null.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
