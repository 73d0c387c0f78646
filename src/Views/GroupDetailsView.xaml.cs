/*
 * Turns double-clicks in the group details view into view model commands. A field row runs the
 * open-field command, and a member row runs the open-member command; both mark the event handled.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class GroupDetailsView : UserControl
{
    public GroupDetailsView()
    {
        InitializeComponent();
    }

    private void FieldsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not GroupDetailsViewModel viewModel || FieldsGrid.SelectedItem is not DetailFieldViewModel field)
        {
            return;
        }

        viewModel.OpenFieldCommand.Execute(field);
        e.Handled = true;
    }

    private void MembersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not GroupDetailsViewModel viewModel || MembersGrid.SelectedItem is null)
        {
            return;
        }

        // The member row is passed as it is, whatever its type, so the command alone decides how
        // to open it.
        viewModel.OpenMemberCommand.Execute(MembersGrid.SelectedItem);
        e.Handled = true;
    }
}
