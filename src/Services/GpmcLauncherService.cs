/*
 * Starts the Group Policy Management Console when it is installed. The returned plan says whether
 * it was started and, when not, what the user should do.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ADHelpdeskExplorer.Services;

/// <summary>
/// Needs only a logger; each Launch call checks for the console again and starts a new process.
/// </summary>
public sealed class GpmcLauncherService
{
    private readonly LoggingService _logger;

    public GpmcLauncherService(LoggingService logger)
    {
        _logger = logger;
    }

    public GpmcLaunchPlan Launch()
    {
        // Expands %SystemRoot%, so with it set to C:\Windows the path becomes
        // C:\Windows\System32\gpmc.msc.
        var gpmcPath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\gpmc.msc");
        // Checking first turns a missing console into install guidance instead of a start failure.
        if (!File.Exists(gpmcPath))
        {
            return new GpmcLaunchPlan(false, "The Group Policy Management Console is not installed. Install RSAT: Group Policy Management Tools (Settings > Optional features) and try again.");
        }

        try
        {
            // UseShellExecute is needed because an .msc file is not an executable; the shell opens
            // it with its associated console host.
            Process.Start(new ProcessStartInfo(gpmcPath) { UseShellExecute = true });
            _logger.Info("Group Policy Management Console started.");
            return new GpmcLaunchPlan(true, "Opening Group Policy Management Console.");
        }
        catch (Exception ex)
        {
            // The exception goes only to the log, and the user sees a short message that points to
            // it.
            _logger.Error("Group Policy Management Console failed to start.", ex);
            return new GpmcLaunchPlan(false, "The Group Policy Management Console could not be started. Technical details were written to the log file.");
        }
    }
}

/// <summary>
/// CanLaunch is true only on the path where Process.Start returned without throwing.
/// </summary>
public sealed record GpmcLaunchPlan(bool CanLaunch, string Message);
