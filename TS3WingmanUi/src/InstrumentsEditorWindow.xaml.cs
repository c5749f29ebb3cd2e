/*
 * Lets the user pick an airport and an instrument variant folder under the game's airports root,
 * then edit its package.txt name and description, three key/value CSV files shown in grids, and
 * striplook.csv as raw text, and write them back. Loading follows the selection events: an airport
 * change rebuilds the variant list and then loads files, and a variant change loads files unless
 * _suppressLoad is set. Saving into a built-in variant asks for a new folder name and writes there
 * instead, then reselects the saved folder without reloading its files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

public partial class InstrumentsEditorWindow : UserControl
{
    /// <summary>
    /// Compared case-insensitively. When one of these variants is selected, saving writes to a new,
    /// user-named folder and leaves the selected folder as it is.
    /// </summary>
    private static readonly HashSet<string> BuiltInVariants =
        new(StringComparer.OrdinalIgnoreCase) { "Day", "Night", "default" };

    /// <summary>
    /// Set while the variant list is rebuilt, so that VariantBox_SelectionChanged skips LoadFiles;
    /// the code that set it loads files once itself, or not at all after a save.
    /// </summary>
    private bool _suppressLoad;

    public InstrumentsEditorWindow()
    {
        InitializeComponent();
        // Setting AirportBox's selection in LoadAirports raises SelectionChanged, which is what
        // loads the variants and files.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadAirports();
    }

    // ---- Population ----

    private void LoadAirports()
    {
        var gamePath = App.Config.GamePath;
        // With no game path configured, the airport list stays empty.
        if (string.IsNullOrWhiteSpace(gamePath)) return;

        var airportsRoot = AirportScanner.ResolveAirportsRoot(gamePath);
        if (airportsRoot is null) return;

        // Lists only four-character folder names that contain an "instruments" subfolder,
        // upper-cased and sorted; for example, "egll" is listed as "EGLL".
        var airports = Directory.GetDirectories(airportsRoot)
            .Select(d => Path.GetFileName(d).ToUpperInvariant())
            .Where(n => n.Length == 4 && Directory.Exists(Path.Combine(airportsRoot, n, "instruments")))
            .OrderBy(n => n)
            .ToList();

        AirportBox.ItemsSource = airports;

        // Reselects the configured last airport if it is still listed, and otherwise the first
        // one.
        var last = App.Config.LastAirport?.ToUpperInvariant();
        if (last is not null && airports.Contains(last))
            AirportBox.SelectedItem = last;
        else if (airports.Count > 0)
            AirportBox.SelectedIndex = 0;
    }

    private void LoadVariants()
    {
        var icao = AirportBox.SelectedItem as string;
        if (icao is null) return;

        var airportsRoot = AirportScanner.ResolveAirportsRoot(App.Config.GamePath);
        var instrDir = Path.Combine(airportsRoot, icao, "instruments");

        // If the instruments folder is missing, the list falls back to a single "default" entry.
        if (!Directory.Exists(instrDir))
        {
            VariantBox.ItemsSource = new List<string> { "default" };
            VariantBox.SelectedIndex = 0;
            return;
        }

        var variants = Directory.GetDirectories(instrDir)
            .Select(d => Path.GetFileName(d))
            .OrderBy(n => n)
            .ToList();

        VariantBox.ItemsSource = variants;

        // Prefers a variant named exactly "default"; otherwise the first name in sorted order is
        // selected.
        var defaultIdx = variants.IndexOf("default");
        VariantBox.SelectedIndex = defaultIdx >= 0 ? defaultIdx : 0;
    }

    private void LoadFiles()
    {
        var icao = AirportBox.SelectedItem as string;
        if (icao is null) return;
        var variant = VariantBox.SelectedItem as string;
        if (variant is null) return;

        var airportsRoot = AirportScanner.ResolveAirportsRoot(App.Config.GamePath);
        var dir = Path.Combine(airportsRoot, icao, "instruments", variant);

        // package.txt
        var pkgPath = Path.Combine(dir, "package.txt");
        // Without package.txt, the name is generated, for example "EGLL Day instruments", and the
        // description is blank.
        if (File.Exists(pkgPath))
        {
            var lines = File.ReadAllLines(pkgPath);
            PkgName.Text        = GetPkgValue(lines, "NAME");
            PkgDescription.Text = GetPkgValue(lines, "DESCRIPTION");
        }
        else
        {
            PkgName.Text        = $"{icao} {variant} instruments";
            PkgDescription.Text = "";
        }

        // adirslook.csv
        var adirPath = Path.Combine(dir, "adirslook.csv");
        // A missing CSV gives an empty row list, so the grid is empty and saving writes an empty
        // file.
        AdirGrid.ItemsSource = LoadKvFile(adirPath);

        // dbrightlook.csv
        var radarPath = Path.Combine(dir, "dbrightlook.csv");
        RadarGrid.ItemsSource = LoadKvFile(radarPath);

        // weatherlook.csv
        var weatherPath = Path.Combine(dir, "weatherlook.csv");
        WeatherGrid.ItemsSource = LoadKvFile(weatherPath);

        // striplook.csv — raw text
        var stripPath = Path.Combine(dir, "striplook.csv");
        // striplook.csv is not parsed; it is shown and saved as plain text.
        StripText.Text = File.Exists(stripPath) ? File.ReadAllText(stripPath) : string.Empty;
    }

    // ---- Helpers ----

    private static string GetPkgValue(string[] lines, string key)
    {
        // The first line that starts with "KEY: " (case-insensitive) wins, and the rest of that
        // line is returned as is; for example, "Name: Foo" with key NAME gives "Foo". If no line
        // matches, the result is empty.
        var prefix = key + ": ";
        var match = Array.Find(lines,
            l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return match is not null ? match[prefix.Length..] : string.Empty;
    }

    private static List<KvRow> LoadKvFile(string path)
    {
        if (!File.Exists(path)) return new List<KvRow>();

        var rows = new List<KvRow>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line)) continue;

            // The line is split at the first comma only, so a value may contain commas. Both parts
            // are trimmed and quote characters are stripped from the value's ends; for example, `
            // alt , "1,2" ` gives key "alt" and value "1,2". Blank lines and lines without a comma
            // are dropped.
            var comma = line.IndexOf(',');
            if (comma < 0) continue;

            var k = line[..comma].Trim();
            var v = line[(comma + 1)..].Trim().Trim('"');

            rows.Add(new KvRow(k, v));
        }
        return rows;
    }

    // ---- Save ----

    private void SaveFiles()
    {
        var icao = AirportBox.SelectedItem as string;
        if (icao is null) return;
        var variant = VariantBox.SelectedItem as string;
        if (variant is null) return;

        // Commit any pending grid edits
        AdirGrid.CommitEdit(DataGridEditingUnit.Row, true);
        RadarGrid.CommitEdit(DataGridEditingUnit.Row, true);
        WeatherGrid.CommitEdit(DataGridEditingUnit.Row, true);

        var airportsRoot = AirportScanner.ResolveAirportsRoot(App.Config.GamePath);

        string targetDir;
        // The suggested name is the ICAO code, "_Custom_" and today's date as yyyyMMdd.
        if (BuiltInVariants.Contains(variant))
        {
            // Prompt for a new name
            var defaultName = $"{icao}_Custom_{DateTime.Now:yyyyMMdd}";
            var newName = InputDialog.Show(
                Window.GetWindow(this)!,
                $"Enter a name for the new instrument package folder in {icao}/instruments/:",
                "New Instrument Package",
                defaultName);

            // An empty or whitespace answer is treated as a cancel.
            if (string.IsNullOrWhiteSpace(newName)) return; // cancelled

            // Sanitize: strip path-invalid chars
            newName = string.Concat(newName.Split(Path.GetInvalidFileNameChars())).Trim();
            if (string.IsNullOrWhiteSpace(newName)) return;

            targetDir = Path.Combine(airportsRoot, icao, "instruments", newName);
            // An existing folder is used only after a Yes. Files are overwritten by name, and any
            // other files in that folder stay.
            if (Directory.Exists(targetDir) &&
                MessageBox.Show($"Folder '{newName}' already exists. Overwrite?",
                    "Instruments Editor",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }
        else
        {
            targetDir = Path.Combine(airportsRoot, icao, "instruments", variant);
        }

        Directory.CreateDirectory(targetDir);

        // package.txt
        var pkgContent =
            $"NAME: {PkgName.Text}{Environment.NewLine}" +
            $"DESCRIPTION: {PkgDescription.Text}{Environment.NewLine}";
        File.WriteAllText(Path.Combine(targetDir, "package.txt"), pkgContent);

        // adirslook.csv
        var adirRows = AdirGrid.ItemsSource as List<KvRow>;
        // A grid whose ItemsSource is not a List<KvRow> is skipped, and any file of that name in
        // the target folder is left unchanged.
        if (adirRows is not null)
            WriteKvFile(Path.Combine(targetDir, "adirslook.csv"), adirRows);

        // dbrightlook.csv
        var radarRows = RadarGrid.ItemsSource as List<KvRow>;
        if (radarRows is not null)
            WriteKvFile(Path.Combine(targetDir, "dbrightlook.csv"), radarRows);

        // weatherlook.csv
        var weatherRows = WeatherGrid.ItemsSource as List<KvRow>;
        if (weatherRows is not null)
            WriteKvFile(Path.Combine(targetDir, "weatherlook.csv"), weatherRows);

        // striplook.csv — raw text
        File.WriteAllText(Path.Combine(targetDir, "striplook.csv"), StripText.Text);

        // Refresh variants and select the saved variant
        var savedName = Path.GetFileName(targetDir);
        // The flag stops LoadVariants and the reselection from reloading files, so the editor
        // keeps the current edits, now shown under the saved folder. The finally block clears the
        // flag even if refreshing fails.
        _suppressLoad = true;
        try
        {
            LoadVariants();
            VariantBox.SelectedItem = savedName;
        }
        finally
        {
            _suppressLoad = false;
        }

        MessageBox.Show($"Saved to {icao}/instruments/{savedName}/",
            "Instruments Editor", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static void WriteKvFile(string path, List<KvRow> rows)
    {
        var lines = rows.Select(r =>
        {
            // Values that contain a comma are written in quotes, and keys are written unchanged;
            // for example, key alt with value 1,2 becomes alt,"1,2", and LoadKvFile strips the
            // quotes again.
            var val = r.Value.Contains(',') ? $"\"{r.Value}\"" : r.Value;
            return $"{r.Key},{val}";
        });

        File.WriteAllLines(path, lines);
    }

    // ---- Event handlers ----

    private void AirportBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // LoadVariants changes VariantBox's selection, and the flag stops that change from loading
        // files early. LoadFiles then runs once for the new airport and its selected variant.
        _suppressLoad = true;
        LoadVariants();
        _suppressLoad = false;
        LoadFiles();
    }

    private void VariantBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressLoad) return;
        LoadFiles();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
        => SaveFiles();

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var icao = AirportBox.SelectedItem as string;
        if (icao is null) return;
        var variant = VariantBox.SelectedItem as string;
        if (variant is null) return;

        var airportsRoot = AirportScanner.ResolveAirportsRoot(App.Config.GamePath);
        var dir = Path.Combine(airportsRoot, icao, "instruments", variant);

        if (Directory.Exists(dir))
            System.Diagnostics.Process.Start("explorer.exe", new[] { dir });
    }
}
