namespace TS3Wingman.Core;

/// <summary>
/// Per-registration leaderboard entry: aircraft identity plus the pilot count
/// and total handle count.
/// </summary>
public record LeaderboardRegistrationEntry(
    string Registration,
    string AircraftType,
    string AirlineCode,
    string LiveryCode,
    int PilotCount,
    int TotalHandled,
    DateTime FirstHandledAt);
