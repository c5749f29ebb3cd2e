/*
 * Finds an airport's coordinates by scanning the airports.txt file in each subfolder of the game's
 * Airports/ICAO/databases folder. It returns the first line whose first comma-separated field
 * matches the code and whose next two fields parse as numbers.
 */
using System.Globalization;

namespace TS3Wingman.Core;

public static class AirportLocationReader
{
    public static AirportLocation? Read(string gamePath, string icao)
    {
        var airportRoot = Path.Combine(
            gamePath,
            "Airports",
            icao.ToUpperInvariant()
        );

        if (!Directory.Exists(airportRoot))
            return null;

        var databasesRoot = Path.Combine(airportRoot, "databases");
        if (!Directory.Exists(databasesRoot))
            return null;

        foreach (var dbDir in Directory.GetDirectories(databasesRoot))
        {
            var airportsTxt = Path.Combine(dbDir, "airports.txt");
            if (!File.Exists(airportsTxt))
                continue;

            foreach (var line in File.ReadLines(airportsTxt))
            {
                // Lines with unparsable coordinates are skipped and the search goes on. Folders
                // are visited in the order the file system lists them.
                var parts = line.Split(',');
                if (parts.Length < 3)
                    continue;

                if (!parts[0].Equals(icao, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
                {
                    // The returned Icao keeps the caller's casing.
                    return new AirportLocation(icao, lat, lon);
                }
            }
        }

        return null;
    }
}
