/*
 * Hosts a user detail view model in a window owned by the application's main window.
 */
using ADHelpdeskExplorer.ViewModels;
using System.Windows;

namespace ADHelpdeskExplorer.Views;

public partial class UserDetailsWindow : Window
{
    public UserDetailsWindow(UserDetailsViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        DataContext = viewModel;
    }
}
