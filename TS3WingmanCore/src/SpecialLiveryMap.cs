using System.Text.Json;

namespace TS3Wingman.Core;

/// <summary>
/// JSON-backed map of special JetBlue aircraft paintings:
///   { "N603JB": "JBU_VACATIONS", "N604JB": "JBU_BARCODE", ... }
///
/// Lives at %APPDATA%/TS3Wingman/special_liveries.json. On first read, if
/// the file doesn't exist we write the built-in defaults so there's
/// something to edit. After that the user is free to swap in their own
/// mappings — no code change required.
///
/// Thread-safety: the underlying dictionary is reloaded wholesale via
/// Reload() and read via GetLivery(). Callers are expected to stay on one
/// thread.
/// </summary>
public static class SpecialLiveryMap
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TS3Wingman",
        "special_liveries.json");

    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    private static Dictionary<string, string> _map =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Built-in defaults. Written to disk the first time Reload() runs if the
    /// file doesn't exist yet.
    /// </summary>
    private static readonly Dictionary<string, string> BuiltIn = new(StringComparer.OrdinalIgnoreCase)
    {
        { "N603JB", "JBU_VACATIONS" },
        { "N604JB", "JBU_BARCODE" },
        { "N634JB", "JBU_BLUEBERRIES" },
        { "N632JB", "JBU_BOSBRUINS" },
        { "N595JB", "JBU_BOSCELTICS" },
        { "N605JB", "JBU_BOSREDSOX" },
        { "N633JB", "JBU_BROOKLYN" },
        { "N618JB", "JBU_BUBBLES" },
        { "N809JB", "JBU_FORGOOD" },
        { "N639JB", "JBU_HIGHRISE" },
        { "N586JB", "JBU_LOVENY" },
        { "N615JB", "JBU_NYC FD" },
        { "N531JL", "JBU_NYC PD" },
        { "N706JB", "JBU_PEACOCK" },
        { "N779JB", "JBU_PRBLUE" },
        { "N763JB", "JBU_RETRO" },
        { "N821JB", "JBU_SPOTLIGHT" },
        { "N957JB", "JBU_SPOTLIGHT23" },
        { "N535JB", "JBU_TARTAN" },
        { "N775JB", "JBU_VETSBLUE" },
    };

    static SpecialLiveryMap()
    {
        // Runs once on first use of the class, so the first GetLivery call may seed the file on
        // disk.
        Reload();
    }

    /// <summary>
    /// (Re)read the JSON from disk. If the file is missing we write the
    /// built-in defaults so the user has something to edit later.
    /// </summary>
    public static void Reload()
    {
        if (!File.Exists(FilePath))
        {
            // Seed the file on first run so the user sees the shape and
            // can edit without hunting for docs.
            try { Save(BuiltIn); }
            catch {
                // Seeding failed, so the defaults are served from memory only and the file stays
                // missing; the next Reload tries to write it again.
                _map = new(BuiltIn, StringComparer.OrdinalIgnoreCase);
            }
            // Save has already set _map when the write succeeded, so nothing more to load here.
            return;
        }
        try
        {
            var json = File.ReadAllText(FilePath);
            // A file holding just "null" deserializes to null and yields an empty map, not the
            // defaults. Rebuilding with OrdinalIgnoreCase makes "n603jb" match "N603JB", which a
            // plain deserialized dictionary would not.
            _map = new(JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new(), StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // An unreadable or malformed file falls back to the defaults without overwriting it,
            // so the user's broken edits stay on disk to fix.
            _map = new(BuiltIn, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Look up the livery filename for a tail number like "N603JB".
    /// Returns null if the registration isn't mapped.
    /// </summary>
    public static string? GetLivery(string? registration)
    {
        if (string.IsNullOrWhiteSpace(registration))
            return null;
        // Surrounding whitespace is trimmed, so " N603JB " still matches; inner spaces are kept.
        return _map.TryGetValue(registration.Trim(), out var v) ? v : null;
    }

    /// <summary>Snapshot of the current map.</summary>
    public static IReadOnlyDictionary<string, string> GetAll() => _map;

    /// <summary>Persist the supplied map to disk and replace the in-memory dictionary.</summary>
    public static void Save(IReadOnlyDictionary<string, string> map)
    {
        // The in-memory map is replaced before the write, so if the write throws the map holds the
        // new values while the file keeps the old ones.
        _map = new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_map, _json));
    }
}
