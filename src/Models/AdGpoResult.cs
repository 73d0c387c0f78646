/*
 * One Group Policy object with its decoded status and versions, its links, WMI filter and
 * security filtering.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class AdGpoResult
{
    public string DisplayName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DistinguishedName { get; set; } = string.Empty;
    public string ParentDistinguishedName { get; set; } = string.Empty;
    public string ParentDisplayName { get; set; } = string.Empty;
    public Guid? ObjectGuid { get; set; }
    /// <summary>
    /// Empty when ObjectGuid is null; otherwise the standard hyphenated Guid text.
    /// </summary>
    public string ObjectGuidText => ObjectGuid?.ToString() ?? string.Empty;
    public string FileSystemPath { get; set; } = string.Empty;
    /// <summary>
    /// The raw flag value is kept beside Status, but nothing here derives Status from Flags, so
    /// whoever fills the object sets both.
    /// </summary>
    public int Flags { get; set; }
    public string Status { get; set; } = string.Empty;
    public int UserVersion { get; set; }
    public int ComputerVersion { get; set; }
    /// <summary>
    /// Built from the two counters on every read, e.g. UserVersion 3 and ComputerVersion 7 give
    /// "User 3, Computer 7".
    /// </summary>
    public string VersionText => $"User {UserVersion}, Computer {ComputerVersion}";
    public DateTime? WhenCreated { get; set; }
    public DateTime? WhenChanged { get; set; }
    public string Owner { get; set; } = string.Empty;
    /// <summary>
    /// Kept next to the separate WMI filter Id, Name, Description and Queries fields; this class
    /// links none of them, so the loader keeps them consistent.
    /// </summary>
    public string WmiFilterRaw { get; set; } = string.Empty;
    public string WmiFilterId { get; set; } = string.Empty;
    public string WmiFilterName { get; set; } = string.Empty;
    public string WmiFilterDescription { get; set; } = string.Empty;
    public string WmiFilterQueries { get; set; } = string.Empty;
    public string LinkedLocations { get; set; } = string.Empty;
    /// <summary>
    /// Holds one row per link next to the single LinkedLocations string; nothing here keeps the two
    /// in step.
    /// </summary>
    public List<GpoLinkedLocationResult> LinkedLocationItems { get; } = new();
    public string SecurityFilteringPrincipals { get; set; } = string.Empty;
}
