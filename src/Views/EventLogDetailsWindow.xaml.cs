/*
 * Shows the details of one event log entry in a window owned by the main window; double-clicking a
 * field row copies that field through the view model's copy command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class EventLogDetailsWindow : Window
{
    public EventLogDetailsWindow(EventLogDetailsViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        DataContext = viewModel;
    }

    private void FieldsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // These checks skip clicks made without the expected view model or on empty space where no
        // field row is selected.
        if (DataContext is EventLogDetailsViewModel viewModel &&
            sender is DataGrid grid &&
            grid.SelectedItem is DetailFieldViewModel field)
        {
            viewModel.CopyFieldCommand.Execute(field);
        }
    }
}
