/*
 * Drives FantasyScheduleGenerator.GenerateCsv with a small source schedule and a fleet of
 * operators the source does not contain. The source has four rows between 12:00 and 13:59 plus one
 * at 18:00. Rows checks the header and returns the data lines, and AssertValidRows checks each
 * generated row's shape, time and route. The calls vary the density and authenticity percentages,
 * the operator filter and the gate and cargo-stand minimums. The file also covers terminals.csv
 * loading, the support CSVs and the GA schedule.
 */
using TS3Wingman.Core;

namespace TS3Wingman.Tests;

public class FantasyScheduleTests
{
    /// <summary>
    /// Eleven columns: approach and departure times sit at indexes 6 and 7, the special column at 9
    /// and the registration at 10.
    /// </summary>
    private const string Header = "operator(color),airline (callsign),flight number,airplane type,from  (ICAO),to (ICAO),approach time,departure time,approach altitude override (feet),special,registration";

    private static readonly string[] WindowRows =
    {
        "ACA,ACA,101,A320,KJFK,CYYZ,12:05,,,,C-FAAA",
        "ACA,ACA,102,A320,CYYZ,KJFK,,12:40,,,C-FAAB",
        "BAW,BAW,92,B77W,CYYZ,EGLL,,13:15,,,G-STBA",
        "FDX,FDX,1402,B77F,KJFK,CYYZ,13:30,,,cargo,N851FD",
    };

    /// <summary>
    /// The 18:00 row is the only one outside the 12 to 13 window, so tests with that window expect
    /// it dropped, and the 20 to 21 window finds nothing else.
    /// </summary>
    private static readonly string Source =
        Header + "\n" + string.Join("\n", WindowRows) + "\nACA,ACA,900,A321,KJFK,CYYZ,18:00,,,,C-FAAC\n";

    /// <summary>
    /// Airframes per operator for generated flights. The last field marks the UPS 747-8 as a
    /// freighter.
    /// </summary>
    private static readonly Dictionary<string, List<FleetEntry>> Fleet = new()
    {
        ["DLH"] = [new("D-AIBA", "A320", "DLH", "", false), new("D-ABYA", "B748", "DLH", "", false)],
        ["UPS"] = [new("N570UP", "B748", "UPS", "", true)],
    };

    private static string[] Rows(string? csv)
    {
        Assert.NotNull(csv);
        // Empty lines are dropped, so a trailing newline adds no row.
        var lines = csv!.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(Header, lines[0]);
        return lines.Skip(1).ToArray();
    }

    /// <summary>Every row touches the airport at one time inside the window, on a listed route.</summary>
    private static void AssertValidRows(string[] rows, int fromHour, int toHour)
    {
        foreach (var cols in rows.Select(r => r.Split(',')))
        {
            Assert.Equal(11, cols.Length);
            // Exactly one of the two time columns is set, so each row is either an arrival or a
            // departure.
            Assert.True(cols[6] == "" ^ cols[7] == "", string.Join(",", cols));
            // The hour is the first two characters of whichever time is set, so 12:05 gives 12.
            // InRange includes toHour.
            var hour = int.Parse((cols[6] + cols[7])[..2]);
            Assert.InRange(hour, fromHour, toHour);
            Assert.Contains("CYYZ", new[] { cols[4], cols[5] });
            Assert.NotEqual(cols[4], cols[5]);
            Assert.All(new[] { cols[4], cols[5] }, a => Assert.NotNull(AirportDatabase.Get(a)));
        }
    }

    [Fact]
    public void Full_density_and_authenticity_keeps_the_windows_flights_and_times()
    {
        var rows = Rows(FantasyScheduleGenerator.GenerateCsv(Source, "CYYZ", 12, 13, 100, 100, false, 0, "", Fleet, null, 0));
        Assert.Equal(WindowRows, rows);
    }

    [Fact]
    public void Fully_random_schedule_from_an_empty_source_stays_inside_the_window()
    {
        // With an empty source and authenticity 0, every row comes from the fleet, and 20 rows
        // come back for this two-hour window.
        var rows = Rows(FantasyScheduleGenerator.GenerateCsv("", "CYYZ", 12, 13, 100, 0, false, 0, "", Fleet, null, 0));
        Assert.Equal(20, rows.Length);
        AssertValidRows(rows, 12, 13);
        Assert.All(rows, r => Assert.Contains(r.Split(',')[1], Fleet.Keys));
        // A freighter flies as cargo.
        Assert.All(rows.Where(r => r.StartsWith("UPS")), r => Assert.Equal("cargo", r.Split(',')[9]));
    }

