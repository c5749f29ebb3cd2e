/*
 * Immutable record types that carry an admin's view of users and the per-user and global tallies
 * of liveries and aircraft registrations.
 */
namespace TS3Wingman.Core;

/// <summary>
/// The last two parameters have defaults, so callers may omit them, but positional arguments must
/// still follow this exact order.
/// </summary>
public record AdminUserDto(
    string Key,
    string Username,
    string? Email,
    string? DisplayName,
    string Tier,
    int TotalDownloads,
    int FidsHandled,
    DateTime CreatedAt,
    string? LastAirport,
    DateTime? FirstLoginAt,
    DateTime? LastSeenAt,
    DateTime? FirstDownloadAt = null,
    bool EmailConfirmed = false)
{
    /// <summary>
    /// Computed on every read from EmailConfirmed and never stored: a check mark when confirmed, an
    /// em dash otherwise.
    /// </summary>
    public string EmailStatus => EmailConfirmed ? "\u2713" : "\u2014";
}

// ── My Liveries ───────────────────────────────────────────────────────────────

public record MyLiveryEntry(
    string AircraftType,
    string AirlineCode,
    string LiveryCode,
    DateTime FirstSeenAt,
    int SeenCount);

/// <summary>
/// Unlike MyLiveryEntry, this carries counts and a discovery date with no per-user field.
/// </summary>
public record GlobalLiveryEntry(
    string AircraftType,
    string AirlineCode,
    string LiveryCode,
    int DiscovererCount,
    int TotalSeen,
    DateTime FirstDiscoveredAt);

// ── My Aircraft Registrations ─────────────────────────────────────────────────

public record MyRegistrationEntry(
    string Registration,
    string AircraftType,
    string AirlineCode,
    string LiveryCode,
    DateTime FirstHandledAt,
    int HandleCount);
