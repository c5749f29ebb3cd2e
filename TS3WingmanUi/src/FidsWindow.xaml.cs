using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

/// <summary>
/// The live board: a package's arrivals and departures, kept up to date from the running game's
/// telemetry, with the flights the player handles scored by FlightScoreTracker.
/// </summary>
public partial class FidsWindow : UserControl
{
    // The one owned window of OpenOrFocus.
    private static Window? _window;

    private readonly ObservableCollection<FidsRow> _arrivals = new();
    private readonly ObservableCollection<FidsRow> _departures = new();
    private readonly FlightScoreTracker _tracker = new();
    private readonly Ts3TelemetryClient _client = new();
    private readonly CancellationTokenSource _cts = new();
    // Departures seen moving, which tells Holding from Pushback in state 12.
    private readonly HashSet<string> _taxied = new(StringComparer.OrdinalIgnoreCase);
    private bool _connected;
    private string _packageDir = "";
    private string _icao = "";
    private TaxiwayIndex? _taxiways;

    public FidsWindow(string packageDir)
    {
        InitializeComponent();
        ArrivalsList.ItemsSource = _arrivals;
        DeparturesList.ItemsSource = _departures;
        // Snapshots arrive on the client's read loop; the tracker and the rows run on the UI
        // thread, so the tracker's events do too.
        _client.SnapshotReceived += snap => Dispatcher.BeginInvoke(() => OnSnapshot(snap));
        _client.ConnectionChanged += text => Dispatcher.BeginInvoke(() =>
        {
            _connected = text == "Connected";
            ConnectionText.Text = text;
        });
        _tracker.FlightHandled += OnFlightHandled;
        _tracker.DepartureFailed += OnDepartureFailed;
        SwitchPackage(packageDir);
        _ = Task.Run(() => _client.RunAsync(_cts.Token));
    }

    /// <summary>
    /// Shows another package. The scoring session is kept while the airport stays the same,
    /// since SetAirport clears it.
    /// </summary>
    public void SwitchPackage(string packageDir)
    {
        if (packageDir == _packageDir) return;
        _packageDir = packageDir;
        LoadRows();

        var icao = Path.GetFileName(packageDir.TrimEnd('/', '\\')).Split('_')[0].ToUpperInvariant();
        if (icao == _icao) return;
        _icao = icao;
        _tracker.SetAirport(icao);
        _taxied.Clear();
        _taxiways = null;
        AirportLabel.Text = $"{icao}  {AirportDatabase.GetName(icao)}";
        ShowTotals();
        _ = LoadTaxiwaysAsync(icao);
    }

    public void Shutdown()
    {
        _cts.Cancel();
        _client.Dispose();
    }

    public static void OpenOrFocus(string packageDir, Window owner)
    {
        if (_window?.Content is FidsWindow open)
        {
            open.SwitchPackage(packageDir);
            _window.Activate();
            return;
        }
        var board = new FidsWindow(packageDir);
        var window = new Window { Title = "Live Board", Owner = owner, Content = board, Width = 1100, Height = 700 };
        window.Loaded += (_, _) => App.SetTitleBarTheme(window);
        window.Closed += (_, _) => { board.Shutdown(); _window = null; };
        _window = window;
        window.Show();
    }

    // ── Rows ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// schedule.csv in Ts3WingmanService.BuildScheduleCsv's layout: arrivals fill the approach
    /// time (column 6), departures the departure time (column 7). No file, no rows.
    /// </summary>
    private void LoadRows()
    {
        _arrivals.Clear();
        _departures.Clear();
        var path = Path.Combine(_packageDir, "schedule.csv");
        if (!File.Exists(path)) return;

        var rows = File.ReadLines(path).Skip(1)
            .Select(line => line.TrimEnd('\r').Split(','))
            .Where(c => c.Length >= 8 && (c[6] + c[7]).Trim() != "")
            .Select(c =>
            {
                bool arrival = c[6].Trim() != "";
                string time = (arrival ? c[6] : c[7]).Trim();
                string op = c[1].Trim();
                return new FidsRow
                {
                    Time = time,
                    Flight = op + c[2].Trim(),
                    OperatorCode = op,
                    Airline = AirlineDatabase.Get(op).Name,
                    Airport = AirportDatabase.GetName((arrival ? c[4] : c[5]).Trim()),
                    AcType = c[3].Trim(),
                    IsArrival = arrival,
                    ScheduledTs = TimeSpan.TryParse(time, out var ts) ? ts : TimeSpan.Zero,
                };
            })
            .OrderBy(r => r.ScheduledTs);
        foreach (var row in rows)
        {
            (row.IsArrival ? _arrivals : _departures).Add(row);
            _ = LoadLogoAsync(row);
        }
    }

