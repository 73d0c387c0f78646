/*
 * Starts command lines on a remote computer through Win32_Process.Create, connecting the same way
 * WmiQueryService does. One call only starts the command and reports its process id; the other
 * waits for it to finish and reads its output back from a temp file through the ADMIN$ share.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Services;

public sealed class RemoteCommandService
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly WmiQueryService _wmiQueryService;
    private readonly LoggingService _logger;

    public RemoteCommandService(WmiQueryService wmiQueryService, LoggingService logger)
    {
        _wmiQueryService = wmiQueryService;
        _logger = logger;
    }

    /// <summary>
    /// Starts the command through cmd.exe and returns once the process is created, without waiting
    /// for it. A non-zero Win32_Process.Create return value gives a failed result; a connection
    /// failure is logged and raised as a RemoteManagementException, as WmiQueryService does.
    /// </summary>
    public Task<RemoteActionResult> RunCommandAsync(string computerName, string command, string actionName, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        return Task.Run(() =>
        {
            DateTime started = DateTime.Now;
            try
            {
                ManagementScope scope = _wmiQueryService.CreateConnectedScope(normalized);
                (uint returnValue, uint processId) = CreateProcess(scope, ToCmdLine(command));
                return WmiQueryService.CreateResult(
                    actionName,
                    normalized,
                    started,
                    returnValue == 0,
                    returnValue == 0
                        ? $"Command started on {normalized} (process id {processId})."
                        : $"The command could not be started on {normalized} (WMI return value {returnValue}).");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.Error($"Remote command '{actionName}' on {normalized} failed.", exception);
                throw new RemoteManagementException(WmiQueryService.ToFriendlyMessage(exception), exception);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Redirects the command's output to %SystemRoot%\Temp on the remote computer, waits for the
    /// process to end, then reads the file through \\computer\ADMIN$\Temp and deletes it. Failures
    /// are logged and returned as a failed result with a plain message; any output read before a
    /// time-out is kept on the result.
    /// </summary>
    public Task<RemoteActionResult> RunCommandForOutputAsync(string computerName, string command, string actionName, CancellationToken cancellationToken)
    {
        string normalized = RemoteComputerHelper.NormalizeComputerName(computerName);
        return Task.Run(() =>
        {
            DateTime started = DateTime.Now;
            string fileName = $"adhe-{Guid.NewGuid():N}.txt";
            // %SystemRoot% is expanded by cmd on the remote side, so the file always lands in the
            // folder that ADMIN$ shares.
            string commandLine = ToCmdLine($"{command} > \"%SystemRoot%\\Temp\\{fileName}\" 2>&1");
            string sharePath = $@"\\{normalized}\ADMIN$\Temp\{fileName}";
            try
            {
                ManagementScope scope = _wmiQueryService.CreateConnectedScope(normalized);
                (uint returnValue, uint processId) = CreateProcess(scope, commandLine);
                if (returnValue != 0)
                {
                    return WmiQueryService.CreateResult(actionName, normalized, started, false, $"The command could not be started on {normalized} (WMI return value {returnValue}).");
                }

                bool exited = WaitForExit(scope, processId, cancellationToken);
                string output;
                try
                {
                    output = ReadOutputFile(sharePath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _logger.Error($"Reading the output of remote command '{actionName}' from {sharePath} failed.", exception);
                    return WmiQueryService.CreateResult(actionName, normalized, started, false, $"The command ran, but its output could not be read through \\\\{normalized}\\ADMIN$. Check admin share access and the firewall.");
                }

                if (!exited)
                {
                    return WmiQueryService.CreateResult(actionName, normalized, started, false, $"The command did not finish on {normalized} within {CommandTimeout.TotalSeconds:0} seconds.", output);
                }

                TryDelete(sharePath);
                return WmiQueryService.CreateResult(actionName, normalized, started, true, $"Command output collected from {normalized}.", output);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.Error($"Remote command '{actionName}' on {normalized} failed.", exception);
                return WmiQueryService.CreateResult(actionName, normalized, started, false, WmiQueryService.ToFriendlyMessage(exception));
            }
        }, cancellationToken);
    }

    /// <summary>
    /// The whole command is wrapped in one more pair of quotes, because cmd /c removes the first and
    /// last quote of its command line; a stored command such as "C:\Program Files\app\unins.exe" /S
    /// then keeps its own quotes.
    /// </summary>
    private static string ToCmdLine(string command)
    {
        return $"cmd.exe /c \"{command}\"";
    }

    private static (uint ReturnValue, uint ProcessId) CreateProcess(ManagementScope scope, string commandLine)
    {
        using var processClass = new ManagementClass(scope, new ManagementPath("Win32_Process"), null);
        using ManagementBaseObject parameters = processClass.GetMethodParameters("Create");
        parameters["CommandLine"] = commandLine;
        using ManagementBaseObject result = processClass.InvokeMethod("Create", parameters, null);
        uint returnValue = Convert.ToUInt32(result["ReturnValue"]);
        uint processId = result["ProcessId"] is { } id ? Convert.ToUInt32(id) : 0;
        return (returnValue, processId);
    }

    /// <summary>
    /// Polls Win32_Process for the process id until it is gone or the command time-out passes.
    /// </summary>
    private static bool WaitForExit(ManagementScope scope, uint processId, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            var running = WmiQueryService.Query(scope, $"SELECT ProcessId FROM Win32_Process WHERE ProcessId = {processId}", item => true, cancellationToken, 1);
            if (running.Count == 0)
            {
                return true;
            }

            if (stopwatch.Elapsed >= CommandTimeout)
            {
                return false;
            }

            cancellationToken.WaitHandle.WaitOne(PollInterval);
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Opens the file with full sharing so a still running command does not block the read. Some
    /// tools write UTF-16 when redirected, which shows as zero bytes between characters.
    /// </summary>
    private static string ReadOutputFile(string sharePath)
    {
        using var stream = new FileStream(sharePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        byte[] bytes = buffer.ToArray();
        if (bytes.Length >= 2 && bytes[1] == 0)
        {
            return Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF');
        }

        return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
    }

    private void TryDelete(string sharePath)
    {
        try
        {
            File.Delete(sharePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Warning($"Remote command output file {sharePath} could not be deleted: {exception.Message}");
        }
    }
}
