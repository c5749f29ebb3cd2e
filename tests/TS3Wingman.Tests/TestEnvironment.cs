using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TS3Wingman.Tests;

/// <summary>
/// The program keeps its files under ApplicationData/TS3Wingman and its mappers are static, so
/// the tests run one at a time against a temp ApplicationData made before any class reads it.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "ts3w-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }

    public static string NewTempDir()
    {
        var dir = Path.Combine(AppData, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
