/*
 * Holds an in-memory, case-insensitive lookup of airport details by ICAO code, filled only through
 * AddOverride, and answers name and time-zone queries against it. Time zones come from the stored
 * coordinates. GetTimeZoneId finds the entry, and GetTimeZoneFromCoords parses its latitude and
 * longitude and maps them to a Windows zone id, falling back to UTC at each step.
 */
using System.Globalization;
using GeoTimeZone;
using TimeZoneConverter;

namespace TS3Wingman.Core;

public static class AirportDatabase
{
    private static readonly Dictionary<string, AirportInfo> _airports =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Coordinates are kept as text and parsed only when a time zone is needed, using the invariant
    /// culture so a dot is always the decimal separator.
    /// </summary>
    public sealed record AirportInfo(
        string Name,
        string Lat,
        string Lon,
        string Iata,
        string Gmt,
        string Country
    );

    public static void AddOverride(string icao, AirportInfo info)
    {
        _airports[icao.Trim().ToUpperInvariant()] = info;
    }

    public static AirportInfo? Get(string icao)
    {
        if (string.IsNullOrWhiteSpace(icao))
            return null;

        return _airports.TryGetValue(icao.Trim(), out var info) ? info : null;
    }

    public static IReadOnlyList<string> AllIcaosWithCoords()
    {
        var list = new List<string>(_airports.Count);
        foreach (var (icao, info) in _airports)
        {
            if (!string.IsNullOrWhiteSpace(info.Lat) && !string.IsNullOrWhiteSpace(info.Lon))
                list.Add(icao);
        }
        return list;
    }

    public static string GetName(string icao)
    {
        if (string.IsNullOrWhiteSpace(icao))
            return "";

        var key = icao.Trim();

        // Unknown codes return the trimmed, upper-cased input, so callers always have something to
        // show.
        if (!_airports.TryGetValue(key, out var info))
            return key.ToUpperInvariant();

        return info.Name;
    }

    public static string GetTimeZoneId(string icao)
    {
        var info = Get(icao);
        if (info is null)
            return "UTC";

        return GetTimeZoneFromCoords(info.Lat, info.Lon);
    }

    public static string GetTimeZoneFromCoords(string lat, string lon)
    {
        try
        {
            if (!double.TryParse(
                    lat,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var latitude))
                return "UTC";

            if (!double.TryParse(
                    lon,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var longitude))
                return "UTC";

            // The lookup gives an IANA id such as Europe/Zurich, which is converted to its Windows
            // form, W. Europe Standard Time. Any exception there also ends in UTC.
            var iana = TimeZoneLookup.GetTimeZone(latitude, longitude).Result;
            return TZConvert.IanaToWindows(iana);
        }
        catch
        {
            return "UTC";
        }
    }
}
