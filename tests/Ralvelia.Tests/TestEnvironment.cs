using System.Runtime.CompilerServices;

namespace Ralvelia.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// The program keeps its config and saved accounts under the user's app-data folders; the
    /// tests get their own, so a run never reads or writes the real ones.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var root = Path.Combine(Path.GetTempPath(), "jalnoro-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }
}
