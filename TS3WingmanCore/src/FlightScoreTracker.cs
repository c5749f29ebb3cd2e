using System.IO;
using System.Text.Json;

namespace TS3Wingman.Core;

/// <summary>
/// Tracks handled departures and arrivals during a session.
///
/// Arrivals: planes with an inbound strip are scored at state 16. They are also scored when
///   they stand still at their assigned gate in state 8/9/12/13/16. A plane that was taxiing in
///   and then leaves the map while connected is scored as an arrival as well.
///
/// Departures: a plane at state 7 (HOLD) is scored when its controller frequency changes to a
///   different non-empty frequency below 10000 ft.
/// </summary>
public class FlightScoreTracker
{
    public event Action<HandledFlight>? FlightHandled;
    public event Action<string>? DepartureFailed;

    private int  _allTimeTotal;
    private int  _allTimeArrivals;
    private int  _allTimeDepartures;
    private bool _allTimeLoaded;
    /// <summary>
    /// Set from another thread by RequestSessionReset and consumed at the start of the next
    /// snapshot, so the reset runs between snapshots rather than during one.
    /// </summary>
    private volatile bool _sessionResetPending;

    private static readonly string ScoresDir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "TS3Wingman", "scores");

    private string  _airportIcao = "";
    private string  _dateKey     = "";
    private readonly List<HandledFlight> _handled = [];

    // Track previous state per callsign to detect transitions
    private readonly Dictionary<string, int> _prevStates = new(StringComparer.OrdinalIgnoreCase);

    // Callsigns of inbound planes seen at state 9/12/13.
    // When such a plane leaves the map while connected, it is scored as an arrival.
    private readonly HashSet<string> _taxiingIn = new(StringComparer.OrdinalIgnoreCase);

    // AC type cache: populated from strips every snapshot.
    // Ensures arrival entries can be written even when strip is already missing.
    private readonly Dictionary<string, string> _acTypeCache = new(StringComparer.OrdinalIgnoreCase);

    // Guards against double-counting: callsigns already handled this session (persisted to JSONL).
    private readonly HashSet<string> _handledThisSession = new(StringComparer.OrdinalIgnoreCase);

    // Callsigns that were already past the scoring point when first seen on the map, or that
    // were scored before a session reset.
    // These are skipped for both arrival and departure detection.
    private readonly HashSet<string> _preExisting = new(StringComparer.OrdinalIgnoreCase);

    // Departure detection: tracks the controller frequency at the moment each callsign entered
    // state 7 (HOLD). A change to a different frequency while still at state 7 counts as the
    // takeoff handoff. Cleared when plane leaves the map or gets scored.
    private readonly Dictionary<string, string> _depTakeoffFreq = new(StringComparer.OrdinalIgnoreCase);

    public bool IsPreExisting(string callsign) => _preExisting.Contains(callsign);

    public void RequestSessionReset() => _sessionResetPending = true;

    public int TotalHandled      => _handled.Count;
    public int TotalArrivals     => _handled.Count(f => f.IsArrival);
    public int TotalDepartures   => _handled.Count(f => !f.IsArrival);

    public int AllTimeHandled    => _allTimeTotal;
    public int AllTimeArrivals   => _allTimeArrivals;
    public int AllTimeDepartures => _allTimeDepartures;

    public void SetAirport(string icao)
    {
        // Only the first airport choice loads history; later switches keep the running all-time
        // counts, and LoadAllTime is guarded by _allTimeLoaded regardless.
        bool wasUnset      = string.IsNullOrEmpty(_airportIcao);
        _airportIcao       = icao.ToUpperInvariant();
        // The date key is fixed here, so a session running past midnight keeps appending to the
        // file of the day the airport was set.
        _dateKey           = DateTime.Today.ToString("yyyy-MM-dd");
        _prevStates.Clear();
        _taxiingIn.Clear();
        _acTypeCache.Clear();
        _handledThisSession.Clear();
        _preExisting.Clear();
        _depTakeoffFreq.Clear();
        _handled.Clear();
        if (wasUnset)
            LoadAllTime(); // Load all historical data — first airport selection in this session
    }

    public void ProcessSnapshot(Ts3Snapshot snap, bool isConnected)
    {
        // TRACE: Always write entry even if we return early
        string traceFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "TS3Wingman", "tracker-trace.log");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(traceFile)!);
            File.AppendAllText(traceFile, $"{DateTime.Now:HH:mm:ss.fff}  PROCESS  icao='{_airportIcao}' resetPending={_sessionResetPending} preExistingCount={_preExisting.Count} planes={snap.Airplanes.Count}\n");
        }
        catch { }

        if (string.IsNullOrEmpty(_airportIcao))
        {
            try { File.AppendAllText(traceFile, $"{DateTime.Now:HH:mm:ss.fff}  EARLY-EXIT (no icao)\n"); } catch { }
            return;
        }

        // Process queued reset FIRST before doing anything else
        if (_sessionResetPending)
        {
            // Only the session list and the double-count guard are reset; the all-time counters
            // and files on disk keep every recorded flight.
            _sessionResetPending = false;
            // Planes already scored are past the scoring point, so one still parked at its gate
            // or at state 16 is not recorded again; the mark drops once it leaves the map.
            _preExisting.UnionWith(_handledThisSession);
            _handledThisSession.Clear();
            _handled.Clear();
            // NOTE: do NOT clear _preExisting here — it records which planes were
            // already past the scoring point.
            try { File.AppendAllText(traceFile, $"{DateTime.Now:HH:mm:ss.fff}  RESET-CONSUMED (session counters only)\n"); } catch { }
        }

        // Build lookup dicts upfront — dictionary ops are O(1) vs O(n) list search per plane.
        var planeMap = snap.Airplanes.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                                     .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var stripMap = snap.Strips.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                                  .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Classifies a callsign by comparing strip.From/To to our airport.
        // Returns true = arrival (To == us, or From is another field).
        // Returns false = departure or unknown (no strip).
        bool IsArrivalStrip(string name)
        {
            if (!stripMap.TryGetValue(name, out var s)) return false;
            if (s.To.Equals(_airportIcao, StringComparison.OrdinalIgnoreCase))   return true;
            // An empty To and empty From give false, so a strip with neither field set is treated
            // as a departure.
            return !string.IsNullOrEmpty(s.From) && !s.From.Equals(_airportIcao, StringComparison.OrdinalIgnoreCase);
        }

        // Helper: get aircraft type from cache for this plane.
        string GetTyp(string name) =>
            _acTypeCache.TryGetValue(name, out var t) ? t : "";

        // Planes seen for the first time (absent from the previous snapshot) that are already
        // landed, parked at their gate, or at HOLD but not ready for departure are marked
        // pre-existing and never scored.
        foreach (var plane in planeMap.Values)
        {
            // Only planes absent from the previous snapshot are checked, so pre-existing marking
            // happens once per appearance on the map.
            if (_prevStates.ContainsKey(plane.Name)) continue;

            // Pos.Y is in metres; 3.28084 converts to feet, e.g. 150 m gives about 492 ft, just
            // under the 500 ft pre-departure limit.
            float altFt = plane.Pos.Y * 3.28084f;
            // A HOLD plane that is low and slow is a fresh departure still to be handed off; any
            // other HOLD plane on first sight is treated as already departed.
            bool isPreDeparture = plane.State == 7 && altFt < 500 && plane.Speed < 200;
            bool alreadyHandled = plane.State == 16
                               || (IsAtAssignedGate(plane, snap.Roads) && plane.Speed < 1f)
                               || (plane.State == 7 && !isPreDeparture);
            try { File.AppendAllText(traceFile, $"{DateTime.Now:HH:mm:ss.fff}  CHECK   {plane.Name,-10} state={plane.State} altFt={altFt:0} spd={plane.Speed:0} alreadyHandled={alreadyHandled}\n"); } catch { }
            if (alreadyHandled) _preExisting.Add(plane.Name);
        }

        // A plane with a departure strip is no longer treated as pre-existing, so it can be scored.
        foreach (var strip in snap.Strips)
        {
            if (!strip.IsDeparture) continue;
            // A departure strip removes the pre-existing mark, even one set moments earlier in
            // this same snapshot.
            if (_preExisting.Remove(strip.Name))
            {
                try { File.AppendAllText(traceFile, $"{DateTime.Now:HH:mm:ss.fff}  UNLATCH {strip.Name,-10} departure strip appeared\n"); } catch { }
            }
        }

        try { File.AppendAllText(traceFile, $"{DateTime.Now:HH:mm:ss.fff}  PREEXIST count now = {_preExisting.Count}\n"); } catch { }

        // Update AC type cache for all planes that have a strip.
        foreach (var s in snap.Strips)
            if (!string.IsNullOrEmpty(s.AircraftType))
                _acTypeCache[s.Name] = s.AircraftType;

        // Step 1 — departures: a plane at state 7 (HOLD) whose controller frequency changes to a
        // different non-empty frequency is scored as a departure.
        foreach (var plane in snap.Airplanes)
        {
            // Step 1 iterates the raw list, not planeMap, so a duplicate name is evaluated once
            // per occurrence.
            if (_preExisting.Contains(plane.Name)) continue;
            if (IsArrivalStrip(plane.Name))        continue; // arrival — not a departure candidate

            // -1 marks a plane absent from the previous snapshot, so a plane first seen at HOLD
            // records its frequency in this snapshot instead of being checked.
            int prevStateRaw = _prevStates.TryGetValue(plane.Name, out var ps) ? ps : -1;

            // Record freq when plane enters HOLD (state 7).
            if (plane.State == 7 && prevStateRaw != 7)
            {
                // A null frequency is stored as empty, so a later first non-empty frequency still
                // counts as a change and scores the departure.
                _depTakeoffFreq[plane.Name] = plane.ControllerFreq ?? "";
            }
            // Check for departure on any HOLD plane where the frequency has changed
            // to a different controller while still at or below 10000 ft.
            else if (plane.State == 7 && _depTakeoffFreq.TryGetValue(plane.Name, out var tracked))
            {
                string cur = plane.ControllerFreq ?? "";
                float curAltFt = plane.Pos.Y * 3.28084f; // convert meters to feet for check
                // The handoff must be to a non-empty frequency; switching to none keeps the plane
                // tracked.
                if (!string.IsNullOrEmpty(cur) && !cur.Equals(tracked, StringComparison.OrdinalIgnoreCase) && curAltFt <= 10000f)
                {
                    _acTypeCache.TryGetValue(plane.Name, out var acType);
                    Record(plane.Name, acType ?? "", isArrival: false);
                    _depTakeoffFreq.Remove(plane.Name);
                }
                else if (curAltFt > 10000f)
                {
                    // Above 10000ft without a handoff — stop tracking
                    _depTakeoffFreq.Remove(plane.Name);
                    // Reported once, because the entry is removed before the event fires.
                    DepartureFailed?.Invoke(plane.Name);
                }
            }
        }

        // Step 2 — arrivals: state 16, or stopped at the assigned gate in state 8/9/12/13/16.
        foreach (var plane in snap.Airplanes)
        {
            if (_preExisting.Contains(plane.Name)) continue;
            if (!IsArrivalStrip(plane.Name))       continue; // not inbound — do not score as arrival

            bool stopped      = plane.Speed < 1f;
            bool inboundState = plane.State is 8 or 9 or 12 or 13 or 16;
            // State 16 scores anywhere; the other inbound states score only when stopped under 1
            // at the assigned gate.
            if (plane.State == 16 || (stopped && inboundState && IsAtAssignedGate(plane, snap.Roads)))
            {
                Record(plane.Name, GetTyp(plane.Name), isArrival: true);
                _taxiingIn.Remove(plane.Name);
            }
        }

        // Step 3 — mark inbound planes at state 9/12/13 as taxiing in; a non-inbound plane at
        // HOLD (state 7) is no longer considered taxiing in.
        foreach (var plane in snap.Airplanes)
        {
            bool isArrival = IsArrivalStrip(plane.Name);
            // A plane first marked here is scored later only if it leaves the map while connected,
            // or by step 2.
            if (isArrival && plane.State is 9 or 12 or 13)
                _taxiingIn.Add(plane.Name);
            if (!isArrival && plane.State == 7)
                _taxiingIn.Remove(plane.Name);
        }

        // Step 4 — taxiing-in planes that left the map while connected are scored as arrivals.
        if (isConnected)
        {
            // ToList copies the matches first because the set is changed inside the loop.
            foreach (var name in _taxiingIn.Where(n => !planeMap.ContainsKey(n)).ToList())
            {
                _taxiingIn.Remove(name);
                // Pre-existing planes are dropped from tracking without being scored.
                if (!_preExisting.Contains(name))
                    Record(name, GetTyp(name), isArrival: true);
            }
        }
        // Planes that left while disconnected are dropped unscored, as their pre-existing marks
        // are dropped below.
        else
            _taxiingIn.RemoveWhere(name => !planeMap.ContainsKey(name));

        // Planes that left the map while awaiting the takeoff handoff are reported as failed departures.
        foreach (var name in _depTakeoffFreq.Keys.Where(n => !planeMap.ContainsKey(n)).ToList())
        {
            _depTakeoffFreq.Remove(name);
            DepartureFailed?.Invoke(name);
        }

        // Pre-existing marks for planes that left the map are dropped, so a plane returning later
        // is judged afresh.
        _preExisting.RemoveWhere(name => !planeMap.ContainsKey(name));
        // Rebuilt from scratch each snapshot, so any plane missing from this snapshot counts as
        // new next time.
        _prevStates.Clear();
        foreach (var p in snap.Airplanes)
            _prevStates[p.Name] = p.State;
    }

    // True when the plane is within 40m of a knot of its assigned terminal road
    // (a type-1 road that is named and not static).
    private static bool IsAtAssignedGate(Ts3Airplane plane, List<Ts3Road> roads)
    {
        // Terminal is 1-based; 0 or negative means no gate assigned.
        if (plane.Terminal <= 0) return false;
        int index = plane.Terminal - 1;
        if (index >= roads.Count) return false;

        var road = roads[index];
        if (string.IsNullOrWhiteSpace(road.Name)) return false;
        if (road.Type != 1) return false;
        if (road.Name.Contains("Static", StringComparison.OrdinalIgnoreCase)) return false;

        foreach (var knot in road.Knots)
        {
            float dx = plane.Pos.X - knot.X;
            float dz = plane.Pos.Z - knot.Z;
            // 1600 is 40 squared, the 40 m radius measured in the horizontal X/Z plane only, so
            // altitude is ignored.
            if (dx * dx + dz * dz <= 1600f) return true;
        }
        return false;
    }

    private void Record(string callsign, string acType, bool isArrival)
    {
        // The first Record for a callsign wins; a later arrival or departure for the same callsign
        // is ignored until the session is reset.
        if (!_handledThisSession.Add(callsign)) return;

        var flight = new HandledFlight
        {
            Timestamp = DateTime.UtcNow,
            Callsign  = callsign,
            AcType    = acType,
            IsArrival = isArrival
        };
        _handled.Add(flight);
        // Written to disk before the counters change; if the write throws, neither the all-time
        // counts nor the event are updated, though the in-memory list already holds the flight.
        Persist(flight);

        _allTimeTotal++;
        if (isArrival) _allTimeArrivals++;
        else           _allTimeDepartures++;

        FlightHandled?.Invoke(flight);
    }

    /// <summary>
    /// Called nowhere in this file, so today's earlier flights are never read back into the session
    /// list.
    /// </summary>
    private void LoadToday()
    {
        string path = GetFilePath();
        if (!File.Exists(path)) return;

        foreach (string line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var flight = JsonSerializer.Deserialize<HandledFlight>(line);
                if (flight != null) _handled.Add(flight);
            }
            catch { }
        }
    }

    private void LoadAllTime()
    {
        if (_allTimeLoaded) return;
        // Set before the directory check, so a missing folder at first call is never rescanned.
        _allTimeLoaded = true;
        if (!Directory.Exists(ScoresDir)) return;

        // Every daily file is counted, including today's, so flights recorded before a restart
        // stay in the all-time totals.
        foreach (string file in Directory.EnumerateFiles(ScoresDir, "*.jsonl"))
        {
            foreach (string line in File.ReadLines(file))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var flight = JsonSerializer.Deserialize<HandledFlight>(line);
                    if (flight == null) continue;
                    _allTimeTotal++;
                    if (flight.IsArrival) _allTimeArrivals++;
                    else                  _allTimeDepartures++;
                }
                catch { }
            }
        }
    }

    private void Persist(HandledFlight flight)
    {
        Directory.CreateDirectory(ScoresDir);
        // One JSON object per line; blank or broken lines are skipped when reading back.
        File.AppendAllText(GetFilePath(), JsonSerializer.Serialize(flight) + "\n");
    }

    private string GetFilePath() => Path.Combine(ScoresDir, _dateKey + ".jsonl");
}
