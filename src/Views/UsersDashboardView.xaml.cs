/*
 * Opens a user's details when a search result row is double-clicked, handing the selected result
 * to the users tab view model and awaiting it so the UI thread stays free.
 */
using ADHelpdeskExplorer.ViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace ADHelpdeskExplorer.Views;

public partial class UsersDashboardView : UserControl
{
    public UsersDashboardView()
    {
        InitializeComponent();
    }

    private async void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is UsersTabViewModel viewModel && ResultsGrid.SelectedItem is Models.AdUserResult user)
        {
            await viewModel.OpenDetailsAsync(user);
        }
    }
}
