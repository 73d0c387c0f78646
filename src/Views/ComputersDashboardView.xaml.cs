/*
 * Opens the details of the computer in the double-clicked results row through the tab view model.
 */
using System.Windows.Controls;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class ComputersDashboardView : System.Windows.Controls.UserControl
{
    public ComputersDashboardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// async void lets the handler await opening the details; a selected row that is not an
    /// AdComputerResult is ignored.
    /// </summary>
    private async void ResultsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is ComputersTabViewModel viewModel && ResultsGrid.SelectedItem is AdComputerResult computer)
        {
            await viewModel.OpenDetailsAsync(computer);
        }
    }
}
