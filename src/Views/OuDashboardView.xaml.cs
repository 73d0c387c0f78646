/*
 * Double-clicking a node in the OU tree runs the view model's open-container command for that node
 * and marks the event handled. Other clicks are ignored.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class OuDashboardView : UserControl
{
    public OuDashboardView()
    {
        InitializeComponent();
    }

    private void OuTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not OuTabViewModel viewModel || OuTree.SelectedItem is not DirectoryContainerNode node)
        {
            return;
        }

        viewModel.OpenContainerCommand.Execute(node);
        e.Handled = true;
    }
}
