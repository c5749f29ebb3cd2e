/*
 * Admin window for managing users and server data through a server API client. The user grid and
 * the edit form share `_selected` and `_isNew`: picking a row fills the form, New User clears it
 * and unlocks the key box, and Save, Delete, Confirm and Regenerate act on that state and then
 * reload the list. The remaining buttons start one-off server jobs: clearing flight-display data,
 * seeding known registrations, generating schedules, prefetching a date, scanning for missing
 * airports, adding an airport, and uploading pack manifests and airport terminal files read from
 * the local game folder. Each handler builds its own client from the current config, awaits the
 * call, and reports through `SetStatus`.
 */
using System.Windows;
using System.Windows.Controls;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

public partial class AdminWindow : Window
{
    /// <summary>
    /// Row the form was last filled from. It is null after New User or before any pick, and Delete,
    /// Confirm and Regenerate refuse to run while it is null.
    /// </summary>
    private AdminUserDto? _selected;
    /// <summary>
    /// True only between New User and the next `ClearEditForm`; it makes a password mandatory on
    /// Save and picks the "created" or "updated" status text.
    /// </summary>
    private bool          _isNew;

    /// <summary>
    /// Restores position first, then fetches users once the window has loaded, and saves position
    /// on close under the same key. `ClearEditForm` runs last so the form starts locked and blank.
    /// </summary>
    public AdminWindow()
    {
        InitializeComponent();
        App.RestoreWindowPosition(this, nameof(AdminWindow));
        // Applies the title-bar theme and runs the first user load; the async lambda lets the load
        // run without blocking the constructor.
        Loaded  += async (_, _) => { App.SetTitleBarTheme(this); await RefreshListAsync(); };
        Closing += (_, _) => App.SaveWindowPosition(this, nameof(AdminWindow));
        ClearEditForm();
    }

    /// <summary>
    /// Copies the selected user into the form. Null fields show as empty text, and the password box
    /// is always blanked, so a later Save sends no password unless one is typed.
    /// </summary>
    private void UsersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selected = UsersGrid.SelectedItem as AdminUserDto;
        // A deselect leaves the form and `_isNew` as they were; it only clears `_selected`.
        if (_selected is null) return;

        _isNew                  = false;
        EditUsername.Text       = _selected.Username ?? "";
        EditEmail.Text          = _selected.Email ?? "";
        EditDisplayName.Text    = _selected.DisplayName ?? "";
        EditKey.Text            = _selected.Key;
        EditPassword.Password   = "";
        EditDownloads.Text      = _selected.TotalDownloads.ToString();

        // Tier is matched by the item's displayed text. If no item matches, the box keeps its
        // previous selection.
        foreach (ComboBoxItem item in EditTier.Items)
        {
            if (item.Content?.ToString() == _selected.Tier)
            {
                EditTier.SelectedItem = item;
                break;
            }
        }

