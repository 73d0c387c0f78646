/*
 * Double-clicking a row in the group results grid asks the view model to open that group's
 * details. Clicks without a selected group or the expected view model are ignored.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class GroupsDashboardView : UserControl
{
    public GroupsDashboardView()
    {
        InitializeComponent();
    }

    private async void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not GroupsTabViewModel viewModel || ResultsGrid.SelectedItem is not ADHelpdeskExplorer.Models.AdGroupResult group)
        {
            return;
        }

        await viewModel.OpenDetailsAsync(group);
    }
}
