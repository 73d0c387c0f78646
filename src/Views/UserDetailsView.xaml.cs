/*
 * Code-behind for the user detail panel: double-clicking a fields grid row runs the user view
 * model's open-field command with the selected field, then marks the mouse event handled so other
 * listeners treat the double-click as consumed.
 */
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ADHelpdeskExplorer.Views;

public partial class UserDetailsView : UserControl
{
    public UserDetailsView()
    {
        InitializeComponent();
    }

    private void FieldsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is UserDetailsViewModel { OpenFieldCommand: var openFieldCommand } &&
            FieldsGrid.SelectedItem is DetailFieldViewModel field)
        {
            openFieldCommand.Execute(field);
            e.Handled = true;
        }
    }
}
