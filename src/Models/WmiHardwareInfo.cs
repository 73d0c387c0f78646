/*
 * Hardware of a remote computer: system, BIOS and baseboard identity with its processors, memory
 * modules, network adapters and logical disks.
 */
namespace ADHelpdeskExplorer.Models;

/// <summary>
/// Identity values are flat strings that stay empty when not read, and each repeated part of the
/// hardware gets its own typed list.
/// </summary>
public sealed class WmiHardwareInfo
{
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string SystemFamily { get; set; } = string.Empty;
    public string SystemSku { get; set; } = string.Empty;
    public string ProductUuid { get; set; } = string.Empty;
    public string BiosManufacturer { get; set; } = string.Empty;
    public string BiosVersion { get; set; } = string.Empty;
    public string BiosSerialNumber { get; set; } = string.Empty;
    public string BaseBoardManufacturer { get; set; } = string.Empty;
    public string BaseBoardProduct { get; set; } = string.Empty;
    public string BaseBoardSerialNumber { get; set; } = string.Empty;
    /// <summary>
    /// All four lists are get-only and start empty, so a section that is never filled shows as an
    /// empty list and never as null.
    /// </summary>
    public List<WmiProcessorInfo> Processors { get; } = new();
    public List<WmiMemoryModuleInfo> MemoryModules { get; } = new();
    public List<WmiNetworkAdapterInfo> NetworkAdapters { get; } = new();
    /// <summary>
    /// Reuses WmiDiskInfo, the same row type the disk inventory uses.
    /// </summary>
    public List<WmiDiskInfo> LogicalDisks { get; } = new();
}

public sealed class WmiProcessorInfo
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Counts are per processor entry; a machine with several sockets has several entries, and
    /// totals come from adding them up.
    /// </summary>
    public int NumberOfCores { get; set; }
    public int NumberOfLogicalProcessors { get; set; }
    /// <summary>
    /// Clock speed stays an integer in megahertz; nothing here converts it.
    /// </summary>
    public int MaxClockSpeedMhz { get; set; }
}

public sealed class WmiMemoryModuleInfo
{
    public string BankLabel { get; set; } = string.Empty;
    public string DeviceLocator { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string PartNumber { get; set; } = string.Empty;
    /// <summary>
    /// Capacity is a double in gigabytes, so fractional sizes survive; the caller does the
    /// conversion from bytes.
    /// </summary>
    public double CapacityGb { get; set; }
    public int SpeedMhz { get; set; }
}

public sealed class WmiNetworkAdapterInfo
{
    public string Description { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    /// <summary>
    /// Each adapter can have several addresses, gateways and DNS servers, but each is held as one
    /// string; this class neither splits nor joins them.
    /// </summary>
    public string IpAddresses { get; set; } = string.Empty;
    public string DefaultGateways { get; set; } = string.Empty;
    public string DnsServers { get; set; } = string.Empty;
    public bool DhcpEnabled { get; set; }
}
