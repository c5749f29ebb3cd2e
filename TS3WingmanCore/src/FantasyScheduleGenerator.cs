using System.Text;

namespace TS3Wingman.Core;

/// <summary>
/// Builds the schedule of the main window's fantasy mode: a share of the source schedule's
/// flights in the chosen hours (authenticity), scaled to the chosen density, with the rest made
/// up from real airframes of the installed packages. Rows use the schedule.csv layout of
/// Ts3WingmanService and fill exactly one of the approach (6) and departure (7) times.
/// </summary>
public static class FantasyScheduleGenerator
{
    // With no source data at all ("fully random") the window starts from this much traffic an
    // hour before density is applied.
    private const int RandomFlightsPerHour = 10;

    private sealed record Airframe(string Operator, string Type, string Registration, string Livery);

    /// <summary>Returns the schedule.csv text, or null when the window yields no flights.</summary>
    public static string? GenerateCsv(string sourceCsv, string icao, int fromHour, int toHour, int density,
        int authenticity, bool randomLiveries, int minGateCount, string ndAirplanesPath,
        Dictionary<string, List<FleetEntry>> fleetDict, HashSet<string>? allowedOperators = null,
        int cargoStandCount = 0)
    {
        var rng = Random.Shared;
        var manifest = AircraftPackScanner.ScanFolder(ndAirplanesPath, Path.GetFileName(ndAirplanesPath));
        var usable = UsableTypes(manifest);
        bool Allowed(string op) => allowedOperators == null || allowedOperators.Contains(op);

        var source = ParseRows(sourceCsv);
        var window = source.Where(r => InWindow(r, fromHour, toHour) && usable(r[3]) && Allowed(r[1])).ToList();

        int baseCount = source.Count == 0 ? RandomFlightsPerHour * (toHour - fromHour + 1) : window.Count;
        if (baseCount == 0) return null;
        int target = Math.Max(1, (int)Math.Round(baseCount * density / 100.0));
        int keep = Math.Min(window.Count, (int)Math.Round(target * authenticity / 100.0));

        var rows = window.OrderBy(_ => rng.Next()).Take(keep).ToList();
        var usedRegs = new HashSet<string>(rows.Select(r => r[10]).Where(r => r != ""), StringComparer.OrdinalIgnoreCase);
        var usedFlights = new HashSet<string>(rows.Select(r => r[1] + r[2]), StringComparer.OrdinalIgnoreCase);

        // Made-up flights fly real airframes; at full authenticity only those of the operators
        // the source already has in the window.
        var windowOps = window.Select(r => r[1]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var airframes = fleetDict.Values.SelectMany(f => f)
            .Where(f => authenticity < 100 || windowOps.Contains(f.AirlineCode))
            .Select(f => new Airframe(f.AirlineCode, f.AircraftType, f.Registration, f.LiveryCode))
            .Concat(window.Select(r => new Airframe(r[1], r[3], r[10], "")))
            .Where(a => a.Operator != "" && usable(a.Type) && Allowed(a.Operator))
            .ToList();
        // Only airports with coordinates, so airports.csv can list every route.
        var routes = RouteAirports(icao);

        string[]? MakeFlight(bool? inbound, bool? cargo)
        {
            var choices = airframes.Where(a => cargo == null || AircraftTypeMapper.IsCargoEntry(a.Type, a.Operator) == cargo).ToList();
            if (choices.Count == 0 || routes.Count == 0) return null;
            var a = choices[rng.Next(choices.Count)];
            bool arrival = inbound ?? rng.Next(2) == 0;
            string other = routes[rng.Next(routes.Count)];
            string number;
            do number = rng.Next(1, 10000).ToString(); while (!usedFlights.Add(a.Operator + number));
            string reg = a.Registration != "" && usedRegs.Add(a.Registration)
                ? a.Registration
                : RegistrationGenerator.Generate(a.Operator, usedRegs);
            string time = RandomTime(rng, fromHour, toHour);
            string special = randomLiveries ? SpecialLivery(a, reg, manifest, rng) : "";
            if (special == "" && AircraftTypeMapper.IsCargoEntry(a.Type, a.Operator)) special = "cargo";
            return [a.Operator, a.Operator, number, a.Type, arrival ? other : icao, arrival ? icao : other,
                    arrival ? time : "", arrival ? "" : time, "", special, reg];
        }

        while (rows.Count < target && MakeFlight(null, null) is { } flight)
            rows.Add(flight);

        // "Fill all gates": at least minGateCount commercial arrivals.
        int arrivals = rows.Count(r => r[6] != "" && !IsCargo(r));
        for (; arrivals < minGateCount && MakeFlight(true, false) is { } arrival; arrivals++)
            rows.Add(arrival);

        // Cargo flights are bounded by the cargo stands; without "Catch all (Cargo)" stands the
        // cargo carriers park at their named terminals and are not bounded. Source rows come
        // first, so they keep their stands.
        int cargoCount = 0;
        rows = rows.Where(r => cargoStandCount <= 0 || !IsCargo(r) || cargoCount++ < cargoStandCount).ToList();
        if (rows.Count == 0) return null;

        var sb = new StringBuilder(Ts3WingmanService.ScheduleCsvHeader);
        foreach (var r in rows.OrderBy(EventTime, StringComparer.Ordinal))
            sb.Append(string.Join(',', r)).Append('\n');
        return sb.ToString();
    }

    /// <summary>ga.csv rows for the airport's GA spots, inside the window.</summary>
    public static string GenerateGaCsv(int gaSpotCount, int fromHour, int toHour, string sourceCsv, string icao)
    {
        var rng = Random.Shared;
        var source = ParseRows(sourceCsv);
        var blocked = Ts3CrashDetector.LoadBlocklist();
        // GA types the source schedule flies here, else every GA type the game has.
        var types = source.Select(r => r[3]).Where(t => AircraftTypeMapper.GaTypesList.Contains(t)).Distinct().ToList();
        if (types.Count == 0) types = AircraftTypeMapper.GaTypesList.ToList();
        types.RemoveAll(blocked.Contains);
        // Registrations take the country of the airport's busiest operator, so GA traffic
        // looks local.
        string? home = source.GroupBy(r => r[1]).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
        var routes = RouteAirports(icao);

        var sb = new StringBuilder(Ts3WingmanService.GaCsvHeader);
        if (types.Count == 0 || routes.Count == 0) return sb.ToString();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var flights = Enumerable.Range(0, gaSpotCount)
            .Select(i => (Time: RandomTime(rng, fromHour, toHour), Arrival: i % 2 == 0))
            .OrderBy(f => f.Time, StringComparer.Ordinal);
        foreach (var (time, arrival) in flights)
        {
            string callsign = RegistrationGenerator.Generate(home, used).Replace("-", "");
            string other = routes[rng.Next(routes.Count)];
            sb.Append($"{callsign},{Ts3WingmanService.IcaoPhonetic(callsign)},{types[rng.Next(types.Count)]}," +
                      $"{(arrival ? other : icao)},{(arrival ? icao : other)},{(arrival ? time : "")},{(arrival ? "" : time)},,0,0,0,Default,\n");
        }
        return sb.ToString();
    }

    /// <summary>airlines.csv and airports.csv for every operator and airport of a schedule.</summary>
    public static (string AirlinesCsv, string AirportsCsv) BuildSupportCsvs(string csv)
    {
        var rows = ParseRows(csv);
        var operators = new SortedSet<string>(rows.SelectMany(r => new[] { r[0], r[1] }).Where(o => o != ""), StringComparer.OrdinalIgnoreCase);
        var airports = new SortedSet<string>(rows.SelectMany(r => new[] { r[4], r[5] }).Where(a => a != ""), StringComparer.OrdinalIgnoreCase);
        return (Ts3WingmanService.BuildAirlinesCsv(operators), Ts3WingmanService.BuildAirportsCsv(airports));
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Data rows of a schedule.csv, trimmed and padded to its 11 columns.</summary>
    private static List<string[]> ParseRows(string csv) =>
        csv.Split('\n').Skip(1)
            .Select(l => l.TrimEnd('\r').Split(','))
            .Where(c => c.Length >= 8 && c[1].Trim() != "" && (c[6] + c[7]).Trim() != "")
            .Select(c => c.Concat(Enumerable.Repeat("", 11)).Take(11).Select(x => x.Trim()).ToArray())
            .ToList();

    private static string EventTime(string[] row) => row[6] != "" ? row[6] : row[7];

    private static bool InWindow(string[] row, int fromHour, int toHour) =>
        int.TryParse(EventTime(row).Split(':')[0], out var hour) && hour >= fromHour && hour <= toHour;

    private static string RandomTime(Random rng, int fromHour, int toHour)
    {
        int minute = fromHour * 60 + rng.Next((toHour - fromHour + 1) * 60);
        return $"{minute / 60:00}:{minute % 60:00}";
    }

    private static bool IsCargo(string[] row) => row[9] == "cargo" || AircraftTypeMapper.IsCargoEntry(row[3], row[1]);

    /// <summary>
    /// Types the pack has (any type when its folder is missing), less the crash blocklist, which
    /// applies to the NyergesDesign pack only, as in Ts3WingmanService.
    /// </summary>
    private static Func<string, bool> UsableTypes(PackManifest manifest)
    {
        var blocked = manifest.Pack == "NyergesDesign" ? Ts3CrashDetector.LoadBlocklist() : [];
        return t => t != "" && !blocked.Contains(t) && (manifest.Types.Count == 0 || manifest.Types.ContainsKey(t));
    }

    private static List<string> RouteAirports(string icao) =>
        AirportDatabase.AllIcaosWithCoords().Where(a => !a.Equals(icao, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// The registration's special livery, else the airframe's own, else a random one of the
    /// operator's ("OP_NAME" in SpecialLiveryMap or among the pack's livery folders for the type).
    /// The special column takes the part after the operator, as in BuildScheduleCsv.
    /// </summary>
    private static string SpecialLivery(Airframe a, string reg, PackManifest manifest, Random rng)
    {
        var mapped = SpecialLiveryMap.GetLivery(reg) ?? (a.Livery != "" ? a.Livery : null);
        var options = mapped != null
            ? [mapped]
            : (manifest.Types.TryGetValue(a.Type, out var folders) ? folders : [])
                .Concat(SpecialLiveryMap.GetAll().Values)
                .Where(l => l.StartsWith(a.Operator + "_", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (options.Count == 0) return "";
        var livery = options[rng.Next(options.Count)];
        return livery.Contains('_') ? livery[(livery.IndexOf('_') + 1)..] : livery;
    }
}
