/*
 * Lists a GPO's security filtering: the principals its ACL allows the Apply Group Policy extended
 * right, shown as account names where the SID translates.
 */
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ADHelpdeskExplorer.Helpers;

public static class GpoSecurityFilteringHelper
{
    /// <summary>
    /// The rightsGuid of the Apply-Group-Policy extended right.
    /// </summary>
    private static readonly Guid ApplyGroupPolicyRight = new("edacfd8f-ffb3-11d1-b41d-00a0c968f939");

    public static IReadOnlyList<string> ExtractSecurityFilteringPrincipals(ActiveDirectorySecurity security)
    {
        var principals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<ActiveDirectoryAccessRule>())
        {
            if (rule.AccessControlType != AccessControlType.Allow
                || (rule.ActiveDirectoryRights & ActiveDirectoryRights.ExtendedRight) == 0
                || rule.ObjectType != ApplyGroupPolicyRight
                || rule.IdentityReference is not SecurityIdentifier sid)
            {
                continue;
            }

            principals.Add(TranslateToAccountName(sid));
        }

        return principals.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Falls back to the SID text when the SID has no account, such as a deleted group
    /// (IdentityNotMappedException), or the lookup fails.
    /// </summary>
    private static string TranslateToAccountName(SecurityIdentifier sid)
    {
        try
        {
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch (SystemException)
        {
            return sid.Value;
        }
    }
}
