/*
 * Exercises several Core helpers against throwaway folders under the test ApplicationData. It
 * covers crash detection from a player log and its effect on package writing, discovery of
 * installed airports, the saved livery map, the aircraft pack scan and the fleet scan over
 * installed schedules. MakeDirs builds the folder trees, and DownloadPackageTests supplies the
 * flight rows and the Airports/ICAO/databases/package layout. The crash test clears the blocklist
 * in a finally block because the blocklist outlives the test.
 */
using TS3Wingman.Core;

namespace TS3Wingman.Tests;

public class CoreJobsTests
{
    /// <summary>
    /// Creates each relative folder under root, parents included, and returns root so the call can
    /// feed straight into a scanner.
    /// </summary>
    private static string MakeDirs(string root, params string[] dirs)
    {
        foreach (var dir in dirs) Directory.CreateDirectory(Path.Combine(root, dir));
        return root;
    }

    [Fact]
    public async Task Crash_in_the_player_log_blocks_the_type_from_the_next_package()
    {
        var log = Path.Combine(TestEnvironment.NewTempDir(), "Player.log");
        File.WriteAllLines(log, new[] { "ASM: load asset: Airplanes/NyergesDesign/A320/ACA/paint.png" });
        // So far the log holds an asset load and no exception, so nothing is detected and the
        // blocklist stays empty.
        Assert.Null(Ts3CrashDetector.DetectAndBlock(log));
        Assert.Empty(Ts3CrashDetector.LoadBlocklist());

        // Now the last loaded asset is a CRJ9 paint and an exception follows it, which is expected
        // to block that type.
        File.AppendAllLines(log, new[]
        {
            "ASM: load asset: Airplanes/NyergesDesign/CRJ9/JZA/paint.png",
            "NullReferenceException: Object reference not set to an instance of an object",
        });
        try
        {
            Assert.Equal("CRJ9", Ts3CrashDetector.DetectAndBlock(log));
            Assert.Contains("CRJ9", Ts3CrashDetector.LoadBlocklist());

            var outDir = DownloadPackageTests.PackageDir(TestEnvironment.NewTempDir(), "CYYZ", "CYYZ_2026-06-01");
            var day = new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);
            await Ts3WingmanService.WriteTs3PackageAsync(new[]
            {
                DownloadPackageTests.Row("inbound", "QK8001", "JZA", "CRJ9", "C-GJZA", "KJFK", "CYYZ", day.AddHours(14)),
                DownloadPackageTests.Row("inbound", "AC123", "ACA", "A320", "C-FABC", "KJFK", "CYYZ", day.AddHours(15)),
            }, "CYYZ", day, "UTC", outDir);
            var schedule = File.ReadAllLines(Path.Combine(outDir, "schedule.csv"));
            // The blocked CRJ9 row is dropped, leaving only the A320 arrival after the header. Its
            // 15:00 is the UTC time, since the package is written with the UTC zone.
            Assert.Equal("ACA,ACA,123,A320,KJFK,CYYZ,15:00,,,,C-FABC", Assert.Single(schedule.Skip(1)));
        }
        finally { Ts3CrashDetector.ClearBlocklist(); }
    }

    [Fact]
    public void Installed_airports_are_found_in_both_game_layouts()
    {
        var game = MakeDirs(TestEnvironment.NewTempDir(), "Airports/CYYZ", "Airports/lshz", "Airports/Textures");
        Assert.Equal(new[] { "CYYZ", "LSHZ" }, AirportScanner.FindInstalledIcaos(game));
        // Either the game root or its Airports folder may be passed. Textures is left out, and
        // lshz comes back upper-cased.
        Assert.Equal(new[] { "CYYZ", "LSHZ" }, AirportScanner.FindInstalledIcaos(Path.Combine(game, "Airports")));
        var testing = MakeDirs(TestEnvironment.NewTempDir(), "Testing/Airports/EGLL");
        Assert.Equal(new[] { "EGLL" }, AirportScanner.FindInstalledIcaos(testing));
        Assert.Empty(AirportScanner.FindInstalledIcaos(TestEnvironment.NewTempDir()));
        // CanonicalIcao trims and upper-cases. It also maps LSHZ to LSZH, while other codes only
        // change case.
        Assert.Equal("LSZH", AirportScanner.CanonicalIcao(" lshz"));
        Assert.Equal("CYYZ", AirportScanner.CanonicalIcao("cyyz"));
    }

    [Fact]
    public void Saved_special_liveries_are_looked_up_by_registration()
    {
        // Reload makes the lookup read the stored map. Lookups trim and ignore case, and an
        // unknown or null registration gives null.
        SpecialLiveryMap.Save(new Dictionary<string, string> { ["C-GTST"] = "ACA_STARALLIANCE" });
        SpecialLiveryMap.Reload();
        Assert.Equal("ACA_STARALLIANCE", SpecialLiveryMap.GetLivery(" c-gtst "));
        Assert.Null(SpecialLiveryMap.GetLivery("N603JB"));
        Assert.Null(SpecialLiveryMap.GetLivery(null));
    }

    [Fact]
    public void Pack_manifest_lists_types_and_their_liveries()
    {
        var game = MakeDirs(TestEnvironment.NewTempDir(), "Airplanes/NyergesDesign/A320/ACA", "Airplanes/NyergesDesign/A320/BAW",
            "Airplanes/NyergesDesign/A320/default", "Airplanes/NyergesDesign/E190/default");
        var manifest = AircraftPackScanner.Scan(game, "NyergesDesign");
        // E190 has only a default folder and is left out, and default is not listed among the A320
        // liveries.
        Assert.Equal(new[] { "A320" }, manifest.Types.Keys);
        Assert.Equal(new[] { "ACA", "BAW" }, manifest.Types["A320"]);
        Assert.True(manifest.Has("a320", "baw"));
        Assert.False(manifest.Has("E190", "default"));
        Assert.Empty(AircraftPackScanner.Scan(game, "OtherPack").Types);
    }

    [Fact]
    public void Fleet_scan_lists_each_operators_airframes_from_installed_packages()
    {
        var game = TestEnvironment.NewTempDir();
        void Schedule(string icao, string package, params string[] rows) =>
            File.WriteAllLines(Path.Combine(DownloadPackageTests.PackageDir(game, icao, package), "schedule.csv"),
                new[] { "header" }.Concat(rows));
        Schedule("CYYZ", "CYYZ_2026-06-01", "ACA,ACA,101,A320,KJFK,CYYZ,12:05,,,,C-FAAA",
            "FDX,FDX,1402,B77F,KJFK,CYYZ,13:30,,,cargo,N851FD", "ACA,ACA,102,A320,CYYZ,KJFK,,12:40,,,C-FAAA");
        Schedule("KJFK", "KJFK_2026-06-01", "ACA,ACA,7,B788,CYYZ,KJFK,10:00,,,,C-GHPQ", "BAW,BAW,1,B77W,KJFK,EGLL,,11:00,,");
        Schedule("KJFK", "KJFK_fantasy_1000_1159", "DLH,DLH,400,B748,EDDF,KJFK,10:30,,,,D-ABYA");

        var fleet = LocalFleetScanner.Scan(game);
        // The DLH row, in a package whose name holds fantasy, is not counted, and the BAW row has
        // no registration. That leaves ACA and FDX, and C-FAAA is listed once though it flies two
        // legs.
        Assert.Equal(new[] { "ACA", "FDX" }, fleet.Keys.Order());
        Assert.Equal(new[] { ("C-FAAA", "A320"), ("C-GHPQ", "B788") },
            fleet["ACA"].Select(f => (f.Registration, f.AircraftType)).Order());
        var freighter = Assert.Single(fleet["FDX"]);
        Assert.True(freighter.IsCargo);
        // The freighter's special column, cargo, comes back as its livery code and marks it as
        // cargo.
        Assert.Equal("cargo", freighter.LiveryCode);
    }
}
