/*
 * Escapes values for LDAP search filters (RFC 4515) so typed text and distinguished names cannot
 * change the meaning of a filter, and builds simple equality filters from them.
 */
using System.Text;

namespace ADHelpdeskExplorer.Helpers;

public static class LdapFilterHelper
{
    /// <summary>
    /// Replaces the characters RFC 4515 reserves in an assertion value with their \XX hex form:
    /// backslash, asterisk, both parentheses and NUL.
    /// </summary>
    public static string EscapeFilterValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            switch (character)
            {
                case '\\':
                    builder.Append(@"\5c");
                    break;
                case '*':
                    builder.Append(@"\2a");
                    break;
                case '(':
                    builder.Append(@"\28");
                    break;
                case ')':
                    builder.Append(@"\29");
                    break;
                case '\0':
                    builder.Append(@"\00");
                    break;
                default:
                    builder.Append(character);
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// For example, attribute "sAMAccountName" and value "a*b" give "(sAMAccountName=a\2ab)".
    /// </summary>
    public static string BuildEqualityFilter(string attribute, string value)
    {
        return $"({attribute}={EscapeFilterValue(value)})";
    }
}
