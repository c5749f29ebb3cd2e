using System.IO;

namespace TS3Wingman.Core;

/// <summary>
/// A single aircraft registration entry discovered on disk in an airline's schedule.csv.
/// </summary>
/// <remarks>
/// LiveryCode is the livery column of schedule.csv, or the special livery mapped to the
/// registration when that column is empty. Empty string if neither is known.
/// </remarks>
public record FleetEntry(
    string Registration,
    string AircraftType,
    string AirlineCode,
    string LiveryCode,
    bool   IsCargo);

/// <summary>
/// Scans the game's per-airport databases folders to build a per-airline fleet index from
/// each client's schedule.csv.
/// </summary>
public static class LocalFleetScanner
{
    /// <summary>
    /// Walks every airport's databases/*/schedule.csv below the airports root, extracting
    /// one FleetEntry per (Airline, Registration) pair, grouped by airline code.
    /// Silent on malformed rows, missing columns, or unreadable files (per-file try/catch).
    /// </summary>
    public static Dictionary<string, List<FleetEntry>> Scan(string gamePath)
    {
        var result = new Dictionary<string, List<FleetEntry>>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(gamePath)) return result;

        string? airports = AirportScanner.ResolveAirportsRoot(gamePath);
        if (airports == null) return result;

        // Dedup by Airline|Registration: the first row wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each folder directly under the airports root is treated as one airport.
        foreach (string airportDir in Directory.EnumerateDirectories(airports))
        {
            string databasesDir = Path.Combine(airportDir, "databases");
            if (!Directory.Exists(databasesDir)) continue;
            foreach (string clientDir in Directory.EnumerateDirectories(databasesDir))
            {
                // Skip fantasy client folders.
                string client = Path.GetFileName(clientDir);
                // Folder names containing "_fantasy_" are skipped entirely.
                if (client.Contains("_fantasy_", StringComparison.OrdinalIgnoreCase)) continue;
                string schedule = Path.Combine(clientDir, "schedule.csv");
                if (!File.Exists(schedule)) continue;
                try
                {
                    bool headerSkipped = false;
                    foreach (string line in File.ReadLines(schedule))
                    {
                        // The first line is always taken as the header, even when it is blank.
                        if (!headerSkipped) { headerSkipped = true; continue; }
                        // A plain comma split; a quoted field with an embedded comma shifts the
                        // columns and may put wrong values in type, livery or registration.
                        string[] cols = line.TrimEnd('\r').Split(',');
                        // Column 10 holds the registration, so at least 11 columns are needed.
                        if (cols.Length < 11) continue;
                        string airline   = cols[0].Trim();
                        string typeName  = cols[3].Trim();
                        string rowLivery = cols[9].Trim();
                        string registration = cols[10].Trim();
                        if (string.IsNullOrEmpty(airline) || string.IsNullOrEmpty(typeName) || string.IsNullOrEmpty(registration)) continue;

                        string key = airline + "|" + registration;
                        // The same registration under two airline codes gives two entries; across
                        // airports only the first row seen is kept.
                        if (!seen.Add(key)) continue;

                        if (string.IsNullOrEmpty(rowLivery))
                            rowLivery = SpecialLiveryMap.GetLivery(registration) ?? "";

                        bool isCargo = AircraftTypeMapper.IsCargoEntry(typeName, airline);
                        if (!result.TryGetValue(airline, out var list))
                        {
                            list = [];
                            result[airline] = list;
                        }
                        list.Add(new FleetEntry(
                            Registration: registration,
                            AircraftType: typeName,
                            AirlineCode:  airline,
                            LiveryCode:   rowLivery,
                            IsCargo:      isCargo));
                    }
                }
                catch { /* per-file tolerance: skip unreadable / broken CSVs */ }
            }
        }

        return result;
    }
}
