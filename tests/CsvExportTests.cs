/*
 * Each CSV export's header and rows, with fields quoted when they hold quotes, commas or line
 * breaks.
 */
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.Tests;

/// <summary>
/// Runs every export on one sample record of each kind and checks the exact header and row text
/// each one writes.
/// </summary>
public sealed class CsvExportTests
{
    /// <summary>
    /// Uses a fresh GUID-named temp file per call, so the five exports in the test never share a
    /// file. Returns the file split into lines, with the empty entry after the last line break
    /// dropped.
    /// </summary>
    private static string[] Export(Action<CsvExportService, string> export)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        try
        {
            export(new CsvExportService(), path);
            // With a "\r\n" newline, a field holding a bare "\n" stays in one element. With "\n"
            // it splits across elements, which is why the computer check joins the rows back
            // together.
            return File.ReadAllText(path).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }
        finally
        {
            // Deletes after the text is read, and also when the export throws. File.Delete does
            // not throw when the file was never created.
            File.Delete(path);
        }
    }

    [Fact]
    public void Every_export_writes_its_header_and_quotes_fields_that_need_it()
    {
        // The expected Last Logon text comes from AdTimestampHelper.Format below, so the test
        // follows whatever format that helper uses.
        var lastLogon = new DateTime(2026, 3, 4, 5, 6, 0, DateTimeKind.Local);
        var user = new AdUserResult
        {
            DisplayName = "Doe, Jane",
            Username = "jdoe",
            Title = "Says \"hi\"",
            IsEnabled = false,
            LastLogonTimestamp = lastLogon,
            DistinguishedName = "CN=Doe\\, Jane,OU=Staff,DC=corp,DC=example"
        };
        var computer = new AdComputerResult
        {
            ComputerName = "PC01",
            DnsHostName = "pc01.corp.example",
            Description = "line one\nline two",
            IsEnabled = true,
            LastLogonTimestamp = lastLogon,
            DistinguishedName = "CN=PC01,OU=Computers,DC=corp,DC=example"
        };
        // Chosen to read as Security and Global, matching the group-type decoding checked in
        // DirectoryRuleTests.
        var group = new AdGroupResult { Name = "Helpdesk", SamAccountName = "helpdesk", GroupType = unchecked((int)0x80000002), DistinguishedName = "CN=Helpdesk,DC=corp,DC=example" };
        var gpo = new AdGpoResult { DisplayName = "Baseline", Name = "{31B2F340-016D-11D2-945F-00C04FB984F9}", Status = "Enabled", UserVersion = 1, ComputerVersion = 2, DistinguishedName = "CN={31B2F340-016D-11D2-945F-00C04FB984F9},CN=Policies,CN=System,DC=corp,DC=example" };
        var formattedLogon = AdTimestampHelper.Format(lastLogon);

        var users = Export((service, path) => service.ExportUsers(path, [user]));
        Assert.Equal("Display Name,Username,UPN,Email,Title,Department,Employee ID,Enabled,Distinguished Name", users[0]);
        // The comma in the display name forces quotes, and Says "hi" becomes "Says ""hi""". Unset
        // UPN and Email leave empty fields, and IsEnabled false writes Disabled.
        Assert.Equal("\"Doe, Jane\",jdoe,,,\"Says \"\"hi\"\"\",,,Disabled,\"CN=Doe\\, Jane,OU=Staff,DC=corp,DC=example\"", users[1]);

        var computers = Export((service, path) => service.ExportComputers(path, [computer]));
        Assert.Equal("Computer Name,DNS Hostname,Operating System,Description,Last Logon,Distinguished Name", computers[0]);
        // The description's line break keeps it quoted across lines. Joining rows 1 onward with
        // Environment.NewLine rebuilds the row on either newline convention.
        Assert.Equal($"PC01,pc01.corp.example,,\"line one\nline two\",{formattedLogon},\"CN=PC01,OU=Computers,DC=corp,DC=example\"", string.Join(Environment.NewLine, computers[1..]));

        var groups = Export((service, path) => service.ExportGroups(path, [group]));
        Assert.Equal("Name,sAMAccountName,Category,Scope,Description,Managed By,Distinguished Name", groups[0]);
        Assert.Equal("Helpdesk,helpdesk,Security,Global,,,\"CN=Helpdesk,DC=corp,DC=example\"", groups[1]);

        var gpos = Export((service, path) => service.ExportGpos(path, [gpo]));
        Assert.Equal("Display Name,Name,Status,Version,File System Path,Changed,Created,Linked Locations,Distinguished Name", gpos[0]);
        // VersionText holds a comma, so it is quoted. The unset path and dates leave four empty
        // fields.
        Assert.Equal("Baseline,{31B2F340-016D-11D2-945F-00C04FB984F9},Enabled,\"User 1, Computer 2\",,,,,\"CN={31B2F340-016D-11D2-945F-00C04FB984F9},CN=Policies,CN=System,DC=corp,DC=example\"", gpos[1]);

        // The combined export writes one Type-tagged row per object under a shared header. Columns
        // of the other kind stay empty: seven commas separate "Computer" from Enabled.
        var combined = Export((service, path) => service.Export(path, [user], [computer]));
        Assert.Equal("Type,Display Name,Username,UPN,Email,Title,Department,Employee ID,Enabled,Computer Name,DNS Hostname,Operating System,Description,Last Logon,Distinguished Name", combined[0]);
        Assert.StartsWith("User,\"Doe, Jane\",jdoe,", combined[1]);
        // Only the start is checked, because the description's line break splits this row across
        // lines.
        Assert.StartsWith("Computer,,,,,,,,Enabled,PC01,pc01.corp.example,,\"line one", combined[2]);
    }
}
