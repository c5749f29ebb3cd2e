namespace TS3Wingman.Core;

/// <summary>
/// One flight row from the FlightRadar24 explorer data. Most fields may be
/// missing; consumers must filter rather than assume.
/// </summary>
public sealed record Fr24FlightRow(
    string Direction,
    string Fr24Id,
    string? Flight,
    string? Callsign,
    string? OperatingAs,
    string? PaintedAs,
    string? Type,
    string? Reg,
    string? OrigIcao,
    string? DestIcao,
    string? DestIcaoActual,
    DateTimeOffset? TakeoffUtc,
    DateTimeOffset? LandedUtc,
    DateTimeOffset? FirstSeenUtc,
    DateTimeOffset? LastSeenUtc);
