/*
 * Shows one service's detail fields in a window owned by the main window and bound to a
 * ServiceDetailsViewModel; double-clicking a row in the fields grid passes the selected field to
 * the view model's copy command.
 */
using ADHelpdeskExplorer.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ADHelpdeskExplorer.Views;

public partial class ServiceDetailsWindow : Window
{
    public ServiceDetailsWindow(ServiceDetailsViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        DataContext = viewModel;
    }

    private void FieldsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ServiceDetailsViewModel { CopyFieldCommand: var copyFieldCommand } &&
            sender is DataGrid { SelectedItem: DetailFieldViewModel field })
        {
            copyFieldCommand.Execute(field);
        }
    }
}
