/*
 * Tests how WriteTs3PackageAsync turns flight rows into the game's package files and how
 * AirportDatabase picks a time zone. Row and PackageDir are shared with the other test classes:
 * Row builds a flight, and PackageDir creates the Airports/ICAO/databases/package folder. The
 * package test checks that times are shifted into the airport's local zone, that rows outside the
 * window are dropped, and that the support files list each operator and airport.
 */
using TS3Wingman.Core;

namespace TS3Wingman.Tests;

public class DownloadPackageTests
{
    /// <summary>
    /// Flight plus registration forms the first identifier. The time fills one of two slots chosen
    /// by dir: one for outbound and the next for inbound, and any other direction leaves both null.
    /// </summary>
    internal static Fr24FlightRow Row(string dir, string flight, string op, string type, string reg,
        string from, string to, DateTimeOffset time) =>
        new(dir, flight + reg, flight, flight, op, op, type, reg, from, to, null,
            dir == "outbound" ? time : null, dir == "inbound" ? time : null, null, null);

    /// <summary>The game's layout: Airports/ICAO/databases/&lt;package&gt;.</summary>
    internal static string PackageDir(string game, string icao, string package)
    {
        var dir = Path.Combine(game, "Airports", icao, "databases", package);
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task WriteTs3Package_writes_schedule_airlines_and_airports_in_local_time()
    {
        var outDir = PackageDir(TestEnvironment.NewTempDir(), "CYYZ", "CYYZ_2026-06-01");
        var day = new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);
        var flights = new[]
        {
            Row("inbound", "AC123", "ACA", "A320", "C-FABC", "KJFK", "CYYZ", day.AddHours(14).AddMinutes(10)),
            Row("outbound", "BA92", "BAW", "B77W", "G-STBA", "CYYZ", "EGLL", day.AddHours(15).AddMinutes(30)),
            Row("inbound", "FX1402", "FDX", "B77F", "N851FD", "KJFK", "CYYZ", day.AddHours(14).AddMinutes(40)),
            // A passenger 747-8 stays one; only a cargo flight turns it into the freighter.
            Row("inbound", "LH470", "DLH", "B748", "D-ABYA", "KJFK", "CYYZ", day.AddHours(14).AddMinutes(50)),
            // Lands after the window and is left out.
            Row("inbound", "AC999", "ACA", "A321", "C-FXYZ", "KJFK", "CYYZ", day.AddHours(20)),
        };

        // The window runs from 13:00 to 17:00 UTC, so the 20:00 arrival falls outside it. Times in
        // schedule.csv come out four hours earlier, so 14:10 UTC becomes 09:10, because the zone
        // sits at UTC-4 on this day.
        await Ts3WingmanService.WriteTs3PackageAsync(flights, "CYYZ", day.AddHours(13),
            AirportDatabase.GetTimeZoneId("CYYZ"), outDir, default, day.AddHours(13), day.AddHours(17));

        var schedule = File.ReadAllLines(Path.Combine(outDir, "schedule.csv"));
        Assert.Equal(new[]
        {
            "ACA,ACA,123,A320,KJFK,CYYZ,09:10,,,,C-FABC",
            "FDX,FDX,1402,B77F,KJFK,CYYZ,09:40,,,cargo,N851FD",
            "DLH,DLH,470,B748,KJFK,CYYZ,09:50,,,,D-ABYA",
            "BAW,BAW,92,B77W,CYYZ,EGLL,,10:30,,,G-STBA",
        }, schedule.Skip(1));
        Assert.Equal(new[]
        {
            "Airline,Callsign,Name,Country code",
            "ACA,AIR CANADA,Air Canada,CAN",
            "BAW,SPEED BIRD,British Airways,GBR",
            "DLH,LUFTHANSA,Lufthansa German Airlines,DEU",
            "FDX,FEDEX,FEDERAL EXPRESS,USA",
        }, File.ReadAllLines(Path.Combine(outDir, "airlines.csv")));
        var airports = File.ReadAllLines(Path.Combine(outDir, "airports.csv"));
        // A header line plus the three airports the flights touch.
        Assert.Equal(4, airports.Length);
        Assert.Contains("\"EGLL\",\"London Heathrow\",\"51.4706\",\"-0.4619\",\"LHR\",\"0\",\"GB\"", airports);
        Assert.StartsWith("NAME: CYYZ 2026-06-01", File.ReadAllText(Path.Combine(outDir, "package.txt")));
    }

    [Fact]
    public void GetTimeZoneId_uses_the_coordinates_and_falls_back_to_utc()
    {
        var tz = TimeZoneConverter.TZConvert.GetTimeZoneInfo(AirportDatabase.GetTimeZoneId("CYYZ"));
        // The returned id resolves through TZConvert to a zone with a -5 hour base offset, and an
        // unknown code falls back to UTC.
        Assert.Equal(TimeSpan.FromHours(-5), tz.BaseUtcOffset);
        Assert.Equal("UTC", AirportDatabase.GetTimeZoneId("ZZZZ"));
    }
}
