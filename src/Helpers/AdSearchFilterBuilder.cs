/*
 * Builds the LDAP filters for the list screens: users, computers, groups, GPOs and OUs. Typed text
 * is escaped and matched as a substring against the names a helpdesk is likely to type; disabled
 * accounts are left out unless the settings include them.
 */
namespace ADHelpdeskExplorer.Helpers;

public static class AdSearchFilterBuilder
{
    private const string UserBase = "(objectCategory=person)(objectClass=user)";
    private const string ComputerBase = "(objectCategory=computer)";
    private const string GroupBase = "(objectCategory=group)";
    private const string GpoBase = "(objectClass=groupPolicyContainer)";
    private const string OuBase = "(objectClass=organizationalUnit)";

    /// <summary>
    /// Bit 2 (ACCOUNTDISABLE) of userAccountControl, tested with the bitwise-AND matching rule.
    /// </summary>
    private const string NotDisabled = "(!(userAccountControl:1.2.840.113556.1.4.803:=2))";

    private static readonly string[] UserSearchAttributes =
    [
        "displayName",
        "sAMAccountName",
        "userPrincipalName",
        "mail",
        "givenName",
        "sn",
        "cn",
        "employeeID",
        "description"
    ];

    private static readonly string[] ComputerSearchAttributes =
    [
        "name",
        "dNSHostName",
        "sAMAccountName",
        "description"
    ];

    private static readonly string[] GroupSearchAttributes =
    [
        "name",
        "sAMAccountName",
        "description"
    ];

    // GPO objects are named by their GUID, so name matches a pasted GUID and displayName the
    // friendly name.
    private static readonly string[] GpoSearchAttributes =
    [
        "displayName",
        "name"
    ];

    private static readonly string[] OuSearchAttributes =
    [
        "ou",
        "name",
        "description"
    ];

    public static string BuildUserFilter(string searchText, bool includeDisabled)
    {
        return Combine(UserBase, includeDisabled ? string.Empty : NotDisabled, BuildTextClause(searchText, UserSearchAttributes));
    }

    public static string BuildUserInitialLoadFilter(bool includeDisabled)
    {
        return Combine(UserBase, includeDisabled ? string.Empty : NotDisabled);
    }

    public static string BuildComputerFilter(string searchText, bool includeDisabled)
    {
        return Combine(ComputerBase, includeDisabled ? string.Empty : NotDisabled, BuildTextClause(searchText, ComputerSearchAttributes));
    }

    public static string BuildComputerInitialLoadFilter(bool includeDisabled)
    {
        return Combine(ComputerBase, includeDisabled ? string.Empty : NotDisabled);
    }

    public static string BuildGroupFilter(string searchText)
    {
        return Combine(GroupBase, BuildTextClause(searchText, GroupSearchAttributes));
    }

    public static string BuildGroupInitialLoadFilter()
    {
        return Combine(GroupBase);
    }

    public static string BuildGpoFilter(string searchText)
    {
        return Combine(GpoBase, BuildTextClause(searchText, GpoSearchAttributes));
    }

    public static string BuildGpoInitialLoadFilter()
    {
        return Combine(GpoBase);
    }

    public static string BuildOuFilter(string searchText)
    {
        return Combine(OuBase, BuildTextClause(searchText, OuSearchAttributes));
    }

    /// <summary>
    /// For example, text "smi" over displayName and mail gives "(|(displayName=*smi*)(mail=*smi*))".
    /// Blank text gives no clause, so the filter matches every object of the kind.
    /// </summary>
    private static string BuildTextClause(string searchText, IReadOnlyList<string> attributes)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return string.Empty;
        }

        var escaped = LdapFilterHelper.EscapeFilterValue(searchText.Trim());
        return "(|" + string.Concat(attributes.Select(attribute => $"({attribute}=*{escaped}*)")) + ")";
    }

    private static string Combine(params string[] parts)
    {
        return "(&" + string.Concat(parts) + ")";
    }
}
