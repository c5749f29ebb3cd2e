/*
 * Wraps HTTP calls to one backend server: sign-in and account upkeep, license checks, flight
 * downloads, FIDS statistics and leaderboards, liveries and registrations, airport, gate and
 * taxiway data, default schedule files, and admin actions. Each method builds an absolute URL from
 * the trimmed base address and sends JSON or plain text through the single shared HttpClient,
 * reading replies with one shared set of serializer options. Methods report errors in different
 * ways: thrown exceptions, null, empty collections, false, or an error string or tuple field, so
 * each caller must follow that method's own contract. A flight fetch may become a server job,
 * which is polled every five seconds until it reports complete or failed.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TS3Wingman.Core;

/// <summary>
/// Owns its HttpClient, so Dispose releases it. An instance keeps a fixed base URL and a license
/// key set at construction. The key is sent only by methods that copy the field into the
/// X-License-Key header; other methods take a key as an argument instead.
/// </summary>
public sealed class ServerApiClient : IDisposable
{
    /// <summary>
    /// One client is reused for every request, so its 30-minute timeout covers each call
    /// separately, including every single poll made by PollJobAsync.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Stored with all trailing slashes removed, so appending "/api/..." always yields exactly one
    /// separator, whether the base was given with no slash, one slash or several.
    /// </summary>
    private readonly string _baseUrl;
    /// <summary>
    /// Empty unless given. Admin methods send it as X-License-Key; user-level calls such as
    /// ValidateAsync or FetchFlightsAsync take their key as a parameter and ignore this field.
    /// </summary>
    private readonly string _licenseKey;

    /// <summary>
    /// Shared by every serialize and deserialize call. Case-insensitive matching lets a JSON name
    /// such as "jobId" bind to the JobId property. WhenWritingNull drops null members from request
    /// bodies, so optional arguments like email, aircraftType or totalDownloads are left out rather
    /// than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// A null baseUrl throws on TrimEnd before the client is created. The license key is only
    /// stored here; nothing is sent until a method is called.
    /// </summary>
    public ServerApiClient(string baseUrl, string licenseKey = "")
    {
        _baseUrl    = baseUrl.TrimEnd('/');
        _licenseKey = licenseKey;
        // Thirty minutes replaces the 100-second HttpClient default, so a long single request is
        // not cut off early. When the limit is reached the call throws TaskCanceledException,
        // which the methods without a catch-all pass straight to their caller.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        // Split(' ')[0] keeps only the text before the first space, or the whole version string if
        // it has none, so the product token added to the header contains no space.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd
            ("TS3Wingman/" + AppVersion.Current.Split(' ')[0]);
    }

    // ── Auth ──────────────────────────────────────
    public async Task<LoginResponse?> LoginAsync(string username, string password,
        CancellationToken ct = default)
    {
        // Anonymous object serialized to {"username":...,"password":...}; a null argument is
        // dropped from the body by the shared options.
        var payload = new { username, password };
        var content = new StringContent(JsonSerializer.Serialize(payload, _json), Encoding.UTF8, "application/json");

        // A non-2xx reply does not throw here; the checks below map the expected codes to
        // exceptions. There is no try, so transport errors, the timeout and cancellation reach the
        // caller.
        using var resp = await _http.PostAsync($"{_baseUrl}/api/auth/login", content, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        // A 409 throws only when errorCode is "email_not_confirmed", passing the server's "email"
        // value into the exception. Any other 409 drops through both checks and ends in the null
        // return.
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // Check for specific error codes
            var (err, code, emailBody) = TryGetErrorAndCode(body);
            // The string comparison is exact and case-sensitive; a null code, from a missing field
            // or an unparseable body, never matches.
            if (code == "email_not_confirmed")
                throw new EmailNotConfirmedException(err ?? "Please confirm your email.", emailBody);
        }

        // Both 401 and 400 become InvalidOperationException with the server's "error" text, or the
        // generic credentials message when the body has no such string or is not JSON.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
            resp.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            var msg = TryGetError(body);
            throw new InvalidOperationException(msg ?? "Invalid username or password.");
        }

        // Remaining failures, such as 500 or a 409 with another code, return null. A 2xx body that
        // is not valid JSON throws JsonException; a JSON null body returns null.
        return resp.IsSuccessStatusCode
            ? JsonSerializer.Deserialize<LoginResponse>(body, _json)
            : null;
    }

    // ── Resend confirmation ────────────────────────
    public async Task<bool> ResendConfirmationAsync(string username, CancellationToken ct = default)
    {
        var payload = new { username };
        var content = new StringContent(
            JsonSerializer.Serialize(payload, _json),
            Encoding.UTF8, "application/json");
        // The result only says whether the server accepted the request. Transport errors, the
        // timeout and cancellation are all caught and reported as false.
        try
        {
            using var resp = await _http.PostAsync(
                $"{_baseUrl}/api/auth/resend-confirmation", content, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── License validation ─────────────────────────
    public async Task<ServerValidateResponse?> ValidateAsync(
        string licenseKey, CancellationToken ct = default)
    {
        try
        {
            // The key is percent-escaped so characters such as '+', '&' or '=' stay inside the
            // single key value instead of splitting the query string.
            var url  = $"{_baseUrl}/api/auth/validate?key={Uri.EscapeDataString(licenseKey)}";
            using var resp = await _http.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // The same null comes back for a non-2xx reply, a transport failure, cancellation and
            // malformed JSON, because the catch below takes every exception.
            return resp.IsSuccessStatusCode
                ? JsonSerializer.Deserialize<ServerValidateResponse>(body, _json)
                : null;
        }
        catch { return null; }
    }

    // ── Consolidated flight endpoint ─
    // Sends license key in JSON body, polls for progress updates.
    public async Task<ServerFlightResponse> FetchFlightsAsync(
        string licenseKey, string airport, string direction,
        DateTimeOffset fromUtc, DateTimeOffset toUtc,
        Action<string>? statusCallback = null,
        CancellationToken ct = default)
    {
        // Both ends of the window use the round-trip "O" format, which writes the offset too, so
        // the server receives the exact instant whatever offset the caller used.
        var payload = new
        {
            licenseKey,
            airport,
            direction,
            from = fromUtc.ToString("O"),
            to   = toUtc.ToString("O")
        };

        var content = new StringContent(
            JsonSerializer.Serialize(payload, _json),
            Encoding.UTF8, "application/json");

        // The callback is optional and is called several times: before the POST, once on a direct
        // cache hit, and once per poll tick and at completion when a job is created.
        statusCallback?.Invoke("Sending request to server...");

        // No try here: transport errors, the 30-minute timeout and cancellation all propagate to
        // the caller, as do the exceptions thrown below.
        using var resp = await _http.PostAsync($"{_baseUrl}/api/flights", content, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        // The checks run in order so that 401, 403 and 404 each produce a specific message before
        // the catch-all for other non-2xx codes, which puts the code and raw body into the
        // message.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new Exception("Invalid license key. Please check your key in Settings.");
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new Exception(TryGetError(body) ?? "Your plan does not allow this time block size.");
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new Exception(TryGetError(body) ?? "No cached data available for this airport/date. Contact your admin to request it be prefetched.");
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Server error ({(int)resp.StatusCode}): {body}");

        // Among success codes only 200 means the body already holds flight data; any other 2xx,
        // such as 202, is read as a job ticket.
        if (resp.StatusCode == System.Net.HttpStatusCode.OK)
        {
            // The message is fixed text; the fromCache flag in the body is parsed separately by
            // Deserialize and not checked here.
            statusCallback?.Invoke("Loaded from server cache.");
            return Deserialize(body);
        }

        // 202 Accepted — job created, poll job endpoint for status
        var accepted = JsonSerializer.Deserialize<JobAcceptedResponse>(body, _json)
            ?? throw new Exception("Invalid job response from server.");
        // The same token and callback go to the poller, so cancelling ct also stops the waiting
        // between polls.
        return await PollJobAsync(accepted.JobId, statusCallback, ct);
    }

    /// <summary>
    /// Loops until the job reports "complete", which returns the parsed flights, or "failed", which
    /// throws with the server's error. Each turn waits five seconds before asking, so the earliest
    /// result arrives after one delay. Any other status value, including null, leads to another
    /// poll; the loop also ends on cancellation, a non-2xx poll reply or an exception while
    /// parsing.
    /// </summary>
    private async Task<ServerFlightResponse> PollJobAsync(
        string jobId, Action<string>? statusCallback, CancellationToken ct)
    {
        // The job id is placed into the path as received, without escaping.
        var url = $"{_baseUrl}/api/jobs/{jobId}";
        // Counts delay time only, not request time: after three turns the callback shows 15s even
        // if each poll itself took extra time.
        int elapsed = 0;
        while (true)
        {
            // Throws OperationCanceledException at the top of each turn; Task.Delay also watches
            // the token, so cancelling during the wait ends the loop without sending another
            // request.
            ct.ThrowIfCancellationRequested();
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            elapsed += 5;
            statusCallback?.Invoke($"Fetching from FR24... ({elapsed}s)");

            using var resp = await _http.GetAsync(url, ct);
            // Any non-2xx poll reply ends polling at once with only the status code; the body is
            // not read for an error message.
            if (!resp.IsSuccessStatusCode)
                throw new Exception($"Job poll failed ({(int)resp.StatusCode}).");

            var body   = await resp.Content.ReadAsStringAsync(ct);
            // The using declaration disposes statusDoc at the end of each turn. The body string is
            // kept so TryGetError and Deserialize can each parse it again on their own.
            using var statusDoc = JsonDocument.Parse(body);
            // GetProperty throws KeyNotFoundException if "status" is missing, and GetString throws
            // if it is not a string; a JSON null gives null, which matches no check below and
            // causes another poll.
            var status = statusDoc.RootElement.GetProperty("status").GetString();

            if (status == "running") continue;
            if (status == "failed")
                throw new Exception(TryGetError(body) ?? "Server fetch failed.");
            if (status == "complete")
            {
                statusCallback?.Invoke("Download complete.");
                // A completed job is read by the same Deserialize as a direct 200 reply, so its
                // body must carry the same "flights" array and optional totals.
                return Deserialize(body);
            }
        }
    }

    /// <summary>
    /// Only "flights" is required: GetProperty throws KeyNotFoundException when it is missing. The
    /// other fields fall back to "", false or 0 when absent, but a field of the wrong JSON type
    /// still throws, for example a string in totalArrivals makes GetInt32 throw.
    /// </summary>
    private static ServerFlightResponse Deserialize(string body)
    {
        using var doc  = JsonDocument.Parse(body);
        var root       = doc.RootElement;
        // The array's raw text is deserialized with the shared options; a JSON null in "flights"
        // becomes an empty list instead of null.
        var flights    = JsonSerializer.Deserialize<List<Fr24FlightRow>>(
                             root.GetProperty("flights").GetRawText(), _json)
                         ?? new List<Fr24FlightRow>();
        // A tier that is present but JSON null also becomes "" through the ?? fallback.
        var tier       = root.TryGetProperty("tier", out var t) ? t.GetString() ?? "" : "";
        // The && short-circuits, so GetBoolean runs only when the field exists; a present
        // non-boolean value throws InvalidOperationException.
        var fromCache  = root.TryGetProperty("fromCache", out var fc) && fc.GetBoolean();
        var dl         = root.TryGetProperty("totalDownloads", out var td) ? td.GetInt32() : 0;
        var arr        = root.TryGetProperty("totalArrivals", out var ta) ? ta.GetInt32() : 0;
        var dep        = root.TryGetProperty("totalDepartures", out var tdep) ? tdep.GetInt32() : 0;
        return new ServerFlightResponse(flights, tier, fromCache, dl, arr, dep);
    }

    /// <summary>
    /// Returns the top-level "error" string, or null when the body is empty, not JSON, not an
    /// object, or lacks the field. A non-string "error" makes GetString throw, which the catch also
    /// turns into null, so callers can always fall back with ??.
    /// </summary>
    private static string? TryGetError(string body)
    {
        try { using var d = JsonDocument.Parse(body);
              if (d.RootElement.TryGetProperty("error", out var e)) return e.GetString(); }
        catch { }
        return null;
    }

    /// <summary>
    /// Follows the same fallback rules as TryGetError but reads three fields in one parse. Any
    /// failure, including a non-string value in just one field, makes all three null instead of
    /// only the bad one.
    /// </summary>
    private static (string? error, string? errorCode, string? email) TryGetErrorAndCode(string body)
    {
        try
        {
            using var d = JsonDocument.Parse(body);
            var err  = d.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
            var code = d.RootElement.TryGetProperty("errorCode", out var c) ? c.GetString() : null;
            var email= d.RootElement.TryGetProperty("email", out var em) ? em.GetString() : null;
            return (err, code, email);
        }
        catch { return (null, null, null); }
    }

    // ── FIDS stats upload ──────────────────────────
    public async Task<FidsStatsResponse?> RecordFidsFlightAsync(
        string licenseKey, bool isArrival, string? aircraftType = null,
        string? callsign = null, string? airportIcao = null, string? liveryCode = null,
        string? registration = null, CancellationToken ct = default)
    {
        // Every failure, including cancellation and a non-2xx reply, returns null, so recording a
        // flight never throws to the caller.
        try
        {
            // Optional arguments left null are dropped from the JSON by the shared options, so the
            // server receives those fields as absent rather than null.
            var payload = new
            {
                licenseKey, isArrival, aircraftType, callsign,
                airportIcao, liveryCode, registration
            };
            var content = new StringContent(
                JsonSerializer.Serialize(payload, _json),
                System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(
                $"{_baseUrl}/api/fids/flight", content, ct);
            // The body is read only on success; a failing status returns null without looking at
            // any error text.
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<FidsStatsResponse>(body, _json);
        }
        catch { return null; }
    }

    // ── Leaderboard ───────────────────────────────
    public async Task<List<AircraftTypeEntry>?> GetLeaderboardAsync(
        string period = "alltime", string groupBy = "type",
        CancellationToken ct = default)
    {
        try
        {
            // period and groupBy are inserted without escaping, so they must already be URL-safe
            // values.
            var url  = $"{_baseUrl}/api/fids/leaderboard?period={period}&groupBy={groupBy}";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            // Only groupBy "type" is deserialized here; any other value still sends the request
            // but returns null. The typeairline, airline and airport groupings are read by the
            // three methods below into their own entry types.
            return groupBy == "type"
                ? JsonSerializer.Deserialize<List<AircraftTypeEntry>>(body, _json)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Same leaderboard endpoint with groupBy fixed to typeairline; null covers a non-2xx reply,
    /// transport failure, cancellation and bad JSON.
    /// </summary>
    public async Task<List<TypeByAirlineEntry>?> GetLeaderboardByTypeAirlineAsync(
        string period = "alltime", CancellationToken ct = default)
    {
        try
        {
            var url  = $"{_baseUrl}/api/fids/leaderboard?period={period}&groupBy=typeairline";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<TypeByAirlineEntry>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Same endpoint with groupBy fixed to airline; the reply is read as airline entries, and null
    /// means any failure.
    /// </summary>
    public async Task<List<AirlineStatsEntry>?> GetLeaderboardByAirlineAsync(
        string period = "alltime", CancellationToken ct = default)
    {
        try
        {
            var url  = $"{_baseUrl}/api/fids/leaderboard?period={period}&groupBy=airline";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<AirlineStatsEntry>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Same endpoint with groupBy fixed to airport; the reply is read as airport entries, and null
    /// means any failure.
    /// </summary>
    public async Task<List<AirportStatsEntry>?> GetLeaderboardByAirportAsync(
        string period = "alltime", CancellationToken ct = default)
    {
        try
        {
            var url  = $"{_baseUrl}/api/fids/leaderboard?period={period}&groupBy=airport";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<AirportStatsEntry>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Per-user variant on /api/fids/mystats: the license key is escaped into the query, period is
    /// passed unescaped like the leaderboard calls, and groupBy is fixed to type.
    /// </summary>
    public async Task<List<AircraftTypeEntry>?> GetMyStatsAsync(
        string licenseKey, string period = "alltime",
        CancellationToken ct = default)
    {
        try
        {
            var url  = $"{_baseUrl}/api/fids/mystats?key={Uri.EscapeDataString(licenseKey)}&period={period}&groupBy=type";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<AircraftTypeEntry>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Per-user stats grouped by typeairline; same key escaping and null-on-failure rule as
    /// GetMyStatsAsync.
    /// </summary>
    public async Task<List<TypeByAirlineEntry>?> GetMyTypeByAirlineStatsAsync(
        string licenseKey, string period = "alltime",
        CancellationToken ct = default)
    {
        try
        {
            var url  = $"{_baseUrl}/api/fids/mystats?key={Uri.EscapeDataString(licenseKey)}&period={period}&groupBy=typeairline";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<TypeByAirlineEntry>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Per-user stats grouped by airline; same key escaping and null-on-failure rule as
    /// GetMyStatsAsync.
    /// </summary>
    public async Task<List<AirlineStatsEntry>?> GetMyAirlineStatsAsync(
        string licenseKey, string period = "alltime",
        CancellationToken ct = default)
    {
        try
        {
            var url  = $"{_baseUrl}/api/fids/mystats?key={Uri.EscapeDataString(licenseKey)}&period={period}&groupBy=airline";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<AirlineStatsEntry>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Per-user stats grouped by airport; same key escaping and null-on-failure rule as
    /// GetMyStatsAsync.
    /// </summary>
    public async Task<List<AirportStatsEntry>?> GetMyAirportStatsAsync(
        string licenseKey, string period = "alltime",
        CancellationToken ct = default)
    {
        try
        {
            var url  = $"{_baseUrl}/api/fids/mystats?key={Uri.EscapeDataString(licenseKey)}&period={period}&groupBy=airport";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<AirportStatsEntry>>(body, _json);
        }
        catch { return null; }
    }

    // ── Password reset ────────────────────────────
    public async Task RequestPasswordResetAsync(string username,
        CancellationToken ct = default)
    {
        var payload = new { username };
        var content = new StringContent(
            JsonSerializer.Serialize(payload, _json),
            System.Text.Encoding.UTF8, "application/json");
        // Unlike most calls here, this one throws on failure: transport errors and cancellation
        // propagate because there is no try.
        using var resp = await _http.PostAsync($"{_baseUrl}/api/auth/request-reset", content, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // A non-2xx reply becomes InvalidOperationException carrying the server's "error" text or
        // the default message; success returns without reading any result.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(TryGetError(body) ?? "Could not send reset email.");
    }

    /// <summary>
    /// Null means success. Otherwise it returns an error text: the server's "error" string, a
    /// "Server error (code)" message, or the exception message for transport failures, timeouts and
    /// cancellation.
    /// </summary>
    public async Task<string?> ResetPasswordAsync(string username, string token,
        string newPassword, CancellationToken ct = default)
    {
        try
        {
            var payload = new { username, token, newPassword };
            var content = new StringContent(
                JsonSerializer.Serialize(payload, _json),
                System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync($"{_baseUrl}/api/auth/reset-password", content, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            return resp.IsSuccessStatusCode ? null : (TryGetError(body) ?? $"Server error ({(int)resp.StatusCode}).");
        }
        catch (Exception ex) { return ex.Message; }
    }

    // ── Update profile / change password ──────────
    public async Task<string?> UpdateProfileAsync(string licenseKey, string displayName, string? email = null, CancellationToken ct = default)
    {
        try
        {
            // A null email is dropped from the body by the shared options, so a profile update can
            // leave the address out entirely. Same null-means-success contract as
            // ResetPasswordAsync.
            var payload = new { licenseKey, displayName, email };
            var content = new StringContent(JsonSerializer.Serialize(payload, _json), System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync($"{_baseUrl}/api/auth/profile", content, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            return resp.IsSuccessStatusCode ? null : (TryGetError(body) ?? $"Server error ({(int)resp.StatusCode}).");
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Same null-means-success contract as ResetPasswordAsync; the license key, current password
    /// and new password all travel in the JSON body.
    /// </summary>
    public async Task<string?> ChangePasswordAsync(string licenseKey, string currentPassword, string newPassword, CancellationToken ct = default)
    {
        try
        {
            var payload = new { licenseKey, currentPassword, newPassword };
            var content = new StringContent(JsonSerializer.Serialize(payload, _json), System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync($"{_baseUrl}/api/auth/change-password", content, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            return resp.IsSuccessStatusCode ? null : (TryGetError(body) ?? $"Server error ({(int)resp.StatusCode}).");
        }
        catch (Exception ex) { return ex.Message; }
    }

    // ── Admin API ──────────────────────────────────
    public async Task<List<AdminUserDto>?> AdminGetUsersAsync(CancellationToken ct = default)
    {
        try
        {
            // Admin calls build their own HttpRequestMessage so the X-License-Key header is set on
            // this request only, not on DefaultRequestHeaders shared by every call.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/api/admin/licenses");
            req.Headers.Add("X-License-Key", _licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            // A non-2xx reply, such as one rejecting the key, returns null just like a transport
            // failure.
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<AdminUserDto>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns (true, null) on success; otherwise false with the server's error text, "HTTP code",
    /// or the exception message. A null username, email, password or totalDownloads is left out of
    /// the body.
    /// </summary>
    public async Task<(bool ok, string? error)> AdminSaveUserAsync(
        string key, string tier, string displayName, string? username,
        string? email, string? password, int? totalDownloads = null,
        CancellationToken ct = default)
    {
        try
        {
            var payload = new { key, tier, displayName, username, email, password, totalDownloads };
            var content = new StringContent(
                JsonSerializer.Serialize(payload, _json),
                System.Text.Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/admin/licenses") { Content = content };
            req.Headers.Add("X-License-Key", _licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            return resp.IsSuccessStatusCode ? (true, null) : (false, TryGetError(body) ?? $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// The key goes into the path, escaped; the reply body is never read, so a failure reports only
    /// "HTTP code" or the exception message.
    /// </summary>
    public async Task<(bool ok, string? error)> AdminDeleteUserAsync(
        string key, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete,
                $"{_baseUrl}/api/admin/licenses/{Uri.EscapeDataString(key)}");
            req.Headers.Add("X-License-Key", _licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode ? (true, null) : (false, $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// On success newKey comes from the reply body. A missing "newKey" field makes GetProperty
    /// throw, which the catch reports as (false, null, message).
    /// </summary>
    public async Task<(bool ok, string? newKey, string? error)> AdminRegenerateKeyAsync(
        string key, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{_baseUrl}/api/admin/licenses/{Uri.EscapeDataString(key)}/regenerate-key");
            req.Headers.Add("X-License-Key", _licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) return (false, null, TryGetError(body) ?? $"HTTP {(int)resp.StatusCode}");
            using var doc = JsonDocument.Parse(body);
            var newKey = doc.RootElement.GetProperty("newKey").GetString();
            return (true, newKey, null);
        }
        catch (Exception ex) { return (false, null, ex.Message); }
    }

    /// <summary>
    /// Same (ok, error) contract as AdminSaveUserAsync, with the key escaped into the path and no
    /// request body.
    /// </summary>
    public async Task<(bool ok, string? error)> AdminConfirmEmailAsync(
        string key, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{_baseUrl}/api/admin/licenses/{Uri.EscapeDataString(key)}/confirm-email");
            req.Headers.Add("X-License-Key", _licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            return resp.IsSuccessStatusCode ? (true, null) : (false, TryGetError(body) ?? $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// All three counts are required in the success body; any missing or non-integer one sends
    /// control to the catch, which returns zeros with the exception message.
    /// </summary>
    public async Task<(int added, int total, int filesScanned, string? error)> AdminSeedAircraftAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/admin/aircraft/seed");
            req.Headers.Add("X-License-Key", _licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) return (0, 0, 0, TryGetError(body) ?? $"HTTP {(int)resp.StatusCode}");
            using var doc = JsonDocument.Parse(body);
            var added = doc.RootElement.GetProperty("added").GetInt32();
            var total = doc.RootElement.GetProperty("total").GetInt32();
            var filesScanned = doc.RootElement.GetProperty("filesScanned").GetInt32();
            return (added, total, filesScanned, null);
        }
        catch (Exception ex) { return (0, 0, 0, ex.Message); }
    }

    /// <summary>
    /// date is sent as the caller gives it, with no parsing or formatting. The success body must
    /// contain "message", which is returned as information text; its absence lands in the catch.
    /// </summary>
    public async Task<(bool ok, string? message, string? error)> AdminPrefetchDateAsync(
        string date, List<string> airports, CancellationToken ct = default)
    {
        try
        {
            var payload = new { date, airports };
            var content = new StringContent(JsonSerializer.Serialize(payload, _json),
                                            System.Text.Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/admin/prefetch-date")
                { Content = content };
            req.Headers.Add("X-License-Key", _licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return (false, null, TryGetError(body) ?? $"HTTP {(int)resp.StatusCode}");
            using var doc = JsonDocument.Parse(body);
            var msg = doc.RootElement.GetProperty("message").GetString();
            return (true, msg, null);
        }
        catch (Exception ex) { return (false, null, ex.Message); }
    }

    // ── Liveries ──────────────────────────────────────────────────────────

    public async Task<List<MyLiveryEntry>?> GetMyLiveriesAsync(string key, CancellationToken ct = default)
    {
        try
        {
            // The key is escaped into the query; a null result covers a non-2xx reply, any
            // exception and a JSON null body.
            var url  = $"{_baseUrl}/api/liveries/mine?key={Uri.EscapeDataString(key)}";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<MyLiveryEntry>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// No key is sent for this list; null covers every failure, including cancellation.
    /// </summary>
    public async Task<List<GlobalLiveryEntry>?> GetGlobalLiveriesAsync(CancellationToken ct = default)
    {
        try
        {
            var url  = $"{_baseUrl}/api/liveries/global";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<GlobalLiveryEntry>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Same pattern as GetMyLiveriesAsync on the registrations endpoint: escaped key in the query,
    /// null on any failure.
    /// </summary>
    public async Task<List<MyRegistrationEntry>?> GetMyRegistrationsAsync(string key, CancellationToken ct = default)
    {
        try
        {
            var url  = $"{_baseUrl}/api/registrations/mine?key={Uri.EscapeDataString(key)}";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<MyRegistrationEntry>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Unauthenticated request; null on a non-2xx reply, exception or JSON null body.
    /// </summary>
    public async Task<List<LeaderboardRegistrationEntry>?> GetRegistrationLeaderboardAsync(CancellationToken ct = default)
    {
        try
        {
            var url  = $"{_baseUrl}/api/registrations/leaderboard";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<LeaderboardRegistrationEntry>>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// A rejected registration throws InvalidOperationException with the server's error, the HTTP
    /// reason phrase, or a default. The first catch rethrows that type unchanged so the catch-all
    /// below cannot turn it into null. Transport errors, cancellation and bad JSON return null.
    /// </summary>
    public async Task<LoginResponse?> RegisterAsync(string username, string password, string? displayName = null, string? email = null, CancellationToken ct = default)
    {
        var payload = new { username, password, displayName, email };
        var content = new StringContent(JsonSerializer.Serialize(payload, _json), System.Text.Encoding.UTF8, "application/json");
        try
        {
            using var resp = await _http.PostAsync($"{_baseUrl}/api/auth/register", content, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(TryGetError(body) ?? resp.ReasonPhrase ?? "Registration failed.");
            return JsonSerializer.Deserialize<LoginResponse>(body, _json);
        }
        catch (InvalidOperationException) { throw; }
        catch { return null; }
    }

    // GET /api/available-dates — unauthenticated, returns airport → [dates]
    public async Task<Dictionary<string, List<DateTime>>> GetAvailableDatesAsync(CancellationToken ct = default)
    {
        // Every failure path returns an empty dictionary, never null, so callers can iterate the
        // result without a null check.
        try
        {
            using var resp = await _http.GetAsync($"{_baseUrl}/api/available-dates", ct);
            if (!resp.IsSuccessStatusCode) return new();
            var body = await resp.Content.ReadAsStringAsync(ct);
            var raw  = JsonSerializer.Deserialize<Dictionary<string, string[]>>(body, _json);
            if (raw is null) return new();
            // Keys ignore case, so lookups by "abcd" or "ABCD" both match; if the server sends two
            // keys that differ only by case, the later one overwrites the earlier.
            var result = new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (icao, dates) in raw)
            {
                // Each string is parsed with current-culture DateTime.TryParse and cut to its date
                // part; unparseable entries are dropped and the rest sorted ascending, with
                // duplicates kept. For example ["x", later date, earlier date] becomes [earlier,
                // later]. A null array for any airport throws here, and the catch then discards
                // every airport already parsed.
                var parsed = dates
                    .Select(d => DateTime.TryParse(d, out var dt) ? (DateTime?)dt.Date : null)
                    .Where(d => d.HasValue)
                    .Select(d => d!.Value)
                    .OrderBy(d => d)
                    .ToList();
                // Airports whose list ends up empty are left out of the result entirely.
                if (parsed.Count > 0) result[icao] = parsed;
            }
            return result;
        }
        catch { return new(); }
    }

    // GET /api/aircraft/fleet?operators=BAW,AAL — unauthenticated, returns operator → [fleet entries] from server
    public async Task<Dictionary<string, List<FleetEntry>>> GetFleetByOperatorsAsync(
        IEnumerable<string> operators, CancellationToken ct = default)
    {
        // Codes are trimmed, upper-cased and de-duplicated before the call; for example [" abc",
        // "ABC", ""] becomes ["ABC"]. A null entry is skipped by IsNullOrWhiteSpace.
        var ops = operators.Where(o => !string.IsNullOrWhiteSpace(o)).Select(o => o.Trim().ToUpperInvariant()).Distinct().ToList();
        var result = new Dictionary<string, List<FleetEntry>>(StringComparer.OrdinalIgnoreCase);
        // With no usable codes no request is sent and the empty dictionary is returned.
        if (ops.Count == 0) return result;
        try
        {
            // The comma-joined list is escaped as one value, so the commas are sent
            // percent-encoded as %2C.
            using var resp = await _http.GetAsync($"{_baseUrl}/api/aircraft/fleet?operators={Uri.EscapeDataString(string.Join(',', ops))}", ct);
            if (!resp.IsSuccessStatusCode) return result;
            var body = await resp.Content.ReadAsStringAsync(ct);
            var raw = JsonSerializer.Deserialize<Dictionary<string, List<ServerFleetRow>>>(body, _json);
            if (raw is null) return result;
            foreach (var (op, rows) in raw)
            {
                // Rows missing a registration or aircraft type are skipped; the rest are trimmed
                // and upper-cased, a null livery becomes "", and the last FleetEntry argument is
                // false for every row built here.
                var fleet = rows
                    .Where(r => !string.IsNullOrWhiteSpace(r.Registration) && !string.IsNullOrWhiteSpace(r.AircraftType))
                    .Select(r => new FleetEntry(
                        r.Registration.Trim().ToUpperInvariant(),
                        r.AircraftType.Trim().ToUpperInvariant(),
                        op.Trim().ToUpperInvariant(),
                        r.LiveryCode?.Trim().ToUpperInvariant() ?? "",
                        false))
                    .ToList();
                // Operators with no valid rows are omitted; keys keep the server's spelling, but
                // lookups ignore case.
                if (fleet.Count > 0) result[op] = fleet;
            }
        }
        catch { }
        // Also reached after any exception, so the dictionary may hold the operators processed
        // before the failure.
        return result;
    }

    /// <summary>
    /// Wire shape of one fleet row. JSON may still supply nulls for these strings, which the filter
    /// and the livery ?? fallback above handle.
    /// </summary>
    private record ServerFleetRow(string Registration, string AircraftType, string LiveryCode);

    /// <summary>
    /// Body of a non-200 success reply from /api/flights; only JobId is read, and it is placed
    /// unescaped into the poll URL.
    /// </summary>
    private record JobAcceptedResponse(string JobId);

    /// <summary>
    /// Returns the server's version record, or null on any failure; nothing here compares it with
    /// AppVersion.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync($"{_baseUrl}/api/version", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<UpdateInfo>(body, _json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns an empty list for a non-2xx reply, any exception or a JSON null body.
    /// </summary>
    public async Task<List<string>> GetFreeAirportsAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync($"{_baseUrl}/api/free-airports", ct);
            if (!resp.IsSuccessStatusCode) return new();
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<string>>(body, _json) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Same empty-list-on-failure rule as GetFreeAirportsAsync.
    /// </summary>
    public async Task<List<string>> GetAircraftPacksAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync($"{_baseUrl}/api/aircraft-packs", ct);
            if (!resp.IsSuccessStatusCode) return new();
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<string>>(body, _json) ?? new();
        }
        catch { return new(); }
    }

    // ── Public airport profiles ────────────────────────────────────────────
    public async Task<Dictionary<string, AirportDto>> GetAirportsAsync(IEnumerable<string> icaoCodes, CancellationToken ct = default)
    {
        // Codes are upper-cased and comma-joined but not trimmed or de-duplicated; empty input or
        // only blank codes returns at once without a request. This line is outside the try, so a
        // null element throws to the caller.
        var codes = string.Join(",", icaoCodes.Select(c => c.ToUpperInvariant()));
        if (string.IsNullOrWhiteSpace(codes)) return new();
        try
        {
            using var resp = await _http.GetAsync($"{_baseUrl}/api/airports?icao={Uri.EscapeDataString(codes)}", ct);
            if (!resp.IsSuccessStatusCode) return new();
            var body = await resp.Content.ReadAsStringAsync(ct);
            var list = JsonSerializer.Deserialize<List<AirportDto>>(body, _json) ?? new();
            // ToDictionary throws on two entries with the same ICAO regardless of case, or on a
            // null Icao; the catch turns either into an empty result.
            return list.ToDictionary(a => a.Icao, a => a, StringComparer.OrdinalIgnoreCase);
        }
        catch { return new(); }
    }

    /// <summary>
    /// Null here means the request failed: a non-2xx reply or exception gives null, while a
    /// successful JSON null body gives an empty list.
    /// </summary>
    public async Task<List<TaxiwayFeatureDto>?> GetTaxiwaysAsync(string icao, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync($"{_baseUrl}/api/taxiways/{Uri.EscapeDataString(icao.ToUpperInvariant())}", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<TaxiwayFeatureDto>>(body, _json) ?? new();
        }
        catch { return null; }
    }

    /// <summary>
    /// Null on a non-2xx reply, any exception or a JSON null body; the ICAO is upper-cased and
    /// escaped into the path.
    /// </summary>
    public async Task<TaxiwayCalibration?> GetTaxiwayCalibrationAsync(string icao, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync($"{_baseUrl}/api/taxiways/calibration/{Uri.EscapeDataString(icao.ToUpperInvariant())}", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<TaxiwayCalibration>(body, _json);
        }
        catch { return null; }
    }

    // Returns all known gates for an airport.
    public async Task<List<TerminalGateDto>> GetGatesAsync(string icao,
                                                           CancellationToken ct = default)
    {
        try
        {
            // An empty list is returned on any failure, so no gates and a failed request look the
            // same to the caller.
            using var resp = await _http.GetAsync($"{_baseUrl}/api/gates/{Uri.EscapeDataString(icao.ToUpperInvariant())}", ct);
            if (!resp.IsSuccessStatusCode) return new();
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<TerminalGateDto>>(body, _json) ?? new();
        }
        catch { return new(); }
    }

    // Admin: push a full post-processed gate list (replaces server data for this airport).
    public async Task<bool> PostGatesAsync(string icao, List<TerminalGateDto> gates,
                                           string licenseKey, CancellationToken ct = default)
    {
        // The gate list is serialized as a bare JSON array, and the license key comes from the
        // argument rather than the constructor field. Only the success flag is returned, with no
        // error text.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{_baseUrl}/api/admin/gates/{Uri.EscapeDataString(icao.ToUpperInvariant())}");
            req.Content = new StringContent(JsonSerializer.Serialize(gates, _json), System.Text.Encoding.UTF8, "application/json");
            req.Headers.Add("X-License-Key", licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<List<TaxiwayFeatureDto>> GetLearnedTaxiwaysAsync(string icao, CancellationToken ct = default)
    {
        try
        {
            // Returns an empty list on every failure path as well as on a JSON null body.
            using var resp = await _http.GetAsync($"{_baseUrl}/api/taxiways/learned/{Uri.EscapeDataString(icao.ToUpperInvariant())}", ct);
            if (!resp.IsSuccessStatusCode) return new();
            var body = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<TaxiwayFeatureDto>>(body, _json) ?? new();
        }
        catch { return new(); }
    }

    // POST /api/admin/taxiway-paths/{icao}
    public async Task<bool> PostTaxiwayPathAsync(string icao, string name, float[][] points, string licenseKey, CancellationToken ct = default)
    {
        try
        {
            // points is a jagged array, written as nested JSON arrays such as [[1.5,2],[3,4]].
            var payload = new { name, points };
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/admin/taxiway-paths/{Uri.EscapeDataString(icao.ToUpperInvariant())}");
            req.Content = new StringContent(JsonSerializer.Serialize(payload, _json), System.Text.Encoding.UTF8, "application/json");
            req.Headers.Add("X-License-Key", licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // POST /api/admin/taxiways/calibration/{icao} — saves gate bias + alignment offset
    public async Task<bool> PostTaxiwayCalibrationAsync(string icao, TaxiwayCalibration cal, string licenseKey, CancellationToken ct = default)
    {
        try
        {
            // The calibration record is serialized whole with the shared options; null members are
            // left out.
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{_baseUrl}/api/admin/taxiways/calibration/{Uri.EscapeDataString(icao.ToUpperInvariant())}");
            req.Content = new StringContent(JsonSerializer.Serialize(cal, _json), System.Text.Encoding.UTF8, "application/json");
            req.Headers.Add("X-License-Key", licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Downloads schedule.csv, airlines.csv, airports.csv for the given airport to localDir (once only).
    public async Task<bool> EnsureDefaultScheduleAsync(string icao, string localDir,
                                                        string? pack = null,
                                                        CancellationToken ct = default)
    {
        // The three files are fetched in this order and the loop stops at the first failure, so a
        // false result can leave earlier files written and later ones missing.
        var files = new[] { "schedule.csv", "airlines.csv", "airports.csv" };
        // CreateDirectory does nothing when the folder exists; it sits outside the try, so an
        // invalid path throws to the caller.
        Directory.CreateDirectory(localDir);
        // A blank or null pack adds no query; otherwise "?pack=" plus the escaped name is appended
        // to each file URL.
        var packQuery = string.IsNullOrWhiteSpace(pack) ? "" : $"?pack={Uri.EscapeDataString(pack)}";

        foreach (var filename in files)
        {
            // airlines.csv and airports.csv are kept whenever they exist, even if empty; only
            // schedule.csv is also checked for a data row.
            var localPath = Path.Combine(localDir, filename);
            // For schedule.csv: re-download if it exists but has no content rows (was written as empty stub)
            if (File.Exists(localPath) && (filename != "schedule.csv" || HasContentRows(localPath)))
                continue;
            try
            {
                using var resp = await _http.GetAsync(
                    $"{_baseUrl}/api/default-schedules/{Uri.EscapeDataString(icao)}/{filename}{packQuery}", ct);
                if (!resp.IsSuccessStatusCode) return false;   // no default schedule from server yet
                var content = await resp.Content.ReadAsStringAsync(ct);
                // The whole body is read before writing, and the file, stub or not, is replaced
                // with the downloaded text.
                await File.WriteAllTextAsync(localPath, content, ct);
            }
            catch { return false; }
        }
        // Reaching here means each file was either already present (schedule.csv with a data row)
        // or downloaded now.
        return true;
    }

    /// <summary>
    /// Treats the first line as a header and reports whether the second has any non-blank text. A
    /// header-only, empty or unreadable file counts as having no rows, which makes the caller
    /// download again. A blank second line followed by data also counts as no rows.
    /// </summary>
    private static bool HasContentRows(string path)
    {
        try
        {
            using var sr = new StreamReader(path);
            sr.ReadLine(); // skip header
            return !string.IsNullOrWhiteSpace(sr.ReadLine());
        }
        catch { return false; }
    }

    // POST /api/admin/scan-missing-airports
    public async Task<(List<AddedAirportEntry>? added, List<NotFoundAirportEntry>? notFound, int filesScanned, string? error)>
        AdminScanMissingAirportsAsync(List<string> airports, string fromDate, string toDate, CancellationToken ct = default)
    {
        try
        {
            // fromDate and toDate are sent as given strings; nothing here checks their format or
            // order.
            var payload = new { airports, fromDate, toDate };
            var content = new StringContent(JsonSerializer.Serialize(payload, _json), System.Text.Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/admin/scan-missing-airports") { Content = content };
            req.Headers.Add("X-License-Key", _licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) return (null, null, 0, TryGetError(body) ?? $"HTTP {(int)resp.StatusCode}");
            // "added" and "notFound" are required and throw if absent, landing in the catch;
            // "filesScanned" is optional and defaults to 0.
            using var doc = JsonDocument.Parse(body);
            var added    = JsonSerializer.Deserialize<List<AddedAirportEntry>>(doc.RootElement.GetProperty("added").GetRawText(), _json) ?? new();
            var notFound = JsonSerializer.Deserialize<List<NotFoundAirportEntry>>(doc.RootElement.GetProperty("notFound").GetRawText(), _json) ?? new();
            var filesScanned = doc.RootElement.TryGetProperty("filesScanned", out var fs) ? fs.GetInt32() : 0;
            return (added, notFound, filesScanned, null);
        }
        catch (Exception ex) { return (null, null, 0, ex.Message); }
    }

    // Generic admin action helper (returns json as string)
    public async Task<(bool ok, string? body)> AdminPostAsync(string path, CancellationToken ct = default)
    {
        // No try in this helper or in AdminPostJsonAsync: transport errors and cancellation
        // propagate. The path is appended unescaped, so it may carry its own segments or query.
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/admin/{path}");
        req.Headers.Add("X-License-Key", _licenseKey);
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // The raw body is returned for both success and failure, leaving all parsing to the
        // caller.
        return (resp.IsSuccessStatusCode, body);
    }

    /// <summary>
    /// Same as AdminPostAsync but with any payload serialized through the shared options as the
    /// JSON body.
    /// </summary>
    public async Task<(bool ok, string? body)> AdminPostJsonAsync<T>(string path, T payload, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/admin/{path}");
        req.Headers.Add("X-License-Key", _licenseKey);
        req.Content = new StringContent(JsonSerializer.Serialize(payload, _json), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        return (resp.IsSuccessStatusCode, body);
    }

    // Pack-scoped schedule file: GET /api/pack-files/{pack}/{icao}/{filename} (no auth)
    public async Task<string?> GetPackFileAsync(string pack, string icao, string filename,
        CancellationToken ct = default)
    {
        try
        {
            // Each path segment is escaped on its own and icao is upper-cased; the raw text is
            // returned, or null on any failure.
            var url = $"{_baseUrl}/api/pack-files/{Uri.EscapeDataString(pack)}/" +
                      $"{Uri.EscapeDataString(icao.ToUpperInvariant())}/{Uri.EscapeDataString(filename)}";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsStringAsync(ct);
        }
        catch { return null; }
    }

    // Pack-scoped schedule upload: POST /api/admin/pack-files/{pack}/{icao}/{filename} (X-Admin-Key)
    public async Task<bool> UploadPackFileAsync(string adminKey, string pack, string icao,
        string filename, string content, CancellationToken ct = default)
    {
        // Authenticates with the X-Admin-Key argument rather than the license field and sends the
        // content as text/plain. There is no try, so transport errors and cancellation propagate.
        var url = $"{_baseUrl}/api/admin/pack-files/{Uri.EscapeDataString(pack)}/" +
                  $"{Uri.EscapeDataString(icao.ToUpperInvariant())}/{Uri.EscapeDataString(filename)}";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("X-Admin-Key", adminKey);
        req.Content = new StringContent(content, System.Text.Encoding.UTF8, "text/plain");
        using var resp = await _http.SendAsync(req, ct);
        return resp.IsSuccessStatusCode;
    }

    // Per-pack upload as a full admin (X-License-Key, no key needed): same server
    // endpoint as the Admin Key upload above, but authenticated with the license.
    public async Task<(bool ok, string body)> UploadPackFileAdminAsync(string pack, string icao,
        string filename, string content, CancellationToken ct = default)
    {
        // Builds the same URL as UploadPackFileAsync but sends the stored license key; the reply
        // body is returned with the flag for both outcomes, and exceptions propagate.
        var url = $"{_baseUrl}/api/admin/pack-files/{Uri.EscapeDataString(pack)}/" +
                  $"{Uri.EscapeDataString(icao.ToUpperInvariant())}/{Uri.EscapeDataString(filename)}";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("X-License-Key", _licenseKey);
        req.Content = new StringContent(content, System.Text.Encoding.UTF8, "text/plain");
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        return (resp.IsSuccessStatusCode, body);
    }

    public async Task<string?> AdminUpsertAirportAsync(string icao, string name, string? lat,
        string? lon, string? iata, string? country, CancellationToken ct = default)
    {
        try
        {
            // icao is trimmed and upper-cased here and again for the path, so both always agree.
            // lat and lon are sent as strings, and null optional fields are omitted.
            var payload = new
            {
                icao = icao.Trim().ToUpperInvariant(),
                name, lat, lon, iata, country
            };
            var json    = JsonSerializer.Serialize(payload, _json);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Put,
                $"{_baseUrl}/api/admin/airports/{Uri.EscapeDataString(icao.Trim().ToUpperInvariant())}");
            req.Content = content;
            req.Headers.Add("X-License-Key", _licenseKey);
            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // Null means success; otherwise the server's error text, "HTTP code", or the exception
            // message from the catch.
            return resp.IsSuccessStatusCode ? null : (TryGetError(body) ?? $"HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Disposes the owned client. Later calls fail: methods with a catch-all report their usual
    /// failure value, and the others throw.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
