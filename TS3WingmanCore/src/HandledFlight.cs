namespace TS3Wingman.Core;

/// <summary>
/// One arrival or departure scored by FlightScoreTracker; stored as one JSON object per line
/// of the day's scores file.
/// </summary>
public sealed record HandledFlight
{
    public DateTime Timestamp { get; set; }
    public string Callsign { get; set; } = "";
    public string AcType { get; set; } = "";
    public bool IsArrival { get; set; }
}
