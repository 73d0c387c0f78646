/*
 * Modal dialog for choosing an organisational unit. When the window loads it lists every OU. After
 * that, the button or Enter reloads the full list when the search box is blank, and otherwise runs
 * a text search. Select stores the highlighted row in SelectedOu and closes with DialogResult
 * true, while Cancel closes with false.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.Views;

public partial class OuPickerWindow : Window
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly LoggingService _logger;
    private readonly DomainConnectionInfo _domain;
    private readonly ObservableCollection<AdOuResult> _results = new();

    public OuPickerWindow(ActiveDirectoryService activeDirectoryService, LoggingService logger, DomainConnectionInfo domain)
    {
        InitializeComponent();
        _activeDirectoryService = activeDirectoryService;
        _logger = logger;
        _domain = domain;
        ResultsGrid.ItemsSource = _results;
    }

    public AdOuResult? SelectedOu { get; private set; }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadOusAsync(loadAll: true);
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only box falls back to loading all OUs rather than searching for
        // nothing.
        await LoadOusAsync(loadAll: string.IsNullOrWhiteSpace(SearchBox.Text));
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await LoadOusAsync(loadAll: string.IsNullOrWhiteSpace(SearchBox.Text));
        }
    }

    /// <summary>
    /// loadAll chooses which service call runs and how the status reads. For example, a blank box
    /// shows "Loading OUs..." and then "Loaded 12 OU(s).", while typed text shows "Searching..."
    /// and then "Found 12 OU(s)."
    /// </summary>
    private async Task LoadOusAsync(bool loadAll)
    {
        try
        {
            StatusText.Text = loadAll ? "Loading OUs..." : "Searching...";
            // Clearing before the await empties the grid while the load runs, and a failed load
            // leaves it empty.
            _results.Clear();

            var items = loadAll
                ? await _activeDirectoryService.LoadAllOusAsync(_domain, CancellationToken.None)
                : await _activeDirectoryService.SearchOusAsync(SearchBox.Text, _domain, CancellationToken.None);

            foreach (var item in items)
            {
                _results.Add(item);
            }

            StatusText.Text = loadAll
                ? $"Loaded {_results.Count} OU(s)."
                : $"Found {_results.Count} OU(s).";
        }
        catch (Exception ex)
        {
            _logger.Error("OU picker search failed.", ex);
            StatusText.Text = "OU search failed.";
        }
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedOu = ResultsGrid.SelectedItem as AdOuResult;
        if (SelectedOu == null)
        {
            StatusText.Text = "Select an OU.";
            return;
        }

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
