/*
 * Small directory records: OUs, object kinds, tree nodes, container children, group members,
 * picker options and GPO link locations.
 */
using System.Collections.ObjectModel;

namespace ADHelpdeskExplorer.Models;

/// <summary>
/// Unknown is the first member and so equals default(0); an ObjectKind that is never set on the
/// records below reads as Unknown.
/// </summary>
public enum DirectoryObjectKind
{
    Unknown,
    User,
    Computer,
    Group,
    GroupPolicy,
    OrganizationalUnit,
    Container,
    Domain
}

/// <summary>
/// The record OuPickerService returns for the chosen organizational unit.
/// </summary>
public sealed class AdOuResult
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string DistinguishedName { get; set; } = string.Empty;
}

public sealed class DirectoryObjectInfo
{
    public string DisplayName { get; set; } = string.Empty;
    public DirectoryObjectKind ObjectKind { get; set; }
    public string DistinguishedName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ParentDistinguishedName { get; set; } = string.Empty;
    /// <summary>
    /// Maps each kind to a label; Unknown, and any integer outside the enum cast to it, falls to
    /// the discard arm and reads "Other".
    /// </summary>
    public string ObjectTypeText => ObjectKind switch
    {
        DirectoryObjectKind.User => "User",
        DirectoryObjectKind.Computer => "Computer",
        DirectoryObjectKind.Group => "Group",
        DirectoryObjectKind.GroupPolicy => "Group Policy",
        DirectoryObjectKind.OrganizationalUnit => "Organizational unit",
        DirectoryObjectKind.Container => "Container",
        DirectoryObjectKind.Domain => "Domain",
        _ => "Other"
    };
}

/// <summary>
/// One node of a container tree; children are held directly, while the parent is named only by its
/// distinguished name, not by reference.
/// </summary>
public sealed class DirectoryContainerNode
{
    public string DisplayName { get; set; } = string.Empty;
    public string DistinguishedName { get; set; } = string.Empty;
    public string ParentDistinguishedName { get; set; } = string.Empty;
    public DirectoryObjectKind ObjectKind { get; set; }
    /// <summary>
    /// An ObservableCollection raises change notifications, so child nodes added after binding
    /// appear in a bound tree view without rebinding.
    /// </summary>
    public ObservableCollection<DirectoryContainerNode> Children { get; } = new();
}

/// <summary>
/// ObjectClass is kept as the raw class text, not mapped to DirectoryObjectKind.
/// </summary>
public sealed class DirectoryMemberResult
{
    public string DisplayName { get; set; } = string.Empty;
    public string ObjectClass { get; set; } = string.Empty;
    public string DistinguishedName { get; set; } = string.Empty;
}

/// <summary>
/// ObjectType is plain text as well, so any filtering by type compares strings.
/// </summary>
public sealed class DirectoryObjectOption
{
    public string ObjectType { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DistinguishedName { get; set; } = string.Empty;
}

/// <summary>
/// One row of AdGpoResult.LinkedLocationItems; LocationType is free text, not a
/// DirectoryObjectKind.
/// </summary>
public sealed class GpoLinkedLocationResult
{
    public string DisplayName { get; set; } = string.Empty;
    public string LocationType { get; set; } = string.Empty;
    public string DistinguishedName { get; set; } = string.Empty;
}
