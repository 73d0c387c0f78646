/*
 * Runs the tests one at a time with the settings folder (LocalApplicationData, which follows
 * XDG_DATA_HOME on Linux) pointed at a fresh temp folder, so no test touches the user's settings.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ADHelpdeskExplorer.Tests;

internal static class TestSetup
{
    [ModuleInitializer]
    internal static void UseTempDataFolder()
    {
        // GetFolderPath gives an empty path for a folder that does not exist yet.
        var dataFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "adhe-tests-" + Guid.NewGuid().ToString("N")));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder.FullName);
    }
}
