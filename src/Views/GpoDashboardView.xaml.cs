/*
 * Double-clicking a row in the policy results grid asks the view model to open that policy's
 * details. Clicks without a selected policy or the expected view model are ignored.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class GpoDashboardView : UserControl
{
    public GpoDashboardView()
    {
        InitializeComponent();
    }

    private async void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not GpoTabViewModel viewModel || ResultsGrid.SelectedItem is not ADHelpdeskExplorer.Models.AdGpoResult gpo)
        {
            return;
        }

        await viewModel.OpenDetailsAsync(gpo);
    }
}
