using System.Runtime.CompilerServices;

// The tests share process-wide state (the settings file, RDOCS_MODELS_ROOT), so they run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiveRia.Desktop.Tests;

internal static class TestSetup
{
    /// <summary>AppSettings saves under $XDG_CONFIG_HOME on Linux: a fresh folder for this run.</summary>
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "miveria-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
