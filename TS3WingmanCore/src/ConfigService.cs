using System.Text.Json;

namespace TS3Wingman.Core;

/// <summary>
/// Reads and writes AppConfig as indented JSON in the per-user folder the rest of the program
/// uses (ApplicationData/TS3Wingman/settings.json).
/// </summary>
public sealed class ConfigService
{
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TS3Wingman", "settings.json");

    public AppConfig LoadOrCreateDefault()
    {
        if (!File.Exists(_path)) return new AppConfig();
        var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(_path), _json) ?? new AppConfig();
        // A file written by hand may carry "windowPositions": null.
        config.WindowPositions ??= new();
        return config;
    }

    /// <summary>
    /// Written at once: sign-out saves and then starts a new process that reads the file.
    /// </summary>
    public void Save(AppConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(config, _json));
    }
}
