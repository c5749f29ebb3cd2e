// Stand-in for the program's own server, which is not part of this project and can't be had.
// It answers only the paths and JSON shapes that ServerApiClient sends and reads:
// - sign-in kept in memory, which never issues a licence key (accounts stay unconfirmed, and a
//   password-reset code is printed here on the console in place of the e-mail);
// - the licence server, which always refuses;
// - the open data, served from files under the folder given as --data, at the same relative path.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 (--data defaults to its
// data folder, a few sample files)
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

var app = WebApplication.CreateBuilder(args).Build();
var dataDir = Path.GetFullPath(app.Configuration["data"] ?? "data");
var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
var resetCodes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
IResult Error(string error, int status) => Results.Json(new { error }, statusCode: status);

// ── Sign-in ──────────────────────────────────────────────────────────────────
app.MapPost("/api/auth/register", (Credentials c) =>
    string.IsNullOrWhiteSpace(c.Username) || string.IsNullOrEmpty(c.Password)
        ? Error("Username and password are required.", 400)
    : !users.TryAdd(c.Username.Trim(), new User(c.Password, c.Email ?? ""))
        ? Error("That username is already taken.", 409)
    : Results.Json(new { licenseKey = "", tier = "registered user", displayName = c.DisplayName ?? c.Username,
                         totalDownloads = 0, fidsHandled = 0, fidsArrivals = 0, fidsDepartures = 0 }));

app.MapPost("/api/auth/login", (Credentials c) =>
    !users.TryGetValue(c.Username ?? "", out var user) || user.Password != c.Password
        ? Error("Invalid username or password.", 401)
        // No confirmation e-mail is ever sent, so every account stays unconfirmed.
        : Results.Json(new { errorCode = "email_not_confirmed", error = "Please confirm your email address first.",
                             email = user.Email }, statusCode: 409));

app.MapPost("/api/auth/resend-confirmation", (Credentials c) =>
    users.ContainsKey(c.Username ?? "") ? Results.Ok(new { message = "Confirmation email sent." }) : Error("Unknown user.", 404));

app.MapPost("/api/auth/request-reset", (Credentials c) =>
{
    var name = c.Username ?? "";
    if (users.ContainsKey(name))
    {
        var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        resetCodes[name] = code;
        Console.WriteLine($"Password reset code for {name}: {code}");
    }
    // The same answer for unknown users, so the reply does not tell who is registered.
    return Results.Ok(new { message = "If that user has an email address, a reset code has been sent." });
});

app.MapPost("/api/auth/reset-password", (Credentials c) =>
{
    var name = c.Username ?? "";
    if (!resetCodes.TryGetValue(name, out var code) || code != c.Token?.Trim().ToUpperInvariant()
        || string.IsNullOrEmpty(c.NewPassword) || !users.TryGetValue(name, out var user))
        return Error("Invalid or expired reset code.", 400);
    users[name] = user with { Password = c.NewPassword };
    resetCodes.TryRemove(name, out _);
    return Results.Ok(new { message = "Password changed." });
});

// ── Licence: always refused ──────────────────────────────────────────────────
app.MapGet("/api/auth/validate", () => Results.Json(new { valid = false }));
foreach (var path in new[] { "/api/flights", "/api/auth/profile", "/api/auth/change-password", "/api/fids/flight" })
    app.MapPost(path, () => Error("Invalid license key", 401));
foreach (var path in new[] { "/api/fids/mystats", "/api/liveries/mine", "/api/registrations/mine" })
    app.MapGet(path, () => Error("Invalid license key", 401));
app.Map("/api/admin/{**rest}", () => Error("Invalid license key", 401));

// ── Open data from files ─────────────────────────────────────────────────────
app.MapGet("/api/airports", (string? icao) =>
{
    var file = Path.Combine(dataDir, "api", "airports");
    if (!File.Exists(file)) return Results.NotFound();
    var wanted = (icao ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
    var airports = JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(file)) ?? [];
    return Results.Json(airports.Where(a => a.TryGetProperty("icao", out var code) && wanted.Contains(code.GetString() ?? "")));
});

string[] openData =
[
    "/api/free-airports", "/api/available-dates", "/api/default-schedules/", "/api/pack-files/",
    "/api/aircraft-packs", "/api/version", "/api/fids/leaderboard", "/api/liveries/global",
    "/api/registrations/leaderboard", "/api/taxiways/", "/api/gates/", "/logos/",
];
var contentTypes = new FileExtensionContentTypeProvider();
app.MapGet("/{**path}", (HttpRequest request) =>
{
    var path = request.Path.Value ?? "";
    if (!openData.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return Results.NotFound();
    var file = Path.Combine(dataDir, path.TrimStart('/'));
    // Where the path is a folder, the query values name the file in it:
    // /api/fids/leaderboard?period=alltime&groupBy=type is api/fids/leaderboard/alltime/type.
    if (Directory.Exists(file))
        file = Path.Combine([file, .. request.Query.Select(q => q.Value.ToString())]);
    return File.Exists(file)
        ? Results.File(file, contentTypes.TryGetContentType(file, out var type) ? type : "application/json")
        : Results.NotFound();
});

app.Run();

record Credentials(string? Username, string? Password, string? DisplayName, string? Email, string? Token, string? NewPassword);
record User(string Password, string Email);
