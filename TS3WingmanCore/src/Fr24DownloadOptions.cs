/*
 * Holds one Fr24 download's settings as an immutable record: airport, direction, UTC window,
 * folders, token and limit, with optional defaulted extras.
 */
using System.Net.Http;
using System.Text.Json;

namespace TS3Wingman.Core;

public sealed record Fr24DownloadOptions(
    string Airport,
    string Direction,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    string OutDir,
    string TempDir,
    string Token,
    int Limit,
    string TimeZoneId = "Eastern Standard Time",
    string? ServerUrl = null,
    string? LicenseKey = null,
    string AircraftPack = "NyergesDesign");
