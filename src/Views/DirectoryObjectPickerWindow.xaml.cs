/*
 * Modal dialog that lets staff find a user, computer or group with one search text and pick it.
 * The button or Enter starts a search that runs the user, computer and group searches one after
 * another. Their hits go into one grid list tagged by type, and the count shows in the status
 * line. Select stores the highlighted row in SelectedObject and closes with DialogResult true,
 * while Cancel closes with false. Callers should therefore read SelectedObject only after a true
 * result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.Views;

public partial class DirectoryObjectPickerWindow : Window
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly AppSettings _settings;
    private readonly LoggingService _logger;
    private readonly DomainConnectionInfo _domain;
    /// <summary>
    /// Bound to the grid once in the constructor; each search clears and refills this same
    /// collection, so the grid updates without rebinding.
    /// </summary>
    private readonly ObservableCollection<DirectoryObjectOption> _results = new();

    public DirectoryObjectPickerWindow(ActiveDirectoryService activeDirectoryService, AppSettings settings, LoggingService logger, DomainConnectionInfo domain)
    {
        InitializeComponent();
        _activeDirectoryService = activeDirectoryService;
        _settings = settings;
        _logger = logger;
        _domain = domain;
        ResultsGrid.ItemsSource = _results;
    }

    public DirectoryObjectOption? SelectedObject { get; private set; }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        await SearchAsync();
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking Enter handled stops it from reaching other handlers once the search has been
            // started here.
            e.Handled = true;
            await SearchAsync();
        }
    }

    /// <summary>
    /// Rows come out as users first, then computers, then groups. For example, 2 users, 1 computer
    /// and 0 groups give three rows and "Found 3 object(s)."
    /// </summary>
    private async Task SearchAsync()
    {
        try
        {
            StatusText.Text = "Searching...";
            // Rows are added only after all three searches return, so a failure in any of them
            // leaves the list empty.
            _results.Clear();
            var users = await _activeDirectoryService.SearchUsersAsync(SearchBox.Text, _settings, _domain, CancellationToken.None);
            var computers = await _activeDirectoryService.SearchComputersAsync(SearchBox.Text, _settings, _domain, CancellationToken.None);
            var groups = await _activeDirectoryService.SearchGroupsAsync(SearchBox.Text, _settings, _domain, CancellationToken.None);

            foreach (var item in users)
            {
                _results.Add(new DirectoryObjectOption { ObjectType = "User", DisplayName = item.DisplayName, DistinguishedName = item.DistinguishedName });
            }

            foreach (var item in computers)
            {
                _results.Add(new DirectoryObjectOption { ObjectType = "Computer", DisplayName = item.ComputerName, DistinguishedName = item.DistinguishedName });
            }

            foreach (var item in groups)
            {
                _results.Add(new DirectoryObjectOption { ObjectType = "Group", DisplayName = item.DisplayName, DistinguishedName = item.DistinguishedName });
            }

            StatusText.Text = $"Found {_results.Count} object(s).";
        }
        catch (Exception ex)
        {
            _logger.Error("Directory object picker search failed.", ex);
            StatusText.Text = "Directory object search failed.";
        }
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedObject = ResultsGrid.SelectedItem as DirectoryObjectOption;
        if (SelectedObject == null)
        {
            StatusText.Text = "Select an object.";
            return;
        }

        // Setting DialogResult closes the window, and this line is reached only with a non-null
        // selection.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
