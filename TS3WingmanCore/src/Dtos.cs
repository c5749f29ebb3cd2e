/*
 * Immutable records carrying airport details and named terminal gate positions.
 */
namespace TS3Wingman.Core;

/// <summary>
/// Coordinates stay strings; IATA code and country may be null.
/// </summary>
public record AirportDto(string Icao, string Name, string Lat, string Lon, string? Iata, string? Country);
public record TerminalGateDto(string Name, float X, float Y, float Z);
