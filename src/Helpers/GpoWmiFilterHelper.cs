/*
 * Reads the WMI filter link a GPO keeps in gPCWQLFilter, "[domain.example;{GUID};0]", and gives
 * the filter ID with and without braces, as msWMI-ID may store either form.
 */
namespace ADHelpdeskExplorer.Helpers;

public sealed record GpoWmiFilterLink(string FilterId, string FilterIdWithBraces)
{
    public static GpoWmiFilterLink None { get; } = new(string.Empty, string.Empty);
}

public static class GpoWmiFilterHelper
{
    /// <summary>
    /// Takes the first part that reads as a GUID, with or without braces, keeping its text as
    /// stored. No such part gives empty IDs.
    /// </summary>
    public static GpoWmiFilterLink ParseLink(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return GpoWmiFilterLink.None;
        }

        foreach (var part in raw.Trim().Trim('[', ']').Split(';'))
        {
            var id = part.Trim().Trim('{', '}').Trim();
            if (Guid.TryParse(id, out _))
            {
                return new GpoWmiFilterLink(id, "{" + id + "}");
            }
        }

        return GpoWmiFilterLink.None;
    }
}
