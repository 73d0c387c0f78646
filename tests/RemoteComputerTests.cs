/*
 * The remote computer window's load over a test double of the management service, the management
 * service's own branches, the registry and dsregcmd parsers, and the friendly WMI messages.
 */
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;
using ADHelpdeskExplorer.ViewModels;

namespace ADHelpdeskExplorer.Tests;

/// <summary>
/// Runs ComputerWmiActionsViewModel against the fake service, and the real management service and
/// parsers on literal input.
/// </summary>
public sealed class RemoteComputerTests
{
    /// <summary>
    /// Builds the view model with a real logger, clipboard and confirmation service around the
    /// given management service.
    /// </summary>
    private static ComputerWmiActionsViewModel CreateViewModel(IComputerManagementService service)
    {
        var logger = new LoggingService();
        // The leading \\ and trailing space in the DNS name are there to check that the view model
        // strips them, as the first test's ComputerName shows.
        var computer = new AdComputerResult { ComputerName = "PC01", DnsHostName = @"\\pc01.corp.example ", DistinguishedName = "CN=PC01,DC=corp,DC=example" };
        return new ComputerWmiActionsViewModel(computer, service, new ClipboardService(logger), logger, new ConfirmationService());
    }

    [Fact]
    public async Task Load_fills_every_section_from_the_management_service()
    {
        var viewModel = CreateViewModel(new FakeComputerManagementService());

        await viewModel.LoadAsync(CancellationToken.None);

        Assert.Equal("pc01.corp.example", viewModel.ComputerName);
        Assert.Equal("Remote computer information loaded.", viewModel.StatusMessage);
        Assert.False(viewModel.IsLoading);
        // 15.874 from the fake is shown with two decimals and a GB suffix.
        Assert.Contains(viewModel.OverviewFields, field => field.Label == "Memory" && field.Value == "15.87 GB");
        Assert.Contains(viewModel.OverviewFields, field => field.Label == "Computer" && field.Value == "pc01.corp.example");
        Assert.Equal("Contoso", viewModel.Hardware.Manufacturer);
        Assert.Contains(viewModel.HardwareSystemFields, field => field.Label == "Manufacturer" && field.Value == "Contoso");
        // A full load fills Disks from the hardware record's C:, not from GetDisksAsync's D:.
        Assert.Equal("C:", Assert.Single(viewModel.Disks).DeviceId);
        Assert.Single(viewModel.Profiles);
        Assert.Single(viewModel.Software);
        Assert.Single(viewModel.Services);
        Assert.Single(viewModel.Events);
        Assert.Contains(viewModel.DeviceManagementFields, field => field.Label == "Entra join detected" && field.Value == "Yes");
        Assert.Contains(viewModel.DeviceManagementFields, field => field.Label == "dsreg AzureAdJoined" && field.Value == "Yes");
        // With no failures no result rows are added.
        Assert.Empty(viewModel.ActionResults);
    }

    [Fact]
    public async Task A_failing_step_adds_its_failed_row_and_the_load_goes_on()
    {
        // dsregcmd now answers with an unsuccessful result instead of throwing, and it still
        // produces a failed row.
        var service = new FakeComputerManagementService { DsRegSucceeds = false };
        service.Failures["Software"] = new RemoteManagementException("The remote registry could not be reached.");
        service.Failures["Services"] = new InvalidOperationException("boom");
        var viewModel = CreateViewModel(service);

        await viewModel.LoadAsync(CancellationToken.None);

        Assert.Equal("Remote computer information loaded with 2 issue(s). See Actions / Results.", viewModel.StatusMessage);
        // Assert.Collection fixes both the number and the order of the rows: dsregcmd first, then
        // Services, then Software.
        Assert.Collection(
            viewModel.ActionResults,
            row => Assert.Equal(("Collect dsregcmd status", false, "dsregcmd failed."), (row.Action, row.Succeeded, row.Message)),
            row => Assert.Equal(("Load Services", false, WmiQueryService.ToFriendlyMessage(new InvalidOperationException("boom"))), (row.Action, row.Succeeded, row.Message)),
            row => Assert.Equal(("Load Software", false, "The remote registry could not be reached."), (row.Action, row.Succeeded, row.Message)));
        Assert.Empty(viewModel.Software);
        // The load continues past the failed sections, so Events still gets its record.
        Assert.Single(viewModel.Events);
    }

    [Fact]
    public async Task A_canceled_load_stops_with_operation_canceled()
    {
        var viewModel = CreateViewModel(new FakeComputerManagementService());

        // The token is already cancelled, so the fake throws on its first call. The load ends with
        // no fields, no rows and IsLoading cleared.
        await viewModel.LoadAsync(new CancellationToken(canceled: true));

        Assert.Equal("Operation canceled.", viewModel.StatusMessage);
        Assert.Empty(viewModel.OverviewFields);
        Assert.Empty(viewModel.ActionResults);
        Assert.False(viewModel.IsLoading);
    }

