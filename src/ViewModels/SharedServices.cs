/*
 * The services and current domain handed from the main view model to tabs, navigation and detail
 * windows. MainViewModel builds a fresh instance, with a snapshot of Domain, each time it is asked.
 */
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class SharedServices
{
    public DomainConnectionInfo Domain { get; init; } = null!;
    public ClipboardService ClipboardService { get; init; } = null!;
    public LoggingService Logger { get; init; } = null!;
    public ConfirmationService ConfirmationService { get; init; } = null!;
    public PasswordResetDialogService PasswordResetDialogService { get; init; } = null!;
    public OuPickerService OuPickerService { get; init; } = null!;
    public DirectoryObjectPickerService DirectoryObjectPickerService { get; init; } = null!;
    public GpmcLauncherService GpmcLauncherService { get; init; } = null!;
    public ComputerManagementService ComputerManagementService { get; init; } = null!;
}
