/*
 * Backs the GPO details window: it holds one AdGpoResult, flattens it into labelled
 * DetailFieldViewModel rows plus a list of linked locations, and exposes commands that copy values
 * or open related objects. The constructor builds the rows from the GPO it was given, so the
 * window has content before LoadAsync runs. LoadAsync then fetches a fresh copy by distinguished
 * name, and assigning it to Gpo rebuilds every row. Copy and open actions all go through CopyText,
 * which reports the clipboard result in StatusMessage; navigation or the console launch may then
 * overwrite that message.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class GpoDetailsViewModel : ViewModelBase
{
    private readonly ActiveDirectoryService _activeDirectoryService;
    private readonly ClipboardService _clipboardService;
    private readonly LoggingService _logger;
    private readonly DomainConnectionInfo _domain;
    private readonly GpmcLauncherService _gpmcLauncherService;
    private readonly DirectoryNavigationService _navigationService;
    /// <summary>
    /// Not readonly because LoadAsync replaces it with the refreshed result through the Gpo setter.
    /// </summary>
    private AdGpoResult _gpo;
    private bool _isLoading;
    /// <summary>
    /// Matches the first message LoadAsync sets, so the window reads as loading from the moment it
    /// is built.
    /// </summary>
    private string _statusMessage = "Loading GPO details...";

    public GpoDetailsViewModel(
        AdGpoResult gpo,
        ActiveDirectoryService activeDirectoryService,
        ClipboardService clipboardService,
        LoggingService logger,
        DomainConnectionInfo domain,
        GpmcLauncherService gpmcLauncherService,
        DirectoryNavigationService navigationService)
    {
        _gpo = gpo;
        _activeDirectoryService = activeDirectoryService;
        _clipboardService = clipboardService;
        _logger = logger;
        _domain = domain;
        _gpmcLauncherService = gpmcLauncherService;
        _navigationService = navigationService;

        // Disabled while IsLoading is true, and given CancellationToken.None, so a refresh started
        // from the window cannot be cancelled.
        RefreshCommand = new AsyncRelayCommand(() => LoadAsync(CancellationToken.None), () => !IsLoading);
        CopySummaryCommand = new RelayCommand(CopySummary);
        // A missing or non-string parameter reaches CopyText as null.
        CopyFieldCommand = new RelayCommand(parameter => CopyText(parameter as string));
        // A null or wrong-typed parameter becomes null, which OpenFieldAsync answers with a prompt
        // instead of acting.
        OpenFieldCommand = new AsyncRelayCommand(parameter => OpenFieldAsync(parameter as DetailFieldViewModel));
        OpenLinkedLocationCommand = new AsyncRelayCommand(parameter => OpenLinkedLocationAsync(parameter as GpoLinkedLocationResult));
        // Gpo.Name is what the rows label "Name/GUID", so this copies that value rather than
        // ObjectGuidText.
        CopyGuidCommand = new RelayCommand(() => CopyText(Gpo.Name));
        CopyDistinguishedNameCommand = new RelayCommand(() => CopyText(Gpo.DistinguishedName));
        CopySysvolPathCommand = new RelayCommand(() => CopyText(Gpo.FileSystemPath));
        OpenGpmcCommand = new RelayCommand(OpenGpmc);

        // Fills Fields and LinkedLocations from the passed-in GPO straight away.
        RefreshFromGpo();
    }

    public AdGpoResult Gpo
    {
        get => _gpo;
        private set
        {
            // Rows are rebuilt only when SetProperty reports a real change; HeaderText is computed
            // from Gpo, so its change has to be raised by hand.
            if (SetProperty(ref _gpo, value))
            {
                OnPropertyChanged(nameof(HeaderText));
                RefreshFromGpo();
            }
        }
    }

    public ObservableCollection<DetailFieldViewModel> Fields { get; } = new();

    public ObservableCollection<GpoLinkedLocationResult> LinkedLocations { get; } = new();

    public string HeaderText => Gpo.DisplayName;

    public AsyncRelayCommand RefreshCommand { get; }

    public RelayCommand CopySummaryCommand { get; }

    public RelayCommand CopyFieldCommand { get; }

    public AsyncRelayCommand OpenFieldCommand { get; }

    public AsyncRelayCommand OpenLinkedLocationCommand { get; }

    public RelayCommand CopyGuidCommand { get; }

    public RelayCommand CopyDistinguishedNameCommand { get; }

    public RelayCommand CopySysvolPathCommand { get; }

    public RelayCommand OpenGpmcCommand { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                // Without this the refresh button would keep its disabled state after a load ends.
                RefreshCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // RefreshCommand's guard reads this flag, which blocks a second refresh from the button
        // while one is running.
        IsLoading = true;
        StatusMessage = "Loading GPO details...";

        try
        {
            var refreshed = await _activeDirectoryService.LoadGpoDetailsAsync(Gpo.DistinguishedName, _domain, cancellationToken);

            // A missing GPO leaves the previous Gpo and its rows on screen; only the status
            // changes.
            if (refreshed is null)
            {
                StatusMessage = "The selected GPO could not be found.";
                return;
            }

            // Goes through the setter, which raises HeaderText and rebuilds Fields and
            // LinkedLocations.
            Gpo = refreshed;
            StatusMessage = "GPO details loaded.";
        }
        catch (AdOperationException ex)
        {
            // This exception already carries a user-facing message and is not logged here; any
            // other exception is logged and replaced by a generic message.
            StatusMessage = ex.FriendlyMessage;
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected GPO detail error.", ex);
            StatusMessage = "GPO details could not be loaded. Technical details were written to the log file.";
        }
        finally
        {
            // Also runs after the early return for a missing GPO, so the refresh button is always
            // re-enabled.
            IsLoading = false;
        }
    }

    private void RefreshFromGpo()
    {
        // Rows are cleared and re-added, so the order of the AddField calls below is the order
        // shown.
        Fields.Clear();

        AddField("Display name", Gpo.DisplayName);
        AddField("Name/GUID", Gpo.Name, canCopy: true);
        AddField("Status", Gpo.Status);
        AddField("Version", Gpo.VersionText);
        AddField("SYSVOL path", Gpo.FileSystemPath, canCopy: true);
        AddField("Owner", Gpo.Owner);
        AddField("Created", AdTimestampHelper.Format(Gpo.WhenCreated));
        AddField("Changed", AdTimestampHelper.Format(Gpo.WhenChanged));
        AddField("Linked locations", Gpo.LinkedLocations);
        // The only row given a navigation target; every other row keeps the Unknown kind and an
        // empty distinguished name.
        AddField("Parent OU / Container", Gpo.ParentDisplayName, navigationKind: DirectoryObjectKind.Container, navigationDn: Gpo.ParentDistinguishedName);
        AddField("Security filtering", Gpo.SecurityFilteringPrincipals);
        AddField("WMI filter", Gpo.WmiFilterName);
        AddField("WMI filter ID", Gpo.WmiFilterId, canCopy: true);
        AddField("WMI filter description", Gpo.WmiFilterDescription);
        AddField("WMI filter query", Gpo.WmiFilterQueries);
        AddField("WMI filter raw", Gpo.WmiFilterRaw, canCopy: true);
        AddField("Distinguished name", Gpo.DistinguishedName, canCopy: true);
        AddField("Object GUID", Gpo.ObjectGuidText, canCopy: true);

        // Copied item by item into the bound collection rather than replacing it, so existing
        // bindings keep working.
        LinkedLocations.Clear();
        foreach (var location in Gpo.LinkedLocationItems)
        {
            LinkedLocations.Add(location);
        }
    }

    private void AddField(string label, string value, bool canCopy = false, DirectoryObjectKind navigationKind = DirectoryObjectKind.Unknown, string navigationDn = "")
    {
        // Whitespace-only counts as missing: a value of "  " shows "Not set" while CopyValue keeps
        // "  ", and CanCopy is then true only if the caller passed canCopy.
        var hasValue = !string.IsNullOrWhiteSpace(value);

        Fields.Add(new DetailFieldViewModel
        {
            Label = label,
            Value = hasValue ? value : "Not set",
            CopyValue = value,
            CanCopy = hasValue || canCopy,
            NavigationKind = navigationKind,
            NavigationDistinguishedName = navigationDn
        });
    }

    private async Task OpenFieldAsync(DetailFieldViewModel? field)
    {
        if (field is null)
        {
            StatusMessage = "Select a detail to copy.";
            return;
        }

        // The value is copied even when the row cannot navigate.
        CopyText(field.CopyValue);

        if (field.IsNavigable)
        {
            // Replaces the message CopyText just set.
            StatusMessage = $"Copied {field.Label}. Opening related object...";
            await _navigationService.OpenByDistinguishedNameAsync(field.NavigationDistinguishedName);
        }
    }

    private async Task OpenLinkedLocationAsync(GpoLinkedLocationResult? location)
    {
        if (location is null)
        {
            StatusMessage = "Select a linked OU or domain to open.";
            return;
        }

        // The distinguished name is copied before the container opens, so it is on the clipboard
        // either way.
        CopyText(location.DistinguishedName);
        await _navigationService.OpenContainerAsync(location.DistinguishedName, location.DisplayName);
    }

    private void CopySummary()
    {
        var builder = new StringBuilder();
        // Empty properties still get their line, with nothing after the colon.
        builder.AppendLine($"GPO: {Gpo.DisplayName}");
        builder.AppendLine($"Name/GUID: {Gpo.Name}");
        builder.AppendLine($"Status: {Gpo.Status}");
        builder.AppendLine($"Version: {Gpo.VersionText}");
        builder.AppendLine($"SYSVOL Path: {Gpo.FileSystemPath}");
        builder.AppendLine($"Linked Locations: {Gpo.LinkedLocations}");
        builder.AppendLine($"Security Filtering: {Gpo.SecurityFilteringPrincipals}");
        builder.AppendLine($"WMI Filter: {Gpo.WmiFilterName}");
        builder.AppendLine($"WMI Filter Query: {Gpo.WmiFilterQueries}");
        builder.AppendLine($"Distinguished Name: {Gpo.DistinguishedName}");
        CopyText(builder.ToString());
    }

    private void OpenGpmc()
    {
        // Copies the identifiers first, so they can be pasted into the console to find this GPO.
        CopyText($"GPO: {Gpo.DisplayName}{Environment.NewLine}Name/GUID: {Gpo.Name}{Environment.NewLine}Distinguished Name: {Gpo.DistinguishedName}");
        var plan = _gpmcLauncherService.Launch();
        // When the launch plan cannot launch, its own message replaces the copy status.
        StatusMessage = plan.CanLaunch
            ? "Opening Group Policy Management Console. GPO details were copied to the clipboard."
            : plan.Message;
    }

    private void CopyText(string? text)
    {
        // The message depends only on whether TrySetText reported success.
        StatusMessage = _clipboardService.TrySetText(text)
            ? "Copied to clipboard."
            : "Nothing was copied.";
    }
}
