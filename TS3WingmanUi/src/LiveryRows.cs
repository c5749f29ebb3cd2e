/*
 * Row view-models bound to data grids, covering per-user and global livery sightings, registration
 * counts, and registration-to-livery mappings. Most properties are init-only and set once when a
 * row is built. Only the livery rows' Logo and both mapping properties raise PropertyChanged, so a
 * logo can be assigned after the row is on screen and mapping edits reach bound views.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace TS3Wingman.Ui;

// ---- Row view-models ----

public class MyLiveryRow : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for Logo, which may stay null when no image is set.
    /// </summary>
    private BitmapImage? _logo;
    public DateTime FirstSeenAt { get; init; }
    public int SeenCount { get; init; }
    public string AircraftType { get; init; } = "";
    public string AirlineCode { get; init; } = "";
    public string AirlineName { get; init; } = "";
    public string LiveryCode { get; init; } = "";
    /// <summary>
    /// The setter always raises PropertyChanged, even when the same image is assigned again.
    /// </summary>
    public BitmapImage? Logo { get => _logo; set { _logo = value; PropertyChanged?.Invoke(this, new(nameof(Logo))); } }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public class GlobalLiveryRow : INotifyPropertyChanged
{
    private BitmapImage? _logo;
    public int DiscovererCount { get; init; }
    public int TotalSeen { get; init; }
    public DateTime FirstDiscoveredAt { get; init; }
    public string AircraftType { get; init; } = "";
    public string AirlineCode { get; init; } = "";
    public string AirlineName { get; init; } = "";
    public string LiveryCode { get; init; } = "";
    public BitmapImage? Logo { get => _logo; set { _logo = value; PropertyChanged?.Invoke(this, new(nameof(Logo))); } }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// This row and LeaderboardRegistrationRow do not implement change notification, so changing a
/// value means building a new row.
/// </summary>
public class MyRegistrationRow
{
    public DateTime FirstHandledAt { get; init; }
    public int HandleCount { get; init; }
    public string Registration { get; init; } = "";
    public string AircraftType { get; init; } = "";
    public string AirlineCode { get; init; } = "";
    public string LiveryCode { get; init; } = "";
}

public class LeaderboardRegistrationRow
{
    public int PilotCount { get; init; }
    public int TotalHandled { get; init; }
    public DateTime FirstHandledAt { get; init; }
    public string Registration { get; init; } = "";
    public string AircraftType { get; init; } = "";
    public string AirlineCode { get; init; } = "";
    public string LiveryCode { get; init; } = "";
}

public class LiveryMappingRow : INotifyPropertyChanged
{
    private string _reg = "", _code = "";
    /// <summary>
    /// Both setters notify unconditionally and accept any string, including empty.
    /// </summary>
    public string Registration { get => _reg; set { _reg = value; PropertyChanged?.Invoke(this, new(nameof(Registration))); } }
    public string LiveryCode   { get => _code; set { _code = value; PropertyChanged?.Invoke(this, new(nameof(LiveryCode))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
