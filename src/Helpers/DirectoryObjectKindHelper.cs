/*
 * Decides what kind of directory object a search result is from its objectClass values and
 * objectCategory. Computer is tested before user because a computer also carries class user.
 */
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Helpers;

public static class DirectoryObjectKindHelper
{
    public static DirectoryObjectKind FromObjectClasses(IReadOnlyList<string> objectClasses, string objectCategory)
    {
        bool Has(string objectClass) => objectClasses.Contains(objectClass, StringComparer.OrdinalIgnoreCase);

        // objectCategory holds the DN of the schema class, such as
        // "CN=Computer,CN=Schema,CN=Configuration,DC=corp,DC=example".
        var categoryName = DistinguishedNameHelper.GetLeafName(objectCategory);
        if (Has("computer") || string.Equals(categoryName, "Computer", StringComparison.OrdinalIgnoreCase))
        {
            return DirectoryObjectKind.Computer;
        }

        if (Has("user"))
        {
            return DirectoryObjectKind.User;
        }

        if (Has("group"))
        {
            return DirectoryObjectKind.Group;
        }

        if (Has("groupPolicyContainer"))
        {
            return DirectoryObjectKind.GroupPolicy;
        }

        if (Has("organizationalUnit"))
        {
            return DirectoryObjectKind.OrganizationalUnit;
        }

        if (Has("domainDNS"))
        {
            return DirectoryObjectKind.Domain;
        }

        if (Has("container") || Has("builtinDomain"))
        {
            return DirectoryObjectKind.Container;
        }

        return DirectoryObjectKind.Unknown;
    }
}