    [Fact]
    public void Refreshing_storage_reads_the_disks_alone()
    {
        var viewModel = CreateViewModel(new FakeComputerManagementService());

        // The double answers at once, so the command has finished when Execute returns.
        viewModel.RefreshStorageCommand.Execute(null);

        // Refreshing storage calls GetDisksAsync, hence D:. The empty hardware fields show that
        // the hardware section was not read.
        Assert.Equal("D:", Assert.Single(viewModel.Disks).DeviceId);
        Assert.Equal("Storage loaded.", viewModel.StatusMessage);
        Assert.Empty(viewModel.HardwareSystemFields);
    }

    [Fact]
    public async Task Uninstall_and_repair_without_a_command_fail_without_a_remote_call()
    {
        // Uses the real service; neither call needs a remote connection because the entry has no
        // usable command.
        var service = new ComputerManagementService(new LoggingService());
        var software = new WmiSoftwareInfo { DisplayName = "App" };

        var uninstall = await service.UninstallSoftwareAsync(@"\\PC01", software, CancellationToken.None);
        var repair = await service.RepairSoftwareAsync("PC01", software, CancellationToken.None);

        Assert.False(uninstall.Succeeded);
        // The leading backslashes are stripped from the computer name before it is joined to the
        // display name.
        Assert.Equal(@"PC01\App", uninstall.Target);
        Assert.Equal("No safe quiet uninstall command is available for this application.", uninstall.Message);
        Assert.False(repair.Succeeded);
        Assert.Equal("Repair is only available when an MSI product code is known.", repair.Message);
    }

    [Fact]
    public void Uninstall_entries_offer_only_quiet_commands_and_msi_repair()
    {
        // WindowsInstaller set to 1 together with the GUID at the end of the path makes this an
        // MSI entry. " 7-Zip " is trimmed.
        var msi = SoftwareInventoryParser.FromRegistryValues(
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{23170F69-40C1-2702-2401-000001000000}",
            "64-bit",
            new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["DisplayName"] = " 7-Zip ", ["WindowsInstaller"] = 1, ["UninstallString"] = "MsiExec.exe /I{23170F69-40C1-2702-2401-000001000000}" });
        Assert.Equal(("7-Zip", "64-bit"), (msi.DisplayName, msi.Architecture));
        // The safe command is rebuilt from the product code as a quiet /x removal, even though
        // UninstallString uses /I.
        Assert.Equal("msiexec.exe /x {23170F69-40C1-2702-2401-000001000000} /qn /norestart", msi.SafeUninstallCommand);
        Assert.Equal("msiexec.exe /fa {23170F69-40C1-2702-2401-000001000000} /qn /norestart", msi.RepairCommand);
        Assert.True(msi.CanUninstall && msi.CanRepair);

        // The product code is also found after /X in an UninstallString that quotes the full
        // msiexec path.
        var fromString = SoftwareInventoryParser.FromRegistryValues(@"HKLM\x\Tool", "32-bit", new Dictionary<string, object?> { ["UninstallString"] = "\"C:\\Windows\\msiexec.exe\" /X{11111111-2222-3333-4444-555555555555}" });
        Assert.Equal("{11111111-2222-3333-4444-555555555555}", fromString.ProductCode);

        var quiet = SoftwareInventoryParser.FromRegistryValues(@"HKLM\x\Notepad++", "32-bit", new Dictionary<string, object?> { ["DisplayName"] = "Notepad++", ["UninstallString"] = @"C:\npp\uninstall.exe", ["QuietUninstallString"] = @"C:\npp\uninstall.exe /S" });
        // A non-MSI entry uses QuietUninstallString as given. Without a product code it offers no
        // repair.
        Assert.Equal(@"C:\npp\uninstall.exe /S", quiet.SafeUninstallCommand);
        Assert.False(quiet.CanRepair);

