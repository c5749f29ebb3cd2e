/*
 * Finds, in a player log, the last aircraft asset folder loaded before a NullReferenceException,
 * and keeps such type names in a JSON blocklist stored under the user's application data folder.
 * DetectAndBlock parses the log, adds the type, then hands the reloaded set to AircraftTypeMapper.
 * ClearBlocklist deletes the file and resets the mapper with null. A missing or unreadable
 * blocklist loads as an empty case-insensitive set.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TS3Wingman.Core;

public static class Ts3CrashDetector
{
    /// <summary>
    /// Group 1 is the run of word characters naming the folder right after the fixed asset path
    /// prefix. Either slash direction is accepted.
    /// </summary>
    private static readonly Regex AssetLoadRx = new(
        @"ASM: load asset: Airplanes/NyergesDesign[/\\](\w+)[/\\]",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns the last asset type name that loaded before a NullReferenceException
    /// in the player log. Returns null if no NRE found.
    /// </summary>
    public static string? ParseCrashType(string playerLogPath)
    {
        if (!File.Exists(playerLogPath)) return null;

        string? lastType = null;
        foreach (var line in File.ReadLines(playerLogPath))
        {
            var m = AssetLoadRx.Match(line);
            if (m.Success) lastType = m.Groups[1].Value;

            // An exception line seen before any asset line is ignored and scanning goes on. The
            // first one after an asset load returns the latest type.
            if (line.Contains("NullReferenceException") && lastType != null)
                return lastType;
        }
        return null;
    }

    public static HashSet<string> LoadBlocklist()
    {
        try
        {
            if (File.Exists(BlocklistPath))
            {
                var types = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(BlocklistPath));
                if (types != null) return new HashSet<string>(types, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public static bool AddToBlocklist(string type)
    {
        var list = LoadBlocklist();
        // Names are stored trimmed and upper-cased. Add returns false for a name already present,
        // ignoring case, so nothing is written then.
        if (!list.Add(type.Trim().ToUpperInvariant())) return false;
        SaveBlocklist(list);
        return true;
    }

    public static void SaveBlocklistPublic(HashSet<string> blocklist) => SaveBlocklist(blocklist);

    private static void SaveBlocklist(HashSet<string> blocklist)
    {
        // The folder is created first because the first save may find it absent.
        Directory.CreateDirectory(Path.GetDirectoryName(BlocklistPath)!);
        File.WriteAllText(BlocklistPath, JsonSerializer.Serialize(new List<string>(blocklist), new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void ClearBlocklist()
    {
        if (File.Exists(BlocklistPath)) File.Delete(BlocklistPath);
        AircraftTypeMapper.SetBlocklistedTypes(null);
    }

    /// <summary>
    /// Detects a crash from the player log and auto-blocklists the offending type.
    /// Returns the type that was blocked, or null if no crash found.
    /// </summary>
    public static string? DetectAndBlock(string playerLogPath)
    {
        var type = ParseCrashType(playerLogPath);
        if (type == null) return null;

        bool added = AddToBlocklist(type);
        AircraftTypeMapper.SetBlocklistedTypes(LoadBlocklist());
        // The mapper is refreshed even when the type was already listed. In that case null is
        // returned, as nothing new was blocked.
        return added ? type : null;
    }

    private static readonly string BlocklistPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TS3Wingman", "type_blocklist.json");
}
