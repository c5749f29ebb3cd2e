/*
 * Plain data holders for one snapshot of game state: status, airplanes, flight strips and roads,
 * grouped by Ts3Snapshot. Strings default to empty and lists to new instances, so a freshly built
 * object can be read without null checks. None of these types hold logic beyond the road type
 * checks.
 */
namespace TS3Wingman.Core;

// ── Vector type ─────────────────────────────────────────────────────────────
public readonly record struct Ts3Vec3(float X, float Y, float Z)
{
    /// <summary>
    /// As a record struct, Zero compares equal to default(Ts3Vec3) by value.
    /// </summary>
    public static readonly Ts3Vec3 Zero = new(0, 0, 0);
}

// ── Game status ─────────────────────────────────────────────────────────────
public class Ts3GameStatus
{
    public string Icao { get; set; } = "";
    public double Daytime { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0, so a status built without a speed value is not read as a zero
    /// speed.
    /// </summary>
    public float Speed { get; set; } = 1f;
    public string RawMetar { get; set; } = "";
    public string GameState { get; set; } = "";
    public bool Paused { get; set; }
}

// ── Airplane ────────────────────────────────────────────────────────────────
public class Ts3Airplane
{
    public int NetIdx { get; set; }
    /// <summary>
    /// Starts at the origin until a position is set.
    /// </summary>
    public Ts3Vec3 Pos { get; set; } = Ts3Vec3.Zero;
    public string Name { get; set; } = "";
    public int State { get; set; }
    public float HeadingDeg { get; set; }
    public float Speed { get; set; }
    public int Terminal { get; set; }
    public string ControllerFreq { get; set; } = "";
    public double ScheduledTime { get; set; }
}

// ── Strip ────────────────────────────────────────────────────────────────────
public class Ts3Strip
{
    public int NetIdx { get; set; }
    public string AircraftType { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Callsign { get; set; } = "";
    public string Utc { get; set; } = "";
    public string Runway { get; set; } = "";
    public string CruiseLevel { get; set; } = "";
    public bool IsDeparture { get; set; }
    public bool IsCleared { get; set; }
    public string ControllerFreq { get; set; } = "";
    public string Name { get; set; } = "";
}

// ── Road ─────────────────────────────────────────────────────────────────────
public class Ts3Road
{
    public string Name { get; set; } = "";
    public string SayName { get; set; } = "";
    public int Type { get; set; }
    public List<Ts3Vec3> Knots { get; set; } = new();

    /// <summary>
    /// Type codes 0 and 1 both count as taxiway and 2 as runway. Any other value is neither.
    /// </summary>
    public bool IsTaxiway => Type is 0 or 1;
    public bool IsRunway => Type == 2;
}

// ── Combined snapshot ───────────────────────────────────────────────────────
public class Ts3Snapshot
{
    /// <summary>
    /// Each part starts non-null, so an empty snapshot yields empty lists and a default status.
    /// </summary>
    public Ts3GameStatus Status { get; set; } = new();
    public List<Ts3Airplane> Airplanes { get; set; } = new();
    public List<Ts3Strip> Strips { get; set; } = new();
    public List<Ts3Road> Roads { get; set; } = new();
}
