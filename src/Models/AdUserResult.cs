/*
 * One directory user as the lists and the details window show it. EnabledText reads an unknown
 * enabled state (flags not read) as "Unknown".
 */
namespace ADHelpdeskExplorer.Models;

public sealed class AdUserResult
{
    public string DisplayName { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string UserPrincipalName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string Office { get; set; } = string.Empty;
    public string EmployeeId { get; set; } = string.Empty;
    public string EmployeeNumber { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Manager { get; set; } = string.Empty;
    public string ManagerDistinguishedName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string DistinguishedName { get; set; } = string.Empty;
    public string ParentDistinguishedName { get; set; } = string.Empty;
    public string ParentDisplayName { get; set; } = string.Empty;
    public Guid? ObjectGuid { get; set; }
    /// <summary>
    /// Empty when no GUID was read, so bindings never see null.
    /// </summary>
    public string ObjectGuidText => ObjectGuid?.ToString() ?? string.Empty;
    public string Sid { get; set; } = string.Empty;
    public bool? IsEnabled { get; set; }
    public string EnabledText => AccountStatus.EnabledText(IsEnabled);
    public bool LockedOut { get; set; }
    /// <summary>
    /// Two-state, unlike EnabledText: LockedOut is a plain bool, so a lockout state that was never
    /// read shows as "Not locked".
    /// </summary>
    public string LockedOutText => LockedOut ? "Locked out" : "Not locked";
    public DateTime? PasswordLastSet { get; set; }
    public DateTime? LastLogonTimestamp { get; set; }
    public DateTime? AccountExpiration { get; set; }
    /// <summary>
    /// Image bytes exactly as stored on the object; null means none was set, and nothing in this
    /// class decodes them.
    /// </summary>
    public byte[]? ThumbnailPhoto { get; set; }
    public List<AdGroupResult> DirectGroups { get; } = new();
    /// <summary>
    /// Set apart from LastLogonTimestamp and null until filled; it pairs a lastLogon time with the
    /// domain controller that reported it and a note.
    /// </summary>
    public LastLogonEvidence? LastLogonEvidence { get; set; }
}

/// <summary>
/// Used by both AdUserResult and AdComputerResult, so users and computers show the same three words
/// for their enabled state.
/// </summary>
internal static class AccountStatus
{
    /// <summary>
    /// The switch on bool? covers true, false and null, so it is exhaustive and every input maps to
    /// exactly one word.
    /// </summary>
    public static string EnabledText(bool? isEnabled) => isEnabled switch
    {
        true => "Enabled",
        false => "Disabled",
        null => "Unknown"
    };
}
