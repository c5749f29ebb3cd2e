// Stand-in for the GeoTimeZone package, which the registry does not serve. Real zone
// boundaries would outgrow its one caller (AirportDatabase.GetTimeZoneFromCoords), so it
// answers the nautical time zone of the longitude: one "Etc/GMT±N" zone per 15 degrees.
namespace GeoTimeZone;

public sealed record TimeZoneResult(string Result);

public static class TimeZoneLookup
{
    public static TimeZoneResult GetTimeZone(double latitude, double longitude)
    {
        var hours = (int)Math.Round(longitude / 15.0, MidpointRounding.AwayFromZero);
        // The Etc zones count the other way round: UTC-5 is "Etc/GMT+5".
        return new TimeZoneResult(hours == 0 ? "Etc/GMT" : $"Etc/GMT{(hours < 0 ? "+" : "-")}{Math.Abs(hours)}");
    }
}
