/*
 * Intune and Entra signals of a remote computer: cloud join and MDM enrollment read from its
 * registry, the Intune Management Extension, and the parsed output of dsregcmd /status.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class WmiDeviceManagementInfo
{
    public bool EntraJoinDetected { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string JoinUser { get; set; } = string.Empty;
    public bool MdmEnrollmentDetected { get; set; }
    public int MdmEnrollmentCount { get; set; }
    public bool IntuneManagementExtensionInstalled { get; set; }
    public string IntuneManagementExtensionServiceState { get; set; } = string.Empty;
    public string IntuneManagementExtensionVersion { get; set; } = string.Empty;
    public DsRegStatusInfo? DsRegStatus { get; set; }
}

public sealed class DsRegStatusInfo
{
    public bool CollectionSucceeded { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string RawOutput { get; set; } = string.Empty;
    public bool AzureAdJoined { get; set; }
    public bool DomainJoined { get; set; }
    public bool WorkplaceJoined { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string TenantName { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string MdmUrl { get; set; } = string.Empty;
    public bool WamDefaultSet { get; set; }
    public bool NgcSet { get; set; }
}
