/*
 * Builds a case-insensitive ICAO-to-metadata map from the airports.csv inside the Airports folder
 * of a given root. LoadAirportMeta reads the whole file and finds the ICAO, name and country
 * columns by matching header text with FindCol. It then splits each data row with SplitCsvLine and
 * cleans the country value with NormalizeCountry. A missing root, file, data row or ICAO column
 * gives an empty map, not an error.
 */
namespace TS3Wingman.Core;

public sealed record AirportMeta(string Icao, string? CountryCode, string? Name);

public static class AirportCatalog
{
    public static Dictionary<string, AirportMeta> LoadAirportMeta(string? towerSimRoot)
    {
        var map = new Dictionary<string, AirportMeta>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(towerSimRoot))
            return map;

        var csvPath = Path.Combine(towerSimRoot, "Airports", "airports.csv");
        if (!File.Exists(csvPath))
            return map;

        var lines = File.ReadAllLines(csvPath);
        if (lines.Length < 2)
            return map;

        var header = SplitCsvLine(lines[0]);
        var icaoIdx = FindCol(header, "icao");
        // FindCol returns the first column whose name contains any of the terms, so a header of
        // icao,name,country gives indexes 0, 1 and 2. A missing name or country column leaves
        // those fields null.
        var nameIdx = FindCol(header, "name", "airport");
        var countryIdx = FindCol(header, "country", "iso", "iso2", "country_code");

        if (icaoIdx < 0) return map;

        for (int i = 1; i < lines.Length; i++)
        {
            var cols = SplitCsvLine(lines[i]);
            if (cols.Length <= icaoIdx) continue;

            var icao = (cols[icaoIdx] ?? "").Trim().ToUpperInvariant();
            // Rows whose trimmed code isn't exactly four characters are skipped, and a later row
            // with the same code overwrites an earlier one.
            if (icao.Length != 4) continue;

            var name = nameIdx >= 0 && cols.Length > nameIdx ? cols[nameIdx]?.Trim() : null;
            // Only a two-letter alphabetic value survives: a value like "usa" becomes null.
            var country = countryIdx >= 0 && cols.Length > countryIdx ? NormalizeCountry(cols[countryIdx]) : null;

            map[icao] = new AirportMeta(icao, country, name);
        }

        return map;
    }

    private static int FindCol(string[] header, params string[] contains)
    {
        for (int i = 0; i < header.Length; i++)
        {
            var h = (header[i] ?? "").Trim().ToLowerInvariant();
            if (contains.Any(c => h == c || h.Contains(c)))
                return i;
        }
        return -1;
    }

    private static string? NormalizeCountry(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var first = raw.Trim().ToUpperInvariant();

        // If it's 2 letters, treat as ISO2
        if (first.Length == 2 && first.All(char.IsLetter))
            return first;

        return null;
    }

    /// <summary>
    /// Quote characters are dropped from the output, and a doubled quote inside quotes becomes one
    /// literal quote. The result has one more field than there are unquoted commas, so "x""y",z
    /// gives x"y and z, and an empty line gives one empty field.
    /// </summary>
    private static string[] SplitCsvLine(string line)
    {
        // handles quoted commas
        var results = new List<string>();
        var cur = "";
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cur += '"';
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
                continue;
            }

            if (ch == ',' && !inQuotes)
            {
                results.Add(cur);
                cur = "";
                continue;
            }

            cur += ch;
        }

        results.Add(cur);
        return results.ToArray();
    }
}
