/*
 * Records for the dashboards and the user actions: domain counts, metric tiles, lastLogon evidence
 * and a password reset request.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class DomainStats
{
    public int UserCount { get; set; }
    public int ComputerCount { get; set; }
    public int GroupCount { get; set; }
    public int GpoCount { get; set; }
    public DateTime RefreshedAt { get; set; }
}

public sealed class DashboardMetric
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

public sealed class LastLogonEvidence
{
    public DateTime? LastLogon { get; set; }
    public string DomainController { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class PasswordResetRequest
{
    public string TemporaryPassword { get; set; } = string.Empty;
    public bool ForceChangeAtNextLogon { get; set; }
    public bool WasGenerated { get; set; }
}
