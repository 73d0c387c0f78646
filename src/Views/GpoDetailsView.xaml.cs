/*
 * Turns double-clicks in the policy details view into view model commands. A field row runs the
 * open-field command, and a linked location row runs the open-location command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class GpoDetailsView : UserControl
{
    public GpoDetailsView()
    {
        InitializeComponent();
    }

    private void FieldsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not GpoDetailsViewModel viewModel || FieldsGrid.SelectedItem is not DetailFieldViewModel field)
        {
            return;
        }

        viewModel.OpenFieldCommand.Execute(field);
        // Marking the event handled stops the double-click from reaching outer handlers once the
        // command has run.
        e.Handled = true;
    }

    private void LinkedLocationsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not GpoDetailsViewModel viewModel || LinkedLocationsGrid.SelectedItem is null)
        {
            return;
        }

        // The selected row is passed through untyped, so the command alone decides how to treat
        // it.
        viewModel.OpenLinkedLocationCommand.Execute(LinkedLocationsGrid.SelectedItem);
        e.Handled = true;
    }
}