    private static async Task LoadLogoAsync(FidsRow row) => row.Logo = await AirlineLogoService.FetchAsync(row.OperatorCode);

    private FidsRow? FindRow(string callsign, bool arrival) =>
        (arrival ? _arrivals : _departures).FirstOrDefault(r => r.Flight.Equals(callsign, StringComparison.OrdinalIgnoreCase));

    // ── Telemetry ─────────────────────────────────────────────────────────────

    private void OnSnapshot(Ts3Snapshot snap)
    {
        _tracker.ProcessSnapshot(snap, _connected);

        var planes = snap.Airplanes.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var strips = snap.Strips.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // The game's clock in seconds of its day, which the schedule times follow.
        var now = TimeSpan.FromSeconds(snap.Status.Daytime % 86400);

        foreach (var row in _arrivals.Concat(_departures))
        {
            if (!planes.TryGetValue(row.Flight, out var plane))
            {
                row.ClearLiveDetails();
                row.ApplyTimeStatus(now);
                continue;
            }
            strips.TryGetValue(row.Flight, out var strip);
            if (plane.Speed > 5f) _taxied.Add(plane.Name);
            row.ApplyLiveState(plane.State, row.IsArrival, plane.Speed, hasTaxied: _taxied.Contains(plane.Name),
                runway: strip?.Runway, isCleared: strip?.IsCleared ?? false, altitudeFeet: plane.Pos.Y * 3.28084f);
            row.ApplyLiveDetails(plane, strip, _icao, _taxiways?.NearestName(plane.Pos.X, plane.Pos.Z), GateName(plane, snap.Roads));
        }
    }

    /// <summary>The plane's terminal is a 1-based index into the airport's roads.</summary>
    private static string? GateName(Ts3Airplane plane, List<Ts3Road> roads) =>
        plane.Terminal > 0 && plane.Terminal <= roads.Count ? roads[plane.Terminal - 1].Name : null;

    /// <summary>The server's taxiways (cached for offline use), else the cache, with the calibration.</summary>
    private async Task LoadTaxiwaysAsync(string icao)
    {
        using var api = new ServerApiClient(App.Config.ServerUrl, "");
        var features = await api.GetTaxiwaysAsync(icao);
        if (features is { Count: > 0 }) TaxiwayIndex.SaveCached(icao, features);
        else features = TaxiwayIndex.LoadCached(icao);
        var calibration = await api.GetTaxiwayCalibrationAsync(icao) ?? TaxiwayCalibration.Load(icao);
        // A reply for an airport the board has left since is dropped.
        if (features != null && icao == _icao) _taxiways = TaxiwayIndex.Build(features, calibration);
    }

    // ── Scoring ───────────────────────────────────────────────────────────────

    private async void OnFlightHandled(HandledFlight flight)
    {
        if (FindRow(flight.Callsign, flight.IsArrival) is { } row)
        {
            row.HandledLatch = true;
            row.Status = flight.IsArrival ? "At Gate" : "Departed";
            row.StatusColor = "#8B949E";
        }
        ShowTotals();

        if (!App.Config.IsServerMode) return;
        using var api = new ServerApiClient(App.Config.ServerUrl, "");
        var stats = await api.RecordFidsFlightAsync(App.Config.LicenseKey!, flight.IsArrival, flight.AcType, flight.Callsign, _icao);
        if (stats != null)
            HandledText.Text += $"  ·  Account {stats.FidsHandled:N0} ({stats.FidsArrivals:N0} arr / {stats.FidsDepartures:N0} dep)";
    }

    private void OnDepartureFailed(string callsign)
    {
        if (FindRow(callsign, arrival: false) is not { } row) return;
        row.Status = "⚠ Hand Off";
        row.StatusColor = "#F85149";
    }

    private void ShowTotals() => HandledText.Text =
        $"Handled {_tracker.TotalHandled} ({_tracker.TotalArrivals} arr / {_tracker.TotalDepartures} dep)  ·  All time {_tracker.AllTimeHandled:N0}";
}
