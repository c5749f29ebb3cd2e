using System.Runtime.CompilerServices;
using TS3Wingman.Core;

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
        // The airports the tests route through, as MainWindow registers them from the server.
        AirportDatabase.AddOverride("CYYZ", new("Toronto Pearson", "43.6777", "-79.6248", "YYZ", "-5", "CA"));
        AirportDatabase.AddOverride("KJFK", new("John F Kennedy", "40.6398", "-73.7789", "JFK", "-5", "US"));
        AirportDatabase.AddOverride("EGLL", new("London Heathrow", "51.4706", "-0.4619", "LHR", "0", "GB"));
    }

    public static string NewTempDir()
    {
        var dir = Path.Combine(AppData, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
