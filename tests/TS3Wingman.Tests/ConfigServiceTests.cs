/*
 * Checks that ConfigService writes settings to a JSON file under the test ApplicationData folder
 * and reads them back, and what LoadOrCreateDefault returns when that file is absent. The first
 * test saves through one instance and loads through a fresh one, so the values must come back from
 * disk rather than from the object in memory. The second test deletes the settings file first,
 * because an earlier save in the shared folder would otherwise be read back.
 */
using TS3Wingman.Core;

namespace TS3Wingman.Tests;

public class ConfigServiceTests
{
    private static readonly string SettingsFile = Path.Combine(TestEnvironment.AppData, "TS3Wingman", "settings.json");

    [Fact]
    public void Save_then_load_gives_back_the_settings()
    {
        var service = new ConfigService();
        var config = service.LoadOrCreateDefault();
        config.GamePath = "/games/ts3";
        config.LastAirport = "CYYZ";
        config.LastFromHour = 6;
        config.LastToHour = 9;
        config.DarkMode = true;
        config.LastGeneratedDate = new DateTime(2026, 6, 1);
        config.WindowPositions["MainWindow"] = new WindowPosition { Left = 10, Top = 20, Width = 800, Height = 600 };
        service.Save(config);

        var loaded = new ConfigService().LoadOrCreateDefault();
        Assert.Equal("/games/ts3", loaded.GamePath);
        Assert.Equal("CYYZ", loaded.LastAirport);
        Assert.Equal((6, 9, true), (loaded.LastFromHour, loaded.LastToHour, loaded.DarkMode));
        Assert.Equal(new DateTime(2026, 6, 1), loaded.LastGeneratedDate);
        Assert.Equal(600, loaded.WindowPositions["MainWindow"].Height);
        Assert.Equal(10, loaded.WindowPositions["MainWindow"].Left);
    }

    [Fact]
    public void Missing_file_gives_defaults_without_licence()
    {
        if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
        var config = new ConfigService().LoadOrCreateDefault();
        Assert.Null(config.LicenseKey);
        Assert.Equal("NyergesDesign", config.AircraftPack);
        Assert.Empty(config.WindowPositions);
        Assert.StartsWith("http://127.0.0.1:", config.ServerUrl);
        // IsServerMode follows LicenseKey. It is false while the key is null and turns true as
        // soon as any key is set, without saving.
        Assert.False(config.IsServerMode);
        config.LicenseKey = "KEY";
        Assert.True(config.IsServerMode);
    }
}
