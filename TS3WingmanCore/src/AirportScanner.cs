/*
 * Finds the game's Airports folder, lists installed airports from its subfolder names and keeps a
 * fixed alias table for normalising codes. FindInstalledIcaos relies on ResolveAirportsRoot, which
 * accepts either the Airports folder itself or a parent that contains Airports or
 * Testing/Airports.
 */
using System.Text.RegularExpressions;

namespace TS3Wingman.Core;

public static class AirportScanner
{
    /// <summary>
    /// Matches exactly four upper-case letters or digits, so names are upper-cased before they are
    /// tested.
    /// </summary>
    private static readonly Regex Icao4 = new("^[A-Z0-9]{4}$", RegexOptions.Compiled);

    public static readonly IReadOnlyDictionary<string, string> Aliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "LSHZ", "LSZH" }
        };

    /// <summary>
    /// " lshz " becomes LSHZ and then LSZH, and a code without an alias passes through upper-cased.
    /// </summary>
    public static string CanonicalIcao(string icao)
    {
        var key = icao.Trim().ToUpperInvariant();
        return Aliases.TryGetValue(key, out var canonical) ? canonical : key;
    }

    public static string? ResolveAirportsRoot(string? gamePath)
    {
        if (string.IsNullOrWhiteSpace(gamePath))
            return null;

        if (Directory.Exists(gamePath))
        {
            var baseName = Path.GetFileName(gamePath);
            if (string.Equals(baseName, "Airports", StringComparison.OrdinalIgnoreCase))
                return gamePath;
        }

        var airports = Path.Combine(gamePath, "Airports");
        if (Directory.Exists(airports))
            return airports;

        var testingAirports = Path.Combine(gamePath, "Testing", "Airports");
        if (Directory.Exists(testingAirports))
            return testingAirports;

        if (Directory.Exists(gamePath))
        {
            var name = Path.GetFileName(gamePath);
            if (string.Equals(name, "Testing", StringComparison.OrdinalIgnoreCase))
            {
                var airportsUnderTesting = Path.Combine(gamePath, "Airports");
                if (Directory.Exists(airportsUnderTesting))
                    return airportsUnderTesting;
            }
        }

        return null;
    }

    public static List<string> FindInstalledIcaos(string? gamePath)
    {
        var root = ResolveAirportsRoot(gamePath);
        if (root is null) return new List<string>();

        var dirs = Directory.GetDirectories(root);
        var found = new List<string>();
        foreach (var d in dirs)
        {
            // A folder named lszh is listed as LSZH, while LSZH_old or a three-letter name is
            // ignored. Aliases are not applied here.
            var ident = Path.GetFileName(d).Trim().ToUpperInvariant();
            if (Icao4.IsMatch(ident))
                found.Add(ident);
        }

        // Names are already upper-case at this point, so this gives plain ordinal order, with
        // digits before letters.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }
}
