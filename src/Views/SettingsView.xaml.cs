/*
 * Modal settings dialog whose buttons only set DialogResult, which closes a window opened with
 * ShowDialog and returns true for Apply or false for Close to the caller.
 */
using System.Windows;

namespace ADHelpdeskExplorer.Views;

public partial class SettingsView : Window
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
