/*
 * Hosts a WMI actions view model in a window owned by the main window. Double-clicks on the
 * software, services and events grids each pass the selected row to the matching open-details
 * command.
 */
using System.Windows;
using System.Windows.Controls;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class ComputerWmiActionsWindow : Window
{
    public ComputerWmiActionsWindow(ComputerWmiActionsViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        DataContext = viewModel;
    }

    /// <summary>
    /// The grid is taken from sender, and with no selected row the command is not run; the event is
    /// left unhandled.
    /// </summary>
    private void SoftwareGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is ComputerWmiActionsViewModel viewModel && sender is DataGrid grid && grid.SelectedItem is not null)
        {
            viewModel.OpenSoftwareDetailsCommand.Execute(grid.SelectedItem);
        }
    }

    private void ServicesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is ComputerWmiActionsViewModel viewModel && sender is DataGrid grid && grid.SelectedItem is not null)
        {
            viewModel.OpenServiceDetailsCommand.Execute(grid.SelectedItem);
        }
    }

    private void EventsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is ComputerWmiActionsViewModel viewModel && sender is DataGrid grid && grid.SelectedItem is not null)
        {
            viewModel.OpenEventDetailsCommand.Execute(grid.SelectedItem);
        }
    }
}
