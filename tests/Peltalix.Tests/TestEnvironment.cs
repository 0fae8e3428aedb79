using System.Runtime.CompilerServices;

namespace Peltalix.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points the program's local application data folder (settings.json and the other files that
    /// AppPathsService places there) at a fresh temporary folder before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "peltalix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", folder);
    }
}
