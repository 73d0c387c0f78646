/*
 * Reads the text printed by dsregcmd /status, whose lines have the form "  AzureAdJoined : YES",
 * into a status record. Names are matched without spaces and case, so "Device Name" and
 * "DeviceName" both fill DeviceName; YES flags become true.
 */
using System;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Helpers;

public static class DsRegStatusParser
{
    /// <summary>
    /// Blank output gives an empty record. When a name appears more than once, the first non-empty
    /// value is kept. Lines without a colon, such as the section banners, are ignored.
    /// </summary>
    public static DsRegStatusInfo Parse(string output)
    {
        var status = new DsRegStatusInfo { RawOutput = output ?? string.Empty };
        if (string.IsNullOrWhiteSpace(output))
        {
            return status;
        }

        foreach (string line in output.Split('\n'))
        {
            // Split at the first colon only, because values such as MdmUrl contain colons.
            int separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            string name = line[..separator].Replace(" ", string.Empty, StringComparison.Ordinal).Trim();
            string value = line[(separator + 1)..].Trim();
            if (value.Length == 0)
            {
                continue;
            }

            bool isYes = string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase);
            switch (name.ToUpperInvariant())
            {
                case "AZUREADJOINED":
                    status.AzureAdJoined = isYes;
                    break;
                case "DOMAINJOINED":
                    status.DomainJoined = isYes;
                    break;
                case "WORKPLACEJOINED":
                    status.WorkplaceJoined = isYes;
                    break;
                case "WAMDEFAULTSET":
                    status.WamDefaultSet = isYes;
                    break;
                case "NGCSET":
                    status.NgcSet = isYes;
                    break;
                case "TENANTID" when status.TenantId.Length == 0:
                    status.TenantId = value;
                    break;
                case "TENANTNAME" when status.TenantName.Length == 0:
                    status.TenantName = value;
                    break;
                case "DEVICEID" when status.DeviceId.Length == 0:
                    status.DeviceId = value;
                    break;
                case "DEVICENAME" when status.DeviceName.Length == 0:
                    status.DeviceName = value;
                    break;
                case "MDMURL" when status.MdmUrl.Length == 0:
                    status.MdmUrl = value;
                    break;
            }
        }

        return status;
    }
}
