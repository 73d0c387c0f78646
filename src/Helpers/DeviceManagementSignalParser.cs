/*
 * Turns the raw Entra join, MDM enrollment and Intune Management Extension signals read from a
 * remote registry into one device management record.
 */
using System.Collections.Generic;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Helpers;

public static class DeviceManagementSignalParser
{
    /// <summary>
    /// Any value under a JoinInfo subkey counts as an Entra join; TenantId and UserEmail come from
    /// those values. A null service state becomes an empty string.
    /// </summary>
    public static WmiDeviceManagementInfo FromRegistrySignals(
        Dictionary<string, string> joinValues,
        int enrollmentCount,
        bool intuneKeyExists,
        string? intuneServiceState,
        string intuneVersion)
    {
        return new WmiDeviceManagementInfo
        {
            EntraJoinDetected = joinValues.Count > 0,
            TenantId = joinValues.TryGetValue("TenantId", out string? tenantId) ? tenantId : string.Empty,
            JoinUser = joinValues.TryGetValue("UserEmail", out string? userEmail) ? userEmail : string.Empty,
            MdmEnrollmentCount = enrollmentCount,
            MdmEnrollmentDetected = enrollmentCount > 0,
            IntuneManagementExtensionInstalled = intuneKeyExists,
            IntuneManagementExtensionServiceState = intuneServiceState ?? string.Empty,
            IntuneManagementExtensionVersion = intuneVersion
        };
    }
}
