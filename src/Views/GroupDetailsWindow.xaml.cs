/*
 * Window that shows group details, owned by the main window and bound to the given view model.
 */
using System.Windows;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class GroupDetailsWindow : Window
{
    public GroupDetailsWindow(GroupDetailsViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        DataContext = viewModel;
    }
}
