/*
 * The user's saved options, stored as JSON by SettingsService. Both searches are on and disabled
 * accounts are left out until the user changes them.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class AppSettings
{
    public bool SearchUsers { get; set; } = true;
    public bool SearchComputers { get; set; } = true;
    public bool IncludeDisabledUsers { get; set; }
    public bool IncludeDisabledComputers { get; set; }
    public int SearchResultLimit { get; set; } = 250;
    public string? LastSelectedDomainController { get; set; }
}
