/*
 * Immutable positional records that carry counts and account details as values; two instances with
 * equal fields compare as equal.
 */
using System;

namespace TS3Wingman.Core;

/// <summary>
/// LastDownloadAt is nullable, so an absent download time stays null rather than becoming
/// DateTime.MinValue.
/// </summary>
public record ServerValidateResponse(
    bool Valid,
    string Tier,
    string DisplayName,
    string Email,
    int TotalDownloads,
    string LastAirport,
    DateTime? LastDownloadAt,
    int FidsHandled,
    int FidsArrivals,
    int FidsDepartures
);

public record FidsStatsResponse(int FidsHandled, int FidsArrivals, int FidsDepartures);

public record AircraftTypeEntry(string AircraftType, int Count);
/// <summary>
/// Total is a separate stored field, not computed from Arrivals plus Departures, so nothing here
/// keeps the three consistent.
/// </summary>
public record AirportStatsEntry(string Airport, int Arrivals, int Departures, int Total);
public record AirlineStatsEntry(string Airline, int Count);
public record TypeByAirlineEntry(string Airline, string AircraftType, int Count);
