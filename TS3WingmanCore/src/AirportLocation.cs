/*
 * Holds an airport's ICAO code with its latitude and longitude in decimal degrees.
 */
namespace TS3Wingman.Core;

public sealed record AirportLocation(
    string Icao,
    double Latitude,
    double Longitude
);
