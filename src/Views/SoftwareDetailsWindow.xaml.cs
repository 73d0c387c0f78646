/*
 * Shows one installed software entry's detail fields in a window owned by the main window and
 * bound to a SoftwareDetailsViewModel; double-clicking a fields grid row passes the selected field
 * to the copy command.
 */
using ADHelpdeskExplorer.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ADHelpdeskExplorer.Views;

public partial class SoftwareDetailsWindow : Window
{
    public SoftwareDetailsWindow(SoftwareDetailsViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        DataContext = viewModel;
    }

    private void FieldsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is SoftwareDetailsViewModel { CopyFieldCommand: var copyFieldCommand } &&
            sender is DataGrid { SelectedItem: DetailFieldViewModel field })
        {
            copyFieldCommand.Execute(field);
        }
    }
}
