/*
 * Reads a gPLink value, a run of "[LDAP://<GPO DN>;<options>]" entries, to tell whether a
 * container links a given GPO.
 */
namespace ADHelpdeskExplorer.Helpers;

public static class GpoLinkHelper
{
    private const string LdapPrefix = "LDAP://";

    /// <summary>
    /// True when one entry's DN, the text between "LDAP://" and ";", equals the GPO's DN ignoring
    /// case (gPLink usually writes "cn=" in lower case).
    /// </summary>
    public static bool ContainsGpo(string gPLink, string gpoDistinguishedName)
    {
        if (string.IsNullOrWhiteSpace(gPLink) || string.IsNullOrWhiteSpace(gpoDistinguishedName))
        {
            return false;
        }

        var target = gpoDistinguishedName.Trim();
        foreach (var entry in gPLink.Split(['[', ']'], StringSplitOptions.RemoveEmptyEntries))
        {
            var start = entry.IndexOf(LdapPrefix, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                continue;
            }

            start += LdapPrefix.Length;
            var end = entry.IndexOf(';', start);
            var linkedDn = (end < 0 ? entry[start..] : entry[start..end]).Trim();
            if (string.Equals(linkedDn, target, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
