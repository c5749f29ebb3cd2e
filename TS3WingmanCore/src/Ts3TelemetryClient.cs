using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TS3Wingman.Core;

/// <summary>Connects to the TS3 sim's local telemetry server at port 12020 and polls it
/// with newline-delimited JSON requests. Each response carries the command name in "cmd"
/// and a JSON-encoded payload string in "value":
///   "CMD_REQUEST_STATUS"    → {icao, daytime, pause, speed, raw_metar, game_state}
///   "CMD_REQUEST_AIRPORT"   → {roads:[{name, sayname, type, knots:[{pos}]}]}
///   "CMD_REQUEST_AIRPLANES" → {planes:[{name, state, spd, time, netidx, pos, rot,
///                              terminal, own}]}
///   "CMD_REQUEST_STRIPS"    → {strips:[{name, type, from, to, cs, utc, rw_txt, netidx,
///                              fllv, own, dep, chk}]}
/// A snapshot is raised once the strips of a poll have arrived.</summary>
public sealed class Ts3TelemetryClient : IDisposable
{
    public const int Port = 12020;
    public const string Host = "127.0.0.1";

    public event Action<Ts3Snapshot>? SnapshotReceived;
    public event Action<string>? ConnectionChanged;

    private TcpClient? _tcp;
    private StreamWriter? _writer;
    private int _msgId = 1;
    private readonly SemaphoreSlim _sendLock = new(1,1);

    private readonly Ts3Snapshot _pending = new();

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                ConnectionChanged?.Invoke("Connecting to TS3…");
                _tcp = new TcpClient();
                await _tcp.ConnectAsync(Host, Port, ct);
                var stream = _tcp.GetStream();

                _writer = new StreamWriter(stream, Encoding.UTF8)
                          { AutoFlush = true };
                var reader = new StreamReader(stream, Encoding.UTF8);

                ConnectionChanged?.Invoke("Connected");

                // start reading loop in background
                var readTask = ReadLoopAsync(reader, ct);

                // poll roughly every 3 seconds
                // Sequence: request airport first, then status, then planes, then strips
                await SendAsync("CMD_REQUEST_AIRPORT", ct);
                // The pause after each request gives the server time to answer before the next one
                // is written.
                await Task.Delay(150, ct);
                // Taken after the first airport request, so the in-loop refresh first fires about
                // 60 seconds later.
                var lastAirportReq = DateTime.UtcNow;

                while (!ct.IsCancellationRequested && _tcp.Connected)
                {
                    await SendAsync("CMD_REQUEST_STATUS", ct);
                    await Task.Delay(150, ct); // give server time to process
                    await SendAsync("CMD_REQUEST_AIRPLANES", ct);
                    await Task.Delay(150, ct);
                    await SendAsync("CMD_REQUEST_STRIPS", ct);

                    // request airport data periodically (every 60 seconds)
                    if ((DateTime.UtcNow - lastAirportReq).TotalSeconds > 60)
                    {
                        await Task.Delay(150, ct);
                        await SendAsync("CMD_REQUEST_AIRPORT", ct);
                        lastAirportReq = DateTime.UtcNow;
                    }

                    // Together with the three 150 ms pauses this makes one poll cycle about 3.15
                    // seconds, or 3.3 when the airport refresh also runs.
                    await Task.Delay(2700, ct);
                }

