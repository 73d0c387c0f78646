/*
 * Picks the newest lastLogon among the answers of every domain controller asked (the attribute is
 * not replicated) and writes a note on how many answered and which failed.
 */
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Helpers;

/// <summary>
/// One controller's answer: a time (null when it has none for the account) or the error met.
/// </summary>
public sealed record LastLogonProbe(string DomainController, DateTime? LastLogon, string? Error);

public static class LastLogonEvidenceHelper
{
    /// <summary>
    /// For example, three probes with one failure give the note
    /// "Checked 3 domain controller(s); 1 failed: DC2 (The server is not operational.)."
    /// </summary>
    public static LastLogonEvidence SelectNewest(IEnumerable<LastLogonProbe> probes)
    {
        var all = probes.ToList();
        var failed = all.Where(probe => probe.Error is not null).ToList();
        var newest = all
            .Where(probe => probe.Error is null && probe.LastLogon is not null)
            .OrderByDescending(probe => probe.LastLogon)
            .FirstOrDefault();

        var note = $"Checked {all.Count} domain controller(s)";
        if (failed.Count > 0)
        {
            var names = failed.Select(probe => $"{NameOf(probe)} ({probe.Error!.Trim().TrimEnd('.')})");
            note += $"; {failed.Count} failed: {string.Join(", ", names)}";
        }

        note += ".";
        return new LastLogonEvidence
        {
            LastLogon = newest?.LastLogon,
            DomainController = newest?.DomainController ?? string.Empty,
            Note = note
        };
    }

    private static string NameOf(LastLogonProbe probe)
    {
        return string.IsNullOrWhiteSpace(probe.DomainController) ? "unknown controller" : probe.DomainController;
    }
}
