using System.Runtime.CompilerServices;

namespace CaltaVia.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Every store under test writes below LocalApplicationData, which on Linux follows
    /// XDG_DATA_HOME: point it at a fresh temporary folder before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryLocalApplicationData()
    {
        var root = Path.Combine(Path.GetTempPath(), "caltavia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }
}