    [Fact]
    public void Double_density_doubles_the_flights_and_keeps_the_real_ones()
    {
        var rows = Rows(FantasyScheduleGenerator.GenerateCsv(Source, "CYYZ", 12, 13, 200, 100, false, 0, "", Fleet, null, 0));
        // Density 200 turns the four window rows into eight.
        Assert.Equal(8, rows.Length);
        Assert.All(WindowRows, r => Assert.Contains(r, rows));
        AssertValidRows(rows, 12, 13);
        // At full authenticity the made-up flights come from the source's own operators.
        Assert.DoesNotContain(rows, r => r.StartsWith("DLH") || r.StartsWith("UPS"));
    }

    [Fact]
    public void Allowed_operators_filter_the_schedule()
    {
        var rows = Rows(FantasyScheduleGenerator.GenerateCsv(Source, "CYYZ", 12, 13, 100, 100, false, 0, "", Fleet, ["ACA"], 0));
        Assert.Equal(WindowRows.Take(2), rows);
    }

    [Fact]
    public void Gate_minimum_adds_arrivals_and_cargo_stands_bound_cargo()
    {
        // The extra UPS row is a cargo arrival in the window, but with one cargo stand only one
        // cargo row survives. The gate minimum of six brings passenger arrivals up from the single
        // source one to six.
        var rows = Rows(FantasyScheduleGenerator.GenerateCsv(Source + "UPS,UPS,7,B748,KJFK,CYYZ,12:10,,,cargo,N571UP\n",
            "CYYZ", 12, 13, 100, 100, false, 6, "", Fleet, null, 1));
        var cols = rows.Select(r => r.Split(',')).ToList();
        Assert.Single(cols, c => AircraftTypeMapper.IsCargoEntry(c[3], c[1]));
        Assert.Equal(6, cols.Count(c => c[6] != "" && !AircraftTypeMapper.IsCargoEntry(c[3], c[1])));
        AssertValidRows(rows, 12, 13);
    }

    [Fact]
    public void Terminals_keep_the_cargo_pool_and_the_catch_all_fallback()
    {
        // As the fantasy job reads the airport's terminals.csv: gate counts, then the package's copy.
        var path = Path.Combine(TestEnvironment.NewTempDir(), "terminals.csv");
        File.WriteAllLines(path, new[] { "Number,Airlines,Gates", "1,\"*ACA\",\"A1,A2\"", "2,\"Catch all\",\"B1,B2\"", "3,\"Catch all(Cargo)\",\"C1\"" });
        var assigner = TerminalGateAssigner.Load(path);
        // The two non-cargo terminals give four commercial gates, and Catch all(Cargo) gives the
        // one cargo stand. That stand is where a cargo flight of an unlisted operator is placed.
        Assert.Equal((4, 1), (assigner.CommercialGateCount, assigner.CargoStandCount));
        Assert.Equal("C1", assigner.AssignGate("UPS", AircraftTypeMapper.FlightCategory.Cargo));

        // The first terminal's airlines become the given passenger operators, the catch-all row is
        // kept, and the cargo terminal gets the cargo operators.
        Assert.Equal(new[] { "Number,Airlines,Gates", "1,\"ACA,BAW\",\"A1,A2\"", "2,\"Catch all\",\"B1,B2\"", "3,\"UPS\",\"C1\"" },
            TerminalGateAssigner.MakeCatchAllTerminals(path, ["ACA", "BAW"], ["UPS"]).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void A_window_without_source_flights_gives_null()
    {
        Assert.Null(FantasyScheduleGenerator.GenerateCsv(Source, "CYYZ", 20, 21, 100, 100, false, 0, "", Fleet, null, 0));
    }

    [Fact]
    public void Support_csvs_list_every_operator_and_airport()
    {
        // Operators and airports both come back in alphabetical order.
        var (airlines, airports) = FantasyScheduleGenerator.BuildSupportCsvs(Source);
        Assert.Equal(new[] { "Airline,Callsign,Name,Country code", "ACA,AIR CANADA,Air Canada,CAN",
            "BAW,SPEED BIRD,British Airways,GBR", "FDX,FEDEX,FEDERAL EXPRESS,USA" },
            airlines.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        var listed = airports.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => l.Split(',')[0].Trim('"'));
        Assert.Equal(new[] { "CYYZ", "EGLL", "KJFK" }, listed);
    }

    [Fact]
    public void Ga_csv_has_the_asked_number_of_rows_inside_the_window()
    {
        // Asks for three GA rows between hours 9 and 9, so every time starts with 09:.
        var lines = FantasyScheduleGenerator.GenerateGaCsv(3, 9, 9, Source, "CYYZ").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("callsign,callsign say,airplane type", lines[0]);
        Assert.Equal(3, lines.Length - 1);
        foreach (var cols in lines.Skip(1).Select(l => l.Split(',')))
        {
            Assert.Contains(cols[2], AircraftTypeMapper.GaTypesList);
            Assert.StartsWith("09:", cols[5] + cols[6]);
            Assert.Contains("CYYZ", new[] { cols[3], cols[4] });
            // The busiest source operator is Canadian, so GA registrations are too.
            Assert.StartsWith("CF", cols[0].Replace("CG", "CF"));
        }
    }
}
