/*
 * Shows a computer-details view model in a window owned by the application's main window.
 */
using System.Windows;
using System.Windows.Controls;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class ComputerDetailsWindow : Window
{
    public ComputerDetailsWindow(ComputerDetailsViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        DataContext = viewModel;
    }
}
