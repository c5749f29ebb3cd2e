/*
 * A WPF window that builds a "fantasy" schedule package for one installed airport and writes it
 * into that airport's databases folder. The constructor fills the hour, density and airport
 * pickers. Generate_Click validates the input and picks a source schedule: the newest installed
 * package, or else a server default cached under AppData and downloaded on demand. It then scans
 * the local fleet, reads the airplane compatibility and terminal counts, and runs the generator
 * off the UI thread before writing the package files and reporting counts. _lastGeneratedDir is
 * set only at the end of a successful run, and OpenLiveBoard_Click relies on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TS3Wingman.Core;

namespace TS3Wingman.Ui
{
    public partial class FantasyScheduleWindow : Window
    {
        /// <summary>
        /// Null until one generation has completed every write step, so the live board button does
        /// nothing before then.
        /// </summary>
        private string? _lastGeneratedDir;

        public FantasyScheduleWindow()
        {
            InitializeComponent();
            // The same "FantasyWindow" key is used for restore and save, so the window reopens
            // where it was closed.
            App.RestoreWindowPosition(this, "FantasyWindow");
            Loaded += (_, __) => App.SetTitleBarTheme(this);
            Closing += (_, __) => App.SaveWindowPosition(this, "FantasyWindow");

            // Populate hour dropdowns
            for (int h = 0; h < 24; h++)
            {
                // The item index equals the hour, so Generate_Click reads SelectedIndex directly
                // as the hour. Start items end in :00 and end items in :59, so equal indices mean
                // one full hour.
                StartHourBox.Items.Add($"{h:00}:00");
                EndHourBox.Items.Add($"{h:00}:59");
            }
            StartHourBox.SelectedIndex = 12; // 12:00
            EndHourBox.SelectedIndex = 13;   // 13:59
            // Generate_Click maps density as (index + 1) * 10 and authenticity as index * 10, so
            // these indices give 100 for each.
            DensityBox.SelectedIndex = 9;        // index 9 = 100%
            AuthenticityBox.SelectedIndex = 10;  // index 10 = 100% (Real)

            // Maximum density: 500% for elite/admin tiers, 400% otherwise
            bool isHighTier = App.UserTier?.ToLowerInvariant() is "elite" or "admin";
            // Items are removed from the end until the count is densityMax / 10. For example, 400
            // leaves 40 items, the last being (39 + 1) * 10 = 400%. A null tier counts as not
            // high.
            int densityMax = isHighTier ? 500 : 400;
            while (DensityBox.Items.Count > densityMax / 10)
                DensityBox.Items.RemoveAt(DensityBox.Items.Count - 1);

            // Populate airport dropdown — all airports that have a database folder
            var installed = AirportScanner.FindInstalledIcaos(App.Config.GamePath ?? "")
                .Select(icao => new AirportItem(
                    icao,
                    AirportDatabase.GetName(icao),
                    AirportCountryFlags.CountryCodeFromIcao(icao),
                    AirportCountryFlags.FlagFromCountryCode(AirportCountryFlags.CountryCodeFromIcao(icao))))
                .ToList();
            // An empty path is passed when GamePath is unset.
            AirportBox.ItemsSource = installed;

            // Pre-select last used airport (case-insensitive), fall back to first
            var last = App.Config.LastAirport?.ToUpperInvariant();
            // When LastAirport is null, Equals returns false for every item, so the first airport
            // is selected instead.
            var match = installed.FirstOrDefault(a => a.Icao.Equals(last, StringComparison.OrdinalIgnoreCase));
            if (match is not null) AirportBox.SelectedItem = match;
            else if (installed.Count > 0) AirportBox.SelectedIndex = 0;
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            var icao = (AirportBox.SelectedItem as AirportItem)?.Icao;
            if (string.IsNullOrWhiteSpace(icao))
            {
                SetStatus("Select an airport.", error: true);
                return;
            }

            int fromHour = StartHourBox.SelectedIndex;
            int toHour = EndHourBox.SelectedIndex;
            // Equal hours are allowed and give a one-hour window.
            if (toHour < fromHour)
            {
                SetStatus("End hour must be after start hour.", error: true);
                return;
            }

            if (string.IsNullOrWhiteSpace(App.Config.GamePath))
            {
                SetStatus("Game path not set — open Settings.", error: true);
                return;
            }

            int density = (DensityBox.SelectedIndex + 1) * 10;
            int authenticity = AuthenticityBox.SelectedIndex * 10;
            bool randomLiveries = SpecialLiveriesCheck.IsChecked == true;
            bool fillGates = FillGatesCheck.IsChecked == true;

            // Locate schedule CSV (.../Airports/{ICAO}/databases/{THEME}/schedule.csv)
            // Server default stays as the fallback when no installed package has one.
            var dbsDir = Path.Combine(App.Config.GamePath, "Airports", icao, "databases");
            // Eligible folders start with "ICAO_", are not fantasy outputs, so generated packages
            // never become a source, and hold a schedule.csv with at least one data row. Sorting
            // names descending and taking the first picks the folder that sorts last.
            string? installedCsv = Directory.Exists(dbsDir)
                ? Directory.EnumerateDirectories(dbsDir)
                    .Where(d => Path.GetFileName(d).StartsWith(icao + "_", StringComparison.OrdinalIgnoreCase) &&
                                !Path.GetFileName(d).Contains("_fantasy_", StringComparison.OrdinalIgnoreCase) &&
                                File.Exists(Path.Combine(d, "schedule.csv")) &&
                                HasScheduleRows(Path.Combine(d, "schedule.csv")))
                    .OrderByDescending(d => d)
                    .Select(d => Path.Combine(d, "schedule.csv"))
                    .FirstOrDefault()
                : null;

            // The cache folder is created even when an installed CSV was found, because
            // serverCsvPath is built from it either way.
            string defaultCacheRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TS3Wingman", "preview", icao);
            Directory.CreateDirectory(defaultCacheRoot);
            string serverCsvPath = Path.Combine(defaultCacheRoot, "schedule.csv");

            // A cached server file with rows is reused across runs; a download happens only when
            // there is no installed source and the cache is missing or header-only.
            if (installedCsv == null && (!File.Exists(serverCsvPath) || !HasScheduleRows(serverCsvPath)))
            {
                if (!App.Config.IsServerMode)
                {
                    SetStatus("Server mode required to download default schedules.", error: true);
                    return;
                }
                SetStatus($"Downloading default schedule for {icao}…");
                using var serverClient = new ServerApiClient(App.Config.ServerUrl, "");
                var ok = await serverClient.EnsureDefaultScheduleAsync(icao, defaultCacheRoot);
                // The row check is repeated after the download, because a reported success may
                // still leave an empty file.
                if (!ok || !HasScheduleRows(serverCsvPath))
                {
                    SetStatus($"No default schedule available for {icao}. Run 'Generate Defaults' in Admin first.", error: true);
                    return;
                }
            }

            var csvPath = installedCsv ?? serverCsvPath;
            var sourceMode = installedCsv != null ? "installed package" : "server default";

            // Scan local fleet data
            SetStatus("Scanning local fleet data…");
            // The fleet scan runs on the thread pool so the window stays responsive; the result is
            // only passed on to the generator.
            var fleet = await Task.Run(() => LocalFleetScanner.Scan(App.Config.GamePath));

            SetStatus($"Generating fantasy schedule from {sourceMode}…");

            string sourceCsv;
            try
            {
                sourceCsv = await File.ReadAllTextAsync(csvPath);
            }
            catch (Exception ex)
            {
                SetStatus($"Read error: {ex.Message}", error: true);
                return;
            }

            // Read compatibility and fetch gate count from terminals.csv
            int minGateCount = 0;
            int cargoStandCount = 0;
            int gaSpotCount = 0;
            // This default is kept when there is no top-level JSON, the key is absent or the read
            // fails. It names both the Airplanes subfolder and the COMPATIBLE line of package.txt.
            string compatibility = "NyergesDesign";
            var airportInstallRoot = Path.Combine(App.Config.GamePath, "Airports", icao);
            var airportConfig = Directory.Exists(airportInstallRoot)
                ? Directory.GetFiles(airportInstallRoot, "*.json", SearchOption.TopDirectoryOnly).FirstOrDefault()
                : null;
            if (airportConfig != null)
            {
                try
                {
                    var jsonText = await File.ReadAllTextAsync(airportConfig);
                    // Captures the string value of the "path_airplanes" key; read errors are
                    // swallowed and the default stays.
                    var match = Regex.Match(jsonText, "\"path_airplanes\"\\s*:\\s*\"([^\"]+)\"");
                    if (match.Success) compatibility = match.Groups[1].Value;
                }
                catch { }
            }

            var ndAirplanesPath = Path.Combine(App.Config.GamePath, "Airplanes", compatibility);

            var databasesInstallRoot = Path.Combine(airportInstallRoot, "databases");
            // The terminals layout comes from the fixed NyergesDesign folder, then the default
            // folder, and does not follow the compatibility value.
            string? terminalsPath = File.Exists(Path.Combine(databasesInstallRoot, "NyergesDesign", "terminals.csv"))
                ? Path.Combine(databasesInstallRoot, "NyergesDesign", "terminals.csv")
                : (File.Exists(Path.Combine(databasesInstallRoot, "default", "terminals.csv"))
                    ? Path.Combine(databasesInstallRoot, "default", "terminals.csv")
                    : null);
            if (terminalsPath != null)
            {
                var assigner = TerminalGateAssigner.Load(terminalsPath);
                // Commercial gates are a minimum only when Fill Gates is checked; cargo and GA
                // counts are always taken from the layout.
                if (fillGates) minGateCount = assigner.CommercialGateCount;
                cargoStandCount = assigner.CargoStandCount;
                gaSpotCount = assigner.GaGateCount;
            }           

            string? csv;

            try
            {
                HashSet<string>? allowedOperators = null;
                // At 100% authenticity the generator is limited to operators named explicitly in
                // terminals.csv; otherwise null leaves operators unrestricted.
                if (authenticity == 100 && terminalsPath != null)
                    allowedOperators = TerminalGateAssigner.GetExplicitOperators(terminalsPath);

                csv = await Task.Run(() => FantasyScheduleGenerator.GenerateCsv(
                    sourceCsv, icao, fromHour, toHour, density, authenticity, randomLiveries, minGateCount,
                    ndAirplanesPath, fleet, allowedOperators: allowedOperators, cargoStandCount: cargoStandCount));
            }
            catch (Exception ex)
            {
                SetStatus($"Generation error: {ex.Message}", error: true);
                return;
            }

            // A null result means the chosen window held no source flights.
            if (csv == null)
            {
                SetStatus($"No flights in the default schedule for {icao} {fromHour:00}:00–{toHour:00}:59.", error: true);
                return;
            }

            // Write to Airports/{ICAO}/databases/ as {ICAO}_fantasy_HHMM_HHMM
            string outputFolder = Path.Combine(App.Config.GamePath, "Airports", icao, "databases",
                $"{icao}_fantasy_{fromHour:00}00_{toHour:00}59");

            // The folder name encodes the window, so hours 12 to 13 give ICAO_fantasy_1200_1359,
            // and regenerating the same window overwrites those files. The "_fantasy_" part is
            // what the source search skips.
            try
            {
                Directory.CreateDirectory(outputFolder);
                await File.WriteAllTextAsync(Path.Combine(outputFolder, "schedule.csv"), csv);
                // GA traffic is generated only when the layout has GA spots; otherwise ga.csv gets
                // just the header row.
                var gaCsv = gaSpotCount > 0
                    ? await Task.Run(() => FantasyScheduleGenerator.GenerateGaCsv(gaSpotCount, fromHour, toHour, sourceCsv, icao))
                    : "callsign,callsign say,airplane type,from (ICAO),to (ICAO),arrive time,departure time,approach altitude override (feet),school (stop and go),School ( touch and go),School (low approach),color,special\n";
                await File.WriteAllTextAsync(Path.Combine(outputFolder, "ga.csv"), gaCsv);
                await File.WriteAllTextAsync(Path.Combine(outputFolder, "package.txt"),
                    $"NAME: {icao} Fantasy {fromHour:00}:00-{toHour:00}:59\n" +
                    $"DESCRIPTION: Auto generated fantasy schedule for {icao} airport\n" +
                    $"<b><color=#1111ff>Developer: TS3Wingman</color></b>\n" +
                    $"COMPATIBLE: {compatibility}\n");

                // The airlines and airports support files are derived from the generated schedule,
                // so they list only what it uses.
                var (airlinesCsv, airportsCsv) = FantasyScheduleGenerator.BuildSupportCsvs(csv);
                await File.WriteAllTextAsync(Path.Combine(outputFolder, "airlines.csv"), airlinesCsv);
                await File.WriteAllTextAsync(Path.Combine(outputFolder, "airports.csv"), airportsCsv);

                // Each pair is a primary and fallback source for freq.csv; when neither exists, no
                // frequency file is copied.
                var sources = new[]
                {
                    (Path.Combine(databasesInstallRoot, "NyergesDesign", "freq.csv"),
                     Path.Combine(databasesInstallRoot, "default", "freq.csv")),
                };
                foreach (var (primary, fallback) in sources)
                {
                    var src = File.Exists(primary) ? primary : File.Exists(fallback) ? fallback : null;
                    if (src != null) File.Copy(src, Path.Combine(outputFolder, "freq.csv"), overwrite: true);
                }

                // At 100% authenticity the installed gate layout is copied unchanged;
                // otherwise catch-all terminals are written for the operators in use.
                if (terminalsPath != null)
                {
                    if (authenticity == 100)
                    {
                        File.Copy(terminalsPath, Path.Combine(outputFolder, "terminals.csv"), overwrite: true);
                    }
                    else
                    {
                        // Rows past the header are split on commas after stripping "\r". Those
                        // with fewer than four columns or an empty first column are dropped.
                        // Columns 0 and 3 then sort each row as commercial or cargo via
                        // IsCargoEntry.
                        var liveRows = csv.Split('\n', StringSplitOptions.None)
                            .Skip(1)
                            .Select(l => l.TrimEnd('\r').Split(','))
                            .Where(cols => cols.Length >= 4 && !string.IsNullOrWhiteSpace(cols[0]))
                            .ToList();
                        var usedCommercial = liveRows
                            .Where(cols => !AircraftTypeMapper.IsCargoEntry(cols[3].Trim(), cols[0].Trim()))
                            .Select(cols => cols[0].Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        var usedCargo = liveRows
                            .Where(cols => AircraftTypeMapper.IsCargoEntry(cols[3].Trim(), cols[0].Trim()))
                            .Select(cols => cols[0].Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        var catchAll = TerminalGateAssigner.MakeCatchAllTerminals(terminalsPath, usedCommercial, usedCargo);
                        // An empty result leaves the package without a terminals.csv.
                        if (!string.IsNullOrEmpty(catchAll))
                            await File.WriteAllTextAsync(Path.Combine(outputFolder, "terminals.csv"), catchAll);
                    }
                }

                
            }
            catch (Exception ex)
            {
                // On any write failure only the status changes; _lastGeneratedDir and the live
                // board button keep their previous state.
                SetStatus($"Write error: {ex.Message}", error: true);
                return;
            }

            // Count the generated flights
            var generatedRows = csv.Split('\n', StringSplitOptions.None)
                .Skip(1)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Split(','))
                .Where(c => c.Length > 7)
                .ToList();

            // Only rows with more than seven columns count. A non-blank column 6 counts as inbound
            // and column 7 as outbound, so a row with both adds to each total.
            int totalFlights = generatedRows.Count;
            int inboundCount = generatedRows.Count(c => !string.IsNullOrWhiteSpace(c[6]));
            int outboundCount = generatedRows.Count(c => !string.IsNullOrWhiteSpace(c[7]));

            // The span is inclusive. For 12 to 13 it is 2, so 25 inbound gives 12.5, which
            // Math.Round's default to-even rounding makes 12 per hour.
            var hourSpan      = toHour - fromHour + 1;
            var inboundPerHr  = (int)Math.Round((double)inboundCount  / hourSpan);
            var outboundPerHr = (int)Math.Round((double)outboundCount / hourSpan);

            _lastGeneratedDir = outputFolder;
            OpenLiveBoardButton.IsEnabled = true;

            SetStatus(
                $"Done — {totalFlights} flights at {density}% density · {icao} {fromHour:00}:00–{toHour:00}:59  |  " +
                $"Inbound: {inboundCount} total ({inboundPerHr}/hr)  ·  Outbound: {outboundCount} total ({outboundPerHr}/hr)");
        }

        private void OpenLiveBoard_Click(object sender, RoutedEventArgs e)
        {
            // Clicks before a successful generation are ignored.
            if (_lastGeneratedDir is null) return;
            FidsWindow.OpenOrFocus(_lastGeneratedDir, this);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// True only when the line after the header is non-blank. A missing file, an unreadable
        /// file, a header-only file or a blank second line all give false, and later rows are not
        /// examined.
        /// </summary>
        private static bool HasScheduleRows(string path)
        {
            try
            {
                using var sr = new StreamReader(path);
                sr.ReadLine();                     // header
                return !string.IsNullOrWhiteSpace(sr.ReadLine());  // data row present?
            }
            catch { return false; }
        }

        private void SetStatus(string msg, bool error = false)
        {
            StatusText.Text = msg;
            // Errors are shown in red; other messages use the AppSubtleFg resource, or gray if
            // that resource is not a Brush.
            StatusText.Foreground = error
                ? new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36))
                : (FindResource("AppSubtleFg") as Brush ?? Brushes.Gray);
        }
    }
}