                // Only reached once the socket reports disconnected; waits for the reader to see
                // end of stream before reconnecting.
                await readTask;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Any failure, including a lost connection or a refused connect, lands here and
                // retries after 5 seconds until cancellation.
                ConnectionChanged?.Invoke($"Disconnected — {ex.Message}");
                _tcp?.Dispose();
                _tcp = null;
                // Clearing the writer makes any stray SendAsync a no-op until the next connection
                // creates a new one.
                _writer = null;
                try { await Task.Delay(5000, ct); }
                catch { break; }
            }
        }
    }

    private async Task SendAsync(string cmd, CancellationToken ct)
    {
        if (_writer is null) return;
        // The lock keeps two writers from interleaving a request line; the id counter is bumped
        // inside it so ids stay unique and increasing.
        await _sendLock.WaitAsync(ct);
        try
        {
            // Command names are inserted without escaping, so they must stay plain constants with
            // no quotes or backslashes.
            var json = $"{{\"cmd\":\"{cmd}\",\"value\":\"\",\"id\":{_msgId++},\"flags\":0,\"func\":\"\"}}";
            await _writer.WriteLineAsync(json.AsMemory(), ct);
        }
        finally { _sendLock.Release(); }
    }

    private async Task ReadLoopAsync(StreamReader reader, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            // A null line means the server closed the stream; the loop ends without raising an
            // error.
            if (line is null) break; // peer closed
            // One bad message, such as malformed JSON or a field of the wrong kind, is dropped
            // without stopping the read loop.
            try { HandleMessage(line); }
            catch { /* keep going */ }
        }
    }

    private void HandleMessage(string line)
    {
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;

        // "cmd" identifies the message type; the payload, a JSON-encoded string, is in "value".
        if (!root.TryGetProperty("cmd", out var cmdEl) ||
            !root.TryGetProperty("value", out var valEl)) return;

        var cmd = cmdEl.GetString();
        var valueStr = valEl.GetString();
        // Replies with an empty or missing payload are ignored, so the last good value in _pending
        // stays in place.
        if (string.IsNullOrWhiteSpace(valueStr)) return;

        // capture mode: dump every raw payload to a file
        // (only runs when the sentinel exists — normal operation never touches the disk)
        if (!string.IsNullOrEmpty(cmd) && IsCaptureEnabled())
            TryDumpRawPayload(cmd, valueStr);

        // The payload is a JSON document encoded as a string, so it has to be parsed a second
        // time.
        using var inner = JsonDocument.Parse(valueStr);
        var el = inner.RootElement;

        switch (cmd)
        {
            case "CMD_REQUEST_STATUS":
            {
                // Missing fields fall back to empty text, 0, not paused and speed 1.
                _pending.Status = new Ts3GameStatus
                {
                    Icao        = GetStr(el, "icao"),
                    Daytime     = el.TryGetProperty("daytime", out var dt) ? dt.GetDouble() : 0,
                    Paused      = el.TryGetProperty("pause", out var p) && p.GetBoolean(),
                    Speed       = el.TryGetProperty("speed", out var sp) ? sp.GetSingle() : 1f,
                    RawMetar    = GetStr(el, "raw_metar"),
                    GameState   = GetStr(el, "game_state"),
                };
                break;
            }

            case "CMD_REQUEST_AIRPORT":
            {
                // "roads": [{name, sayname, type, knots:[{pos}...]}]
                var roads = new List<Ts3Road>();
                // A missing or non-array "roads" still replaces the previous roads with an empty
                // list.
                if (el.TryGetProperty("roads", out var rs) && rs.ValueKind == JsonValueKind.Array)
                    foreach (var r in rs.EnumerateArray())
                    {
                        var road = new Ts3Road
                        {
                            Name    = GetStr(r, "name"),
                            SayName = GetStr(r, "sayname"),
                            Type    = r.TryGetProperty("type", out var rt) ? rt.GetInt32() : 0,
                        };

                        if (r.TryGetProperty("knots", out var ks) && ks.ValueKind == JsonValueKind.Array)
                            foreach (var k in ks.EnumerateArray())
                                road.Knots.Add(GetVec3(k, "pos"));

                        roads.Add(road);
                    }

                _pending.Roads = roads;
                break;
            }

            case "CMD_REQUEST_AIRPLANES":
            {
                var planes = new List<Ts3Airplane>();
                // A "planes" value that is not an array throws on EnumerateArray, and the read
                // loop then drops the whole message.
                if (el.TryGetProperty("planes", out var arr))
                    foreach (var pa in arr.EnumerateArray())
                        planes.Add(new Ts3Airplane
                        {
                            Name          = GetStr(pa, "name"),
                            State         = pa.TryGetProperty("state", out var s) ? s.GetInt32() : 0,
                            Speed         = pa.TryGetProperty("spd", out var spd) ? spd.GetSingle() : 0,
                            ScheduledTime = pa.TryGetProperty("time", out var st) ? st.GetDouble() : 0,
                            NetIdx        = pa.TryGetProperty("netidx", out var ni) ? ni.GetInt32() : 0,
                            Pos           = GetVec3(pa, "pos"),
                            HeadingDeg    = GetVec3(pa, "rot").Y,
                            Terminal      = pa.TryGetProperty("terminal", out var tm) ? tm.GetInt32() : 0,
                            // controller station that owns this plane: "" if unowned
                            ControllerFreq= GetStr(pa, "own"),
                        });

                _pending.Airplanes = planes;
                break;
            }

            case "CMD_REQUEST_STRIPS":
            {
                var strips = new List<Ts3Strip>();
                if (el.TryGetProperty("strips", out var arr))
                    foreach (var s in arr.EnumerateArray())
                        strips.Add(new Ts3Strip
                        {
                            Name           = GetStr(s, "name"),
                            AircraftType   = GetStr(s, "type"),
                            From           = GetStr(s, "from"),
                            To             = GetStr(s, "to"),
                            Callsign       = GetStr(s, "cs"),
                            Utc            = GetStr(s, "utc"),
                            // "rw_txt" is a \n-separated blob; the runway is its
                            // last non-empty line.
                            Runway         = LastLine(GetStr(s, "rw_txt")),
                            NetIdx         = s.TryGetProperty("netidx", out var sni) ? sni.GetInt32() : 0,
                            CruiseLevel    = GetStr(s, "fllv"),
                            // "own": controller station, "" when unowned
                            ControllerFreq = GetStr(s, "own"),
                            // "dep": departure vs arrival
                            IsDeparture    = s.TryGetProperty("dep", out var dep) &&
                                             dep.ValueKind == JsonValueKind.True,
                            IsCleared      = s.TryGetProperty("chk", out var chk) &&
                                             chk.ValueKind == JsonValueKind.True,
                        });

                // Strips come last in each poll, so their arrival is the trigger for publishing a
                // snapshot.
                _pending.Strips = strips;

                // A full poll = status + planes + strips. Emit each snapshot only once
                // Strips is in, so the UI never paints a half-updated frame.
                SnapshotReceived?.Invoke(new Ts3Snapshot
                {
                    Status    = _pending.Status,
                    // copy the lists — _pending is mutated by the next poll
                    // while these are still being consumed on the main thread
                    Airplanes = new List<Ts3Airplane>(_pending.Airplanes),
                    Strips    = new List<Ts3Strip>(_pending.Strips),
                    Roads     = new List<Ts3Road>(_pending.Roads),
                });
                // Handlers run on the read-loop thread, and an exception from one is swallowed
                // like a parse error.
                break;
            }
        }
    }

    private static string GetStr(JsonElement el, string key)
        => el.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";

    private static Ts3Vec3 GetVec3(JsonElement el, string key)
    {
        // A missing pos or a non-object pos gives the origin rather than throwing; each
        // non-numeric coordinate gives 0.
        if (!el.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Object)
            return Ts3Vec3.Zero;
        float F(string k)
            => v.TryGetProperty(k, out var c) && c.ValueKind == JsonValueKind.Number
                ? c.GetSingle() : 0f;
        return new Ts3Vec3(F("x"), F("y"), F("z"));
    }

    /// <summary>Last non-empty, trimmed line of a blob.</summary>
    private static string LastLine(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Splitting on both CR and LF handles CRLF text; for example "A\r\n 27L \n" gives "27L".
        var lines = s.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var t = lines[i].Trim();
            if (t.Length > 0) return t;
        }
        return "";
    }

    // ── store-layer capture (no packet sniffing) ─────────────────────────────
    // sentinel: drop an empty file at %APPDATA%\TS3Wingman\telemetry-capture.txt
    // to enable logging every raw {cmd,value} payload received from TS3.
    private static string CaptureDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "TS3Wingman");
    private static string CaptureTriggerPath => Path.Combine(CaptureDir, "telemetry-capture.txt");
    private static string CaptureLogPath => Path.Combine(CaptureDir, "telemetry-capture.log");

    private DateTime _lastCaptureCheck;
    private bool _captureEnabled;

    private bool IsCaptureEnabled()
    {
        var now = DateTime.UtcNow;
        // Checks for the sentinel file at most once per second, so the disk is not touched on
        // every message.
        if ((now - _lastCaptureCheck).TotalSeconds < 1) return _captureEnabled;
        _lastCaptureCheck = now;
        // If the file-system check fails, capture is treated as off.
        try { _captureEnabled = File.Exists(CaptureTriggerPath); }
        catch { _captureEnabled = false; }
        return _captureEnabled;
    }

    /// Persist the raw JSON payload of a server message, indented, to the capture log.
    private static void TryDumpRawPayload(string cmd, string valueStr)
    {
        try
        {
            Directory.CreateDirectory(CaptureDir);
            // The payload is parsed again here so capture still records it even if parsing for the
            // snapshot later fails.
            using var inner = JsonDocument.Parse(valueStr);
            var lines = JsonSerializer.Serialize(inner.RootElement,
                new JsonSerializerOptions { WriteIndented = true });
            // Each entry gets a header with the command name and a round-trip UTC timestamp.
            var entry = $"===== {cmd} @ {DateTime.UtcNow:O} =====\n{lines}\n\n";
            File.AppendAllText(CaptureLogPath, entry);
        }
        catch
        {
            // capture is a dev tool — never let it break the client
        }
    }

    public void Dispose()
    {
        _tcp?.Dispose();
        _sendLock.Dispose();
    }
}
