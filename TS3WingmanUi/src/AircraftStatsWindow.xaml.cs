/*
 * A WPF user control that shows the license holder's flight statistics beside a global leaderboard
 * for a chosen period. The results can be grouped by aircraft type, airport, airline, or
 * type-and-airline combination. The constructor, the refresh button and both selectors all call
 * LoadAsync. LoadAsync reads the selections, requests the personal and leaderboard lists together,
 * turns each list into ranked rows and binds them to that grouping's grid pair. It then starts
 * logo loading without awaiting it; the rows raise PropertyChanged from their logo setters, so
 * images fill into grids that are already showing.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

/// <summary>
/// Row for the type grids. Only Logo raises a change notification, because it is assigned after the
/// row is already bound; the other values are fixed at construction.
/// </summary>
public class AircraftStatRow : INotifyPropertyChanged
{
    /// <summary>
    /// The 1-based position in the list as the server returned it; nothing here sorts the entries.
    /// </summary>
    public int Rank { get; init; }
    public string AircraftType { get; init; } = "";
    public int Count { get; init; }

    private BitmapImage? _logo;
    public BitmapImage? Logo
    {
        get => _logo;
        set { _logo = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Logo))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// All values are set when the row is built and no image is loaded later, so this row needs no
/// change notification.
/// </summary>
public class AirportStatRow
{
    public int Rank { get; init; }
    public string Airport { get; init; } = "";
    /// <summary>
    /// Derived from the ICAO code by AirportCountryFlags when the row is built.
    /// </summary>
    public string CountryCode { get; init; } = "";
    public int Arrivals { get; init; }
    public int Departures { get; init; }
    public int Total { get; init; }
}

public class AirlineStatRow : INotifyPropertyChanged
{
    public int Rank { get; init; }
    public string Airline { get; init; } = "";
    /// <summary>
    /// Empty when AirlineDatabase has no entry for the code.
    /// </summary>
    public string AirlineName { get; init; } = "";
    public int Count { get; init; }

    private BitmapImage? _logo;
    public BitmapImage? Logo
    {
        get => _logo;
        set { _logo = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Logo))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Holds two images that load separately, an airline logo and a manufacturer logo, each with its
/// own notification.
/// </summary>
public class TypeByAirlineStatRow : INotifyPropertyChanged
{
    public int Rank { get; init; }
    public string Airline { get; init; } = "";
    public string AirlineName { get; init; } = "";
    public string AircraftType { get; init; } = "";
    public int Count { get; init; }

    private BitmapImage? _logo;
    public BitmapImage? Logo
    {
        get => _logo;
        set { _logo = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Logo))); }
    }

    private BitmapImage? _manufacturerLogo;
    public BitmapImage? ManufacturerLogo
    {
        get => _manufacturerLogo;
        set { _manufacturerLogo = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ManufacturerLogo))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public partial class AircraftStatsWindow : System.Windows.Controls.UserControl
{
    private readonly ServerApiClient _client;
    /// <summary>
    /// Sent only with the personal-stats requests; the leaderboard requests take just the period.
    /// </summary>
    private readonly string _licenseKey;

    public AircraftStatsWindow(ServerApiClient client, string licenseKey)
    {
        InitializeComponent();
        _client = client;
        _licenseKey = licenseKey;
        // The constructor cannot await, so the first load is started and left to run.
        _ = LoadAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshButton.IsEnabled = false;
        await LoadAsync();
        RefreshButton.IsEnabled = true;
    }

    private async void PeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection events raised before the control has loaded, since the constructor has
        // already started a load.
        if (!IsLoaded) return;
        await LoadAsync();
    }

    private async void GroupByBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // Switches grids before awaiting, so the new grouping's pair appears while its data loads.
        UpdateGridVisibility();
        await LoadAsync();
    }

    /// <summary>
    /// Reads the Tag of the selected ComboBoxItem, or uses "alltime" when nothing is selected or
    /// the Tag is not a string.
    /// </summary>
    private string SelectedPeriod =>
        (PeriodBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "alltime";

    /// <summary>
    /// Falls back to "type", which LoadAsync's final branch also serves for any unrecognised value.
    /// </summary>
    private string SelectedGroupBy =>
        (GroupByBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "type";

    /// <summary>
    /// Each grouping has a personal grid and a leaderboard grid, and at most one pair is visible;
    /// any other value collapses all eight.
    /// </summary>
    private void UpdateGridVisibility()
    {
        string gb = SelectedGroupBy;
        MyTypeGrid.Visibility         = gb == "type"        ? Visibility.Visible : Visibility.Collapsed;
        MyAirportGrid.Visibility      = gb == "airport"     ? Visibility.Visible : Visibility.Collapsed;
        MyAirlineGrid.Visibility      = gb == "airline"     ? Visibility.Visible : Visibility.Collapsed;
        MyTypeByAirlineGrid.Visibility = gb == "typeairline" ? Visibility.Visible : Visibility.Collapsed;
        LbTypeGrid.Visibility         = gb == "type"        ? Visibility.Visible : Visibility.Collapsed;
        LbAirportGrid.Visibility      = gb == "airport"     ? Visibility.Visible : Visibility.Collapsed;
        LbAirlineGrid.Visibility      = gb == "airline"     ? Visibility.Visible : Visibility.Collapsed;
        LbTypeByAirlineGrid.Visibility = gb == "typeairline" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The three selector and refresh controls stay disabled while the requests run, so overlapping
    /// loads cannot be started from the UI.
    /// </summary>
    private async Task LoadAsync()
    {
        StatusLabel.Text = "Loading...";
        RefreshButton.IsEnabled = false;
        PeriodBox.IsEnabled = false;
        GroupByBox.IsEnabled = false;

        // Captured once so that both requests and the branch choice use the same values.
        string period = SelectedPeriod;
        string group  = SelectedGroupBy;

        if (group == "airport")
        {
            var myTask = _client.GetMyAirportStatsAsync(_licenseKey, period);
            var lbTask = _client.GetLeaderboardByAirportAsync(period);
            // Both requests run at once. A null result counts as a failure for that side only. For
            // example, if the personal result is null and the leaderboard has 40 entries, the
            // personal grid gets an empty list, the leaderboard shows 40 rows and the status shows
            // the failure message.
            await Task.WhenAll(myTask, lbTask);

            MyAirportGrid.ItemsSource = myTask.Result != null ? ToAirportRows(myTask.Result) : [];
            LbAirportGrid.ItemsSource = lbTask.Result != null ? ToAirportRows(lbTask.Result) : [];
            StatusLabel.Text = (myTask.Result != null && lbTask.Result != null)
                ? $"My airports: {myTask.Result.Count}  ·  Global airports tracked: {lbTask.Result.Count}"
                : "Failed to load — server may be unreachable.";
        }
        else if (group == "airline")
        {
            var myTask = _client.GetMyAirlineStatsAsync(_licenseKey, period);
            var lbTask = _client.GetLeaderboardByAirlineAsync(period);
            await Task.WhenAll(myTask, lbTask);

            var myRows = myTask.Result != null ? ToAirlineRows(myTask.Result) : [];
            var lbRows = lbTask.Result != null ? ToAirlineRows(lbTask.Result) : [];

            MyAirlineGrid.ItemsSource = myRows;
            LbAirlineGrid.ItemsSource = lbRows;
            StatusLabel.Text = (myTask.Result != null && lbTask.Result != null)
                ? $"My airlines: {myTask.Result.Count}  ·  Global airlines tracked: {lbTask.Result.Count}"
                : "Failed to load — server may be unreachable.";

            // Not awaited, so the controls re-enable without waiting for image downloads; logos
            // appear through PropertyChanged as they arrive.
            _ = LoadAirlineLogosAsync(myRows);
            _ = LoadAirlineLogosAsync(lbRows);
        }
        else if (group == "typeairline")
        {
            var myTask = _client.GetMyTypeByAirlineStatsAsync(_licenseKey, period);
            var lbTask = _client.GetLeaderboardByTypeAirlineAsync(period);
            await Task.WhenAll(myTask, lbTask);

            var myRows = myTask.Result != null ? ToTypeByAirlineRows(myTask.Result) : [];
            var lbRows = lbTask.Result != null ? ToTypeByAirlineRows(lbTask.Result) : [];

            MyTypeByAirlineGrid.ItemsSource = myRows;
            LbTypeByAirlineGrid.ItemsSource = lbRows;
            StatusLabel.Text = (myTask.Result != null && lbTask.Result != null)
                ? $"My combinations: {myTask.Result.Count}  ·  Global combinations tracked: {lbTask.Result.Count}"
                : "Failed to load — server may be unreachable.";

            _ = LoadTypeByAirlineLogosAsync(myRows);
            _ = LoadTypeByAirlineLogosAsync(lbRows);
        }
        else
        {
            var myTask = _client.GetMyStatsAsync(_licenseKey, period);
            // The type grouping uses the general leaderboard call with "type", not a dedicated
            // method.
            var lbTask = _client.GetLeaderboardAsync(period, "type");
            await Task.WhenAll(myTask, lbTask);

            var myRows = myTask.Result != null ? ToTypeRows(myTask.Result) : [];
            var lbRows = lbTask.Result != null ? ToTypeRows(lbTask.Result) : [];

            MyTypeGrid.ItemsSource  = myRows;
            LbTypeGrid.ItemsSource  = lbRows;
            StatusLabel.Text = (myTask.Result != null && lbTask.Result != null)
                ? $"My types: {myTask.Result.Count}  ·  Global types tracked: {lbTask.Result.Count}"
                : "Failed to load — server may be unreachable.";

            // Load logos in background after grid is populated
            _ = LoadManufacturerLogosAsync(myRows);
            _ = LoadManufacturerLogosAsync(lbRows);
        }

        RefreshButton.IsEnabled = true;
        PeriodBox.IsEnabled = true;
        GroupByBox.IsEnabled = true;
    }

    /// <summary>
    /// Rank is the index plus one, so the third entry becomes rank 3.
    /// </summary>
    private static List<AircraftStatRow> ToTypeRows(List<AircraftTypeEntry> entries)
    {
        var rows = new List<AircraftStatRow>(entries.Count);
        for (int i = 0; i < entries.Count; i++)
            rows.Add(new AircraftStatRow { Rank = i + 1, AircraftType = entries[i].AircraftType, Count = entries[i].Count });
        return rows;
    }

    private static List<AirportStatRow> ToAirportRows(List<AirportStatsEntry> entries)
    {
        var rows = new List<AirportStatRow>(entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            // The airport code is used as an ICAO code for the country lookup.
            string icao = entries[i].Airport;
            rows.Add(new AirportStatRow
            {
                Rank        = i + 1,
                Airport     = icao,
                CountryCode = AirportCountryFlags.CountryCodeFromIcao(icao),
                Arrivals    = entries[i].Arrivals,
                Departures  = entries[i].Departures,
                Total       = entries[i].Total,
            });
        }
        return rows;
    }

    private static List<AirlineStatRow> ToAirlineRows(List<AirlineStatsEntry> entries)
    {
        var rows = new List<AirlineStatRow>(entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            string code = entries[i].Airline;
            rows.Add(new AirlineStatRow
            {
                Rank        = i + 1,
                Airline     = code,
                AirlineName = AirlineDatabase.Get(code)?.Name ?? "",
                Count       = entries[i].Count,
            });
        }
        return rows;
    }

    private static List<TypeByAirlineStatRow> ToTypeByAirlineRows(List<TypeByAirlineEntry> entries)
    {
        var rows = new List<TypeByAirlineStatRow>(entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            string code = entries[i].Airline;
            rows.Add(new TypeByAirlineStatRow
            {
                Rank         = i + 1,
                Airline      = code,
                AirlineName  = AirlineDatabase.Get(code)?.Name ?? "",
                AircraftType = entries[i].AircraftType,
                Count        = entries[i].Count,
            });
        }
        return rows;
    }

    /// <summary>
    /// Fetches one logo per row in turn, so an airline appearing in several rows is requested each
    /// time. A null result leaves Logo unset. The fetches are awaited from the UI thread, so the
    /// Logo assignments resume there.
    /// </summary>
    private static async Task LoadAirlineLogosAsync(List<AirlineStatRow> rows)
    {
        foreach (var row in rows)
        {
            var logo = await AirlineLogoService.FetchAsync(row.Airline);
            if (logo != null) row.Logo = logo;
        }
    }

    /// <summary>
    /// Returns the manufacturer logo filename for a given aircraft type code, or null if unrecognised.
    /// </summary>
    private static string? ManufacturerLogoFile(string type)
    {
        // Codes shorter than two characters give no logo. Matching is case-insensitive: the first
        // letter decides B, A and E, and two-letter prefixes decide the rest. For example, "a320"
        // gives Airbus.png, "CRJ9" gives Bombardier.png, "DH8D" gives Dehavilland.png and "C172"
        // gives null.
        if (type.Length < 2) return null;
        string t = type.ToUpperInvariant();
        return t[0] switch
        {
            'B' => "Boeing.png",
            'A' => "Airbus.png",
            'E' => "Embraer.png",
            _ when t.StartsWith("CR") || t.StartsWith("CS") || t.StartsWith("BD") => "Bombardier.png",
            _ when t.StartsWith("DH") || t.StartsWith("DC") => "Dehavilland.png",
            _ => null,
        };
    }

    /// <summary>
    /// Removes duplicate file names before fetching, so twelve rows of Boeing and Airbus types
    /// cause only two downloads. The type row has a single image slot, so the manufacturer image
    /// goes into Logo.
    /// </summary>
    private static async Task LoadManufacturerLogosAsync(List<AircraftStatRow> rows)
    {
        // Fetch each needed manufacturer logo once, then assign to matching rows
        var needed = rows
            .Select(r => ManufacturerLogoFile(r.AircraftType))
            .Where(f => f != null)
            .Distinct()
            .ToList();

        // A fetch that returns null is still stored, and the null check below skips it.
        var logos = new Dictionary<string, BitmapImage?>();
        foreach (var file in needed)
            logos[file!] = await AirlineLogoService.FetchManufacturerAsync(file!);

        foreach (var row in rows)
        {
            // The file name is worked out again per row to find that row's entry among the fetched
            // images.
            string? file = ManufacturerLogoFile(row.AircraftType);
            if (file != null && logos.TryGetValue(file, out var logo) && logo != null)
                row.Logo = logo;
        }
    }

    /// <summary>
    /// Manufacturer images are fetched once per distinct file. Airline logos are fetched per row in
    /// sequence, and each row gets its manufacturer image before its airline fetch is awaited, so
    /// manufacturer logos show first.
    /// </summary>
    private static async Task LoadTypeByAirlineLogosAsync(List<TypeByAirlineStatRow> rows)
    {
        // Fetch unique manufacturer logos once
        var needed = rows
            .Select(r => ManufacturerLogoFile(r.AircraftType))
            .Where(f => f != null)
            .Distinct()
            .ToList();

        var mfrLogos = new Dictionary<string, BitmapImage?>();
        foreach (var file in needed)
            mfrLogos[file!] = await AirlineLogoService.FetchManufacturerAsync(file!);

        // Fetch airline logos
        foreach (var row in rows)
        {
            string? mfrFile = ManufacturerLogoFile(row.AircraftType);
            if (mfrFile != null && mfrLogos.TryGetValue(mfrFile, out var mfrLogo) && mfrLogo != null)
                row.ManufacturerLogo = mfrLogo;

            // A null airline logo leaves Logo unset while the manufacturer logo stays in place.
            var airLogo = await AirlineLogoService.FetchAsync(row.Airline);
            if (airLogo != null) row.Logo = airLogo;
        }
    }
}