        var interactive = SoftwareInventoryParser.FromRegistryValues(@"HKLM\x\App", "64-bit", new Dictionary<string, object?> { ["DisplayName"] = "App", ["UninstallString"] = @"C:\app\setup.exe /uninstall", ["EstimatedSize"] = null });
        // Only an interactive UninstallString exists, so neither action is offered. The null
        // EstimatedSize value is tolerated.
        Assert.False(interactive.CanUninstall || interactive.CanRepair);
    }

    [Fact]
    public void Device_signals_and_dsregcmd_output_become_records()
    {
        var joined = DeviceManagementSignalParser.FromRegistrySignals(
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["TenantId"] = "tenant-1", ["UserEmail"] = "jane@corp.example" }, 2, true, null, "1.80.1");
        Assert.Equal((true, "tenant-1", "jane@corp.example", true, 2, true, string.Empty, "1.80.1"),
            (joined.EntraJoinDetected, joined.TenantId, joined.JoinUser, joined.MdmEnrollmentDetected, joined.MdmEnrollmentCount, joined.IntuneManagementExtensionInstalled, joined.IntuneManagementExtensionServiceState, joined.IntuneManagementExtensionVersion));
        var plain = DeviceManagementSignalParser.FromRegistrySignals(new Dictionary<string, string>(), 0, false, "Running", string.Empty);
        Assert.False(plain.EntraJoinDetected || plain.MdmEnrollmentDetected || plain.IntuneManagementExtensionInstalled);

        const string output = """
            +----------------------------------------------------------------------+
            | Device State                                                         |
            +----------------------------------------------------------------------+

                         AzureAdJoined : YES
                      EnterpriseJoined : NO
                          DomainJoined : NO
                            DeviceName : PC01.corp.example

                              TenantName : Contoso
                                TenantId : 1a2b3c4d-aaaa-bbbb-cccc-222222222222
                                  MdmUrl : https://enrollment.manage.microsoft.com/enrollmentserver/discovery.svc
                                DeviceId : 0d1e2f3a-1111-2222-3333-444455556666

                                  NgcSet : NO
                           WorkplaceJoined : NO
                            WamDefaultSet : YES
            """;
        // Lines become CRLF as in real output. Padded "Key : Value" lines are read with YES and NO
        // as booleans, and the URL stays whole despite its own colons.
        var status = DsRegStatusParser.Parse(output.Replace("\n", "\r\n"));
        Assert.Equal((true, false, false, true, false), (status.AzureAdJoined, status.DomainJoined, status.WorkplaceJoined, status.WamDefaultSet, status.NgcSet));
        Assert.Equal(("Contoso", "1a2b3c4d-aaaa-bbbb-cccc-222222222222", "0d1e2f3a-1111-2222-3333-444455556666", "PC01.corp.example"), (status.TenantName, status.TenantId, status.DeviceId, status.DeviceName));
        Assert.Equal("https://enrollment.manage.microsoft.com/enrollmentserver/discovery.svc", status.MdmUrl);
        // The raw text is kept unchanged, line endings included.
        Assert.Equal(output.Replace("\n", "\r\n"), status.RawOutput);
        // Empty output leaves every flag at its default of false.
        Assert.False(DsRegStatusParser.Parse(string.Empty).AzureAdJoined);
    }

    [Fact]
    public void Remote_failures_read_as_plain_messages()
    {
        // StartsWith is used because the known failures' messages continue past their first
        // sentence.
        Assert.StartsWith("Access denied by the remote computer.", WmiQueryService.ToFriendlyMessage(new UnauthorizedAccessException()));
        Assert.StartsWith("The RPC server is unavailable.", WmiQueryService.ToFriendlyMessage(new System.Runtime.InteropServices.COMException("RPC", unchecked((int)0x800706BA))));
        Assert.StartsWith("The remote computer did not answer in time.", WmiQueryService.ToFriendlyMessage(new TimeoutException()));
        Assert.Equal("Plain text.", WmiQueryService.ToFriendlyMessage(new RemoteManagementException("Plain text.")));
        // An unrecognised COM error code falls back to the generic logged-details message.
        Assert.Equal("Remote WMI query failed. Technical details were written to the log file.", WmiQueryService.ToFriendlyMessage(new System.Runtime.InteropServices.COMException("Other", unchecked((int)0x80004005))));
    }

    [Fact]
    public void Remote_record_texts_summarise_their_values()
    {
        var details = new WmiEventLogDetails { LogName = "System", RecordNumber = "42", EventCode = "7031", Source = "Service Control Manager", Message = "The service terminated." };
        Assert.Contains("Log: System", details.CopySummary);
        Assert.Contains("Event ID: 7031", details.CopySummary);
        Assert.EndsWith("Message: The service terminated.", details.CopySummary);

        Assert.Equal(string.Empty, new WmiComputerOverview().UptimeText);
        // Uptime counts whole days, then hours, from DateTime.Now. Only the start is compared,
        // because the minutes part depends on the time between the two Now reads.
        Assert.StartsWith("2 day(s), 3 hour(s), ", new WmiComputerOverview { LastBootTime = DateTime.Now.AddDays(-2).AddHours(-3).AddMinutes(-1) }.UptimeText);
    }
}
