/*
 * One directory computer account as the lists and the details window show it.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class AdComputerResult
{
    public string ComputerName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DnsHostName { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
    public string OperatingSystemVersion { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ManagedBy { get; set; } = string.Empty;
    public string ManagedByDistinguishedName { get; set; } = string.Empty;
    public DateTime? LastLogonTimestamp { get; set; }
    public string DistinguishedName { get; set; } = string.Empty;
    public string ParentDistinguishedName { get; set; } = string.Empty;
    public string ParentDisplayName { get; set; } = string.Empty;
    public Guid? ObjectGuid { get; set; }
    /// <summary>
    /// Empty when no GUID was read; otherwise Guid.ToString() gives the hyphenated 36-character
    /// form, so a bound column never gets null.
    /// </summary>
    public string ObjectGuidText => ObjectGuid?.ToString() ?? string.Empty;
    public string Sid { get; set; } = string.Empty;
    public bool? IsEnabled { get; set; }
    /// <summary>
    /// Shares its wording with users through AccountStatus, so a null IsEnabled shows as "Unknown"
    /// and not as "Disabled".
    /// </summary>
    public string EnabledText => AccountStatus.EnabledText(IsEnabled);
    public string LikelyAssignedUser { get; set; } = string.Empty;
    /// <summary>
    /// Get-only and created with the object, so callers fill it with Add and it is never null; an
    /// empty list means no direct groups were added.
    /// </summary>
    public List<AdGroupResult> DirectGroups { get; } = new();
}
