/*
 * Picks a writable folder for the app's own logs and for logs collected from computers, preferring
 * folders next to the executable and falling back to a per-user local app data folder. The
 * parameterless constructor supplies the real base folder, local app data root and a write probe.
 * The other constructor takes all three as arguments, so the choice can be made from any inputs.
 * Each result records the chosen path and whether the fallback was used.
 */
using System;
using System.IO;

namespace ADHelpdeskExplorer.Services;

public sealed class AppPathService
{
    public AppPathService()
        : this(AppContext.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DirectoryIsWritable)
    {
    }

    public AppPathService(string executableBaseDirectory, string localAppDataRoot, Func<string, bool> canUseDirectory)
    {
        var fallbackRoot = Path.Combine(localAppDataRoot, "ADHelpdeskExplorer");
        LogDirectory = ResolveDirectory(Path.Combine(executableBaseDirectory, "Logs"), Path.Combine(fallbackRoot, "Logs"), canUseDirectory);
        ComputerLogsDirectory = ResolveDirectory(Path.Combine(executableBaseDirectory, "ComputerLogs"), Path.Combine(fallbackRoot, "ComputerLogs"), canUseDirectory);
    }

    public AppPathResolution LogDirectory { get; }

    public AppPathResolution ComputerLogsDirectory { get; }

    /// <summary>
    /// Only the preferred path is tested; the fallback path is returned as is.
    /// </summary>
    private static AppPathResolution ResolveDirectory(string preferredDirectory, string fallbackDirectory, Func<string, bool> canUseDirectory)
    {
        if (canUseDirectory(preferredDirectory))
        {
            return new AppPathResolution(preferredDirectory, false);
        }

        return new AppPathResolution(fallbackDirectory, true);
    }

    /// <summary>
    /// Probes by creating the folder, then writing and deleting a uniquely named temp file. Any
    /// exception, such as access denied, counts as not writable.
    /// </summary>
    private static bool DirectoryIsWritable(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            var testPath = Path.Combine(path, $".write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(testPath, "test");
            File.Delete(testPath);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

public sealed class AppPathResolution
{
    public AppPathResolution(string directoryPath, bool usedFallback)
    {
        DirectoryPath = directoryPath;
        UsedFallback = usedFallback;
    }

    public string DirectoryPath { get; }

    public bool UsedFallback { get; }
}
