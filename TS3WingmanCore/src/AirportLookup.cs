using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TS3Wingman.Core;

/// <summary>
/// Positional record with value equality, so two entries with the same fields compare equal;
/// coordinates and SeenAt are kept as strings.
/// </summary>
public record AddedAirportEntry(
    string Icao,
    string Name,
    string Lat,
    string Lon,
    string Iata,
    string Country,
    int    FlightCount,
    string SeenAt);

/// <summary>An ICAO that was searched but could not be found.</summary>
public record NotFoundAirportEntry(
    string Icao,
    int    FlightCount,
    string SeenAt);
