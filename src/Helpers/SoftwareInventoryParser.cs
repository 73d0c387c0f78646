/*
 * Builds one software inventory item from the values of an Uninstall registry key. The MSI product
 * code is taken from the key name or the uninstall string, and only commands known to run quietly
 * are offered for uninstall and repair.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Helpers;

public static class SoftwareInventoryParser
{
    // Matches "msiexec.exe /X{GUID}" or "MsiExec /I {GUID}" and captures the braced GUID.
    private static readonly Regex MsiExecProductCodePattern = new(
        @"msiexec(?:\.exe)?""?\s.*?/[XI]\s*(\{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}\})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The values dictionary is expected to match names without regard to case, as the registry
    /// does. Missing and null values become empty strings.
    /// </summary>
    public static WmiSoftwareInfo FromRegistryValues(
        string sourcePath,
        string architecture,
        IReadOnlyDictionary<string, object?> values)
    {
        string uninstallString = GetValue(values, "UninstallString");
        string quietUninstallString = GetValue(values, "QuietUninstallString");
        string productCode = FindProductCode(sourcePath, GetValue(values, "WindowsInstaller"), uninstallString);

        string safeUninstallCommand = string.Empty;
        if (!string.IsNullOrWhiteSpace(quietUninstallString))
        {
            safeUninstallCommand = quietUninstallString;
        }
        else if (!string.IsNullOrEmpty(productCode))
        {
            safeUninstallCommand = $"msiexec.exe /x {productCode} /qn /norestart";
        }

        return new WmiSoftwareInfo
        {
            DisplayName = GetValue(values, "DisplayName"),
            DisplayVersion = GetValue(values, "DisplayVersion"),
            Publisher = GetValue(values, "Publisher"),
            InstallDate = GetValue(values, "InstallDate"),
            InstallLocation = GetValue(values, "InstallLocation"),
            UninstallString = uninstallString,
            QuietUninstallString = quietUninstallString,
            Architecture = architecture,
            RegistryPath = sourcePath,
            ProductCode = productCode,
            SafeUninstallCommand = safeUninstallCommand,
            RepairCommand = string.IsNullOrEmpty(productCode)
                ? string.Empty
                : $"msiexec.exe /fa {productCode} /qn /norestart"
        };
    }

    /// <summary>
    /// The key name counts when it is a braced GUID and the entry is marked WindowsInstaller=1;
    /// otherwise a GUID passed to msiexec /X or /I in the uninstall string is used. Returns an
    /// empty string when neither is found.
    /// </summary>
    private static string FindProductCode(string sourcePath, string windowsInstaller, string uninstallString)
    {
        int lastSeparator = sourcePath.LastIndexOf('\\');
        string keyName = lastSeparator >= 0 ? sourcePath[(lastSeparator + 1)..] : sourcePath;
        if (windowsInstaller == "1" && Guid.TryParseExact(keyName, "B", out _))
        {
            return keyName.ToUpperInvariant();
        }

        Match match = MsiExecProductCodePattern.Match(uninstallString);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : string.Empty;
    }

    private static string GetValue(IReadOnlyDictionary<string, object?> values, string name)
    {
        return values.TryGetValue(name, out object? value)
            ? value?.ToString()?.Trim() ?? string.Empty
            : string.Empty;
    }
}
