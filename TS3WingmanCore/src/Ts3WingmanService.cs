using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace TS3Wingman.Core;

/// <summary>
/// Downloads FR24 light flight summaries for an airport and time window (combined / inbound / outbound per options)
/// and writes a TS3 schedule package from them. Raw responses and the normalized result are cached in the temp directory.
/// </summary>
public sealed class Ts3WingmanService
{
    private static readonly TimeSpan RequestDelay = TimeSpan.FromSeconds(2);
    private const int ApiPageSize = 300;
    private const int RateLimitPerMinute = 30;

    // ── Livery fallback types ──────────────────────────────────────────────────
    // When the pack has no livery for the operator on the FR24 type, these sibling
    // types are tried in order.
    private static readonly Dictionary<string, string[]> LiveryFallbacks =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["B74Y"] = new[] { "B744", "B748", "B74N" },
            ["B77F"] = new[] { "B77W", "B772" },
            ["A359"] = new[] { "B77W", "B789", "B788" },
            ["A35K"] = new[] { "B77W", "B789", "B788" },
        };

    // (Operator code, airplane type) → donor operator whose livery is used in the color column.
    // The airline column keeps the real operator code.
    private static readonly Dictionary<(string Op, string Type), string> LiveryDonors = new()
    {
        [("ASA", "B712")] = "HAL",
        [("ASA", "A332")] = "HAL",
        [("ASA", "A333")] = "HAL",
    };

    /// <summary>Downloads FR24 flights for the configured run time into <see cref="Fr24DownloadOptions.OutDir"/> and <see cref="Fr24DownloadOptions.TempDir"/>.</summary>
    public async Task<(string NormalizedJsonPath, string NormalizedCsvPath, bool UsedServer, int InboundCount, int OutboundCount)> DownloadAsync(
        Fr24DownloadOptions o,
        IProgress<Fr24Progress>? progress = null,
        CancellationToken ct = default)
    {
        ValidateOptions(o);

        // ── Server-backed path (license key configured) ────────────
        if (!string.IsNullOrWhiteSpace(o.ServerUrl) && !string.IsNullOrWhiteSpace(o.LicenseKey))
        {
            return await DownloadFromServerAsync(o, progress, ct);
        }

        // ── Direct FR24 API path ───────────────────────────────────
        Directory.CreateDirectory(o.TempDir);

        var normalizedJsonPath = Path.Combine(o.TempDir, "flights.normalized.json");
        var normalizedCsvPath = Path.Combine(o.TempDir, "flights.normalized.csv");

        // An existing normalized file short-circuits the whole download, whatever airport or
        // window is asked for now. Delete the temp directory to force a fresh fetch. This path
        // reports true for the used-server flag even though no request is made.
        if (File.Exists(normalizedJsonPath))
        {
            var cachedJson = await File.ReadAllTextAsync(normalizedJsonPath, Encoding.UTF8, ct);
            var cachedFlights = JsonSerializer.Deserialize<List<Fr24FlightRow>>(cachedJson) ?? new List<Fr24FlightRow>();
            Directory.CreateDirectory(o.OutDir);
            await WriteTs3PackageAsync(cachedFlights, o.Airport, o.FromUtc, o.TimeZoneId, o.OutDir, ct, o.FromUtc, o.ToUtc);
            var ci = cachedFlights.Count(f => f.Direction.Equals("inbound", StringComparison.OrdinalIgnoreCase));
            var co = cachedFlights.Count(f => f.Direction.Equals("outbound", StringComparison.OrdinalIgnoreCase));
            return (normalizedJsonPath, normalizedCsvPath, true, ci, co);
        }

        var http = CreateHttpClient(o.Token);

        try
        {
            var all = new List<Fr24FlightRow>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A combined run makes separate passes for inbound and outbound, because BuildUrl
            // takes exactly one direction:airport filter per query.
            var directions = o.Direction.ToLowerInvariant() == "combined"
                ? new[] { "inbound", "outbound" }
                : new[] { o.Direction.ToLowerInvariant() };

            var callIndex = 0;
            foreach (var dir in directions)
            {
                var windowStart = o.FromUtc.ToUniversalTime();
                var windowEnd = o.ToUtc.ToUniversalTime();

                while (windowStart < windowEnd)
                {
                    ct.ThrowIfCancellationRequested();
                    callIndex++;

                    var url = BuildUrl(o.Airport, dir, windowStart, windowEnd, ApiPageSize);

                    // Each raw page is cached under its direction and window start, so a rerun
                    // with the same window replays the pages from disk and skips both the requests
                    // and the delay.
                    var rawFileName = $"raw_{dir}_{windowStart:yyyy-MM-dd_HH-mm-ss}Z.json";
                    var rawPath = Path.Combine(o.TempDir, rawFileName);

                    var usedCache = false;
                    int? tokensUsed = null;
                    int? tokensRemaining = null;

                    string json;
                    // A cached page carries no rate-limit headers, so the token counters stay null
                    // for this call.
                    if (File.Exists(rawPath))
                    {
                        json = await File.ReadAllTextAsync(rawPath, Encoding.UTF8, ct);
                        usedCache = true;
                    }
                    else
                    {
                        var resp = await GetWithRetry(http, url, ct);
                        json = resp.Json;
                        tokensUsed = resp.TokensUsed;
                        tokensRemaining = resp.TokensRemaining;
                        await File.WriteAllTextAsync(rawPath, json, Encoding.UTF8, ct);
                    }

                    using var doc = JsonDocument.Parse(json);
                    if (!doc.RootElement.TryGetProperty("data", out var dataArray) || dataArray.ValueKind != JsonValueKind.Array)
                        throw new Exception("Response did not contain a top-level 'data' array.");

                    var newRows = ParseFlightsFromDataArray(dataArray, dir);

                    foreach (var row in newRows)
                    {
                        // Dedup key: the fr24_id when present, otherwise a composite of direction,
                        // identifiers, route and every timestamp. Overlapping pages and the two
                        // directions of a combined run can return the same flight again, and this
                        // key lets only its first row through.
                        var key = row.Fr24Id ?? $"{row.Direction}|{row.Callsign}|{row.Flight}|{row.OrigIcao}|{row.DestIcao}|{row.TakeoffUtc:O}|{row.LandedUtc:O}|{row.FirstSeenUtc:O}";
                        if (seen.Add(key))
                            all.Add(row);
                    }

                    progress?.Report(new Fr24Progress(
                        CallIndex: callIndex,
                        TotalCalls: callIndex,
                        Direction: dir,
                        SliceFromUtc: windowStart,
                        SliceToUtc: windowEnd,
                        Url: url,
                        PageRows: newRows.Count,
                        TotalRows: all.Count,
                        UsedCache: usedCache,
                        TokensUsed: tokensUsed,
                        TokensRemaining: tokensRemaining));

                    // A page shorter than the limit means this direction is complete.
                    if (newRows.Count < ApiPageSize)
                        break;

                    // Advance past the actual max timestamp in this page so we don't skip unreturned flights.
                    var lastTs = newRows
                        .Select(f => f.FirstSeenUtc ?? f.TakeoffUtc ?? f.LandedUtc ?? f.LastSeenUtc)
                        .Where(t => t.HasValue)
                        .Max(t => t!.Value);
                    // Resume one second past the latest timestamp on a full page, since the API is
                    // paged by time, not by cursor. Rows sharing that exact second beyond the page
                    // limit can be skipped, and rows re-read at the boundary are dropped by the
                    // seen set. Example: with 300 rows whose latest first_seen is 10:42:17, the
                    // next request starts at 10:42:18.
                    windowStart = lastTs.AddSeconds(1);

                    // The pause is taken only after a live request, which keeps a cached replay
                    // fast while live calls stay paced under the per-minute limit.
                    if (!usedCache)
                        await Task.Delay(RequestDelay, ct);
                }
            }

            await File.WriteAllTextAsync(normalizedJsonPath,
                JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, ct);
            await File.WriteAllTextAsync(normalizedCsvPath,
                ToCsv(all), Encoding.UTF8, ct);

            Directory.CreateDirectory(o.OutDir);
            await WriteTs3PackageAsync(all, o.Airport, o.FromUtc, o.TimeZoneId, o.OutDir, ct, o.FromUtc, o.ToUtc);
            var inbCount = all.Count(f => f.Direction.Equals("inbound", StringComparison.OrdinalIgnoreCase));
            var outCount = all.Count(f => f.Direction.Equals("outbound", StringComparison.OrdinalIgnoreCase));
            return (normalizedJsonPath, normalizedCsvPath, false, inbCount, outCount);
        }
        finally
        {
            http.Dispose();
        }
    }

    /// <summary>Download flights from the license-key API server instead of calling FR24 directly.</summary>
    private static async Task<(string NormalizedJsonPath, string NormalizedCsvPath, bool UsedServer, int InboundCount, int OutboundCount)> DownloadFromServerAsync(
        Fr24DownloadOptions o,
        IProgress<Fr24Progress>? progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(o.TempDir);

        var normalizedJsonPath = Path.Combine(o.TempDir, "flights.normalized.json");
        var normalizedCsvPath = Path.Combine(o.TempDir, "flights.normalized.csv");

        using var client = new ServerApiClient(o.ServerUrl!, ""); // license key sent in request body, not header

        // ── Check cache ──────────────────────────────────────────────
        if (File.Exists(normalizedJsonPath))
        {
            var cachedJson = await File.ReadAllTextAsync(normalizedJsonPath, Encoding.UTF8, ct);
            var cachedFlights = JsonSerializer.Deserialize<List<Fr24FlightRow>>(cachedJson) ?? new List<Fr24FlightRow>();
            Directory.CreateDirectory(o.OutDir);
            Func<string, Task<string>> cachedPackProvider =
                fileName => client.GetPackFileAsync(o.AircraftPack, o.Airport, fileName, ct);
            await WriteTs3PackageAsync(cachedFlights, o.Airport, o.FromUtc, o.TimeZoneId, o.OutDir, ct, o.FromUtc, o.ToUtc, client, cachedPackProvider);
            var inbCached = cachedFlights.Count(f => f.Direction.Equals("inbound", StringComparison.OrdinalIgnoreCase));
            var outCached = cachedFlights.Count(f => f.Direction.Equals("outbound", StringComparison.OrdinalIgnoreCase));
            return (normalizedJsonPath, normalizedCsvPath, true, inbCached, outCached);
        }

        // ── Call the server ──────────────────────────────────────────
        var result = await client.FetchFlightsAsync(
            o.LicenseKey!,
            o.Airport,
            o.Direction,
            o.FromUtc,
            o.ToUtc,
            statusCallback: msg =>
            {
                progress?.Report(new Fr24Progress(
                    CallIndex: 1,
                    TotalCalls: 1,
                    Direction: o.Direction,
                    SliceFromUtc: o.FromUtc,
                    SliceToUtc: o.ToUtc,
                    Url: o.ServerUrl + "/api/flights",
                    PageRows: 0,
                    TotalRows: 0,
                    UsedCache: false,
                    TokensUsed: null,
                    TokensRemaining: null,
                    Message: msg));
            },
            ct);

        var all = result.Flights;

        progress?.Report(new Fr24Progress(
            CallIndex: 1,
            TotalCalls: 1,
            Direction: o.Direction,
            SliceFromUtc: o.FromUtc,
            SliceToUtc: o.ToUtc,
            Url: o.ServerUrl + "/api/flights",
            PageRows: all.Count,
            TotalRows: all.Count,
            UsedCache: result.FromCache));

        // ── Write CSV + TS3 packages (same as FR24 direct path) ───────
        await File.WriteAllTextAsync(normalizedJsonPath,
            JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, ct);
        await File.WriteAllTextAsync(normalizedCsvPath,
            ToCsv(all), Encoding.UTF8, ct);

        Directory.CreateDirectory(o.OutDir);
        Func<string, Task<string>> packProvider =
            fileName => client.GetPackFileAsync(o.AircraftPack, o.Airport, fileName, ct);
        await WriteTs3PackageAsync(all, o.Airport, o.FromUtc, o.TimeZoneId, o.OutDir, ct, o.FromUtc, o.ToUtc, client, packProvider);
        var inb = all.Count(f => f.Direction.Equals("inbound", StringComparison.OrdinalIgnoreCase));
        var outb = all.Count(f => f.Direction.Equals("outbound", StringComparison.OrdinalIgnoreCase));
        return (normalizedJsonPath, normalizedCsvPath, result.FromCache, inb, outb);
    }

    private static HttpClient CreateHttpClient(string token)
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        var http = new HttpClient(handler);
        http.Timeout = TimeSpan.FromSeconds(60);
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Mozilla/5.0 (Windows NT 10.0; Win64; x64) TS3Wingman/1.0");
        http.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        http.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate");
        http.DefaultRequestHeaders.Add("Accept-Version", "v1");
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        return http;
    }

    /// <summary>
    /// Try to query the FR24 Business API account for usage/credit counters.
    ///
    /// FR24 quota model: 30 requests/minute, not a simple daily counter. The API
    /// returns live rate-limit state via response headers. We read those headers
    /// from a real request and also try JSON body fields as fallback.
    /// </summary>
    public static async Task<(int? Used, int? Remaining, string? Debug)> FetchUsageAsync(string apiToken, CancellationToken ct = default)
    {
        var log = new StringBuilder();

        try
        {
            using var http = CreateHttpClient(apiToken);

            // Try a modest range of endpoints; each response returns headers.
            var candidates = new[]
            {
                "https://fr24api.flightradar24.com/api/usage",
                "https://fr24api.flightradar24.com/api/account/usage",
                "https://fr24api.flightradar24.com/api/account",
                "https://fr24api.flightradar24.com/api/credits",
            };

            foreach (var endpoint in candidates)
            {
                try
                {
                    using var resp = await http.GetAsync(endpoint, ct);
                    log.AppendLine($"[{endpoint}] -> {(int)resp.StatusCode}");
                    foreach (var kv in resp.Headers)
                        log.AppendLine($"  H: {kv.Key}: {string.Join(", ", kv.Value)}");

                    // Rate-limited? Respect Retry-After, then retry.
                    if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        // 60 s is the default wait when Retry-After is missing or not a positive
                        // integer, and 2 s of slack is added before the single retry.
                        var retryAfter = 60;
                        if (resp.Headers.TryGetValues("Retry-After", out var vals) &&
                            int.TryParse(vals.FirstOrDefault(), out var ra) && ra > 0)
                            retryAfter = ra;

                        log.AppendLine($"  Rate-limited -- waiting {retryAfter}s then retrying...");
                        await Task.Delay(TimeSpan.FromSeconds(retryAfter + 2), ct);

                        using var resp2 = await http.GetAsync(endpoint, ct);
                        log.AppendLine($"  Retry -> {(int)resp2.StatusCode}");
                        foreach (var kv in resp2.Headers)
                            log.AppendLine($"  H: {kv.Key}: {string.Join(", ", kv.Value)}");

                        if (!resp2.IsSuccessStatusCode) continue;

                        var body2 = await resp2.Content.ReadAsStringAsync(ct);
                        log.AppendLine($"  Body: {body2[..Math.Min(300, body2.Length)]}");

                        var (u2, r2) = ParseUsageFromHeadersAndBody(resp2.Headers, body2);
                        // Only a response that yields at least one counter ends the search;
                        // otherwise the next candidate endpoint is tried.
                        if (u2.HasValue || r2.HasValue) return (u2, r2, log.ToString());
                        continue;
                    }

                    if (!resp.IsSuccessStatusCode) continue;

                    var body = await resp.Content.ReadAsStringAsync(ct);
                    log.AppendLine($"  Body: {body[..Math.Min(300, body.Length)]}");

                    var (used, remaining) = ParseUsageFromHeadersAndBody(resp.Headers, body);
                    if (used.HasValue || remaining.HasValue)
                        return (used, remaining, log.ToString());
                }
                catch (Exception ex)
                {
                    log.AppendLine($"  EX: {ex.Message}");
                }
            }

            return (null, null, log.ToString());
        }
        catch (Exception ex)
        {
            log.AppendLine($"EXCEPTION: {ex.Message}");
            return (null, null, log.ToString());
        }
    }

    /// <summary>Parse usage/credit info from response headers AND JSON body fields.</summary>
    private static (int? Used, int? Remaining) ParseUsageFromHeadersAndBody(
        System.Net.Http.Headers.HttpResponseHeaders headers, string body)
    {
        // 1) Try FR24 rate-limit headers first
        var used = TryGetIntHeader(headers, "x-ratelimit-used", headers, "x-featureblock-used", headers, "x-quota-used");
        var remaining = TryGetIntHeader(headers, "x-ratelimit-remaining", headers, "x-featureblock-remaining", headers, "x-quota-remaining");

        // Header values take precedence, and the body is parsed only when no header produced a
        // number.
        if (used.HasValue || remaining.HasValue) return (used, remaining);

        // 2) Try JSON body — several possible shapes
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // FR24 /api/usage response: {"data":[{"request_count":0,"credits":0}, ...]}
            if (root.TryGetProperty("data", out var dataArr) && dataArr.ValueKind == JsonValueKind.Array)
            {
                var totalRequests = 0;
                var totalCredits = 0;
                foreach (var day in dataArr.EnumerateArray())
                {
                    if (day.TryGetProperty("request_count", out var rc) && rc.TryGetInt32(out var rcv))
                        totalRequests += rcv;
                    if (day.TryGetProperty("credits", out var cr))
                    {
                        // Credits may come as a JSON string or a number, so both forms are parsed
                        // as text.
                        if (int.TryParse(cr.ValueKind == JsonValueKind.String ? cr.GetString() : cr.GetRawText(), out var crv))
                            totalCredits += crv;
                    }
                }

                // Sums that are both zero fall through to the flat-object parse, because zero here
                // cannot be told apart from missing fields.
                if (totalRequests > 0 || totalCredits > 0)
                    return (totalRequests, totalCredits);
            }

            // A non-object root becomes a default element, whose kind is Undefined, so the object
            // branch is skipped.
            var obj = root.ValueKind == JsonValueKind.Object ? root : default;

            if (obj.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in obj.EnumerateObject())
                {
                    var name = prop.Name.ToLowerInvariant();
                    if (!used.HasValue && (name == "used" || name == "count" || name == "request_count"))
                    {
                        var v = prop.Value;
                        if (v.TryGetInt32(out var n)) used = n;
                    }
                    if (!remaining.HasValue && (name == "remaining" || name == "credits"))
                    {
                        var v = prop.Value;
                        if (v.TryGetInt32(out var n)) remaining = n;
                    }
                }
            }
        }
        catch { }

        return (used, remaining);
    }

    private static string BuildUrl(string airport, string direction, DateTimeOffset fromUtc, DateTimeOffset toUtc, int limit)
    {
        var dir = direction.ToLowerInvariant() switch
        {
            "inbound" => "inbound",
            "outbound" => "outbound",
            _ => throw new Exception("direction must be inbound or outbound")
        };

        var q = $"{dir}:{airport}";
        var encodedQ = Uri.EscapeDataString(q);

        // Times are sent as whole-second UTC with a Z suffix, so fractional seconds in the window
        // bounds are dropped.
        string FormatUrl(DateTimeOffset t) =>
            Uri.EscapeDataString(t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));

        var from = FormatUrl(fromUtc);
        var to = FormatUrl(toUtc);

        var baseUrl = $"https://fr24api.flightradar24.com/api/flight-summary/light";

        // The API does not support multiple direction:airport filters in one query,
        // so callers should make one call per direction when 'combined' is chosen.
        return $"{baseUrl}?limit={limit}&sort=asc" +
               $"&flight_datetime_from={from}&flight_datetime_to={to}&airports={encodedQ}";
    }

    private static async Task<(string Json, int? TokensUsed, int? TokensRemaining)> GetWithRetry(
        HttpClient http,
        string url,
        CancellationToken ct)
    {
        var attempt = 1;

        while (attempt <= 8)
        {
            ct.ThrowIfCancellationRequested();

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var resp = await http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            // Client errors other than 429 are not worth retrying and fail at once with the
            // response body attached.
            if ((int)resp.StatusCode >= 400 && (int)resp.StatusCode < 500 && resp.StatusCode != HttpStatusCode.TooManyRequests)
                throw new Exception($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}\n{body}");

            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // A 429 waits 2 s × attempt, capped at 60 s, unless Retry-After gives a positive
                // whole-second value, which replaces it. Example: attempt 3 with no header waits 6
                // s.
                var delay = TimeSpan.FromSeconds(Math.Min(60, 2 * attempt));
                if (resp.Headers.TryGetValues("Retry-After", out var vals) &&
                    int.TryParse(vals.FirstOrDefault(), out var ra) && ra > 0)
                    delay = TimeSpan.FromSeconds(ra);

                await Task.Delay(delay, ct);
                attempt++;
                continue;
            }

            if (!resp.IsSuccessStatusCode)
            {
                // 5xx and other non-success codes back off 1.5 s × attempt. Example: attempt 4
                // waits 6 s. The eighth such failure throws instead of waiting.
                if (attempt == 8)
                    throw new Exception($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}\n{body}");

                await Task.Delay(TimeSpan.FromSeconds(1.5 * attempt), ct);
                attempt++;
                continue;
            }

            // The first name listed is tried first, and a header is used only when its first value
            // parses as an integer. Otherwise the next name is tried, and null means none of the
            // three matched.
            var tokensUsed = TryGetIntHeader(resp.Headers, "X-Accel-Buffering",
                resp.Headers, "x-ratelimit-used",
                resp.Headers, "x-featureblock-used");
            var tokensRemaining = TryGetIntHeader(resp.Headers, "x-ratelimit-remaining",
                resp.Headers, "x-featureblock-remaining",
                resp.Headers, "X-Quota-Remaining");

            return (body, tokensUsed, tokensRemaining);
        }

        // Reached only when every one of the 8 attempts was a 429, because the last 429 increments
        // past the loop bound without throwing.
        throw new Exception("Failed after retries.");
    }

    /// <summary>
    /// Headers are tried in argument order, and the first that yields an integer wins, so the order
    /// sets precedence.
    /// </summary>
    private static int? TryGetIntHeader(
        System.Net.Http.Headers.HttpResponseHeaders h1, string n1,
        System.Net.Http.Headers.HttpResponseHeaders h2, string n2,
        System.Net.Http.Headers.HttpResponseHeaders h3, string n3)
    {
        foreach (var (headers, name) in new[]
        {
            (h1, n1), (h2, n2), (h3, n3)
        })
        {
            if (headers.TryGetValues(name, out var vals))
            {
                var s = vals.FirstOrDefault();
                if (s != null && int.TryParse(s, out var n))
                    return n;
            }
        }
        return null;
    }

    private static List<Fr24FlightRow> ParseFlightsFromDataArray(JsonElement dataArray, string direction)
    {
        var rows = new List<Fr24FlightRow>();

        foreach (var f in dataArray.EnumerateArray())
        {
            // Non-object array entries are skipped silently instead of failing the page.
            if (f.ValueKind != JsonValueKind.Object)
                continue;

            rows.Add(new Fr24FlightRow(
                Direction: direction,
                Fr24Id: GetString(f, "fr24_id"),
                Flight: GetString(f, "flight"),
                Callsign: GetString(f, "callsign"),
                OperatingAs: GetString(f, "operating_as"),
                PaintedAs: GetString(f, "painted_as"),
                Type: GetString(f, "type"),
                Reg: GetString(f, "reg"),
                OrigIcao: GetString(f, "orig_icao"),
                DestIcao: GetString(f, "dest_icao"),
                DestIcaoActual: GetString(f, "dest_icao_actual"),
                TakeoffUtc: ParseIsoUtc(f, "datetime_takeoff"),
                LandedUtc: ParseIsoUtc(f, "datetime_landed"),
                FirstSeenUtc: ParseIsoUtc(f, "first_seen"),
                LastSeenUtc: ParseIsoUtc(f, "last_seen")
            ));
        }

        return rows;
    }

    private static string? GetString(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    private static DateTimeOffset? ParseIsoUtc(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return null;

        var s = v.GetString();
        if (string.IsNullOrWhiteSpace(s))
            return null;

        // AssumeUniversal treats a timestamp with no offset as UTC. The result is normalized to
        // UTC, and unparseable text becomes null rather than an error.
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto))
            return dto.ToUniversalTime();

        return null;
    }

    // ── TS3 package generator ─────────────────────────────────────────────────

    /// <summary>
    /// Generate a TS3 airport package (package.txt, schedule.csv, ga.csv, airlines.csv, airports.csv,
    /// freq.csv, terminals.csv) from a set of FR24 flight rows produced by a download run.
    /// </summary>
    public static async Task WriteTs3PackageAsync(
        IEnumerable<Fr24FlightRow> flights,
        string airport,
        DateTimeOffset date,
        string timeZoneId,
        string outDir,
        CancellationToken ct = default,
        DateTimeOffset windowFrom = default,
        DateTimeOffset windowTo = default,
        ServerApiClient? serverClient = null,
        Func<string, Task<string?>>? packFileProvider = null,
        PackManifest? packManifest = null)
    {
        // This throws for an unknown time zone ID. ValidateOptions resolves the same ID first, so
        // a bad ID fails before any download starts.
        var tz = TimeZoneConverter.TZConvert.GetTimeZoneInfo(timeZoneId);
        var localDate = TimeZoneInfo.ConvertTime(date, tz).ToString("yyyy-MM-dd");

        // The layout is fixed relative to outDir: the DB root is one level up, the package info
        // two levels up, and the game root four levels up. Moving the output folder breaks every
        // path below.
        var dbsDir = Path.GetFullPath(Path.Combine(outDir, ".."));
        var packageInfoDir = Path.GetFullPath(Path.Combine(outDir, "..", ".."));

        // The game root lies four levels above the airport output folder.
        string gamePath = Path.GetFullPath(Path.Combine(outDir, "..", "..", "..", ".."));
        var terminalsPath = Path.Combine(dbsDir, "NyergesDesign", "terminals.csv");
        var gateAssigner = TerminalGateAssigner.Load(terminalsPath);

        // Detect the aircraft pack from the path_airplanes field of a JSON file two levels up.
        var pathAirplanes = "NyergesDesign";
        // Only the first JSON file found in the package info directory is read, and its
        // path_airplanes value selects the pack. Without a match the default pack name stays.
        var existingPackage = Directory.GetFiles(packageInfoDir, "*.json", SearchOption.TopDirectoryOnly)
            .FirstOrDefault();
        if (existingPackage != null)
        {
            var pkgContent = await File.ReadAllTextAsync(existingPackage, ct);
            var pathMatch = System.Text.RegularExpressions.Regex.Match(pkgContent, @"""path_airplanes""\s*:\s*""([^""]+)""");
            if (pathMatch.Success)
                pathAirplanes = pathMatch.Groups[1].Value;
        }
        AircraftTypeMapper.SetAircraftPack(pathAirplanes);

        // Load persisted blocklist (all known blocked types) and apply it.
        var blocklist = Ts3CrashDetector.LoadBlocklist();

        // Auto-add any NyergesDesign type missing a .asset file to the blocklist.
        var ndAirplanesDir = Path.Combine(gamePath, "Airplanes", "NyergesDesign");

        // Auto-load the pack manifest when none was supplied.
        if (packManifest == null && Directory.Exists(ndAirplanesDir))
            packManifest = AircraftPackScanner.Scan(gamePath, pathAirplanes);

        // Known types with no .asset file in the default pack are added to the blocklist
        // permanently, and it is saved only when something was added.
        if (pathAirplanes == "NyergesDesign" && Directory.Exists(ndAirplanesDir))
        {
            var changed = false;
            foreach (var knownIcao in AircraftTypeMapper.GetAllKnownTypes())
            {
                var assetExists = File.Exists(Path.Combine(ndAirplanesDir, knownIcao, knownIcao + ".asset"));
                if (!assetExists && blocklist.Add(knownIcao))
                    changed = true;
            }
            if (changed)
                Ts3CrashDetector.SaveBlocklistPublic(blocklist);
        }

        // Only apply the NyergesDesign blocklist when using that pack -- custom packs may carry their own types.
        AircraftTypeMapper.SetBlocklistedTypes(
            pathAirplanes == "NyergesDesign" && blocklist.Count > 0 ? blocklist : null);

        var flightList = flights.ToList();

        // Classify each flight once up-front; use the category to filter CSVs.
        var classified = flightList
            .Select(f => (Flight: f, Category: AircraftTypeMapper.Classify(f.Type, f.OperatingAs, f.PaintedAs, f.Flight)))
            .Where(x => x.Category != AircraftTypeMapper.FlightCategory.Unknown)
            .ToList();

        var commercial = classified.Where(x => x.Category == AircraftTypeMapper.FlightCategory.Commercial).Select(x => x.Flight).ToList();
        var cargo = classified.Where(x => x.Category == AircraftTypeMapper.FlightCategory.Cargo).Select(x => x.Flight).ToList();
        var ga = classified.Where(x => x.Category == AircraftTypeMapper.FlightCategory.GA).Select(x => x.Flight).ToList();

        // Collect unique airline codes from commercial + cargo flights
        var airlineSet = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var airportSet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in commercial.Concat(cargo))
        {
            var op = ResolveOperator(row);
            if (!string.IsNullOrWhiteSpace(op))
            {
                airlineSet.TryAdd(op, op);

                // Include the donor operator in airlines.csv so the donor paint can be resolved.
                var type = AircraftTypeMapper.Map(row.Type,
                    AircraftTypeMapper.Classify(row.Type, row.OperatingAs, row.PaintedAs, row.Flight));
                // The donor is looked up with the mapped type, not the raw FR24 type, to match the
                // type the schedule row will carry.
                var donor = ResolveColorOperator(op, type, packManifest);
                // A donor is listed in airlines.csv as well, so the color column of a schedule row
                // always points at a known airline.
                if (!string.IsNullOrWhiteSpace(donor) && donor != op)
                    airlineSet.TryAdd(donor, donor);
            }
            if (!string.IsNullOrWhiteSpace(row.OrigIcao))
                airportSet.Add(row.OrigIcao.Trim().ToUpperInvariant());
            if (!string.IsNullOrWhiteSpace(row.DestIcao))
                airportSet.Add(row.DestIcao.Trim().ToUpperInvariant());
            if (!string.IsNullOrWhiteSpace(row.DestIcaoActual))
                airportSet.Add(row.DestIcaoActual.Trim().ToUpperInvariant());
        }

        // Always include the primary airport itself
        airportSet.Add(airport.Trim().ToUpperInvariant());

        // Server-backed airport data for all collected airports; missing codes
        // fall back to the embedded AirportDatabase.
        Dictionary<string, AirportDto>? serverAirports = null;
        if (serverClient != null && airportSet.Count > 0)
        {
            try
            {
                serverAirports = await serverClient.GetAirportsAsync(airportSet, ct);
            }
            catch
            {
                // Fall through to offline DB below.
            }
        }

        // Compute which airports have valid lat/lon coords (from server or embedded DB).
        // Used to filter schedule.csv so every airport referenced also appears in airports.csv.
        var validAirports = ComputeValidAirportIcaos(airportSet, serverAirports);

        // Write package.txt, schedule.csv, ga.csv (header only), airlines.csv, airports.csv
        var utf8NoBom = new UTF8Encoding(false);

        await File.WriteAllTextAsync(Path.Combine(outDir, "package.txt"),
            BuildPackageTxt(airport, localDate, pathAirplanes), utf8NoBom, ct);
        await File.WriteAllTextAsync(Path.Combine(outDir, "schedule.csv"),
            BuildScheduleCsv(commercial.Concat(cargo), tz, isGa: false, gateAssigner, airport, ndAirplanesDir, windowFrom, windowTo, validAirports, packManifest), utf8NoBom, ct);
        await File.WriteAllTextAsync(Path.Combine(outDir, "ga.csv"),
            GaCsvHeader, utf8NoBom, ct);
        await File.WriteAllTextAsync(Path.Combine(outDir, "airlines.csv"),
            BuildAirlinesCsv(airlineSet.Keys), utf8NoBom, ct);
        await File.WriteAllTextAsync(Path.Combine(outDir, "airports.csv"),
            BuildAirportsCsv(airportSet, serverAirports), utf8NoBom, ct);

        // Copy freq.csv. Skip the local copy when source and destination are the same file.
        var dest = Path.Combine(outDir, "freq.csv");

        // Source 1: server (multi-pack aware)
        string? freqContent = packFileProvider != null ? await packFileProvider("freq.csv") : null;

        // Source 2: local DBs/NyergesDesign/ or default/
        if (freqContent == null)
        {
            var freqSrc = Path.Combine(dbsDir, "NyergesDesign", "freq.csv");
            if (!File.Exists(freqSrc))
                freqSrc = Path.Combine(dbsDir, "default", "freq.csv");

            // A local source that resolves to the destination itself is not read, so the file is
            // never overwritten by its own copy.
            if (File.Exists(freqSrc) && !string.Equals(Path.GetFullPath(freqSrc), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                freqContent = File.ReadAllText(freqSrc);
        }

        // When no source is found, no freq.csv is written, and any earlier one in the output
        // folder stays.
        if (freqContent != null)
        {
            // Normalize smart quotes to ASCII — game's CSV parser only splits on ASCII ,
            freqContent = freqContent.Replace('\u201c', '"').Replace('\u201d', '"')
                                    .Replace('\u2018', '\'').Replace('\u2019', '\'');
            await File.WriteAllTextAsync(dest, freqContent, new UTF8Encoding(false), ct);
        }

        // Copy terminals.csv and add any operators from this download that it lacks.
        dest = Path.Combine(outDir, "terminals.csv");

        // Source 1: server (multi-pack aware)
        string? terminalsContent = packFileProvider != null ? await packFileProvider("terminals.csv") : null;

        // All scheduled operators plus the donor operators their liveries need.
        var allOps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in commercial.Concat(cargo))
        {
            var op = ResolveOperator(row);
            if (!string.IsNullOrWhiteSpace(op))
            {
                allOps.Add(op);
                var type = AircraftTypeMapper.Map(row.Type,
                    AircraftTypeMapper.Classify(row.Type, row.OperatingAs, row.PaintedAs, row.Flight));
                var donor = ResolveColorOperator(op, type, packManifest);
                if (!string.IsNullOrWhiteSpace(donor) && donor != op)
                    allOps.Add(donor);
            }
        }

        // Source 2: local DBs/NyergesDesign/ or default/
        if (terminalsContent == null)
        {
            var terminalsRuntime = Path.Combine(dbsDir, "NyergesDesign", "terminals.csv");
            var terminalsDefault = Path.Combine(dbsDir, "default", "terminals.csv");

            // A runtime copy is preferred and only has missing operators patched in. The default
            // file is used only when that copy is missing or is the destination itself.
            if (File.Exists(terminalsRuntime) &&
                !string.Equals(Path.GetFullPath(terminalsRuntime), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            {
                var runtimeContent = await File.ReadAllTextAsync(terminalsRuntime, ct);
                var fixedContent = PatchOrphanAirlines(runtimeContent, allOps);
                await File.WriteAllTextAsync(dest, fixedContent, utf8NoBom, ct);
            }
            else if (File.Exists(terminalsDefault))
            {
                // The cargo operator set is built and passed in, but BuildTerminalsCsv writes only
                // the commercial set into rows.
                var terminalContent = BuildTerminalsCsv(
                    await File.ReadAllTextAsync(terminalsDefault, ct),
                    commercial.Select(ResolveOperator)
                        .Where(op => !string.IsNullOrWhiteSpace(op))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase),
                    cargo.Select(ResolveOperator)
                        .Where(op => !string.IsNullOrWhiteSpace(op))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase));
                await File.WriteAllTextAsync(dest, terminalContent, utf8NoBom, ct);
            }
        }
        else
        {
            // Use server-provided terminals — still patch orphans
            var fixedContent = PatchOrphanAirlines(terminalsContent, allOps);
            await File.WriteAllTextAsync(dest, fixedContent, utf8NoBom, ct);
        }
    }

    /// <summary>
    /// Add any scheduled operators that are missing from terminals.csv to the
    /// non-catch-all row that already lists the most callsigns.
    /// </summary>
    private static string PatchOrphanAirlines(string content, HashSet<string> scheduledOps)
    {
        // An empty operator set, or one where every operator is already assigned, returns the
        // content unchanged.
        if (scheduledOps.Count == 0) return content;

        // Line endings are kept: rows split on LF with CR trimmed per cell, and rows that are not
        // rewritten keep their CR.
        var lines = content.Split('\n').ToList();

        // Collect all assigned callsigns from existing terminals.csv
        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var cells = SplitCsvRow(line.TrimEnd('\r'));
            if (cells.Count >= 2)
            {
                var callsigns = cells[1].Trim();
                if (!string.IsNullOrWhiteSpace(callsigns) && !callsigns.StartsWith("Catch all", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var s in callsigns.Split(','))
                        assigned.Add(s.Trim().TrimStart('*').ToUpperInvariant());
                }
            }
        }

        var orphans = scheduledOps.Where(op => !assigned.Contains(op.ToUpperInvariant())).OrderBy(op => op).ToList();
        if (orphans.Count == 0) return content;

        // Find the row with the most callsigns (catch-all rows excluded)
        int targetIdx = -1;
        int maxCallsigns = 0;
        for (int i = 1; i < lines.Count; i++)
        {
            var cells = SplitCsvRow(lines[i].TrimEnd('\r'));
            // Only rows with at least three cells are candidates, while the assigned scan above
            // accepts two. A two-cell row is therefore counted as assigned but never picked as the
            // target.
            if (cells.Count >= 3)
            {
                var callsigns = cells[1].Trim();
                if (!string.IsNullOrWhiteSpace(callsigns) && !callsigns.StartsWith("Catch all", StringComparison.OrdinalIgnoreCase))
                {
                    int cnt = callsigns.Split(',').Length;
                    // Ties keep the earlier row, because only a strictly larger count replaces the
                    // current pick.
                    if (cnt > maxCallsigns)
                    {
                        maxCallsigns = cnt;
                        targetIdx = i;
                    }
                }
            }
        }
        // Without any eligible row, orphans are left out and the content is returned unchanged.
        if (targetIdx < 0) return content;

        var targetCells = SplitCsvRow(lines[targetIdx].TrimEnd('\r'));
        var mergedCallsigns = string.Join(",", targetCells[1].Split(',')
            .Select(s => s.Trim())
            .Concat(orphans)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s.TrimStart('*')));

        // The split removed the quotes, so the callsign list is requoted, and any later cell that
        // contains a comma is requoted too. Only this one line is rebuilt.
        targetCells[1] = $"\"{mergedCallsigns}\"";
        for (int i = 2; i < targetCells.Count; i++)
            if (targetCells[i].Contains(','))
                targetCells[i] = $"\"{targetCells[i]}\"";

        lines[targetIdx] = string.Join(",", targetCells);
        return string.Join("\n", lines);
    }


    /// <summary>
    /// Build terminals.csv from a base file: keep the header, rows without an operator list
    /// and the Catch all (Cargo) / Catch all (GA) rows; every other row gets the operator
    /// codes scheduled in this run. Empty lines are dropped.
    /// </summary>
    private static string BuildTerminalsCsv(string sourceContent, HashSet<string> commercialOps, HashSet<string> cargoOps)
    {
        var sb = new StringBuilder();
        var isFirst = true;
        foreach (var line in sourceContent.Split('\n'))
        {
            var trimmed = line.TrimEnd('\r');
            if (isFirst)
            {
                // Header row — emit as-is
                sb.Append(trimmed);
                sb.Append('\n');
                isFirst = false;
                continue;
            }

            // Drop empty lines
            if (string.IsNullOrWhiteSpace(trimmed))
                continue;

            // SplitCsvRow drops quote characters, so rewritten rows are requoted explicitly below.
            var cells = SplitCsvRow(trimmed);

            // Extract range (col 0) and operator list (col 1)
            var range = cells.Count > 0 ? cells[0].Trim() : "";
            var opList = cells.Count > 1 ? cells[1].Trim() : "";
            var special = cells.Count > 2 ? cells[2].Trim() : "";

            // Catch-all rows stay unchanged.
            if (opList.Contains("Catch all (Cargo)", StringComparison.OrdinalIgnoreCase) ||
                opList.Contains("Catch all (GA)", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(trimmed);
                sb.Append('\n');
                continue;
            }

            // If this row is empty/blank (no operator list), emit as-is
            if (string.IsNullOrWhiteSpace(opList))
            {
                sb.Append(trimmed);
                sb.Append('\n');
                continue;
            }

            // Replace operator list with only ops scheduled this run; special stays as in the base file.
            var ops = commercialOps.Count > 0
                ? string.Join(",", commercialOps.OrderBy(x => x))
                : "";
            sb.Append($"{range},\"{ops}\",\"{special}\"\n");
        }
        return sb.ToString();
    }

    /// <summary>Minimal CSV row splitter that respects double-quoted fields.</summary>
    private static List<string> SplitCsvRow(string line)
    {
        var cells = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;
        foreach (char c in line)
        {
            if (c == '"') { inQuotes = !inQuotes; }
            else if (c == ',' && !inQuotes) { cells.Add(current.ToString()); current.Clear(); }
            else { current.Append(c); }
        }
        cells.Add(current.ToString());
        return cells;
    }



    /// <summary>Primary operator (airline identity) for the terminal/airlines tables.</summary>
    private static string ResolveOperator(Fr24FlightRow f)
    {
        // The operating code wins, then the painted code, then the first three characters of the
        // callsign. A callsign shorter than three characters is used whole, and an empty one gives
        // "".
        var op = (f.OperatingAs ?? f.PaintedAs ?? "").Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(op)) return op;

        var callsign = (f.Callsign ?? "").Trim();
        if (callsign.Length < 3) return callsign.ToUpperInvariant();

        return callsign[..3].ToUpperInvariant();
    }

    /// <summary>Convert an ICAO callsign (3-letter ICAO + flight number) to spoken ICAO phonetic alphabet.</summary>
    internal static string IcaoPhonetic(string callsign)
    {
        var words = new List<string>(callsign.Length);
        var upper = callsign.ToUpperInvariant();
        foreach (var ch in upper)
        {
            words.Add(ch switch
            {
                'A' => "ALPHA", 'B' => "BRAVO", 'C' => "CHARLIE", 'D' => "DELTA",
                'E' => "ECHO", 'F' => "FOXTROT", 'G' => "GOLF", 'H' => "HOTEL",
                'I' => "INDIA", 'J' => "JULIET", 'K' => "KILO", 'L' => "LIMA",
                'M' => "MIKE", 'N' => "NOVEMBER", 'O' => "OSCAR", 'P' => "PAPA",
                'Q' => "QUEBEC", 'R' => "ROMEO", 'S' => "SIERRA", 'T' => "TANGO",
                'U' => "UNIFORM", 'V' => "VICTOR", 'W' => "WHISKEY", 'X' => "X-RAY",
                'Y' => "YANKEE", 'Z' => "ZULU",
                '0' => "ZERO", '1' => "ONE", '2' => "TWO", '3' => "TREE",
                '4' => "FOUR", '5' => "FIFE", '6' => "SIX", '7' => "SEVEN",
                '8' => "EIGHT", '9' => "NINER",
                _ => ch.ToString()
            });
        }
        return string.Join(" ", words);
    }

    /// <summary>Format a DateTimeOffset as HH:mm in the given timezone — 24-hour format for ATC/TS3 consistency.</summary>
    private static string FormatTs3Time(DateTimeOffset utc, TimeZoneInfo tz)
    {
        // The wall-clock time of the target zone is used, so flights across a DST change or
        // midnight show local hours with no date.
        var local = TimeZoneInfo.ConvertTime(utc, tz);
        return $"{local.Hour:00}:{local.Minute:00}";
    }

    /// <summary>Return the UTC instant for a flight in TS3 timeline (departure for outbound, arrival for inbound).</summary>
    private static DateTimeOffset? GetEventUtc(Fr24FlightRow f)
    {
        // Any direction that is not inbound is treated as a departure.
        if (!f.Direction.Equals("inbound", StringComparison.OrdinalIgnoreCase))
            return f.TakeoffUtc ?? f.FirstSeenUtc ?? f.LastSeenUtc;
        return f.LandedUtc ?? f.LastSeenUtc ?? f.FirstSeenUtc;
    }

    /// <summary>Take the first run of digits from a flight code as the flight number.</summary>
    private static string ExtractFlightNumber(string flight)
    {
        if (string.IsNullOrWhiteSpace(flight)) return "";
        // Example: "BA2490" gives "2490". With no digits the trimmed code is returned as it is.
        var m = System.Text.RegularExpressions.Regex.Match(flight, @"(\d+)");
        return m.Success ? m.Groups[1].Value : flight.Trim();
    }

    // ── Builders ──────────────────────────────────────────────────────────────

    private static string BuildPackageTxt(string airport, string localDate, string pathAirplanes)
    {
        return
            $"NAME: {airport} {localDate}\n" +
            $"DESCRIPTION: Auto created schedule for {airport} airport\n" +
            $"<b><color=#1111ff>Developer: TS3Wingman</color></b>\n" +
            $"COMPATIBLE: {pathAirplanes}\n";
    }

    internal const string ScheduleCsvHeader = "operator(color),airline (callsign),flight number,airplane type,from  (ICAO),to (ICAO),approach time,departure time,approach altitude override (feet),special,registration\n";

    private static string BuildScheduleCsv(IEnumerable<Fr24FlightRow> flights, TimeZoneInfo tz, bool isGa, TerminalGateAssigner? gateAssigner = null, string airport = "", string? ndAirplanesDir = null, DateTimeOffset windowFrom = default, DateTimeOffset windowTo = default, HashSet<string>? validAirports = null, PackManifest? packManifest = null)
    {
        var sb = new StringBuilder();
        sb.Append(ScheduleCsvHeader);

        // Track seen operator+flight number so the same pair is never emitted twice.
        var seenSched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Earliest arrival per registration among the inbound flights in this set.
        var allFlightsList = flights.ToList();
        // The earliest inbound arrival per registration, with missing times as MaxValue, is used
        // below to blank the registration of a same-tail departure that leaves before it arrives.
        var tailArrivalLookup = allFlightsList
            .Where(f => f.Direction.Equals("inbound", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(f.Reg))
            .GroupBy(f => f.Reg!.Trim().ToUpperInvariant(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(f => f.LandedUtc ?? f.LastSeenUtc ?? f.FirstSeenUtc ?? DateTimeOffset.MaxValue).Min(),
                StringComparer.OrdinalIgnoreCase);

        // The time window filters only when both ends are set.
        var hasWindow = windowFrom != default && windowTo != default;
        var withTime = allFlightsList
            .Select(f => new { Flight = f, EventUtc = GetEventUtc(f) })
            .Where(x => x.EventUtc != null
                && (!hasWindow || (x.EventUtc!.Value >= windowFrom && x.EventUtc!.Value < windowTo)))
            .OrderBy(x => x.EventUtc);

        foreach (var (f, eventUtc) in withTime.Select(x => (x.Flight, x.EventUtc!.Value)))
        {
            var op = ResolveOperator(f);
            var flightNum = ExtractFlightNumber(f.Flight);

            var scheduleType = AircraftTypeMapper.Classify(f.Type, f.OperatingAs, f.PaintedAs, f.Flight);
            var acType = AircraftTypeMapper.Map(f.Type, scheduleType);
            if (string.IsNullOrWhiteSpace(acType))
                continue; // blocked or unmapped type, no safe fallback

            var liveryKey = SpecialLiveryMap.GetLivery(f.Reg);
            var special = liveryKey != null && liveryKey.Contains('_') ? liveryKey[(liveryKey.IndexOf('_') + 1)..] : null;

            // ── Livery fallback ──────────────────────────────────────────────────
            // Swap to a sibling type that has a livery for this operator. Operator code stays unchanged.
            if (!string.IsNullOrWhiteSpace(op))
            {
                // A fallback type is searched only when there is a manifest or a pack directory to
                // check paints in.
                if (packManifest != null || ndAirplanesDir != null)
                    acType = FindLiveryFallback(acType, op, ndAirplanesDir, packManifest);
            }

            // Skip rows with nothing to identify them
            var reg = (f.Reg ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(op) && string.IsNullOrWhiteSpace(flightNum) && string.IsNullOrWhiteSpace(reg))
                continue;

            var orig = (f.OrigIcao ?? "").Trim().ToUpperInvariant();
            var dest = (f.DestIcaoActual ?? f.DestIcao ?? "").Trim().ToUpperInvariant();

            if (!string.IsNullOrWhiteSpace(airport)
                && !orig.Equals(airport, StringComparison.OrdinalIgnoreCase)
                && !dest.Equals(airport, StringComparison.OrdinalIgnoreCase))
                continue; // flight doesn't touch this airport at all

            // Rows without a flight number are dropped, and the first row per operator+number, in
            // event-time order, wins. Example: the same code seen inbound and outbound keeps only
            // the earlier one.
            if (string.IsNullOrWhiteSpace(flightNum) || !seenSched.Add(op + flightNum)) continue;

            // ── Outbound before its tail arrived ────────────────────────────────
            // Clear the registration of an outbound that departs before the same
            // tail's arrival in this set.
            if (f.Direction.Equals("outbound", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(reg)
                && tailArrivalLookup.TryGetValue(reg, out var arrivalUtc))
            {
                var departureTime = f.TakeoffUtc ?? f.FirstSeenUtc;
                // An outbound leaving before its tail's first arrival in this set gets a blank
                // registration, so the same airframe does not appear twice at once.
                if (departureTime.HasValue && departureTime.Value < arrivalUtc)
                    reg = ""; // suppress registration — tail hasn't arrived yet
            }
            // Rows missing an airport, or with the same origin and destination, cannot be
            // scheduled.
            if (string.IsNullOrWhiteSpace(orig) || string.IsNullOrWhiteSpace(dest) || orig == dest)
                continue;

            // Validate both airports have coords in airports.csv — reject if either is unknown.
            if (validAirports != null && (!validAirports.Contains(orig) || !validAirports.Contains(dest)))
                continue;

            // Unified approach/departure time based on what's airport-relative
            var arrTime = "";
            var depTime = "";

            // The configured airport decides the direction: arriving there is inbound,
            // departing from it is outbound; otherwise the row's direction is used.
            bool isInbound;
            // Endpoint airports decide the direction before the FR24 direction does, which covers
            // a flight fetched under one direction but touching the airport at the other end.
            if (!string.IsNullOrWhiteSpace(airport) && dest.Equals(airport, StringComparison.OrdinalIgnoreCase))
                isInbound = true; // destination is the configured airport — landing
            else if (!string.IsNullOrWhiteSpace(airport) && orig.Equals(airport, StringComparison.OrdinalIgnoreCase))
                isInbound = false; // origin is the configured airport — departing
            else
                isInbound = f.Direction.Equals("inbound", StringComparison.OrdinalIgnoreCase);

            if (isInbound)
            {
                // Inbound: anchor to landing time.
                var landed = f.LandedUtc ?? f.LastSeenUtc ?? f.FirstSeenUtc;
                if (landed != null) arrTime = FormatTs3Time(landed.Value, tz);
            }
            else
            {
                // Outbound: aircraft is departing — anchor to takeoff time.
                var depart = f.TakeoffUtc ?? f.FirstSeenUtc;
                if (depart != null) depTime = FormatTs3Time(depart.Value, tz);
            }

            // Special livery from the registration map; cargo flights default to "cargo".
            var specialLabel = special ?? (scheduleType == AircraftTypeMapper.FlightCategory.Cargo ? "cargo" : "");

            // The color column can name a donor operator for the livery, while the airline column
            // keeps the real operator.
            var opColorCol = string.IsNullOrWhiteSpace(op) ? "" : ResolveColorOperator(op, acType, packManifest);
            sb.Append($"{opColorCol},{op},{flightNum},{acType},{orig},{dest},{arrTime},{depTime},,{specialLabel},{reg}\n");
        }


        return sb.ToString();
    }

    internal const string GaCsvHeader = "callsign,callsign say,airplane type,from (ICAO),to (ICAO),arrive time,departure time,approach altitude override (feet),school (stop and go),School ( touch and go),School (low approach),color,special\n";

    private static string BuildGaCsv(IEnumerable<Fr24FlightRow> flights, TimeZoneInfo tz, TerminalGateAssigner? gateAssigner = null, string airport = "")
    {
        var sb = new StringBuilder();
        sb.Append(GaCsvHeader);

        // GA times are spaced at least 90 s apart in sorted order, and a clash pushes later events
        // back. Example: landings at 10:00:00 and 10:00:30 become 10:00:00 and 10:01:30.
        DateTimeOffset? prevGaTime = null;

        foreach (var f in flights
            .Select(f => new { Flight = f, EventUtc = GetEventUtc(f) })
            .OrderBy(x => x.EventUtc ?? DateTimeOffset.MaxValue)
            .Select(x => x.Flight))
        {
            // use reg as callsign for GA if no callsign
            var callsign = (f.Callsign ?? f.Reg ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(callsign))
                continue;

            var acType = AircraftTypeMapper.Map(f.Type);
            if (string.IsNullOrWhiteSpace(acType))
                continue;

            var orig = (f.OrigIcao ?? "").Trim().ToUpperInvariant();
            var dest = (f.DestIcaoActual ?? f.DestIcao ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(orig) || string.IsNullOrWhiteSpace(dest))
                continue;

            if (!string.IsNullOrWhiteSpace(airport)
                && !orig.Equals(airport, StringComparison.OrdinalIgnoreCase)
                && !dest.Equals(airport, StringComparison.OrdinalIgnoreCase))
                continue;

            if (orig == dest)
                continue;

            // Skip outbound GA flights departing from the configured airport.
            if (f.Direction.Equals("outbound", StringComparison.OrdinalIgnoreCase)
                && orig.Equals(airport, StringComparison.OrdinalIgnoreCase))
                continue;

            var arrTime = "";
            var depTime = "";

            bool isInbound;
            if (!string.IsNullOrWhiteSpace(airport) && dest.Equals(airport, StringComparison.OrdinalIgnoreCase))
                isInbound = true;
            else if (!string.IsNullOrWhiteSpace(airport) && orig.Equals(airport, StringComparison.OrdinalIgnoreCase))
                isInbound = false;
            else
                isInbound = f.Direction.Equals("inbound", StringComparison.OrdinalIgnoreCase);

            if (isInbound)
            {
                // Arrival — landing time, anchored to minimum 90-second spacing
                var landedT = f.LandedUtc ?? f.LastSeenUtc ?? f.FirstSeenUtc;
                if (landedT != null)
                {
                    var landUtc = landedT.Value;
                    var minArrival = prevGaTime.HasValue ? prevGaTime.Value.AddSeconds(90) : landUtc;
                    if (landUtc < minArrival) landUtc = minArrival;

                    arrTime = FormatTs3Time(landUtc, tz);
                    prevGaTime = landUtc;
                }
            }
            else
            {
                // Departure — takeoff time, anchored to minimum 90-second spacing
                var departT = f.TakeoffUtc ?? f.FirstSeenUtc;
                if (departT != null)
                {
                    var depUtc = departT.Value;
                    var minDep = prevGaTime.HasValue ? prevGaTime.Value.AddSeconds(90) : depUtc;
                    if (depUtc < minDep) depUtc = minDep;

                    depTime = FormatTs3Time(depUtc, tz);
                    prevGaTime = depUtc;
                }
            }

            sb.Append($"{callsign},{IcaoPhonetic(callsign)},{acType},{orig},{dest}," +
                      $"{arrTime},{depTime},,0,0,0,Default,\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Return the operator code for the "color" column — controls which livery TS3 applies
    /// to the aircraft. The airline column always stays as the real operator code.
    ///
    /// An installed livery for the operator wins; otherwise a donor from LiveryDonors is used
    /// when it is installed (or when no manifest is known).
    /// </summary>
    private static string ResolveColorOperator(string op, string type, PackManifest? manifest = null)
    {
        if (string.IsNullOrWhiteSpace(op) || string.IsNullOrWhiteSpace(type)) return op;

        // Any pack with an installed livery for this (type, op) pair uses it — no donor needed.
        if (manifest != null && manifest.Has(type, op))
            return op;

        if (LiveryDonors.TryGetValue((op.ToUpperInvariant(), type.ToUpperInvariant()), out var donor))
        {
            // Only swap if the donor is also installed in this pack.
            if (manifest == null || manifest.Has(type, donor))
                return donor;
        }

        return op;
    }

    /// <summary>Return the type, or the first fallback type, that has a livery for the operator.</summary>
    private static string FindLiveryFallback(string type, string op, string? ndAirplanesDir, PackManifest? manifest = null)
    {
        // Check via manifest (if provided) or fall back to NyergesDesign directory.
        bool HasPaint(string t, string o)
        {
            // With a manifest only the manifest is consulted; otherwise the pack's type/operator
            // folder must exist.
            if (manifest != null) return manifest.Has(t, o);
            return !string.IsNullOrWhiteSpace(ndAirplanesDir) &&
                   Directory.Exists(Path.Combine(ndAirplanesDir, t, o));
        }

        if (HasPaint(type, op)) return type;

        if (LiveryFallbacks.TryGetValue(type, out var candidates))
        {
            foreach (var fallback in candidates)
                if (HasPaint(fallback, op)) return fallback;
        }

        // When no sibling has a paint, the original type is kept.
        return type;
    }

    internal static string BuildAirlinesCsv(IEnumerable<string> operatorCodes)
    {
        var sb = new StringBuilder();
        sb.Append("Airline,Callsign,Name,Country code\n");

        foreach (var code in operatorCodes)
        {
            var info = AirlineDatabase.Get(code);
            sb.Append($"{code},{info.Callsign},{info.Name},{info.Country}\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Compute which airport ICAOs have valid (non-empty) lat/lon coords.
    /// If the server-backed airport dict is available, use it.
    /// Falls back to the embedded AirportDatabase for any ICAO missing from the server.
    /// </summary>
    private static HashSet<string> ComputeValidAirportIcaos(
        IEnumerable<string> icaoCodes,
        IReadOnlyDictionary<string, AirportDto>? serverAirports)
    {
        var valid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var icao in icaoCodes)
        {
            // An airport is valid only with non-blank latitude and longitude, taken from the
            // server or else the embedded record.
            if (serverAirports != null && serverAirports.TryGetValue(icao, out var srv)
                && !string.IsNullOrWhiteSpace(srv.Lat) && !string.IsNullOrWhiteSpace(srv.Lon))
            {
                valid.Add(icao);
                continue;
            }

            // Fall back to embedded DB for ICAOs the server didn't have.
            var embedded = AirportDatabase.Get(icao);
            if (embedded != null && !string.IsNullOrWhiteSpace(embedded.Lat) && !string.IsNullOrWhiteSpace(embedded.Lon))
                valid.Add(icao);
        }

        return valid;
    }


    /// <summary>
    /// Build airports.csv from the given airport ICAOs, preferring server data and falling
    /// back to the embedded database. Airports without coordinates are left out.
    /// </summary>
    internal static string BuildAirportsCsv(IEnumerable<string> icaoCodes, IReadOnlyDictionary<string, AirportDto>? serverAirports = null)
    {
        var sb = new StringBuilder();
        sb.Append("\"ICAO\",\"Name\",\"Latitude\",\"Longitude\",\"IATA\",\"GMT\",\"Country code\"\n");

        foreach (var icao in icaoCodes)
        {
            // Prefer server data, fall back to embedded DB
            string? name, lat, lon, iata, gmt, country;

            if (serverAirports != null && serverAirports.TryGetValue(icao, out var srv)
                && !string.IsNullOrWhiteSpace(srv.Lat) && !string.IsNullOrWhiteSpace(srv.Lon))
            {
                var embedded = AirportDatabase.Get(icao);
                name = srv.Name;
                lat = srv.Lat;
                lon = srv.Lon;
                iata = srv.Iata;
                // The server record has no GMT field, so the embedded value is used, and "0" when
                // the airport is not in the embedded database.
                gmt = embedded?.Gmt ?? "0";
                country = srv.Country;
            }
            else
            {
                var embedded = AirportDatabase.Get(icao);
                if (embedded == null || string.IsNullOrWhiteSpace(embedded.Lat) || string.IsNullOrWhiteSpace(embedded.Lon))
                    continue;

                name = embedded.Name;
                lat = embedded.Lat;
                lon = embedded.Lon;
                iata = embedded.Iata;
                gmt = embedded.Gmt;
                country = embedded.Country;
            }

            // Values are quoted but not escaped, so an embedded quote in a name would break the
            // row.
            sb.Append($"\"{icao}\",\"{name}\",\"{lat}\",\"{lon}\",\"{iata}\",\"{gmt}\",\"{country}\"\n");
        }

        return sb.ToString();
    }

    private static string ToCsv(IEnumerable<Fr24FlightRow> flights)
    {
        var sb = new StringBuilder();
        sb.Append("direction,fr24_id,flight,callsign,operating_as,painted_as,type,reg,orig_icao,dest_icao,dest_icao_actual,datetime_takeoff_utc,datetime_landed_utc,first_seen_utc,last_seen_utc\n");

        foreach (var f in flights)
        {
            sb.Append(string.Join(",", new[]
            {
                EscapeCsv(f.Direction),
                EscapeCsv(f.Fr24Id),
                EscapeCsv(f.Flight),
                EscapeCsv(f.Callsign),
                EscapeCsv(f.OperatingAs),
                EscapeCsv(f.PaintedAs),
                EscapeCsv(f.Type),
                EscapeCsv(f.Reg),
                EscapeCsv(f.OrigIcao),
                EscapeCsv(f.DestIcao),
                EscapeCsv(f.DestIcaoActual),
                EscapeCsv(f.TakeoffUtc?.ToString("O")),
                EscapeCsv(f.LandedUtc?.ToString("O")),
                EscapeCsv(f.FirstSeenUtc?.ToString("O")),
                EscapeCsv(f.LastSeenUtc?.ToString("O"))
            }));
            sb.Append('\n');
        }

        return sb.ToString();
    }

    private static string EscapeCsv(string? s)
    {
        if (s is null)
            s = "";
        // Quoting follows the usual CSV rule: wrap the field when it has a quote, comma or line
        // break, and double any quotes inside.
        if (s.Contains('"') || s.Contains(',') || s.Contains('\n') || s.Contains('\r'))
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    private static void ValidateOptions(Fr24DownloadOptions o)
    {
        if (string.IsNullOrWhiteSpace(o.Airport))
            throw new Exception("Airport is required.");

        // Token is required only when NOT using the server-backed path.
        if (string.IsNullOrWhiteSpace(o.ServerUrl) || string.IsNullOrWhiteSpace(o.LicenseKey))
            if (string.IsNullOrWhiteSpace(o.Token))
                throw new Exception("Token is required (or configure a LicenseKey + ServerUrl for server mode.");

        var dir = o.Direction.Trim().ToLowerInvariant();
        if (dir is not ("inbound" or "outbound" or "combined"))
            throw new Exception("Direction must be inbound, outbound, or combined.");

        // An empty or reversed window is rejected, and the paging loop relies on the start being
        // before the end.
        if (o.ToUtc <= o.FromUtc)
            throw new Exception("ToUtc must be after FromUtc.");

        // Limit is checked here, but the page size sent is the fixed ApiPageSize.
        if (o.Limit <= 0)
            throw new Exception("Limit must be > 0.");

        // quick sanity: validate tz name
        TimeZoneConverter.TZConvert.GetTimeZoneInfo(o.TimeZoneId);
    }
}
