/*
 * Holds one airport's code, name, country, flag and installed flag.
 */
using System.Net.Http;
using System.Text.Json;

namespace TS3Wingman.Ui;

public sealed record AirportItem(
    string Icao,
    string AirportName,
    string CountryCode,
    string Flag,
    bool IsInstalled = true);
