/*
 * Writes search results to comma-separated files, with one method per result type and one combined
 * user-and-computer export. Each method overwrites the target file, writes a fixed header, then
 * writes one row per item through a shared row writer that quotes fields where needed. Timestamps
 * are formatted by the shared timestamp helper before they are written.
 */
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ADHelpdeskExplorer.Services;

public sealed class CsvExportService
{
    public void Export(string path, IEnumerable<AdUserResult> users, IEnumerable<AdComputerResult> computers)
    {
        // UTF-8 with a byte order mark helps spreadsheet programs detect the encoding; false makes
        // the writer overwrite any existing file.
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        // The combined layout has fifteen columns. User-only columns are blank for computers and
        // computer-only columns are blank for users, so both types share one header.
        writer.WriteLine("Type,Display Name,Username,UPN,Email,Title,Department,Employee ID,Enabled,Computer Name,DNS Hostname,Operating System,Description,Last Logon,Distinguished Name");

        foreach (var user in users)
        {
            // Values must follow header order; the three blanks fill Computer Name, DNS Hostname
            // and Operating System.
            WriteRow(writer, "User", user.DisplayName, user.Username, user.UserPrincipalName, user.Email, user.Title, user.Department, user.EmployeeId, user.EnabledText, string.Empty, string.Empty, string.Empty, user.Description, AdTimestampHelper.Format(user.LastLogonTimestamp), user.DistinguishedName);
        }

        foreach (var computer in computers)
        {
            // The seven blanks fill Display Name through Employee ID.
            WriteRow(writer, "Computer", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, computer.EnabledText, computer.ComputerName, computer.DnsHostName, computer.OperatingSystem, computer.Description, AdTimestampHelper.Format(computer.LastLogonTimestamp), computer.DistinguishedName);
        }
    }

    public void ExportUsers(string path, IEnumerable<AdUserResult> users)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        writer.WriteLine("Display Name,Username,UPN,Email,Title,Department,Employee ID,Enabled,Distinguished Name");
        foreach (var user in users)
        {
            WriteRow(writer, user.DisplayName, user.Username, user.UserPrincipalName, user.Email, user.Title, user.Department, user.EmployeeId, user.EnabledText, user.DistinguishedName);
        }
    }

    public void ExportComputers(string path, IEnumerable<AdComputerResult> computers)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        writer.WriteLine("Computer Name,DNS Hostname,Operating System,Description,Last Logon,Distinguished Name");
        foreach (var computer in computers)
        {
            WriteRow(writer, computer.ComputerName, computer.DnsHostName, computer.OperatingSystem, computer.Description, AdTimestampHelper.Format(computer.LastLogonTimestamp), computer.DistinguishedName);
        }
    }

    public void ExportGroups(string path, IEnumerable<AdGroupResult> groups)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        writer.WriteLine("Name,sAMAccountName,Category,Scope,Description,Managed By,Distinguished Name");
        foreach (var group in groups)
        {
            WriteRow(writer, group.Name, group.SamAccountName, group.Category, group.Scope, group.Description, group.ManagedBy, group.DistinguishedName);
        }
    }

    public void ExportGpos(string path, IEnumerable<AdGpoResult> gpos)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        writer.WriteLine("Display Name,Name,Status,Version,File System Path,Changed,Created,Linked Locations,Distinguished Name");
        foreach (var gpo in gpos)
        {
            WriteRow(writer, gpo.DisplayName, gpo.Name, gpo.Status, gpo.VersionText, gpo.FileSystemPath, AdTimestampHelper.Format(gpo.WhenChanged), AdTimestampHelper.Format(gpo.WhenCreated), gpo.LinkedLocations, gpo.DistinguishedName);
        }
    }

    /// <summary>
    /// Each value is escaped, then the values are joined with commas. Callers must pass exactly as
    /// many values as the header has columns, since the count is not checked.
    /// </summary>
    private static void WriteRow(TextWriter writer, params string[] values)
    {
        writer.WriteLine(string.Join(",", values.Select(Escape)));
    }

    /// <summary>
    /// Quotes a field only if it holds a double quote, comma, CR or LF, and doubles any quotes
    /// inside it: the value a"b,c is written as "a""b,c". Other values pass through unchanged.
    /// Values must not be null, because Contains is called on them.
    /// </summary>
    private static string Escape(string value)
    {
        if (value.Contains('"', StringComparison.Ordinal) || value.Contains(',', StringComparison.Ordinal) || value.Contains('\r') || value.Contains('\n'))
        {
            return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        return value;
    }
}
