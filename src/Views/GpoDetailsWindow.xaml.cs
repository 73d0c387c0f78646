/*
 * Window that shows policy details, owned by the main window and bound to the given view model.
 */
using System.Windows;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Views;

public partial class GpoDetailsWindow : Window
{
    public GpoDetailsWindow(GpoDetailsViewModel viewModel)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        DataContext = viewModel;
    }
}