        SetStatus("", false);
    }

    /// <summary>
    /// Asks for confirmation first, then posts to the admin clear endpoint. Answering No makes no
    /// server call.
    /// </summary>
    private async void ClearFids_Click(object sender, RoutedEventArgs e)
    {
        var res = MessageBox.Show(this,
            "This will delete ALL FIDS records, livery discoveries, registration records, " +
            "known aircraft, and reset FIDS stats for all users.\n\nAre you sure?",
            "Clear FIDS Database", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (res != MessageBoxResult.Yes) return;

        SetStatus("Clearing FIDS data...");
        // The client is disposed when the handler ends, after the await completes. A missing
        // license key is sent as an empty string.
        using var client = new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? "");
        var (ok, msg) = await client.AdminPostAsync("fids/clear");
        if (ok) SetStatus($"Cleared: {msg}");
        else    SetStatus($"Failed: {msg}", true);
    }

    private async void SeedFleet_Click(object sender, RoutedEventArgs e)
    {
        SetStatus("Scanning server cache for new registrations…");
        using var client = new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? "");
        // A non-null error means the seed failed and the counts are ignored; otherwise the counts
        // are the server's figures for files scanned, registrations added and total known.
        var (added, total, files, error) = await client.AdminSeedAircraftAsync();
        if (error != null)
        {
            SetStatus($"Seed failed: {error}", true);
            return;
        }
        SetStatus($"Scanned {files} cache files — {added} new registrations added, {total} total known.");
    }

    private async void GenerateDefaults_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Generating default schedules on server...";
        using var client = new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? "");
        var (ok, msg) = await client.AdminPostAsync("default-schedules/generate");
        // Writes `StatusText` directly instead of using `SetStatus`, so the text colour stays as
        // the last `SetStatus` call left it.
        StatusText.Text = ok ? $"Done: {msg}" : $"Failed: {msg}";
    }

    /// <summary>
    /// Uploads manifests in two phases: first the fixed packs, which can be detected under the
    /// game's Airplanes folder or picked by hand, then any number of version-named packs, each
    /// picked by folder. The first failed upload stops the whole handler, so later packs are not
    /// offered and no summary is shown.
    /// </summary>
    private async void UploadPackManifests_Click(object sender, RoutedEventArgs e)
    {
        var gamePath = App.Config.GamePath;
        if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
        {
            SetStatus("Game path not set — open Settings.", true);
            return;
        }

        using var client = new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? "");
        int uploaded = 0;

        // The well-known packs: auto-detect, with a manual-pick fallback when the
        // pack isn't under Airplanes\.
        foreach (var pack in new[] { "default", "JustFlight" })
        {
            // For each fixed pack, for example "default", this checks for
            // `<gamePath>\Airplanes\default`. That result decides between auto-scan and the folder
            // picker.
            var installed = Directory.Exists(Path.Combine(gamePath, "Airplanes", pack));
            var prompt    = installed
                ? $"Upload the '{pack}' pack manifest?\n(Detected at Airplanes\\{pack}\\)"
                : $"'{pack}' isn't installed at Airplanes\\{pack}\\.\nBrowse to a folder to upload it anyway?";

            // Answering No skips only this pack and moves on to the next one.
            if (MessageBox.Show(this, prompt, $"Upload {pack}",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                continue;

            string? chosenFolder = null;
            if (!installed)
            {
                var pick = new Microsoft.Win32.OpenFolderDialog
                {
                    Title        = $"Select the '{pack}' pack folder (contains {{type}}\\{{op}}\\ subfolders)",
                    Multiselect  = false,
                };
                // Cancelling the picker also skips to the next pack.
                if (pick.ShowDialog(this) != true) continue;
                chosenFolder = pick.FolderName;
            }

            // A null chosen folder means the pack was detected, so the scan goes by game path and
            // pack name. Otherwise the picked folder is scanned and recorded under the pack name.
            var (ok, msg) = chosenFolder is null
                ? await UploadFolderAsync(client, gamePath, pack)
                : await UploadFolderAsync(client, gamePath: null, pack, physicalFolder: chosenFolder);

            // `uploaded` counts only successes that feed the final summary; a failure returns at
            // once.
            if (ok) { uploaded++; SetStatus($"Uploaded {pack}: {msg}"); }
            else    { SetStatus($"{pack} upload failed: {msg}", true); return; }
        }

        // NyergesDesign versions are arbitrary names (V70, V71, …) — pick each
        // version's folder directly.
        while (MessageBox.Show(this,
                   "Upload a NyergesDesign version?\n(Click Yes to browse to the version folder, No to finish.)",
                   "NyergesDesign version",
                   MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            var pick = new Microsoft.Win32.OpenFolderDialog
            {
                Title        = "Select a NyergesDesign version folder (contains {type}\\{op}\\ subfolders)",
                Multiselect  = false,
            };
            // Cancelling the picker goes back to the Yes/No question rather than ending the loop.
            // Only answering No there ends it.
            if (pick.ShowDialog(this) != true) continue;

            var folder = pick.FolderName;
            var label  = InputDialog.Show(this,
                $"Version label for this pack (e.g. V70).\nFolder: {folder}",
                "NyergesDesign version", "V70");
            // A blank or cancelled label also goes back to the question without uploading.
            if (string.IsNullOrWhiteSpace(label)) continue;

            // The label is trimmed and appended after a space, so a label typed as " X1 " gives
            // the fixed prefix followed by "X1".
            var pack = $"NyergesDesign {label.Trim()}";
            var (ok, msg) = await UploadFolderAsync(client, gamePath: null, pack, physicalFolder: folder);
            if (ok) { uploaded++; SetStatus($"Uploaded {pack}: {msg}"); }
            else    { SetStatus($"{pack} upload failed: {msg}", true); return; }
        }

        // Reached only when no upload failed; the count covers both phases.
        SetStatus($"Pack manifests: {uploaded} uploaded.");
    }

    /// <summary>
    /// Reads `terminals.csv` for each airport folder under the game's Airports directory and
    /// uploads it tagged with one server pack that the user chooses. Missing files are counted as
    /// skipped and failed uploads as failed; unlike manifest uploads, a failure does not stop the
    /// loop.
    /// </summary>
    private async void UploadAirportData_Click(object sender, RoutedEventArgs e)
    {
        var gamePath = App.Config.GamePath;
        if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
        {
            SetStatus("Game path not set — open Settings.", true);
            return;
        }

        using var client = new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? "");

        // Determine which pack to tag these airport uploads as.
        // Ask the user to pick from known packs.
        var knownPacks = await client.GetAircraftPacksAsync();
        // The server's pack list serves both as the choices offered and as the check below, so
        // nothing can be uploaded until manifests exist.
        if (knownPacks.Count == 0)
        {
            SetStatus("No pack manifests on server. Upload pack manifests first.", true);
            return;
        }
        // The suggested answer is the first known pack whose name contains "V70", or otherwise the
        // first pack returned.
        var targetPack = InputDialog.Show(this,
            $"Tag this airport data as which server pack?\nOptions: {string.Join(", ", knownPacks)}",
            "Target pack",
            knownPacks.FirstOrDefault(p => p.Contains("V70")) ?? knownPacks[0]);
        // A cancelled or blank answer ends the handler silently.
        if (string.IsNullOrWhiteSpace(targetPack)) return;
        // The check ignores case, but the pack name is sent exactly as typed, not as the server
        // spells it.
        if (!knownPacks.Contains(targetPack, StringComparer.OrdinalIgnoreCase))
        {
            SetStatus($"Pack '{targetPack}' isn't known to the server.", true);
            return;
        }

        // Source-of-truth folder when uploading: the target pack's own directory.
        // Fall back to 'NyergesDesign' if the target pack doesn't have local data.
        var localFolderCandidates = new[] { targetPack, "NyergesDesign" }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // The Distinct step ignores case, so when the target pack is the fallback name the same
        // folder is not probed twice.
        var airportsDir = Path.Combine(gamePath, "Airports");
        if (!Directory.Exists(airportsDir))
        {
            SetStatus($"Not found: {airportsDir}", true);
            return;
        }

        int uploaded = 0, skipped = 0, failed = 0;

        // Each subfolder name is taken as the ICAO code as is; it is not checked for length or
        // case.
        foreach (var icaoDir in Directory.EnumerateDirectories(airportsDir))
        {
            var icao = Path.GetFileName(icaoDir);
            var dbDir = Path.Combine(icaoDir, "databases");
            if (!Directory.Exists(dbDir)) { skipped++; continue; }

            string? packDir = null;
            // Candidates are tried in order, so the target pack's own folder wins over the
            // fallback, for example `databases\<target>` before `databases\NyergesDesign`.
            foreach (var candidate in localFolderCandidates)
            {
                var p = Path.Combine(dbDir, candidate);
                if (Directory.Exists(p)) { packDir = p; break; }
            }
            if (packDir == null) { skipped++; continue; }

            var csv = Path.Combine(packDir, "terminals.csv");
            if (!File.Exists(csv)) { skipped++; continue; }

            SetStatus($"Uploading {icao}/terminals.csv → {targetPack}…");
            var content = await File.ReadAllTextAsync(csv);
            // The whole file is read as text and sent under the fixed file name. A failure updates
            // the status but lets the loop carry on.
            var (ok, msg) = await client.UploadPackFileAdminAsync(targetPack, icao, "terminals.csv", content);
            if (ok) uploaded++;
            else    { failed++; SetStatus($"{icao} failed: {msg}", true); }
        }

        SetStatus($"Airport data: {uploaded} uploaded, {skipped} skipped, {failed} failed.");
    }

    // ---- upload helpers ----

    /// <summary>
    /// Scans a pack folder and posts its manifest.
    ///  - <paramref name="gamePath"/>: auto-locate the pack under Airplanes\ (well-known packs).
    ///  - <paramref name="physicalFolder"/>: scan an arbitrary folder you pick (e.g. an
    ///    NyergesDesign version directory), recorded under <paramref name="packName"/>.
    /// </summary>
    private static async Task<(bool ok, string msg)> UploadFolderAsync(
        ServerApiClient client, string? gamePath, string packName, string? physicalFolder = null)
    {
        // `physicalFolder` takes priority. When it is null, `gamePath` must be non-null, as the
        // null-forgiving operator assumes.
        var manifest = physicalFolder != null
            ? AircraftPackScanner.ScanFolder(physicalFolder, packName)
            : AircraftPackScanner.Scan(gamePath!, packName);

        // The pack name is URL-escaped for the path segment, so a name such as "A B" is posted to
        // `aircraft-packs/A%20B`.
        return await client.AdminPostJsonAsync($"aircraft-packs/{Uri.EscapeDataString(packName)}", manifest);
    }

    /// <summary>
    /// Fetches the server's airport list, asks for a date, checks only its format, then asks the
    /// server to prefetch that date for all of those airports. The list client and the prefetch
    /// client are separate instances.
    /// </summary>
    private async void PrefetchDate_Click(object sender, RoutedEventArgs e)
    {
        // Load the airport list from the server so we only prefetch airports it has data for.
        using var listClient = new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? "");
        var airports = await listClient.GetFreeAirportsAsync();
        // An empty list is treated the same as a failed fetch, because the two cannot be told
        // apart here.
        if (airports.Count == 0)
        {
            SetStatus("Could not retrieve airport list from server.", true);
            return;
        }

        string? input = InputDialog.Show(this,
            $"Enter date to prefetch (yyyy-MM-dd).\n{airports.Count} airports will be downloaded from FR24.",
            "Prefetch Date", "2026-06-25");
        // Null means the dialog was cancelled. An empty string goes on to the format check and is
        // rejected there.
        if (input is null) return;

        // Exact invariant parsing accepts "2024-03-05" but rejects "2024-3-5". The parsed value is
        // thrown away and the original string is sent.
        if (!DateTime.TryParseExact(input, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _))
        {
            SetStatus("Invalid date format. Use yyyy-MM-dd.", true);
            return;
        }

        SetStatus($"Starting prefetch for {airports.Count} airports on {input}…");
        using var client = new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? "");
        var (ok, msg, err) = await client.AdminPrefetchDateAsync(input, airports);
        if (!ok) { SetStatus($"Failed: {err}", true); return; }

        // A null server message is replaced by the default note, since the job runs on the server
        // after this call returns.
        SetStatus(msg ?? "Prefetch started. Monitor server logs for progress.");
    }

    /// <summary>
    /// Builds a modal form asking for airports and a date range, sends them to the server's
    /// missing-airport scan, and then shows a modeless results window with an added grid and a
    /// not-found grid. No results window opens when the scan fails or finds nothing new.
    /// </summary>
    private async void ScanMissing_Click(object sender, RoutedEventArgs e)
    {
        // Build the inputs window
        var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };

        // Local helpers append to `stack` as they are called, so the order of the calls below is
        // the on-screen order.
        TextBlock Lbl(string text)
        {
            var tb = new TextBlock { Text = text, FontSize = 11, Foreground = FindResource("AppSubtleFg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray };
            tb.Margin = new System.Windows.Thickness(0, 8, 0, 3);
            stack.Children.Add(tb);
            return tb;
        }
        TextBox Box(string initial)
        {
            var tb = new TextBox { Text = initial };
            stack.Children.Add(tb);
            return tb;
        }

        Lbl("Session airports to scan (comma-separated, or leave blank for all installed)");
        var gamePath = App.Config.GamePath ?? "";
        var installedIcaos = AirportScanner.FindInstalledIcaos(gamePath);
        // Pre-filled with the installed ICAOs joined by commas. An empty game path is passed on as
        // "".
        var airpBox = Box(string.Join(",", installedIcaos));
        Lbl("From date (yyyy-MM-dd)");
        // The default range is the last 30 days, counted in UTC.
        var fromBox = Box(DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-dd"));
        Lbl("To date (yyyy-MM-dd)");
        var toBox = Box(DateTime.UtcNow.ToString("yyyy-MM-dd"));

        // Buttons
        var btnPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 14, 0, 0) };
        // `TryFindResource` returns null when the style is missing, so the button then keeps the
        // default style.
        var okBtn     = new System.Windows.Controls.Button { Content = "Scan", Width = 80, IsDefault = true, Margin = new System.Windows.Thickness(0, 0, 8, 0), Style = TryFindResource("AccentButton") as System.Windows.Style };
        var cancelBtn = new System.Windows.Controls.Button { Content = "Cancel", Width = 80, IsCancel = true };
        btnPanel.Children.Add(okBtn);
        btnPanel.Children.Add(cancelBtn);
        stack.Children.Add(btnPanel);

        var inputWin = new Window
        {
            Title              = "Scan Missing Airports",
            Width              = 460,
            SizeToContent      = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner              = this,
            ResizeMode         = ResizeMode.NoResize,
            Background         = this.Background,
            Foreground         = this.Foreground,
            Content            = stack,
        };
        // Setting `DialogResult` closes the modal window and becomes the value that `ShowDialog`
        // returns.
        okBtn.Click     += (_, _) => { inputWin.DialogResult = true;  };
        cancelBtn.Click += (_, _) => { inputWin.DialogResult = false; };
        App.SetTitleBarTheme(inputWin);

        if (inputWin.ShowDialog() != true) return;

        // Entries are trimmed, uppercased, kept only if they are four characters long, and
        // de-duplicated after uppercasing. For example, " kabe, egll ,XYZ,KABE" gives [KABE,
        // EGLL].
        var airports = airpBox.Text
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => a.ToUpperInvariant())
            .Where(a => a.Length == 4)
            .Distinct()
            .ToList();

        // A blank box ends up here too, because it yields an empty list.
        if (airports.Count == 0) { SetStatus("No valid airport ICAOs entered.", true); return; }

        var fromDate = fromBox.Text.Trim();
        var toDate   = toBox.Text.Trim();

        // The date texts are sent trimmed and are not validated on this side.
        SetStatus($"Scanning {airports.Count} airports from {fromDate} to {toDate}… (fetching OurAirports data, may take a moment)");

        using var client = new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? "");
        var (added, notFound, filesScanned, err) =
            await client.AdminScanMissingAirportsAsync(airports, fromDate, toDate);

        if (err != null) { SetStatus($"Scan failed: {err}", true); return; }

        // Zero in both lists means nothing new was found, and only a status line is shown.
        if (added.Count + notFound.Count == 0)
        {
            SetStatus($"Scanned {filesScanned} cache files — all airports already in database.");
            return;
        }

        SetStatus($"Scanned {filesScanned} files — added {added.Count} airport(s), {notFound.Count} still unknown.");

        // Results window — added first, then not-found
        var outerStack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(12) };

        // Adds a bold heading to `outerStack`; calls must come before the grid they label.
        void SectionHeader(string text)
        {
            outerStack.Children.Add(new TextBlock
            {
                Text       = text,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize   = 12,
                Margin     = new System.Windows.Thickness(0, 0, 0, 4),
                Foreground = this.Foreground
            });
        }

        // Read-only grids with hand-made columns. Each column binds by property name, and a name
        // the item type lacks shows as an empty cell instead of an error.
        var addedGrid = new DataGrid
        {
            AutoGenerateColumns    = false,
            IsReadOnly             = true,
            SelectionMode          = DataGridSelectionMode.Single,
            HeadersVisibility      = DataGridHeadersVisibility.Column,
            CanUserReorderColumns  = false,
            CanUserResizeRows      = false,
            GridLinesVisibility    = DataGridGridLinesVisibility.Horizontal,
            Background             = FindResource("AppCardBg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent,
            BorderBrush            = FindResource("AppBorderBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
            BorderThickness        = new System.Windows.Thickness(1),
            RowBackground          = FindResource("AppCardBg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent,
            AlternatingRowBackground = FindResource("AppPanelBg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent,
            Foreground             = this.Foreground,
        };
        addedGrid.Columns.Add(new DataGridTextColumn { Header = "ICAO",    Binding = new System.Windows.Data.Binding("Icao"),        Width = 65  });
        addedGrid.Columns.Add(new DataGridTextColumn { Header = "Name",    Binding = new System.Windows.Data.Binding("Name"),        Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        addedGrid.Columns.Add(new DataGridTextColumn { Header = "Country", Binding = new System.Windows.Data.Binding("Country"), Width = 60  });
        addedGrid.Columns.Add(new DataGridTextColumn { Header = "Lat",     Binding = new System.Windows.Data.Binding("Lat"),      Width = 65  });
        addedGrid.Columns.Add(new DataGridTextColumn { Header = "Lon",     Binding = new System.Windows.Data.Binding("Lon"),      Width = 70  });
        addedGrid.Columns.Add(new DataGridTextColumn { Header = "Flights", Binding = new System.Windows.Data.Binding("FlightCount"), Width = 55 });
        addedGrid.Columns.Add(new DataGridTextColumn { Header = "Seen At", Binding = new System.Windows.Data.Binding("SeenAt"),  Width = 90  });
        // Column widths are in device-independent units, and the Name column takes the remaining
        // width.
        addedGrid.ItemsSource = added;

        var notFoundGrid = new DataGrid
        {
            AutoGenerateColumns    = false,
            IsReadOnly             = true,
            SelectionMode          = DataGridSelectionMode.Single,
            HeadersVisibility      = DataGridHeadersVisibility.Column,
            CanUserReorderColumns  = false,
            CanUserResizeRows      = false,
            GridLinesVisibility    = DataGridGridLinesVisibility.Horizontal,
            Background             = FindResource("AppCardBg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent,
            BorderBrush            = FindResource("AppBorderBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
            BorderThickness        = new System.Windows.Thickness(1),
            RowBackground          = FindResource("AppCardBg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent,
            AlternatingRowBackground = FindResource("AppPanelBg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Transparent,
            Foreground             = this.Foreground,
        };
        notFoundGrid.Columns.Add(new DataGridTextColumn { Header = "ICAO",    Binding = new System.Windows.Data.Binding("Icao"),        Width = 80  });
        notFoundGrid.Columns.Add(new DataGridTextColumn { Header = "Flights", Binding = new System.Windows.Data.Binding("FlightCount"), Width = 70  });
        notFoundGrid.Columns.Add(new DataGridTextColumn { Header = "Seen At", Binding = new System.Windows.Data.Binding("SeenAt"),  Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        notFoundGrid.ItemsSource = notFound;

        SectionHeader($"Added to database ({added.Count})");
        outerStack.Children.Add(addedGrid);
        // An empty TextBlock with a margin serves as vertical spacing between the two sections.
        outerStack.Children.Add(new TextBlock { Margin = new System.Windows.Thickness(0, 10, 0, 4) });
        SectionHeader($"Not found in OurAirports — add manually ({notFound.Count})");
        outerStack.Children.Add(notFoundGrid);

        var scroll = new ScrollViewer
        {
            Content                    = outerStack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // The star row holds the scrolling lists and the auto row holds the Close button, so the
        // button stays visible however long the lists get.
        var outerGrid = new Grid();
        outerGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        outerGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

        System.Windows.Controls.Grid.SetRow(scroll, 0);
        outerGrid.Children.Add(scroll);

        var closeBtn = new Button { Content = "Close", Width = 80, IsCancel = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(12, 6, 12, 12) };
        System.Windows.Controls.Grid.SetRow(closeBtn, 1);
        outerGrid.Children.Add(closeBtn);

        var resultsWin = new Window
        {
            Title              = $"Scan Results — {added.Count} added, {notFound.Count} unknown ({filesScanned} files scanned)",
            Width              = 760,
            Height             = 540,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner              = this,
            Background         = this.Background,
            Foreground         = this.Foreground,
            Content            = outerGrid,
        };
        // The window is opened with `Show`, not `ShowDialog`, so `DialogResult` cannot be used;
        // the button closes it directly. The admin window stays usable while results are open.
        closeBtn.Click += (_, _) => resultsWin.Close();
        App.SetTitleBarTheme(resultsWin);
        resultsWin.Show();
    }

    /// <summary>
    /// Collects airport fields in a modal form and sends them to the server's upsert call. Only
    /// presence and a four-character ICAO are checked locally; latitude and longitude are sent as
    /// the raw trimmed text.
    /// </summary>
    private async void AddAirport_Click(object sender, RoutedEventArgs e)
    {
        // Build the input layout
        var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };

        // The second argument becomes the box's real starting text, not a placeholder. Country
        // therefore starts as "US" and is sent unless it is edited.
        TextBox Field(string label, string hint = "")
        {
            stack.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = FindResource("AppSubtleFg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray, Margin = new System.Windows.Thickness(0, 8, 0, 2) });
            var tb = new TextBox { Text = hint, Margin = new System.Windows.Thickness(0, 0, 0, 2) };
            stack.Children.Add(tb);
            return tb;
        }

        var icaoBox  = Field("ICAO (4-letter code)");
        var nameBox  = Field("Airport Name");
        var latBox   = Field("Latitude (decimal, e.g. 40.38)");
        var lonBox   = Field("Longitude (decimal, e.g. -75.97)");
        var iataBox  = Field("IATA Code (3-letter, optional)");
        var countryBox = Field("Country Code (e.g. US)", "US");

        var btnPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        var saveBtn   = new System.Windows.Controls.Button { Content = "Save",   Width = 80, IsDefault = true, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        var cancelBtn = new System.Windows.Controls.Button { Content = "Cancel", Width = 80, IsCancel  = true };
        btnPanel.Children.Add(saveBtn);
        btnPanel.Children.Add(cancelBtn);
        stack.Children.Add(btnPanel);

        var win = new Window
        {
            Title              = "Add / Update Airport",
            Width              = 360,
            SizeToContent      = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner              = this,
            ResizeMode         = ResizeMode.NoResize,
            Background         = this.Background,
            Foreground         = this.Foreground,
            Content            = stack,
        };
        saveBtn.Click   += (_, _) => { win.DialogResult = true;  };
        cancelBtn.Click += (_, _) => { win.DialogResult = false; };

        // Focus ICAO on open
        icaoBox.Loaded += (_, _) => { icaoBox.SelectAll(); icaoBox.Focus(); };

        App.SetTitleBarTheme(win);
        // Cancel, Escape or closing the window gives a result other than true and drops the input.
        if (win.ShowDialog() != true) return;

        // Uppercasing happens before the length check, so "kabe" passes as "KABE". Lat and Lon are
        // not parsed as numbers, so "abc" would be accepted here.
        var icao = icaoBox.Text.Trim().ToUpperInvariant();
        var name = nameBox.Text.Trim();
        var lat  = latBox.Text.Trim();
        var lon  = lonBox.Text.Trim();

        if (icao.Length != 4 || string.IsNullOrWhiteSpace(name) ||
            string.IsNullOrWhiteSpace(lat) || string.IsNullOrWhiteSpace(lon))
        {
            SetStatus("ICAO (4 chars), Name, Lat, and Lon are required.", true);
            return;
        }

        SetStatus($"Saving {icao}...");
        using var client = new ServerApiClient(App.Config.ServerUrl, App.Config.LicenseKey ?? "");
        // IATA and country are sent as trimmed text, so a blank IATA is sent as "" rather than
        // null. A null return means success.
        var err = await client.AdminUpsertAirportAsync(icao, name, lat, lon,
                      iataBox.Text.Trim(), countryBox.Text.Trim());
        if (err is not null) { SetStatus($"Failed: {err}", true); return; }

        SetStatus($"{icao} saved. Clients will pick it up on next startup.");
    }

    /// <summary>
    /// Drops the current selection and clears the form, then unlocks the key box so a new key can
    /// be typed.
    /// </summary>
    private void NewUser_Click(object sender, RoutedEventArgs e)
    {
        _selected = null;
        UsersGrid.SelectedItem = null;
        ClearEditForm();
        // Set after ClearEditForm, which resets it.
        _isNew    = true;
        EditKey.IsReadOnly = false;
        EditKey.Text       = "";
        EditKey.Focus();
        SetStatus("Fill in the form and click Save to create a new user.");
    }

    /// <summary>
    /// Reads the form and sends a create-or-update to the server keyed by license key. `_isNew`
    /// only changes the local checks and the status text. The list reloads only on success.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var key        = EditKey.Text.Trim();
        var username   = EditUsername.Text.Trim();
        var email      = EditEmail.Text.Trim();
        var displayName = EditDisplayName.Text.Trim();
        var password   = EditPassword.Password;
        var tierItem   = EditTier.SelectedItem as ComboBoxItem;
        // With no tier selected, "registered user" is sent.
        var tier       = tierItem?.Content?.ToString() ?? "registered user";
        // A blank or non-numeric value such as "12a" gives null, while "42" gives 42.
        int? downloads = int.TryParse(EditDownloads.Text.Trim(), out var d) ? d : null;

        if (string.IsNullOrWhiteSpace(key)) { SetStatus("License key is required.", true); return; }
        // Editing an existing user may leave the password blank; it is then sent as null below.
        if (_isNew && string.IsNullOrWhiteSpace(password)) { SetStatus("Password is required for new users.", true); return; }

        SetStatus("Saving...");
        using var client = new ServerApiClient(
            App.Config.ServerUrl, App.Config.LicenseKey ?? "");

        // Blank username, password and email become null. The display name is sent even when it is
        // empty.
        var (ok, msg) = await client.AdminSaveUserAsync(
            key, tier, displayName,
            username:           string.IsNullOrWhiteSpace(username)    ? null : username,
            password:           string.IsNullOrWhiteSpace(password)    ? null : password,
            email:              string.IsNullOrWhiteSpace(email)       ? null : email,
            totalDownloads:     downloads);

        if (!ok) { SetStatus($"Save failed: {msg}", true); return; }

        SetStatus(_isNew ? "User created." : "User updated.");
        await RefreshListAsync();
    }

    /// <summary>
    /// Confirms, deletes by the selected user's key, then clears the form and reloads the list.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) { SetStatus("Select a user to delete.", true); return; }

        var result = MessageBox.Show(this,
            $"Delete user '{_selected.Username ?? _selected.Key}'?\nThis cannot be undone.",
            "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        SetStatus("Deleting...");
        using var client = new ServerApiClient(
            App.Config.ServerUrl, App.Config.LicenseKey ?? "");

        // The dialog and the server call both use the key; the username appears only in the prompt
        // text.
        var (ok, msg) = await client.AdminDeleteUserAsync(_selected.Key);
        if (!ok) { SetStatus($"Delete failed: {msg}", true); return; }

        SetStatus("User deleted.");
        ClearEditForm();
        await RefreshListAsync();
    }

    private async void MarkConfirmed_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) { SetStatus("Select a user to confirm.", true); return; }
        // An already-confirmed user is reported without an error colour and without a server call.
        if (_selected.EmailConfirmed) { SetStatus($"{_selected.Username ?? _selected.Key} is already confirmed."); return; }

        SetStatus("Confirming...");
        using var client = new ServerApiClient(
            App.Config.ServerUrl, App.Config.LicenseKey ?? "");

        var (ok, msg) = await client.AdminConfirmEmailAsync(_selected.Key);
        if (!ok) { SetStatus($"Failed: {msg}", true); return; }

        SetStatus($"Email confirmed for {_selected.Username ?? _selected.Key}.");
        await RefreshListAsync();
    }

    /// <summary>
    /// After confirmation, asks the server for a new key for the selected user, shows the new key
    /// in the status line, and reloads the list.
    /// </summary>
    private async void RegenKey_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) { SetStatus("Select a user to regenerate their key.", true); return; }

        var result = MessageBox.Show(this,
            $"Regenerate license key for '{_selected.Username ?? _selected.Key}'?\n\nThe old key will stop working immediately.",
            "Confirm Regenerate", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        SetStatus("Regenerating key...");
        using var client = new ServerApiClient(
            App.Config.ServerUrl, App.Config.LicenseKey ?? "");

        var (ok, newKey, msg) = await client.AdminRegenerateKeyAsync(_selected.Key);
        if (!ok) { SetStatus($"Failed: {msg}", true); return; }

        // If admin regenerated their own key, update local config.
        if (_selected.Key == App.Config.LicenseKey && newKey != null)
        {
            // This must happen before the reload below, because `RefreshListAsync` builds its
            // client from `App.Config.LicenseKey`, and the old key no longer works.
            App.Config.LicenseKey = newKey;
            App.ConfigService.Save(App.Config);
        }

        // The status line is the only place the new key is shown. A later `SetStatus` call, such
        // as the one the reload makes, replaces it.
        SetStatus($"New key: {newKey}");
        ClearEditForm();
        await RefreshListAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ---- helpers ----

    private async Task RefreshListAsync()
    {
        // Every call builds a fresh client from the current config, so a key changed in config
        // takes effect on the next load.
        SetStatus("Loading...");
        using var client = new ServerApiClient(
            App.Config.ServerUrl, App.Config.LicenseKey ?? "");

        var users = await client.AdminGetUsersAsync();
        // Null means the fetch failed, and the grid keeps its previous rows.
        if (users is null) { SetStatus("Failed to load users.", true); return; }

        // Sorts by username and falls back to the key for users without one. The grid gets a new
        // list each time.
        UsersGrid.ItemsSource = users.OrderBy(u => u.Username ?? u.Key).ToList();
        SetStatus($"{users.Count} user(s).");
    }

    /// <summary>
    /// Resets the form to its locked state. The key box becomes read-only again, so only New User
    /// unlocks it.
    /// </summary>
    private void ClearEditForm()
    {
        _isNew                  = false;
        EditUsername.Text       = "";
        EditEmail.Text          = "";
        EditDisplayName.Text    = "";
        EditPassword.Password   = "";
        EditKey.Text            = "";
        EditKey.IsReadOnly      = true;
        // Index 0 is the "registered user" item in the XAML list.
        EditTier.SelectedIndex  = 0;
        EditDownloads.Text      = "";
    }

    /// <summary>
    /// Error messages use a fixed red. Other messages use the theme's subtle brush, and gray is the
    /// fallback when the resource exists but is not a Brush.
    /// </summary>
    private void SetStatus(string message, bool error = false)
    {
        StatusText.Text = message;
        // `FindResource` throws when the key is missing entirely, so the "AppSubtleFg" resource
        // has to be defined for non-error messages.
        StatusText.Foreground = error
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54))
            : FindResource("AppSubtleFg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }
}
