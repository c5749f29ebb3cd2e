/*
 * Displays the CSV files of one package folder in a DataGrid, one file per tab. LoadTab rebuilds
 * the columns from the header row and turns each data line into a dictionary keyed by trimmed
 * header, with ParseCsvLine doing the splitting. It then wraps the list in a collection view whose
 * filter reads the search box. When an operator(color) column exists, a leading image column binds
 * to each row's __logo__ entry, which LoadLogosAsync fills in the background with one fetch per
 * distinct operator code. Every method shares _packageDir and _allRows, and each tab switch clears
 * and reloads them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace TS3Wingman.Ui;

public partial class ScheduleViewerWindow : UserControl
{
    private string _packageDir = "";
    private string _currentFile = "";
    private ICollectionView? _view;
    /// <summary>
    /// Holds the rows of the current file, keyed by trimmed header plus the __logo__ and __code__
    /// entries. It is cleared and refilled by every LoadTab.
    /// </summary>
    private List<Dictionary<string, object?>> _allRows = new();

    /// <summary>
    /// With an empty path nothing is loaded, and the grid stays empty until LoadPackage supplies a
    /// folder.
    /// </summary>
    public ScheduleViewerWindow() : this(string.Empty) { }

    public ScheduleViewerWindow(string packageDir)
    {
        InitializeComponent();
        _packageDir = packageDir;
        if (string.IsNullOrEmpty(packageDir)) return;
        PackageLabel.Text = Path.GetFileName(packageDir);
        LoadTab("schedule.csv");
    }

    /// <summary>
    /// Switches the control to another package folder and shows that folder's schedule.csv.
    /// </summary>
    public void LoadPackage(string packageDir)
    {
        _packageDir = packageDir;
        if (string.IsNullOrEmpty(packageDir)) return;
        PackageLabel.Text = Path.GetFileName(packageDir);
        LoadTab("schedule.csv");
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        if (Grid == null) return; // XAML not yet initialized
        // Maps the checked radio button to its file name; any other sender falls back to
        // schedule.csv.
        var fileName = sender is RadioButton rb
            ? rb == TabSchedule ? "schedule.csv"
            : rb == TabGa ? "ga.csv"
            : rb == TabAirlines ? "airlines.csv"
            : rb == TabAirports ? "airports.csv"
            : "schedule.csv"
            : "schedule.csv";
        // Clearing the search first keeps old filter text from hiding rows of the newly loaded
        // file.
        SearchBox.Text = "";
        LoadTab(fileName);
    }

    private void LoadTab(string fileName)
    {
        _currentFile = Path.Combine(_packageDir, fileName);
        Grid.Columns.Clear();
        _allRows.Clear();

        // A missing or empty file ends here after columns and rows have been cleared, with only
        // the stats label saying why.
        if (!File.Exists(_currentFile))
        {
            StatsLabel.Text = $"{fileName} not found";
            return;
        }

        var lines = File.ReadAllLines(_currentFile);
        if (lines.Length == 0) { StatsLabel.Text = "Empty file"; return; }

        // Header — first column with logos
        var headers = ParseCsvLine(lines[0]);
        // The logo column is added only when a header cell equals operator(color) after trimming.
        var hasOperator = headers.Any(h => h.Trim() == "operator(color)");

        if (hasOperator)
        {
            // Logo column as first
            var logoCol = new DataGridTemplateColumn
            {
                Header = "",
                Width = new DataGridLength(54),
                CanUserResize = false,
                CanUserSort = false,
            };
            // The cell template is built in code. It is an Image bound through the indexer path to
            // the row's "__logo__" key and scaled uniformly into 48 by 30.
            var template = new DataTemplate();
            var image = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
            image.SetBinding(System.Windows.Controls.Image.SourceProperty,
                new System.Windows.Data.Binding("[__logo__]"));
            image.SetValue(System.Windows.FrameworkElement.HeightProperty, 30.0);
            image.SetValue(System.Windows.FrameworkElement.WidthProperty, 48.0);
            image.SetValue(System.Windows.Controls.Image.StretchProperty, System.Windows.Media.Stretch.Uniform);
            image.SetValue(System.Windows.Media.RenderOptions.BitmapScalingModeProperty,
                System.Windows.Media.BitmapScalingMode.HighQuality);
            template.VisualTree = image;
            logoCol.CellTemplate = template;
            Grid.Columns.Add(logoCol);
        }

        var firstCol = true;
        foreach (var rawHeader in headers)
        {
            var trimmed = rawHeader.Trim();
            // Known headers get short display names, but the binding below still uses the trimmed
            // raw header, because that is the key each row dictionary uses.
            var displayHeader = trimmed switch
            {
                "operator(color)" => "Airline",
                "airline (callsign)" => "Callsign",
                "flight number" => "Flight #",
                "airplane type" => "Type",
                "from  (ICAO)" => "From",
                "to (ICAO)" => "To",
                "approach time" => "Arrival",
                "departure time" => "Departure",
                "approach altitude override (feet)" => "Alt Override",
                " registration" => "Reg",
                "registration" => "Reg",
                _ => trimmed
            };
            // The first data column gets 2.5 star width and the rest 1 star each. With four data
            // columns, the first takes 2.5 of 5.5 shares of the star space.
            var col = new DataGridTextColumn
            {
                Header = displayHeader,
                Binding = new System.Windows.Data.Binding($"[{trimmed}]"),
                Width = firstCol ? new DataGridLength(2.5, DataGridLengthUnitType.Star)
                        : new DataGridLength(1, DataGridLengthUnitType.Star)
            };
            Grid.Columns.Add(col);
            firstCol = false;
        }

        // Rows
        foreach (var line in lines.Skip(1))
        {
            // Blank lines, including a trailing one, produce no row.
            if (string.IsNullOrWhiteSpace(line)) continue;
            var cells = ParseCsvLine(line);
            var row = new Dictionary<string, object?>();
            // Missing trailing cells become empty strings and cells beyond the header count are
            // dropped. If two headers trim to the same text, the later cell's value wins.
            for (var i = 0; i < headers.Length; i++)
                row[headers[i].Trim()] = i < cells.Length ? cells[i] : "";

            // Resolve the airline display name (icao_code for grouping/logo lookup)
            string? icao = null;
            // The raw operator code is kept in icao before the cell text is replaced with the
            // database name, so logo lookup still uses the code.
            if (row.TryGetValue("operator(color)", out var opObj) &&
                opObj is string opStr &&
                !string.IsNullOrWhiteSpace(opStr))
            {
                icao = opStr;
                var db = TS3Wingman.Core.AirlineDatabase.Get(opStr);
                if (!string.IsNullOrWhiteSpace(db.Name) && db.Name != opStr)
                    row["operator(color)"] = db.Name;
            }

            // Placeholder logo + code for async fetch
            row["__logo__"] = "";
            // Rows without an operator code get an empty __code__, which LoadLogosAsync skips.
            row["__code__"] = icao ?? "";

            _allRows.Add(row);
        }

        // CollectionView for filtering
        var cvs = new CollectionViewSource { Source = _allRows };
        // Filtering runs through the view, so _allRows stays complete and UpdateStats can still
        // report the total.
        _view = cvs.View;
        _view.Filter = ApplyFilter;
        Grid.ItemsSource = _view;

        UpdateStats();
        // Not awaited: the grid shows at once, and logos appear as each fetch completes.
        if (hasOperator) _ = LoadLogosAsync(_allRows);
    }

    private async Task LoadLogosAsync(List<Dictionary<string, object?>> rows)
    {
        // Each distinct code is fetched only once; 200 rows from three airlines lead to three
        // fetches.
        var codes = rows
            .Select(r => r.TryGetValue("__code__", out var c) && c is string s ? s : "")
            .Where(c => !string.IsNullOrEmpty(c))
            .Distinct()
            .ToList();

        foreach (var code in codes)
        {
            var bitmap = await AirlineLogoService.FetchAsync(code);
            // A failed fetch leaves those rows' __logo__ as the empty string.
            if (bitmap == null) continue;

            // Row updates and the view refresh are queued on the control's dispatcher.
            await Dispatcher.InvokeAsync(() =>
            {
                var affected = rows.Where(r =>
                    r.TryGetValue("__code__", out var c) && c is string s && s == code);
                foreach (var row in affected)
                {
                    row["__logo__"] = null;       // force CollectionView re-eval
                    row["__logo__"] = bitmap;    // restore as BitmapImage
                }
                _view?.Refresh();                // trigger DataGrid re-bind
            });
        }
    }

    /// <summary>
    /// A row matches when any string cell contains the search text, ignoring case; non-string
    /// values such as loaded logos are never matched. An empty search shows every row.
    /// </summary>
    private bool ApplyFilter(object obj)
    {
        var filter = SearchBox?.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(filter)) return true;
        if (obj is not Dictionary<string, object?> row) return false;
        return row.Values.Any(v => v is string s && s.Contains(filter, StringComparison.OrdinalIgnoreCase));
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _view?.Refresh();
        UpdateStats();
    }

    private void UpdateStats()
    {
        if (_view == null) return;
        // Counts the rows passing the filter by enumerating the view. With 1200 total and 40
        // matching, the label reads "40 of 1,200 flights".
        var visible = _view.Cast<object>().Count();
        var total = _allRows.Count;
        StatsLabel.Text = visible == total
            ? $"{total:N0} flights"
            : $"{visible:N0} of {total:N0} flights";
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Explorer is started only when the package folder exists.
        if (Directory.Exists(_packageDir))
            System.Diagnostics.Process.Start("explorer.exe", new[] { _packageDir });
    }

    /// <summary>
    /// Splits one CSV line on commas outside quotes. Quote characters toggle quoted mode and are
    /// not kept, and a doubled quote inside quotes adds one literal quote. For example,
    /// a,"b,c","say ""hi""" gives the three fields a, then b,c, then say "hi". Fields are not
    /// trimmed.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                { current.Append('"'); i++; }
                else
                    inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // The last field is added after the loop, so an empty line yields one empty field and a
        // trailing comma yields a trailing empty field.
        parts.Add(current.ToString());
        return parts.ToArray();
    }
}
