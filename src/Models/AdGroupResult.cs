/*
 * One directory group. Category and Scope are decoded from the groupType bits: the high bit marks
 * a security group, and the low bits give the scope.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class AdGroupResult
{
    private const int SecurityEnabled = unchecked((int)0x80000000);

    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Groups are named through Name alone, so the display name is that name.
    /// </summary>
    public string DisplayName => Name;
    public string SamAccountName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ManagedBy { get; set; } = string.Empty;
    public string ManagedByDistinguishedName { get; set; } = string.Empty;
    public int GroupType { get; set; }
    public string Category => (GroupType & SecurityEnabled) != 0 ? "Security" : "Distribution";
    public string Scope => GroupType switch
    {
        _ when (GroupType & 0x1) != 0 => "Built-in",
        _ when (GroupType & 0x2) != 0 => "Global",
        _ when (GroupType & 0x4) != 0 => "Domain local",
        _ when (GroupType & 0x8) != 0 => "Universal",
        _ => "Unknown"
    };
    public string DistinguishedName { get; set; } = string.Empty;
    public string ParentDistinguishedName { get; set; } = string.Empty;
    public string ParentDisplayName { get; set; } = string.Empty;
    public Guid? ObjectGuid { get; set; }
    public string ObjectGuidText => ObjectGuid?.ToString() ?? string.Empty;
    public string Sid { get; set; } = string.Empty;
    public List<AdGroupResult> DirectGroups { get; } = new();
    public List<DirectoryMemberResult> Members { get; } = new();
}
