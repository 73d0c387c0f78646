/*
 * A window for a container-contents view model that passes the selected child row to its
 * open-selected command on double-click.
 */
using System.Windows;
using System.Windows.Controls;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class DirectoryContainerContentsWindow : Window
{
    public DirectoryContainerContentsWindow(DirectoryContainerContentsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Any selected item is passed to the command, whatever its type; with no selection nothing
    /// runs.
    /// </summary>
    private void ChildrenGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is DirectoryContainerContentsViewModel viewModel && ChildrenGrid.SelectedItem is not null)
        {
            viewModel.OpenSelectedCommand.Execute(ChildrenGrid.SelectedItem);
        }
    }
}
