/*
 * Splits distinguished names into the leaf name and the parent path. A comma escaped with a
 * backslash belongs to a name; an escaped backslash before a comma leaves the comma a separator.
 */
using System.Text;

namespace ADHelpdeskExplorer.Helpers;

public static class DistinguishedNameHelper
{
    /// <summary>
    /// For example, "CN=Smith\, Ann,OU=Staff,DC=corp,DC=example" gives "OU=Staff,DC=corp,DC=example";
    /// a DN with a single part gives an empty string.
    /// </summary>
    public static string GetParentDistinguishedName(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return string.Empty;
        }

        var separator = FindFirstSeparator(distinguishedName);
        return separator < 0 ? string.Empty : distinguishedName[(separator + 1)..].Trim();
    }

    /// <summary>
    /// The leaf name of the parent, such as "Staff" for a user in OU=Staff.
    /// </summary>
    public static string GetParentDisplayName(string distinguishedName)
    {
        return GetLeafName(GetParentDistinguishedName(distinguishedName));
    }

    /// <summary>
    /// The unescaped value of the first part, such as "Smith, Ann" for "CN=Smith\, Ann,OU=Staff,...".
    /// A part without "=" is returned as it stands.
    /// </summary>
    public static string GetLeafName(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return string.Empty;
        }

        var separator = FindFirstSeparator(distinguishedName);
        var firstPart = separator < 0 ? distinguishedName : distinguishedName[..separator];
        var equals = firstPart.IndexOf('=');
        var value = equals < 0 ? firstPart : firstPart[(equals + 1)..];
        return Unescape(value.Trim());
    }

    /// <summary>
    /// The DN an object takes when moved: its own first part, unchanged, under the target. For
    /// example, "CN=Smith\, Ann,OU=Staff,DC=corp" moved to "OU=Leavers,DC=corp" gives
    /// "CN=Smith\, Ann,OU=Leavers,DC=corp".
    /// </summary>
    public static string GetMovedDistinguishedName(string distinguishedName, string targetDistinguishedName)
    {
        var separator = FindFirstSeparator(distinguishedName);
        var firstPart = separator < 0 ? distinguishedName : distinguishedName[..separator];
        return $"{firstPart.Trim()},{targetDistinguishedName}";
    }

    private static int FindFirstSeparator(string distinguishedName)
    {
        for (var index = 0; index < distinguishedName.Length; index++)
        {
            var character = distinguishedName[index];
            if (character == '\\')
            {
                // The escaped character is never a separator.
                index++;
            }
            else if (character == ',')
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Turns "\," "\+" "\\" and the like into the character itself.
    /// </summary>
    private static string Unescape(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] == '\\' && index + 1 < value.Length)
            {
                index++;
            }

            builder.Append(value[index]);
        }

        return builder.ToString();
    }
}
