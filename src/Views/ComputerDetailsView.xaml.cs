/*
 * Turns a double-click on a row of the fields grid into the view model's open-field command for
 * that field.
 */
using System.Windows;
using System.Windows.Controls;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class ComputerDetailsView : System.Windows.Controls.UserControl
{
    public ComputerDetailsView()
    {
        InitializeComponent();
    }

    private void FieldsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Nothing runs unless the context is the expected view model and a field row is selected;
        // Handled stops the event from bubbling further.
        if (DataContext is ComputerDetailsViewModel viewModel && FieldsGrid.SelectedItem is DetailFieldViewModel field)
        {
            viewModel.OpenFieldCommand.Execute(field);
            e.Handled = true;
        }
    }
}
