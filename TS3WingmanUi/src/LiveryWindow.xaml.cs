/*
 * A WPF user control with four tabs of livery and registration data loaded from the server, plus
 * an editor that maps aircraft registrations to installed livery packages. When the control is
 * loaded, LoadAllAsync sends four client requests at the same time and fills each grid from its
 * own result. After that, LoadSpecialLiveries checks the user's tier, loads the saved mappings and
 * scans the game's NyergesDesign folders. The livery browser, search box and preview read the
 * _allLiveries and _liveryTypes built by that scan. Mapping edits change the in-memory _mappings
 * collection, and SpecialLiveryMap.Save is called only from the save handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

public partial class LiveryWindow : UserControl
{
    private readonly ServerApiClient _client;
    private readonly string _licenseKey;
    private readonly string? _gamePath;
    /// <summary>
    /// Bound to MappingGrid. LoadSpecialLiveries replaces it, the add, delete and double-click
    /// handlers change it, and the save handler reads it.
    /// </summary>
    private ObservableCollection<LiveryMappingRow> _mappings = new();
    /// <summary>
    /// Livery package names from the last folder scan, sorted. It stays empty when the tier check
    /// fails, no game path is given or the folder is missing.
    /// </summary>
    private List<string> _allLiveries = new();
    /// <summary>Maps livery name → list of aircraft type folders that have that livery.</summary>
    private Dictionary<string, List<string>> _liveryTypes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// gamePath may be null. In that case the scan finds nothing and selecting a livery shows no
    /// preview.
    /// </summary>
    public LiveryWindow(ServerApiClient client, string licenseKey, string? gamePath = null)
    {
        InitializeComponent();
        _gamePath   = gamePath;
        _client     = client;
        _licenseKey = licenseKey;
        // LoadAllAsync ends by clearing StatusText, so running it first keeps the subscription
        // message set by LoadSpecialLiveries on screen.
        Loaded += async (_, _) =>
        {
            await LoadAllAsync();
            LoadSpecialLiveries();
        };
    }

    /// <summary>
    /// LoadAllAsync disables this button while it runs, so the button cannot start a second refresh
    /// before the first one finishes.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAllAsync();

    private async Task LoadAllAsync()
    {
        StatusText.Text = "Loading…";
        RefreshButton.IsEnabled = false;

        // All four requests start before anything is awaited, so they run at the same time rather
        // than one after another.
        var myTask     = _client.GetMyLiveriesAsync(_licenseKey);
        var globalTask = _client.GetGlobalLiveriesAsync();
        var fleetTask  = _client.GetMyRegistrationsAsync(_licenseKey);
        var fleetLbTask = _client.GetRegistrationLeaderboardAsync();

        await Task.WhenAll(myTask, globalTask, fleetTask, fleetLbTask);

        // Reading Result here does not block, because WhenAll has already waited for every task. A
        // null result only affects its own tab.
        var myLiveries = myTask.Result;
        var global     = globalTask.Result;

        // My Liveries tab
        if (myLiveries != null)
        {
            // The airline name falls back to the raw code when the database has no entry or the
            // stored name equals the code. For example, an unknown code "ABC" is shown as "ABC".
            var rows = myLiveries.Select(m => new MyLiveryRow
            {
                AircraftType = m.AircraftType,
                AirlineCode  = m.AirlineCode,
                AirlineName  = AirlineDatabase.Get(m.AirlineCode) is { } info && info.Name != m.AirlineCode ? info.Name : m.AirlineCode,
                LiveryCode   = m.LiveryCode,
                FirstSeenAt  = m.FirstSeenAt,
                SeenCount    = m.SeenCount,
            }).ToList();
            MyGrid.ItemsSource  = rows;
            MyCountLabel.Text   = $"{rows.Count} liveries discovered";
            // The task is not awaited, so logos arrive row by row after the grid is already
            // showing and the rest of this method keeps running.
            _ = LoadLogosAsync(rows);
        }
        else
        {
            MyCountLabel.Text = "Could not load collection.";
        }

        // Global tab
        if (global != null)
        {
            var rows = global.Select(g => new GlobalLiveryRow
            {
                AircraftType    = g.AircraftType,
                AirlineCode     = g.AirlineCode,
                AirlineName     = AirlineDatabase.Get(g.AirlineCode) is { } info && info.Name != g.AirlineCode ? info.Name : g.AirlineCode,
                LiveryCode      = g.LiveryCode,
                DiscovererCount = g.DiscovererCount,
                TotalSeen       = g.TotalSeen,
                FirstDiscoveredAt = g.FirstDiscoveredAt,
            }).ToList();
            GlobalGrid.ItemsSource  = rows;
            GlobalCountLabel.Text   = $"{rows.Count} unique liveries across all controllers";
            _ = LoadGlobalLogosAsync(rows);
        }
        else
        {
            GlobalCountLabel.Text = "Could not load global data.";
        }

        // My Fleet tab
        var myFleet = fleetTask.Result;
        if (myFleet != null)
        {
            var rows = myFleet.Select(e => new MyRegistrationRow
            {
                Registration  = e.Registration,
                AircraftType  = e.AircraftType,
                AirlineCode   = e.AirlineCode,
                LiveryCode    = e.LiveryCode,
                FirstHandledAt = e.FirstHandledAt,
                HandleCount   = e.HandleCount,
            }).ToList();
            MyFleetGrid.ItemsSource = rows;
            MyFleetCountLabel.Text  = $"{rows.Count} registrations in your fleet";
        }
        else
        {
            MyFleetCountLabel.Text = "Could not load fleet data.";
        }

        // Fleet Leaderboard tab
        var fleetLb = fleetLbTask.Result;
        if (fleetLb != null)
        {
            var rows = fleetLb.Select(e => new LeaderboardRegistrationRow
            {
                Registration    = e.Registration,
                AircraftType    = e.AircraftType,
                AirlineCode     = e.AirlineCode,
                LiveryCode      = e.LiveryCode,
                PilotCount      = e.PilotCount,
                TotalHandled    = e.TotalHandled,
                FirstHandledAt  = e.FirstHandledAt,
            }).ToList();
            FleetLbGrid.ItemsSource = rows;
            FleetLbCountLabel.Text  = $"{rows.Count} unique registrations tracked globally";
        }
        else
        {
            FleetLbCountLabel.Text = "Could not load leaderboard data.";
        }

        StatusText.Text = "";
        RefreshButton.IsEnabled = true;
    }

    /// <summary>
    /// Rows are fetched one after another, with one awaited request per row that has a non-blank
    /// airline code. A null image leaves that row's Logo unchanged.
    /// </summary>
    private async Task LoadLogosAsync(List<MyLiveryRow> rows)
    {
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.AirlineCode)) continue;
            var img = await AirlineLogoService.FetchAsync(row.AirlineCode);
            if (img != null) row.Logo = img;
        }
    }

    /// <summary>
    /// Works the same way as LoadLogosAsync, but for the global rows.
    /// </summary>
    private async Task LoadGlobalLogosAsync(List<GlobalLiveryRow> rows)
    {
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.AirlineCode)) continue;
            var img = await AirlineLogoService.FetchAsync(row.AirlineCode);
            if (img != null) row.Logo = img;
        }
    }

    // ─── Special Livery tab ───────────────────────────────────────────────────

    private static bool IsEliteOrAdmin => App.UserTier is "elite" or "admin";

    /// <summary>
    /// For users below elite, this disables the editing controls and returns before reading
    /// mappings or scanning folders, so _mappings and _allLiveries stay empty.
    /// </summary>
    private void LoadSpecialLiveries()
    {
        if (!IsEliteOrAdmin)
        {
            AddMappingButton.IsEnabled  = false;
            DelMappingButton.IsEnabled  = false;
            SaveMappingButton.IsEnabled = false;
            MappingGrid.IsEnabled       = false;
            LiverySearchBox.IsEnabled   = false;
            LiveryBrowser.IsEnabled     = false;
            StatusText.Text             = "Special Livery Mappings require an Elite or Admin subscription.";
            return;
        }

        // Load mappings
        var map = SpecialLiveryMap.GetAll();
        // Rows are sorted by registration key so the grid opens in a stable order.
        _mappings = new ObservableCollection<LiveryMappingRow>(
            map.OrderBy(kv => kv.Key)
               .Select(kv => new LiveryMappingRow { Registration = kv.Key, LiveryCode = kv.Value }));
        MappingGrid.ItemsSource = _mappings;

        // Scan installed livery packages: list livery names and record which aircraft types have each
        _allLiveries = new List<string>();
        _liveryTypes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // For example, a game path of C:\Game gives C:\Game\Airplanes\NyergesDesign. The scan
        // expects one folder per aircraft type inside it, each holding livery folders.
        var nyergesRoot = !string.IsNullOrWhiteSpace(_gamePath) ? System.IO.Path.Combine(_gamePath, "Airplanes", "NyergesDesign") : null;
        if (nyergesRoot != null && Directory.Exists(nyergesRoot))
        {
            foreach (var typeDir in Directory.GetDirectories(nyergesRoot))
            {
                var typeName = System.IO.Path.GetFileName(typeDir);
                foreach (var liveryDir in Directory.GetDirectories(typeDir))
                {
                    var liveryName = System.IO.Path.GetFileName(liveryDir);
                    // Airline-code subfolders don't contain "_", package names do — skip them
                    if (!liveryName.Contains('_')) continue;
                    // A livery found under several type folders collects every type name. Because
                    // the dictionary ignores case, names that differ only in case are merged into
                    // one entry.
                    if (!_liveryTypes.TryGetValue(liveryName, out var list))
                        _liveryTypes[liveryName] = list = new List<string>();
                    list.Add(typeName);
                }
            }
            _allLiveries = _liveryTypes.Keys.OrderBy(n => n).ToList();
        }

        // Applies any text already in the search box to the newly scanned list.
        ApplyLiveryFilter();
    }

    private void ApplyLiveryFilter()
    {
        // The match is a case-insensitive substring test. A blank filter binds the full list
        // itself rather than a copy.
        var filter = LiverySearchBox.Text.Trim();
        var filtered = string.IsNullOrWhiteSpace(filter)
            ? _allLiveries
            : _allLiveries.Where(l => l.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        LiveryBrowser.ItemsSource = filtered;
    }

    private void LiverySearch_TextChanged(object sender, TextChangedEventArgs e)
        => ApplyLiveryFilter();

    private void LiveryBrowser_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The preview is read from disk, so nothing happens without a game path or a string
        // selection.
        if (LiveryBrowser.SelectedItem is not string livery || string.IsNullOrWhiteSpace(_gamePath))
            return;

        // Show aircraft types for this livery
        if (_liveryTypes.TryGetValue(livery, out var types))
            LiveryTypesLabel.Text = "Aircraft types: " + string.Join(", ", types);
        else
            LiveryTypesLabel.Text = "";

        // Find preview image across all type folders
        var typeRoot = System.IO.Path.Combine(_gamePath!, "Airplanes", "NyergesDesign");
        // Looks in each type folder for a subfolder with the livery's name and takes its first
        // *_Albedo.jpg, or else *_Albedo.png. The first type folder that has one supplies the
        // preview.
        var imgPath = System.IO.Directory.GetDirectories(typeRoot)
            .Select(typeDir => System.IO.Directory.GetDirectories(typeDir, livery).FirstOrDefault())
            .Where(d => d != null)
            .Select(d => System.IO.Directory.GetFiles(d!, "*_Albedo.jpg").FirstOrDefault()
                      ?? System.IO.Directory.GetFiles(d!, "*_Albedo.png").FirstOrDefault())
            .Where(f => f != null)
            .FirstOrDefault();

        if (imgPath != null)
        {
            // If the image fails to load, the preview is hidden instead of showing a stale
            // picture.
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(imgPath);
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards. DecodePixelWidth decodes the image at 600 pixels wide to limit
                // memory use.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 600;
                bmp.EndInit();
                LiveryPreviewImage.Source = bmp;
                LiveryPreviewImage.Visibility = Visibility.Visible;
            }
            catch { LiveryPreviewImage.Visibility = Visibility.Collapsed; }
        }
        else
        {
            LiveryPreviewImage.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Acts only on committed edits in the column headed "Registration". It rejects a value that
    /// another row already holds, ignoring case and surrounding spaces.
    /// </summary>
    private void MappingGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != System.Windows.Controls.DataGridEditAction.Commit) return;
        if (e.Column.Header?.ToString() != "Registration") return;
        if (e.EditingElement is not System.Windows.Controls.TextBox tb) return;

        if (e.Row.Item is not LiveryMappingRow editingRow) return;

        // The value is normalised only for this comparison. The row keeps whatever text was typed,
        // and the save handler uppercases it later.
        var newReg = tb.Text.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(newReg)) return;

        // The row being edited is excluded, so re-committing its own unchanged registration is not
        // reported as a duplicate. For example, "ab-cde " clashes with another row's "AB-CDE".
        var duplicate = _mappings.FirstOrDefault(r => r != editingRow &&
            r.Registration.Trim().Equals(newReg, StringComparison.OrdinalIgnoreCase));

        if (duplicate != null)
        {
            // Cancels the commit and puts the row's previous registration back into the editor.
            e.Cancel = true;
            tb.Text = editingRow.Registration;
            MessageBox.Show(
                $"Registration {newReg} is already mapped to \"{duplicate.LiveryCode}\".",
                "Duplicate Registration", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddMapping_Click(object sender, RoutedEventArgs e)
    {
        // The new row starts with empty fields. Save skips rows with a blank registration or
        // livery, so a row left unfilled is never written.
        var row = new LiveryMappingRow();
        _mappings.Add(row);
        MappingGrid.ScrollIntoView(row);
        MappingGrid.SelectedItem = row;
    }

    private void DelMapping_Click(object sender, RoutedEventArgs e)
    {
        if (MappingGrid.SelectedItem is LiveryMappingRow row)
            _mappings.Remove(row);
    }

    private void SaveMappings_Click(object sender, RoutedEventArgs e)
    {
        // Commits any open edit first so typed text reaches the row before it is read. A commit
        // also runs the duplicate check in MappingGrid_CellEditEnding.
        MappingGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

        var rows = _mappings.Where(r => !string.IsNullOrWhiteSpace(r.Registration)
                                     && !string.IsNullOrWhiteSpace(r.LiveryCode)).ToList();

        // Registrations are grouped after trimming and uppercasing, so "ab-1" and "AB-1 " count as
        // the same. Any duplicate stops the save before anything is written.
        var dupes = rows
            .GroupBy(r => r.Registration.Trim().ToUpperInvariant())
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();

        if (dupes.Count > 0)
        {
            MessageBox.Show(
                $"Duplicate registrations found — please fix before saving:\n{string.Join(", ", dupes)}",
                "Duplicate Registrations", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Duplicate keys were already rejected above, so ToDictionary does not hit a repeated key.
        // Keys are stored trimmed and uppercased, and livery codes trimmed.
        var dict = rows.ToDictionary(
            r => r.Registration.Trim().ToUpperInvariant(),
            r => r.LiveryCode.Trim());
        SpecialLiveryMap.Save(dict);
        StatusText.Text = $"Saved {dict.Count} mappings.";
    }

    /// <summary>
    /// Adds a row with the selected livery already filled in, then moves to the first column of
    /// that row and starts editing it.
    /// </summary>
    private void LiveryBrowser_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (LiveryBrowser.SelectedItem is not string livery) return;

        var row = new LiveryMappingRow { LiveryCode = livery };
        _mappings.Add(row);
        MappingGrid.ScrollIntoView(row);
        MappingGrid.SelectedItem = row;
        MappingGrid.CurrentCell = new DataGridCellInfo(row, MappingGrid.Columns[0]);
        MappingGrid.BeginEdit();
    }
}
