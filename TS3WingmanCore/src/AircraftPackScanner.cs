/*
 * Builds a manifest of an aircraft pack from its folders on disk. Each folder directly under the
 * pack root names an aircraft type, and each folder inside that names an operator. Has then
 * answers whether a type and operator pair was found.
 */
namespace TS3Wingman.Core;

public sealed record PackManifest(
    string Pack,
    DateTimeOffset GeneratedAt,
    Dictionary<string, List<string>> Types)
{
    /// <summary>
    /// Returns false for a blank type or operator. The type lookup uses the dictionary's comparer,
    /// which ScanFolder makes case-insensitive.
    /// </summary>
    public bool Has(string type, string op)
    {
        if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(op)) return false;
        return Types.TryGetValue(type, out var ops) && ops.Contains(op, StringComparer.OrdinalIgnoreCase);
    }
}

public static class AircraftPackScanner
{
    public static PackManifest Scan(string gamePath, string packName)
    {
        var root = Path.Combine(gamePath, "Airplanes", packName);
        return ScanFolder(root, packName);
    }

    public static PackManifest ScanFolder(string packRoot, string packName)
    {
        var types = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // A missing pack folder gives an empty manifest instead of an exception.
        if (!Directory.Exists(packRoot))
            return new PackManifest(packName, DateTimeOffset.UtcNow, types);

        foreach (var typeDir in Directory.EnumerateDirectories(packRoot))
        {
            var typeCode = Path.GetFileName(typeDir);
            var ops = new List<string>();
            foreach (var opDir in Directory.EnumerateDirectories(typeDir))
            {
                var op = Path.GetFileName(opDir);
                if (string.Equals(op, "default", StringComparison.OrdinalIgnoreCase))
                    continue;
                ops.Add(op);
            }
            ops.Sort(StringComparer.OrdinalIgnoreCase);
            // A type whose only subfolder is "default", or which has no subfolders, is left out,
            // so Has reports false for it.
            if (ops.Count > 0)
                types[typeCode] = ops;
        }

        return new PackManifest(packName, DateTimeOffset.UtcNow, types);
    }
}
