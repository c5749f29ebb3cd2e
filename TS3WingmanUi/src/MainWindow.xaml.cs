/*
 * Main window of the WPF client. It restores the last airport, direction and hour window from
 * App.Config, checks the license key with the server, and then rebuilds the airport list, density
 * cap, date list and profile panel from the reply. The Download button takes one of two paths: it
 * generates a fantasy package locally from a seed schedule, or it asks Ts3WingmanService to
 * download a real-world one for an airport-local window converted to UTC. Both paths write a
 * package folder under the game's Airports tree and record it in _lastOutDir. Side pages are built
 * lazily, cached in fields and swapped into ViewHost, while the live board is built once and kept
 * in its own host. App.Config is shared state that many handlers change and save at once.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created fresh for each real-world download and cancelled by Cancel_Click; it stays null
    /// until the first download starts.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Folder of the most recently written or restored package, used by ViewSchedule_Click; it is
    /// set only after a folder with a schedule exists.
    /// </summary>
    private string? _lastOutDir;
    /// <summary>
    /// Built once by EnsureFidsView and hosted in FidsHost rather than ViewHost, so it keeps
    /// running while other pages are shown and is shut down when the window closes.
    /// </summary>
    private FidsWindow? _fidsView;
    /// <summary>
    /// Each side page is created on first use and then reused, so its state survives switching
    /// between pages.
    /// </summary>
    private ScheduleViewerWindow? _scheduleView;
    private AircraftStatsWindow? _statsView;
    private LiveryWindow? _liveryView;
    private InstrumentsEditorWindow? _instrumentsView;
    private ProfileWindow? _profileView;
    /// <summary>
    /// Running totals of arrivals and departures across downloads in this run only; they are not
    /// persisted.
    /// </summary>
    private int _sessionArrivals, _sessionDepartures;
    /// <summary>
    /// Copied from the license reply on each refresh.
    /// </summary>
    private int _totalDownloads;

    /// <summary>
    /// Longest local time block a real-world download may span. For example, 06:00 to 19:59 is 14
    /// hours, which is refused for any tier other than elite or admin, while 06:00 to 17:59 (12
    /// hours) is allowed. The tier is compared in lower case, and a null tier falls to the 12-hour
    /// cap.
    /// </summary>
    private int MaxBlockHoursForTier => App.UserTier?.ToLowerInvariant() switch
    {
        "elite" => int.MaxValue,
        "admin" => int.MaxValue,
        _       => 12,
    };

    public MainWindow()
    {
        // Must run first so the named XAML controls used below exist.
        InitializeComponent();
        App.RestoreWindowPosition(this, "MainWindow");

        // The title bar theme is applied only once the window has loaded, since SetTitleBarTheme
        // operates on the shown window.
        Loaded += (_, _) =>
        {
            // Sync titlebar dark-mode to current app theme
            App.SetTitleBarTheme(this);
            UpdateThemeButtonIcon();
            // Show version in header
            AppVersionLabel.Text = $"v{Version}";
        };

        Closing += (_, _) =>
        {
            // Saves the position before the live board is shut down, so a failure in the board's
            // shutdown still leaves the position stored.
            App.SaveWindowPosition(this, "MainWindow");
            _fidsView?.Shutdown();
        };

        // Item index equals the hour: index 7 is "07:00" in the start box and "07:59" in the end
        // box. Download_Click and GenerateFantasyAsync read SelectedIndex directly as the hour, so
        // this order must not change.
        for (int h = 0; h < 24; h++)
        {
            StartHourBox.Items.Add($"{h:00}:00");
            EndHourBox.Items.Add($"{h:00}:59");
        }

        // The saved indexes map straight back to hours because of the index-equals-hour layout
        // above.
        StartHourBox.SelectedIndex = App.Config.LastFromHour;
        EndHourBox.SelectedIndex = App.Config.LastToHour;

        for (int h = 0; h < 24; h++)
        {
            FantasyStartHourBox.Items.Add($"{h:00}:00");
            FantasyEndHourBox.Items.Add($"{h:00}:59");
        }
        // The fantasy window defaults to 12:00–13:59 and is not restored from config.
        FantasyStartHourBox.SelectedIndex = 12;
        FantasyEndHourBox.SelectedIndex = 13;
        // Index 9 maps to 100% density through (SelectedIndex + 1) * 10 in GenerateFantasyAsync.
        DensityBox.SelectedIndex = 9;
        // Index 10 maps to 100% authenticity through SelectedIndex * 10.
        AuthenticityBox.SelectedIndex = 10;
        TrimDensityBox(); // apply tier cap (re-applied once the license has been validated)

        // First fill, from installed airports only; RefreshTokenUsageAsync fills the list again
        // once the server's free list has arrived.
        LoadAirports();
        LoadLastSelections();

        // Only the date part is shown.
        if (App.Config.LastGeneratedDate.HasValue)
            LastGeneratedLabel.Text = $"Last generated: {App.Config.LastGeneratedDate.Value:yyyy-MM-dd}";

        RestoreLastOutDir();
        // Created here so the board already exists before LiveBoard_Click or the first download
        // needs it.
        EnsureFidsView(); // pre-create so it's running before any button is pressed
        // Both calls are started without awaiting, so the window opens at once and the status,
        // airport list and update banner change later on the UI thread.
        _ = RefreshTokenUsageAsync();
        _ = CheckForUpdateOnStartupAsync();
    }

    // Version shown in the header and compared against the server's latest release.
    private const string Version = AppVersion.Current;

    // Keeps only the part before the first space (e.g. "1.2.0 beta" -> "1.2.0").
    internal static string VersionCore(string v) => v.Split(' ')[0];

    private async Task RefreshTokenUsageAsync()
    {
        // Without server mode nothing is validated, and the tier, free airports and dates keep
        // their empty defaults.
        if (!App.Config.IsServerMode) return;
        StatusText.Text = "Checking license...";

        // Opened with an empty key; the license key is sent only in the validation request.
        using var client = new ServerApiClient(App.Config.ServerUrl, "");
        var resp = await client.ValidateAsync(App.Config.LicenseKey ?? "");

        // A null reply (server unreachable) and an invalid key are treated alike. The method
        // returns before any list is touched, so the airport and date lists keep their earlier
        // contents.
        if (resp == null || !resp.Valid)
        {
            StatusText.Text = "License: invalid or server unreachable";
            AdminButton.Visibility = Visibility.Collapsed;
            return;
        }

        // The tier is stored in lower case, which is the form MaxBlockHoursForTier and
        // TrimDensityBox compare against.
        App.UserTier = resp.Tier?.ToLowerInvariant();
        // Applies the tier cap now that the real tier is known; the constructor applied it before
        // validation.
        TrimDensityBox();

        // The free list has to be loaded before LoadAirports, which merges it into the dropdown.
        _freeAirports = await client.GetFreeAirportsAsync();
        // Runs before LoadAirports so that AirportDatabase.GetName already resolves the
        // server-provided names when the items are built.
        await EnrichAirportDatabaseAsync(client, _freeAirports);
        // Replacing ItemsSource clears the current selection, which is why the next line selects
        // again.
        LoadAirports(App.UserTier);
        LoadLastSelections(); // re-apply after ItemsSource swap cleared the selection
        // Dates are fetched after the airport list is rebuilt, then applied to whichever airport
        // LoadLastSelections selected. An airport that was restored only as typed text gives a
        // null ICAO here, which leaves the date box empty and disabled.
        _serverAvailableDates = await client.GetAvailableDatesAsync();
        var selectedIcao = (AirportBox.SelectedItem as AirportItem)?.Icao;
        RefreshDateComboBox(selectedIcao);

        // The Admin button is shown only when the server reports the admin tier; any other reply,
        // including a failed one, hides it.
        AdminButton.Visibility = resp.Tier?.ToLowerInvariant() == "admin"
            ? Visibility.Visible : Visibility.Collapsed;

        // Falls back to the configured username, then to a dash.
        ProfileNameLabel.Text      = resp.DisplayName ?? App.Config.Username ?? "—";
        ProfileUsernameLabel.Text  = App.Config.Username is { } u ? $"@{u}" : "";
        TierBadgeLabel.Text        = resp.Tier?.ToUpperInvariant() ?? "FREE";
        // Each known tier, compared in lower case, gets its own badge color; an unknown or missing
        // tier gets the last, default brush.
        TierBadge.Background       = resp.Tier?.ToLowerInvariant() switch
        {
            "registered user" => new System.Windows.Media.SolidColorBrush(
                                       System.Windows.Media.Color.FromRgb(33,  97, 199)),
            "elite"           => new System.Windows.Media.SolidColorBrush(
                                       System.Windows.Media.Color.FromRgb(155, 110,   0)),
            "admin"           => new System.Windows.Media.SolidColorBrush(
                                       System.Windows.Media.Color.FromRgb(176,  42,  42)),
            _                 => new System.Windows.Media.SolidColorBrush(
                                       System.Windows.Media.Color.FromRgb( 74,  74,  82)),
        };
        _totalDownloads = resp.TotalDownloads;
        // Counts are shown with group separators (1234 becomes "1,234" in an English culture);
        // zero or a negative count shows "0".
        StatDownloads.Text        = resp.TotalDownloads  > 0 ? $"{resp.TotalDownloads:N0}" : "0";
        StatFlights.Text          = resp.FidsHandled     > 0 ? $"{resp.FidsHandled:N0}"    : "0";
        StatArrivals.Text         = resp.FidsArrivals    > 0 ? $"{resp.FidsArrivals:N0}"   : "0";
        StatDepartures.Text       = resp.FidsDepartures  > 0 ? $"{resp.FidsDepartures:N0}" : "0";
        StatusText.Text = "Ready.";
    }

    // Filled from the server's free-airport list in RefreshTokenUsageAsync rather than
    // a hardcoded constant, so an airport can be added/removed without a new client build.
    private List<string> _freeAirports = [];

    private async Task CheckForUpdateOnStartupAsync()
    {
        // Runs once at startup, with no license key. Any missing reply or unparsable version
        // leaves the banner hidden without a message.
        using var client = new ServerApiClient(App.Config.ServerUrl, "");
        var update = await client.CheckForUpdateAsync();
        if (update is null) return;

        // Both versions are cut to their first word before parsing, so a suffix such as "beta"
        // does not make TryParse fail.
        if (!System.Version.TryParse(VersionCore(update.Version), out var serverVersion)) return;
        if (!System.Version.TryParse(VersionCore(Version), out var currentVersion)) return;
        // Only a strictly newer server version shows the banner: server "1.3.0" against running
        // "1.2.1" shows it, and equal versions do not.
        if (serverVersion <= currentVersion) return;

        // Kept for UpdateInstall_Click; it is set only when the banner becomes visible.
        _pendingUpdate = update;
        UpdateBannerText.Text = $"↑  Version {update.Version} is available  —  you're running {Version}";
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private UpdateInfo? _pendingUpdate;

    private void UpdateInstall_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing if no newer version was found.
        if (_pendingUpdate is null) return;
        // The setup wizard is opened with its fourth argument false and a fixed airplane-set name
        // rather than the configured pack, and is told which update to install before it is shown
        // modally.
        var wizard = new FirstRunWindow(App.Config.Username, App.Config.GamePath,
            App.Config.ServerUrl, false, "NyergesDesign")
            { Owner = this };
        wizard.TriggerUpdate(_pendingUpdate);
        wizard.ShowDialog();
    }

    // Package folder name: airport, local date and local start/end time, plus the
    // direction unless it is combined.
    private static string BuildPackageId(string airport, DateTimeOffset fromUtc, DateTimeOffset toUtc, string timeZoneId, string direction)
    {
        // Converts both UTC ends into the airport's zone, so the folder name shows airport-local
        // times. The exclusive end is moved back one second so that a 14:00–16:00 window is named
        // 1400_1559 and not 1400_1600. Direction "inbound" adds "_inbound", while "combined" or
        // blank adds nothing, giving names shaped like ICAO_yyyy_MM_dd_1400_1559_inbound.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        var df = TimeZoneInfo.ConvertTime(fromUtc, tz);
        var dt = TimeZoneInfo.ConvertTime(toUtc.AddSeconds(-1), tz);
        // The direction is trimmed and lower-cased before matching, so " Combined " also drops the
        // suffix.
        string dirPart = direction.Trim().ToLowerInvariant() switch { "combined" or "" => "", var d => "_" + d };
        return $"{airport}_{df:yyyy_MM_dd}_{df:HHmm}_{dt:HHmm}{dirPart}";
    }

    /// <summary>Staging folder (app-managed temp) and final TM3 schedule folder, both keyed to the same package id.</summary>
    private (string? downloadDir, string? outDir) GetFolders(string airport, DateTimeOffset fromUtc, DateTimeOffset toUtc, string timeZoneId, string direction)
    {
        // Returns (null, null) when either the game path or the airport is blank; Download_Click
        // turns that into an error. Both folders share one package id, so the cache folder and the
        // game folder for a request line up one to one.
        string? gamePath = App.Config.GamePath;
        if (string.IsNullOrWhiteSpace(gamePath) || string.IsNullOrWhiteSpace(airport)) return (null, null);

        string packageId = BuildPackageId(airport, fromUtc, toUtc, timeZoneId, direction);
        return (
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TS3Wingman", "cache", packageId),
            Path.Combine(gamePath, "Airports", airport, "databases", packageId));
    }

    // Fetches name/coordinates/IATA from the server for the installed (and any extra) airports
    // and registers them as overrides, so airports render proper names instead of just the code.
    private static async Task EnrichAirportDatabaseAsync(ServerApiClient client, IEnumerable<string>? extraIcaos = null)
    {
        // With no game path there is nothing installed, and only the extra ICAOs are fetched.
        string gamePath = App.Config.GamePath ?? "";
        var installed = string.IsNullOrWhiteSpace(gamePath)
            ? []
            : AirportScanner.FindInstalledIcaos(gamePath);
        // Maps each canonical ICAO to the first raw folder name seen for it. TryAdd keeps that
        // first one, so two installed folders that canonicalise alike store their override under
        // only one raw name.
        var canonicalToRaw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in installed)
        {
            var canon = TS3Wingman.Core.AirportScanner.CanonicalIcao(raw);
            canonicalToRaw.TryAdd(canon, raw);
        }

        // Extra ICAOs are trimmed and upper-cased before being added; the set is case-insensitive,
        // so duplicates of installed airports are not requested twice.
        var toFetch = new HashSet<string>(canonicalToRaw.Keys, StringComparer.OrdinalIgnoreCase);
        if (extraIcaos != null)
            foreach (var x in extraIcaos) toFetch.Add(x.Trim().ToUpperInvariant());
        // Makes no server call when there is nothing to look up.
        if (toFetch.Count == 0) return;

        var resolved = await client.GetAirportsAsync(toFetch);
        foreach (var (canonicalIcao, a) in resolved)
        {
            // The reply is keyed by canonical ICAO. The override goes under the installed folder's
            // raw name when there is one, otherwise under the canonical code.
            string used = canonicalToRaw.TryGetValue(canonicalIcao, out var raw) ? raw : canonicalIcao;
            AirportDatabase.AddOverride(used, new AirportDatabase.AirportInfo(a.Name, a.Lat, a.Lon, a.Iata, "0", a.Country));
            // Always also populate the canonical ICAO, so anything else in the app (e.g. FIDS) that looks up the
            // canonical form finds this too, rather than having to care which form it originally cached from.
            if (!used.Equals(canonicalIcao, StringComparison.OrdinalIgnoreCase))
                AirportDatabase.AddOverride(canonicalIcao, new AirportDatabase.AirportInfo(a.Name, a.Lat, a.Lon, a.Iata, "0", a.Country));
        }
    }

    private void LoadAirports(string? tier = null)
    {
        // A blank game path is passed on as an empty string, and the dropdown then holds only the
        // server's free airports.
        string gamePath = App.Config.GamePath ?? "";
        var installed = new HashSet<string>(
            TS3Wingman.Core.AirportScanner.FindInstalledIcaos(gamePath),
            StringComparer.OrdinalIgnoreCase);

        // Free airports are trimmed and upper-cased. Because the set ignores case, an airport that
        // is both installed and free appears once and keeps its installed spelling.
        var candidates = new HashSet<string>(installed, StringComparer.OrdinalIgnoreCase);
        foreach (var icao in _freeAirports) candidates.Add(icao.Trim().ToUpperInvariant());

        // Each item carries a country code and flag derived from the ICAO, plus a display name
        // from AirportDatabase, which shows server names only after EnrichAirportDatabaseAsync has
        // run.
        var items = candidates
            .Select(icao =>
            {
                string cc   = AirportCountryFlags.CountryCodeFromIcao(icao);
                string flag = AirportCountryFlags.FlagFromCountryCode(cc);
                string name = AirportDatabase.GetName(icao);
                return new AirportItem(icao, name, cc, flag, installed.Contains(icao));
            })
            .OrderByDescending(a => a.IsInstalled)
            .ThenBy(a => a.Icao, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Setting ItemsSource clears any selection and raises AirportBox_SelectionChanged, so
        // callers restore the selection afterwards.
        AirportBox.ItemsSource = items;
    }

    private void LoadLastSelections()
    {
        // Airport — AirportBox is an editable ComboBox, so an airport that isn't in the
        // dropdown's ItemsSource is restored as typed text instead.
        var airportItems = AirportBox.ItemsSource as IEnumerable<AirportItem>;
        // A missing saved airport falls back to a fixed default code, upper-cased so the
        // case-insensitive match below succeeds.
        string lastAirport = (App.Config.LastAirport ?? "CYYZ").ToUpperInvariant();
        var match = airportItems?.FirstOrDefault(a => a.Icao.Equals(lastAirport, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
            AirportBox.SelectedItem = match;
        else
            AirportBox.Text = lastAirport;

        // Direction
        if (!string.IsNullOrWhiteSpace(App.Config.LastDirection))
        {
            // The saved direction is matched against each ComboBoxItem's content text, ignoring
            // case, and the first match is selected. Download_Click saves the direction
            // lower-cased, so this case-insensitive match is what restores it.
            foreach (var obj in DirectionBox.Items)
            {
                if (obj is ComboBoxItem item
                    && string.Equals(item.Content?.ToString(), App.Config.LastDirection,
                    StringComparison.OrdinalIgnoreCase))
                {
                    DirectionBox.SelectedItem = item;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Re-selects the newest schedule package of the last airport so that
    /// View Schedule and Live Board are available right after a restart.
    /// </summary>
    private void RestoreLastOutDir()
    {
        // Returns without touching anything if the game path, the last airport or its databases
        // folder is missing.
        string? gamePath = App.Config.GamePath;
        string? airport  = App.Config.LastAirport;

        if (string.IsNullOrWhiteSpace(gamePath) || string.IsNullOrWhiteSpace(airport))
            return;

        string folderPath = Path.Combine(gamePath, "Airports", airport, "databases");
        if (!Directory.Exists(folderPath))
            return;

        // Only folders named after the airport, followed by an underscore and holding a
        // schedule.csv, qualify. Dated names put a fixed-width date and time right after the
        // airport, so a descending sort puts later dates first among them.
        string? match = Directory
            .EnumerateDirectories(folderPath)
            .Where(d => Path.GetFileName(d).StartsWith(airport + "_", StringComparison.OrdinalIgnoreCase)
                && File.Exists(Path.Combine(d, "schedule.csv")))
            .OrderByDescending(d => d)
            .FirstOrDefault();

        if (match is null)
            return;

        // Both buttons are enabled only once a real folder has been found; otherwise they keep
        // their XAML state.
        _lastOutDir = match;
        ViewScheduleButton.IsEnabled = true;
        LiveBoardButton.IsEnabled = true;
    }

    // ── Nav handlers ──────────────────────────────────────────────────────────

    private void AircraftStats_Click(object sender, RoutedEventArgs e)
    {
        // The client and window are created on the first click with the key as it was at that
        // moment, and the same instance is reused on later clicks.
        _statsView ??= new AircraftStatsWindow(
            new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? ""),
            App.Config.LicenseKey ?? "");
        ShowView(_statsView, AircraftStatsButton);
    }

    private void Liveries_Click(object sender, RoutedEventArgs e)
    {
        // Gets its own client, license key and game path, all captured when the page is first
        // opened.
        _liveryView ??= new LiveryWindow(
            new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? ""),
            App.Config.LicenseKey ?? "",
            App.Config.GamePath);
        ShowView(_liveryView, LiveriesButton);
    }

    private void Instruments_Click(object sender, RoutedEventArgs e)
    {
        _instrumentsView ??= new InstrumentsEditorWindow();
        ShowView(_instrumentsView, InstrumentsButton);
    }

    // ── Schedule handlers ─────────────────────────────────────────────────────

    private void ScheduleMode_Changed(object sender, RoutedEventArgs e)
    {
        if (RealWorldPanel is null || FantasyPanel is null) return; // fires during XAML init
        // A null IsChecked counts as real-world mode.
        bool fantasy = FantasyMode.IsChecked == true;
        RealWorldPanel.Visibility = fantasy ? Visibility.Collapsed : Visibility.Visible;
        FantasyPanel.Visibility   = fantasy ? Visibility.Visible   : Visibility.Collapsed;
        // Only the caption changes; Download_Click reads FantasyMode itself to decide which path
        // to take.
        DownloadButton.Content    = fantasy ? "Generate" : "⬇  Download";
    }

    private void TrimDensityBox()
    {
        // Keeps 50 density entries for elite and admin and 40 for anyone else; at 10% per entry
        // that caps density at 500% or 400%.
        int maxItems = App.UserTier?.ToLowerInvariant() is "elite" or "admin" ? 50 : 40;
        // Trailing items are removed from the end, so lower densities keep their indexes and the
        // index-to-percent mapping is unchanged.
        while (DensityBox.Items.Count > maxItems)
            DensityBox.Items.RemoveAt(DensityBox.Items.Count - 1);
        // A selection past the new end is pulled back to the last item still present.
        if (DensityBox.SelectedIndex >= DensityBox.Items.Count)
            DensityBox.SelectedIndex = DensityBox.Items.Count - 1;
    }

    private async Task GenerateFantasyAsync()
    {
        // Only an airport picked from the list is accepted here; typed text that matches no item
        // gives a null ICAO and stops with a message.
        string? icao = (AirportBox.SelectedItem as AirportItem)?.Icao;
        if (string.IsNullOrWhiteSpace(icao)) { StatusText.Text = "Select an airport."; return; }
        int fromHour = FantasyStartHourBox.SelectedIndex;
        int toHour   = FantasyEndHourBox.SelectedIndex;
        // An equal start and end is allowed and means a single hour. Unlike the real-world path,
        // an end before the start is refused rather than corrected.
        if (toHour < fromHour) { StatusText.Text = "End hour must be after start hour."; return; }
        if (string.IsNullOrWhiteSpace(App.Config.GamePath)) { StatusText.Text = "Game path not set — open Settings."; return; }

        // For example, density index 4 gives 50%, and authenticity index 7 gives 70%.
        int density         = (DensityBox.SelectedIndex + 1) * 10;
        int authenticity    = AuthenticityBox.SelectedIndex * 10;     // 0–100%
        bool randomLiveries = SpecialLiveriesCheck.IsChecked == true;
        bool fillGates      = FillGatesCheck.IsChecked == true;

        // ── 1. Pick base schedule ─────────────────────────────────────────
        // An installed (non-fantasy) package for this airport supplies the seed when present;
        // otherwise the server's default schedule is downloaded into the preview folder.
        string localFolder = Path.Combine(App.Config.GamePath!, "Airports", icao, "databases");
        // Takes the newest installed non-fantasy package of this airport that has at least one
        // data row, as the seed for generation.
        string? installedCsv = Directory.Exists(localFolder)
            ? Directory.EnumerateDirectories(localFolder)
                .Where(d => {
                    string name = Path.GetFileName(d);
                    // Fantasy packages share the airport folder too — never seed one
                    // fantasy package from another.
                    return name.StartsWith(icao + "_", StringComparison.OrdinalIgnoreCase)
                        && !name.Contains("_fantasy_", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(Path.Combine(d, "schedule.csv"))
                        && HasScheduleRows(Path.Combine(d, "schedule.csv"));
                })
                .OrderByDescending(d => d) // newest package first
                .Select(d => Path.Combine(d, "schedule.csv"))
                .FirstOrDefault()
            : null;

        // The preview folder is shared with the live board, which reads the same per-airport path.
        string previewDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TS3Wingman", "preview", icao);
        Directory.CreateDirectory(previewDir);
        string localSchedulePath = Path.Combine(previewDir, "schedule.csv");
        // A default schedule is needed when the preview file is missing or has only a header.
        bool needsDefault = !File.Exists(localSchedulePath) || !HasScheduleRows(localSchedulePath);

        // The server default is downloaded only when there is no installed seed, no usable preview
        // file, and authenticity above 0. At 0% no source data is needed, so generation can go
        // ahead fully random.
        if (installedCsv is null && needsDefault && authenticity != 0)
        {
            if (!App.Config.IsServerMode) { StatusText.Text = "Server mode required to download default schedules."; return; }

            StatusText.Text = $"Downloading default schedule for {icao}…";
            using var api = new ServerApiClient(App.Config.ServerUrl, "");
            bool ok = await api.EnsureDefaultScheduleAsync(icao, previewDir, App.Config.AircraftPack);
            // The file is checked again after the call, since a successful call can still leave a
            // file without data rows.
            if (!ok || !HasScheduleRows(localSchedulePath))
            {
                StatusText.Text = $"No default schedule available for {icao}. Run 'Generate Defaults' in Admin first.";
                return;
            }
        }

        // Checked again here because, with authenticity at 0, the download above may have been
        // skipped and the preview file may still be empty.
        bool hasSourceData  = installedCsv is not null || (File.Exists(localSchedulePath) && HasScheduleRows(localSchedulePath));
        string schedulePath = installedCsv ?? localSchedulePath;
        string sourceLabel  = installedCsv is not null ? "installed package"
                            : hasSourceData            ? "server default"
                            :                            "fully random (no source data)";

        StatusText.Text = "Scanning local fleet data…";
        // Scanning the game's fleet data runs on a background thread to keep the UI responsive.
        var fleetDict = await Task.Run(() => LocalFleetScanner.Scan(App.Config.GamePath));

        StatusText.Text = $"Generating fantasy schedule from {sourceLabel}…";
        string sourceCsv = "";
        // With no source data, the generator receives an empty string.
        if (hasSourceData)
        {
            try { sourceCsv = await File.ReadAllTextAsync(schedulePath); }
            catch (Exception ex) { StatusText.Text = $"Read error: {ex.Message}"; return; }
        }

        // ── Airplane set and terminal data ──
        // The airplane set is NyergesDesign unless the airport's JSON names another path_airplanes.
        int minGateCount = 0;
        int cargoStandCount = 0;
        int gaSpotCount  = 0;
        string compatDir = "NyergesDesign";
        string airportDir = Path.Combine(App.Config.GamePath, "Airports", icao);
        // The first top-level JSON file found is the only one read. Read or parse failures keep
        // the NyergesDesign default.
        // A free airport that is not installed has no folder yet; the package write creates it.
        string? jsonPath = Directory.Exists(airportDir)
            ? Directory.GetFiles(airportDir, "*.json", SearchOption.TopDirectoryOnly).FirstOrDefault()
            : null;
        // Takes the value of the first "path_airplanes" string property found with a regular
        // expression; any read error is ignored.
        if (jsonPath is not null)
        {
            try
            {
                string json  = await File.ReadAllTextAsync(jsonPath);
                var pathMatch = System.Text.RegularExpressions.Regex.Match(json,
                    "\"path_airplanes\"\\s*:\\s*\"([^\"]+)\"");
                if (pathMatch.Success) compatDir = pathMatch.Groups[1].Value;
            }
            catch { }
        }
        string ndAirplanesPath = Path.Combine(App.Config.GamePath, "Airplanes", compatDir);

        // Terminal data for gate assignment (installed collection first, then default).
        string databasesDir = Path.Combine(airportDir, "databases");
        // The terminals.csv of the airplane-set subfolder is preferred over the one in "default";
        // with neither, gate, cargo-stand and GA counts all stay at 0.
        string? terminalsSourcePath =
            File.Exists(Path.Combine(databasesDir, "NyergesDesign", "terminals.csv"))
                ? Path.Combine(databasesDir, "NyergesDesign", "terminals.csv")
            : File.Exists(Path.Combine(databasesDir, "default", "terminals.csv"))
                ? Path.Combine(databasesDir, "default", "terminals.csv")
            : null;

        if (terminalsSourcePath is not null)
        {
            var assigner = TerminalGateAssigner.Load(terminalsSourcePath);
            // Gate filling is optional: unless the checkbox is ticked the minimum gate count stays
            // 0, while cargo and GA counts are always taken from the file.
            if (fillGates) minGateCount = assigner.CommercialGateCount;
            cargoStandCount = assigner.CargoStandCount;
            gaSpotCount     = assigner.GaGateCount;
        }

        // ── Generate on background thread ──
        string? csv;
        // Any exception from the generator is reported in the status bar and nothing is written.
        try
        {
            // At full authenticity only operators with explicit gates in terminals.csv are used.
            // null = no filter.
            HashSet<string>? allowedOperators = null;
            // The operator filter is used only at exactly 100% authenticity and only when a
            // terminals file exists.
            if (authenticity == 100 && terminalsSourcePath is not null)
                allowedOperators = TerminalGateAssigner.GetExplicitOperators(terminalsSourcePath);

            csv = await Task.Run(() => FantasyScheduleGenerator.GenerateCsv(
                sourceCsv, icao, fromHour, toHour, density, authenticity, randomLiveries,
                minGateCount, ndAirplanesPath, fleetDict, allowedOperators,
                cargoStandCount));
        }
        catch (Exception ex) { StatusText.Text = $"Generation error: {ex.Message}"; return; }

        // A null result means the source had no flights in the chosen hours, and no folder is
        // written.
        if (csv is null)
        {
            StatusText.Text = $"No flights in the default schedule for {icao} {fromHour:00}:00–{toHour:00}:59.";
            return;
        }

        // ── Write package folder ──
        string fantasyPkg = $"{icao}_fantasy_{fromHour:00}00_{toHour:00}59";
        // The fantasy folder name depends only on airport and hours, e.g. hours 12 to 13 give
        // ICAO_fantasy_1200_1359. Generating the same window again writes into the same folder and
        // overwrites its files.
        string outDir = Path.Combine(App.Config.GamePath, "Airports", icao, "databases", fantasyPkg);

        try
        {
            // Creates the airport folder too when a free airport is not installed yet.
            Directory.CreateDirectory(outDir);
            await File.WriteAllTextAsync(Path.Combine(outDir, "schedule.csv"), csv);

            // ga.csv — GA traffic lives in its own file alongside schedule.csv; without GA spots
            // only the header is written.
            string gaCsv = gaSpotCount > 0
                ? await Task.Run(() => FantasyScheduleGenerator.GenerateGaCsv(gaSpotCount, fromHour, toHour, sourceCsv, icao))
                : "callsign,callsign say,airplane type,from (ICAO),to (ICAO),arrive time,departure time,approach altitude override (feet),school (stop and go),School ( touch and go),School (low approach),color,special\n";
            // Without GA spots the file holds only the column header; the header row ends with a
            // newline.
            await File.WriteAllTextAsync(Path.Combine(outDir, "ga.csv"), gaCsv);

            // COMPATIBLE carries the airplane-set folder name found above, so the package points
            // at the same set the generator used.
            await File.WriteAllTextAsync(Path.Combine(outDir, "package.txt"),
                $"NAME: {icao} Fantasy {fromHour:00}:00-{toHour:00}:59\n" +
                $"DESCRIPTION: Auto generated fantasy schedule for {icao} airport\n" +
                $"<b><color=#1111ff>Developer: TS3Wingman</color></b>\n" +
                $"COMPATIBLE: {compatDir}\n");
            // The airline and airport lists are derived from the generated schedule itself.
            var (airlinesCsv, airportsCsv) = FantasyScheduleGenerator.BuildSupportCsvs(csv);
            await File.WriteAllTextAsync(Path.Combine(outDir, "airlines.csv"), airlinesCsv);
            await File.WriteAllTextAsync(Path.Combine(outDir, "airports.csv"), airportsCsv);

            // Carry over the source package's frequency file when available.
            foreach (var (installedPath, defaultPath) in new[]
            {
                (Path.Combine(databasesDir, "NyergesDesign", "freq.csv"), Path.Combine(databasesDir, "default", "freq.csv")),
            })
            {
                // The airplane-set subfolder is preferred over "default"; with neither present, no
                // frequency file is copied.
                string? source = File.Exists(installedPath) ? installedPath
                               : File.Exists(defaultPath) ? defaultPath
                               : null;
                if (source is not null)
                    File.Copy(source, Path.Combine(outDir, "freq.csv"), overwrite: true);
            }

            if (terminalsSourcePath is not null)
            {
                if (authenticity == 100)
                {
                    // Real-world filtering preserved — copy the full file as-is.
                    File.Copy(terminalsSourcePath, Path.Combine(outDir, "terminals.csv"), overwrite: true);
                }
                else
                {
                    // Below 100% authenticity fantasy traffic may use airplane types the source
                    // terminals.csv doesn't cover, so catch-all rows are added for every passenger
                    // and cargo type the package actually uses.
                    var rows = csv.Split('\n').Skip(1)
                        .Select(l => l.TrimEnd('\r').Split(','))
                        .Where(cols => cols.Length >= 4 && !string.IsNullOrWhiteSpace(cols[0]))
                        .ToList();
                    // Rows are taken after the header and must have at least four columns and a
                    // non-blank first column. Column 0 is treated as the aircraft type and column
                    // 3 is passed with it to the cargo test, which splits the types into passenger
                    // and cargo lists.
                    var distinctIcaos = rows
                        .Where(cols => !AircraftTypeMapper.IsCargoEntry(cols[3].Trim(), cols[0].Trim()))
                        .Select(cols => cols[0].Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    var distinctCargoIcaos = rows
                        .Where(cols => AircraftTypeMapper.IsCargoEntry(cols[3].Trim(), cols[0].Trim()))
                        .Select(cols => cols[0].Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // An empty result writes no terminals.csv, so the package then has none.
                    string terminalsCsv = TerminalGateAssigner.MakeCatchAllTerminals(terminalsSourcePath, distinctIcaos, distinctCargoIcaos);
                    if (!string.IsNullOrEmpty(terminalsCsv))
                        await File.WriteAllTextAsync(Path.Combine(outDir, "terminals.csv"), terminalsCsv);
                }
            }
        }
        catch (Exception ex) { StatusText.Text = $"Write error: {ex.Message}"; return; }

        // ── Per-hour inbound (column 6) and outbound (column 7) counts ──
        var dataRows  = csv.Split('\n').Skip(1).Where(l => !string.IsNullOrWhiteSpace(l))
                           .Select(l => l.Split(',')).Where(c => c.Length > 7).ToList();
        // The summary counts only rows with more than seven columns. A flight counts as inbound
        // when column 6 is filled and as outbound when column 7 is filled, so one row can count
        // toward both.
        int totalFlights     = dataRows.Count;
        int inboundTotal     = dataRows.Count(c => !string.IsNullOrWhiteSpace(c[6]));
        int outboundTotal    = dataRows.Count(c => !string.IsNullOrWhiteSpace(c[7]));
        // Hours are inclusive, so 12 to 13 is a two-hour window.
        int windowHours      = toHour - fromHour + 1;
        // Math.Round rounds halves to even by default: 5 inbound over 2 hours is 2.5 and shows 2
        // per hour, while 7 over 2 is 3.5 and shows 4.
        int inboundPerHour   = (int)Math.Round(inboundTotal  / (double)windowHours);
        int outboundPerHour  = (int)Math.Round(outboundTotal / (double)windowHours);

        // The buttons are enabled only after every file has been written; any write error has
        // already returned.
        _lastOutDir = outDir;
        ViewScheduleButton.IsEnabled = true;
        LiveBoardButton.IsEnabled = true;
        StatusText.Text =
            $"Done — {totalFlights} flights at {density}% density · {icao} {fromHour:00}:00–{toHour:00}:59  |  " +
            $"Inbound: {inboundTotal} total ({inboundPerHour}/hr)  ·  Outbound: {outboundTotal} total ({outboundPerHour}/hr)";
    }

    private static bool HasScheduleRows(string path)
    {
        try
        {
            // Reads the header, then treats a non-blank second line as proof of data. A missing
            // file or any read error counts as having no rows.
            using var r = new StreamReader(path);
            r.ReadLine(); // header
            return !string.IsNullOrWhiteSpace(r.ReadLine());
        }
        catch { return false; }
    }

    private void Profile_Click(object sender, RoutedEventArgs e)
    {
        _profileView ??= new ProfileWindow();
        ShowView(_profileView, HeaderProfileButton);
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Credentials are cleared and saved before the restart, so the new process starts without
        // them. It relaunches the current executable and then shuts this instance down.
        App.Config.LicenseKey = null;
        App.Config.Username = null;
        App.ConfigService.Save(App.Config);
        Process.Start(Environment.ProcessPath!);
        Application.Current.Shutdown();
    }

    private void Admin_Click(object sender, RoutedEventArgs e)
    {
        new AdminWindow { Owner = this }.ShowDialog();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Opens the setup dialog with its fourth argument true and the configured airplane set.
        var dlg = new FirstRunWindow(App.Config.Username, App.Config.GamePath,
            App.Config.ServerUrl, true, App.Config.AircraftPack);
        // Nothing changes unless the dialog returns true.
        if (dlg.ShowDialog() == true)
        {
            // The key and username are replaced only when the dialog returns new values, while
            // game path and airplane set are always taken from the dialog.
            if (dlg.NewLicenseKey != null) App.Config.LicenseKey = dlg.NewLicenseKey;
            if (dlg.NewUsername != null) App.Config.Username = dlg.NewUsername;
            App.Config.GamePath = dlg.GamePath;
            App.Config.AircraftPack = dlg.AircraftPack;
            App.ConfigService.Save(App.Config);
            // The refresh runs without being awaited, so the two calls below first rebuild the
            // list from the new game path alone, and the refresh rebuilds it again once the server
            // replies.
            _ = RefreshTokenUsageAsync();
            LoadAirports();
            LoadLastSelections();
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        // The fantasy path only disables the Download button; Cancel is never enabled for it,
        // because generation takes no token.
        if (FantasyMode.IsChecked == true)
        {
            DownloadButton.IsEnabled = false;
            try { await GenerateFantasyAsync(); }
            catch (Exception ex) { StatusText.Text = $"ERROR: {ex.Message}"; }
            finally { DownloadButton.IsEnabled = true; }
            return;
        }

        try
        {
            DownloadButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
            _cts = new CancellationTokenSource();

            var selItem = AirportBox.SelectedItem as AirportItem;
            // Unlike fantasy mode, typed text is accepted as the airport and upper-cased. The
            // canonical form goes to the time zone lookup and the download, while the typed form
            // names folders and is saved as the last airport.
            string airport = (selItem?.Icao ?? AirportBox.Text).Trim().ToUpperInvariant();
            string canonicalAirport = AirportScanner.CanonicalIcao(airport);

            var dirItem = (ComboBoxItem)DirectionBox.SelectedItem;
            // A direction item without content counts as inbound.
            string direction = (dirItem.Content?.ToString() ?? "Inbound").Trim().ToLowerInvariant();

            // With no date in the list, today's local date is used.
            DateTime selectedDate = (DateComboBox.SelectedItem as DateTime? ?? DateTime.Now.Date).Date;
            int fromIndex = StartHourBox.SelectedIndex;
            int toIndex   = EndHourBox.SelectedIndex;
            // An end before the start collapses to the start hour, giving a one-hour window.
            if (toIndex < fromIndex) toIndex = fromIndex; // Only one hour selected

            // Resolve the airport's timezone then work in that zone's wall-clock time —
            // never this machine's local zone.
            string timeZoneId = AirportDatabase.GetTimeZoneId(canonicalAirport);
            // The zone is stored in config before the block-length check below, so it is saved
            // even when the request is then refused.
            App.Config.TimeZoneId = timeZoneId;

            App.Config.LastFromHour   = fromIndex;
            App.Config.LastToHour     = toIndex;
            App.ConfigService.Save(App.Config);

            var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            // The start and end are given the airport's wall-clock meaning and converted to UTC.
            // The end is exclusive, one hour past the last selected hour, so hours 6 to 8 cover
            // 06:00 to 09:00 local, three hours, matching the count the tier check uses; choosing
            // 23 moves the end to midnight of the next day.
            var fromUnspecified = DateTime.SpecifyKind(selectedDate.AddHours(fromIndex), DateTimeKind.Unspecified);
            var toUnspecified   = DateTime.SpecifyKind(selectedDate.AddHours(toIndex + 1), DateTimeKind.Unspecified);
            var fromUtc = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(fromUnspecified, tz), TimeSpan.Zero);
            var toUtc   = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(toUnspecified, tz), TimeSpan.Zero);

            int maxHours = MaxBlockHoursForTier;
            // The tier check and the license check both come after the hours were saved, so a
            // refused request still keeps the chosen window.
            if (maxHours != int.MaxValue && (toIndex - fromIndex + 1) > maxHours)
            {
                StatusText.Text = $"Your plan allows a maximum {maxHours}-hour time block.";
                return;
            }
            if (!App.Config.IsServerMode)
                throw new Exception("License Key not set — open Settings to add it.");

            // Both folders share the package id from BuildPackageId.
            var (downloadDir, outDir) = GetFolders(airport, fromUtc, toUtc, timeZoneId, direction);
            if (downloadDir is null || outDir is null)
                throw new Exception("Tower Simulator 3 path not set — open Settings to configure it.");

            App.Config.LastAirport   = airport;
            App.Config.LastDirection = direction;
            App.ConfigService.Save(App.Config);

            // The canonical ICAO goes to the server, and the row limit is fixed at 1000.
            var options = new Fr24DownloadOptions(
                Airport: canonicalAirport,
                Direction: direction,
                FromUtc: fromUtc,
                ToUtc: toUtc,
                OutDir: outDir,
                TempDir: downloadDir,
                Token: "",
                Limit: 1000,
                TimeZoneId: timeZoneId,
                ServerUrl: App.Config.ServerUrl,
                LicenseKey: App.Config.LicenseKey,
                AircraftPack: App.Config.AircraftPack);

            var svc = new Ts3WingmanService();
            // Progress<T> is created on the UI thread, so its callback runs there and can set
            // StatusText directly. A message string takes priority; otherwise the slice counters
            // are shown.
            var progress = new Progress<Fr24Progress>(p =>
            {
                if (!string.IsNullOrWhiteSpace(p.Message))
                {
                    StatusText.Text = p.Message;
                    return;
                }
                string cacheNote = p.UsedCache ? " (cached)" : "";
                StatusText.Text =
                    $"[{p.CallIndex}] {p.Direction} from {p.SliceFromUtc:HH:mm} UTC{cacheNote}\n" +
                    $"Page rows: {p.PageRows} | Total unique: {p.TotalRows}";
            });

            string tzDisplay = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId).DisplayName;
            StatusText.Text =
                $"Starting...\n" +
                $"Date: {selectedDate:yyyy-MM-dd} — {tzDisplay}\n" +
                $"Local window: {fromIndex:00}:00 ? {toIndex:00}:59 = {fromUtc:HH:mm}Z ? {toUtc.AddSeconds(-1):HH:mm}Z\n" +
                $"Output: {outDir}\n" +
                $"Cache:  {downloadDir}";

            // Crash detection — read Player.log for recorded crash events
            string? logPath = FindPlayerLog();
            // A crash type found in the log is put on the blocklist, and the previous output
            // folder is deleted so that this download writes a new one.
            string? crashType = logPath is not null ? Ts3CrashDetector.DetectAndBlock(logPath) : null;
            if (crashType is not null)
            {
                StatusText.Text = $"? Blocked crash type '{crashType}' — regenerating package...";
                if (Directory.Exists(outDir)) Directory.Delete(outDir, recursive: true); // discard the bad output
            }

            var (normalizedJsonPath, normalizedCsvPath, usedServer, arrivals, departures) =
                await svc.DownloadAsync(options, progress, _cts!.Token);

            // Accumulate session totals
            _sessionArrivals   += arrivals;
            // Session totals grow only after a download finishes, so a cancelled or failed
            // download adds nothing.
            _sessionDepartures += departures;

            // Show blocked types in status if any are active
            var blocked = Ts3CrashDetector.LoadBlocklist();
            // Lists every blocked type, not only the one found this time.
            string blockedNote = blocked.Count > 0
                ? $"\n({blocked.Count} type(s) blocked: {string.Join(", ", blocked)})"
                : "";

            StatusText.Text =
                $"Done! {arrivals:N0} arrivals — {departures:N0} departures\n" +
                $"Session: {_sessionArrivals:N0} arr / {_sessionDepartures:N0} dep\n" +
                $"Schedule written to: {outDir}{blockedNote}\n" +
                $"Aircraft pack: {AircraftTypeMapper.CurrentPack}";

            // Auto-fix NyergesDesign Airplaneset if needed
            if (!string.IsNullOrWhiteSpace(App.Config.GamePath))
                EnsureNyergesDesignAirplaneset(airport, App.Config.GamePath);

            // Refresh token count in profile panel
            _ = RefreshTokenUsageAsync();

            // These are set only after a successful download; the fantasy path sets the same
            // fields.
            _lastOutDir = outDir;
            ViewScheduleButton.IsEnabled = true;
            LiveBoardButton.IsEnabled = true;

            // Remember the date used and stamp it into App.Config
            App.Config.LastGeneratedDate = selectedDate;
            // Uses the date the user picked, which is not necessarily today.
            App.ConfigService.Save(App.Config);
            LastGeneratedLabel.Text = $"Last generated: {selectedDate:yyyy-MM-dd}";

            // Keep the generated date selected
            DateComboBox.SelectedItem = selectedDate;
            // Rebuilding the list keeps the date just selected, because RefreshDateComboBox
            // prefers the current selection when it is still available.
            RefreshDateComboBox(airport);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Download cancelled.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"ERROR: {ex.Message}";
        }
        finally
        {
            // The buttons are reset on success, cancellation and error alike.
            DownloadButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
        }
    }

    private void ViewSchedule_Click(object sender, RoutedEventArgs e)
    {
        // The folder is checked again on each click because it may have been deleted since it was
        // recorded.
        if (string.IsNullOrWhiteSpace(_lastOutDir) || !Directory.Exists(_lastOutDir))
        {
            MessageBox.Show("Schedule folder not found.", "View Schedule",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The viewer is created once; later clicks load the current package into the same
        // instance.
        if (_scheduleView is null)
            _scheduleView = new ScheduleViewerWindow(_lastOutDir);
        else
            _scheduleView.LoadPackage(_lastOutDir);

        ShowView(_scheduleView, ViewScheduleButton);
    }

    private void LiveBoard_Click(object sender, RoutedEventArgs e)
    {
        // The board is created on demand in case it does not exist yet.
        EnsureFidsView();
        // Always switch to current airport so Live Board never shows a stale airport
        string icao = ((AirportBox.SelectedItem as AirportItem)?.Icao ?? App.Config.LastAirport ?? "")
            .Trim().ToUpperInvariant();
        // A blank ICAO leaves the board on whatever package it already shows.
        if (!string.IsNullOrWhiteSpace(icao))
        {
            // Points the board at the airport's preview folder, which is not necessarily the last
            // package written to the game folder.
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TS3Wingman", "preview", icao);
            // Never null here, because EnsureFidsView ran at the top of this method.
            _fidsView!.SwitchPackage(path);
        }
        ShowFids(LiveBoardButton);
    }

    /// <summary>
    /// Before the first download _cts is null and this does nothing; afterwards it cancels the
    /// token of the latest download.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    // ── Nav ───────────────────────────────────────────────────────────────

    private Button? _activeNavButton;

    /// <summary>
    /// Clears the Tag on the previous button so that only the current one carries "active".
    /// </summary>
    private void SetActiveNav(Button button)
    {
        if (_activeNavButton is not null) _activeNavButton.Tag = null;
        _activeNavButton = button;
        if (_activeNavButton is not null) _activeNavButton.Tag = "active";
    }

    private void ShowHome()
    {
        // ViewHost content is cleared, but the page instances stay cached in their fields.
        ViewHost.Content = null;
        ViewHost.Visibility = Visibility.Collapsed;
        FidsHost.Visibility = Visibility.Collapsed;
        HomeView.Visibility = Visibility.Visible;
        SetActiveNav(HomeButton);
    }

    /// <summary>
    /// Only one of HomeView, ViewHost and FidsHost is visible at a time; each of these three
    /// methods hides the other two.
    /// </summary>
    private void ShowView(UIElement view, Button navButton)
    {
        HomeView.Visibility = Visibility.Collapsed;
        FidsHost.Visibility = Visibility.Collapsed;
        ViewHost.Content = view;
        ViewHost.Visibility = Visibility.Visible;
        SetActiveNav(navButton);
    }

    /// <summary>
    /// The board is only shown or hidden, never removed from FidsHost, so it keeps running in the
    /// background.
    /// </summary>
    private void ShowFids(Button navButton)
    {
        HomeView.Visibility = Visibility.Collapsed;
        ViewHost.Content = null;
        ViewHost.Visibility = Visibility.Collapsed;
        FidsHost.Visibility = Visibility.Visible;
        SetActiveNav(navButton);
    }

    private void EnsureFidsView()
    {
        // Later calls return at once; a different airport is selected through SwitchPackage rather
        // than by building a new board.
        if (_fidsView is not null) return;
        // Use App.Config.LastAirport directly (AirportBox.SelectedItem may be null on first call)
        string airport = (App.Config.LastAirport ?? "CYYZ").Trim().ToUpperInvariant();
        // Uses the same preview folder layout as LiveBoard_Click and GenerateFantasyAsync.
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TS3Wingman", "preview", airport);
        _fidsView = new FidsWindow(path);
        FidsHost.Child = _fidsView;
    }

    private void Home_Click(object sender, RoutedEventArgs e) => ShowHome();

    // ── Theme toggle ──────────────────────────────────────────────────────

    private void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        // The new value is the opposite of the saved setting; ApplyTheme saves it, and the icon is
        // then read back from config.
        bool nowDark = !App.Config.DarkMode;
        App.ApplyTheme(nowDark, saveConfig: true);
        UpdateThemeButtonIcon();
    }

    private void UpdateThemeButtonIcon()
    {
        // The icon shows the mode a click would switch to.
        ThemeToggleButton.Content = App.Config.DarkMode ? "☀" : "🌙";
        ThemeToggleButton.ToolTip  = App.Config.DarkMode ? "Switch to Light mode" : "Switch to Dark mode";
    }

    // ── Selection handlers ────────────────────────────────────────────────

    private void DirectionBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Direction doesn't affect available dates
    }

    private void AirportBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Typed text that is not a list item gives a null ICAO, which empties and disables the
        // date box.
        string? icao = (AirportBox.SelectedItem as AirportItem)?.Icao;
        RefreshDateComboBox(icao);
    }

    // Available dates per airport as reported by the server; airports without
    // an entry have no dates. Populated in RefreshTokenUsageAsync.
    private Dictionary<string, List<DateTime>> _serverAvailableDates = [];

    private void RefreshDateComboBox(string? icao)
    {
        // Setting ItemsSource to a new list clears the selection, so the previous value is read
        // first.
        var available = GetAvailableDates(icao);
        var current = DateComboBox.SelectedItem as DateTime?;
        DateComboBox.ItemsSource = available.Count > 0 ? available : null;
        DateComboBox.IsEnabled = available.Count > 0;
        if (available.Count == 0) return;

        // prefer the current selection, then the fixed reference date, then the user's last generated date, then the latest available date
        var plannedReference = new DateTime(2026, 6, 25);
        // For example, if the previous selection is still offered it stays selected; if not, and
        // the fixed reference date is offered, that one wins; failing both, the last generated
        // date, then the list's last entry.
        DateTime? defaultDate = (current is not null && available.Contains(current.Value))
            ? current
            : available.Contains(plannedReference) ? plannedReference
            : App.Config.LastGeneratedDate is { } last && available.Contains(last)
                ? last
                : available.Last();
        DateComboBox.SelectedItem = defaultDate;
    }

    private List<DateTime> GetAvailableDates(string? icao)
    {
        // Null or blank input yields an empty list, which RefreshDateComboBox treats as no dates.
        if (string.IsNullOrWhiteSpace(icao)) return [];
        string canonical = AirportScanner.CanonicalIcao(icao);
        // Tries the canonical ICAO first, then the raw spelling when it differs, so either form of
        // a key from the server is found.
        if (_serverAvailableDates.TryGetValue(canonical, out var canonicalHit)) return canonicalHit;
        // Fall back to the ICAO exactly as given.
        if (!canonical.Equals(icao, StringComparison.OrdinalIgnoreCase)
            && _serverAvailableDates.TryGetValue(icao, out var rawHit)) return rawHit;
        return [];
    }

    // ── Player.log path detection ─────────────────────────────────────────────

    // Checks saved config path first, then auto-detects by known paths.
    // Returns the first path that exists, or null if none found.
    private string? FindPlayerLog()
    {
        // 1. User-configured path wins
        if (!string.IsNullOrWhiteSpace(App.Config.PlayerLogPath)
            && File.Exists(App.Config.PlayerLogPath))
            return App.Config.PlayerLogPath;

        // 2. Auto-detect: LocalLow sibling of AppData\Roaming
        var localLowBase = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "..", "LocalLow"));

        // The configured path wins when that file exists. Otherwise candidates are tried in order
        // under LocalLow (found as the sibling of Roaming AppData) and finally the game folder,
        // and the first existing file is taken.
        string? detected = new[]
        {
            Path.Combine(localLowBase, "FeelThere", "Tower Simulator 3", "Player.log"),
            Path.Combine(localLowBase, "FeelThere", "Tower! Simulator 3",  "Player.log"),
            Path.Combine(localLowBase, "FeelThere", "TowerSimulator3",     "Player.log"),
            Path.Combine(localLowBase, "FeelThere", "Tower! 3D Pro",       "Player.log"),
            // Player.log may also live alongside the game folder
            Path.Combine(App.Config.GamePath ?? "", "Player.log"),
        }.FirstOrDefault(File.Exists);

        // A detected path is saved, so later calls hit the configured-path check first.
        if (detected is not null)
        {
            App.Config.PlayerLogPath = detected;
            App.ConfigService.Save(App.Config);
        }

        return detected;
    }

    private void BrowsePlayerLog_Click(object sender, RoutedEventArgs e)
    {
        // Starts in LocalLow, derived the same way as in FindPlayerLog.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title            = "Locate Tower Simulator 3 Player.log",
            Filter           = "Log files (Player.log)|Player.log|All files (*.*)|*.*",
            FileName         = "Player.log",
            InitialDirectory = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "..", "LocalLow")),
        };

        // The chosen path is saved without checking that the file exists; FindPlayerLog skips it
        // later if it does not.
        if (dlg.ShowDialog() == true)
        {
            App.Config.PlayerLogPath = dlg.FileName;
            App.ConfigService.Save(App.Config);
            StatusText.Text = $"Player.log set to:\n{dlg.FileName}";
        }
    }

    // ── NyergesDesign Airplaneset auto-fix ────────────────────────────────
    // TM3 stores the airplane set per airport as a 1-based index into the Airplanes
    // subfolders (sorted by name, "default" excluded). Point it at NyergesDesign.
    private static void EnsureNyergesDesignAirplaneset(string icao, string gamePath)
    {
        try
        {
            // Any failure, including registry access, is swallowed, so a download never fails
            // because of this step.
            string airplanesDir = Path.Combine(gamePath, "Airplanes");
            if (!Directory.Exists(airplanesDir)) return;

            // Index of the target set among the Airplanes subfolders, sorted by name ignoring case
            // and excluding "default". For example, with folders Alpha, default, Target and Zulu
            // the list is Alpha, Target, Zulu, so Target is at index 1.
            int index = Directory.GetDirectories(airplanesDir)
                .Select(Path.GetFileName)
                .Where(n => n is not null && !n.Equals("default", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .FindIndex(p => p!.Equals("NyergesDesign", StringComparison.OrdinalIgnoreCase));
            // Nothing is written when the airplane-set folder is not installed.
            if (index < 0) return;
            // The stored value is 1-based, so the example above gives 2.
            int correctIndex = index + 1;

            using var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\FeelThere Inc.\Tower! Simulator 3", writable: true);
            // A missing registry key means the game has stored no settings yet, and nothing is
            // written.
            if (regKey is null) return;

            // Matches the first value whose name starts with the airport's prefix. No value is
            // created, so an airport the game has never saved stays untouched.
            string prefix = $"AIRPORT_{icao.ToUpperInvariant()}_airplaneset_h";
            var valueName = regKey.GetValueNames()
                .FirstOrDefault(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

            // The value is written only when it differs from the computed index, and always as a
            // DWORD.
            if (valueName is not null && Convert.ToInt32(regKey.GetValue(valueName, 0)) != correctIndex)
                regKey.SetValue(valueName, correctIndex, Microsoft.Win32.RegistryValueKind.DWord);
        }
        catch { }
    }
}
