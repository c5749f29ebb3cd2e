using System.Text.Json;
using TS3Wingman.Core;

namespace TS3Wingman.Tests;

public class LiveBoardTests
{
    [Fact]
    public async Task Game_telemetry_scores_the_arrival_and_the_departure_once()
    {
        using var game = new StubProcess("Game.dll", Path.Combine(AppContext.BaseDirectory, "scenario.json"));
        game.WaitForLine(l => l.StartsWith("Listening"));

        // As the live board joins them: every snapshot goes to a tracker set to the airport.
        var tracker = new FlightScoreTracker();
        tracker.SetAirport("CYYZ");
        var handled = new List<HandledFlight>();
        var failed = new List<string>();
        tracker.FlightHandled += handled.Add;
        tracker.DepartureFailed += failed.Add;
        var snapshots = 0;
        Ts3Snapshot? last = null;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var client = new Ts3TelemetryClient();
        client.SnapshotReceived += snap =>
        {
            tracker.ProcessSnapshot(snap, isConnected: true);
            last = snap;
            // The scenario's three frames, then its last frame once more.
            if (++snapshots == 4) cts.Cancel();
        };
        await client.RunAsync(cts.Token);

        Assert.Equal(4, snapshots);
        Assert.Equal(new[] { ("BAW92", false, "B77W"), ("ACA101", true, "A320") },
                     handled.Select(f => (f.Callsign, f.IsArrival, f.AcType)));
        Assert.Empty(failed);
        Assert.Equal((2, 1, 1), (tracker.TotalHandled, tracker.TotalArrivals, tracker.TotalDepartures));
        // DLH470 had landed before the board first saw it.
        Assert.True(tracker.IsPreExisting("DLH470"));

        // A session reset while ACA101 still stands at its gate does not score it again.
        tracker.RequestSessionReset();
        tracker.ProcessSnapshot(last!, isConnected: true);
        Assert.Equal(2, handled.Count);

        var scores = Path.Combine(TestEnvironment.AppData, "TS3Wingman", "scores", DateTime.Today.ToString("yyyy-MM-dd") + ".jsonl");
        var lines = File.ReadAllLines(scores).Select(l => JsonSerializer.Deserialize<HandledFlight>(l)!);
        Assert.Equal(handled, lines);
    }

    [Fact]
    public void Declination_follows_the_world_magnetic_model()
    {
        // WMM2025 test values at sea level, at 2025.0 and 2027.5, taken linearly to today.
        var now = DateTime.UtcNow;
        var share = (now.Year + now.DayOfYear / 365.25 - 2025.0) / 2.5;
        foreach (var (code, lat, lon, d2025, d2027) in new[] { ("ZWMA", "0", "120", -0.16, -0.24), ("ZWMB", "-80", "240", 68.78, 68.49) })
        {
            AirportDatabase.AddOverride(code, new("WMM test point", lat, lon, "", "0", ""));
            var expected = d2025 + (d2027 - d2025) * share;
            Assert.InRange(MagneticVariation.GetDeclinationDeg(code), expected - 0.1, expected + 0.1);
        }
        Assert.Equal(0, MagneticVariation.GetDeclinationDeg(" "));
    }
}
