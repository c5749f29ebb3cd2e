/*
 * Collects the game folder, the aircraft pack and, when required, a login for the first-run setup
 * dialog, and can check for, download and launch an update installer. The constructor fills the
 * form and starts loading the pack list from the server in the background. Login_Click stores the
 * returned license key and username in public properties. Save_Click closes the dialog with a true
 * result only when a key is available (or login is not required) and the game folder exists.
 * Updates run from CheckForUpdates_Click or TriggerUpdate into DownloadAndInstallAsync, which
 * shuts the application down once the installer has started.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

public partial class FirstRunWindow : Window
{
    private readonly string _serverUrl;
    private readonly bool _loginRequired;

    public string GamePath => GamePathBox.Text.Trim();
    /// <summary>
    /// Reads the Tag of the selected ComboBoxItem, falls back to the selected item's own text for
    /// other item types, and falls back to the built-in default pack name when nothing is selected.
    /// </summary>
    public string AircraftPack => (AircraftPackCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                               ?? AircraftPackCombo.SelectedItem?.ToString() ?? "NyergesDesign";
    /// <summary>
    /// Null until a login in this window succeeds; Save_Click treats a non-null value as proof of
    /// login.
    /// </summary>
    public string? NewLicenseKey { get; private set; }   // set after login/create
    public string? NewUsername { get; private set; }

    /// <summary>
    /// With loginRequired false the login section is hidden and the constructor returns early, so
    /// an existing username is not shown in that case.
    /// </summary>
    public FirstRunWindow(string? existingUsername, string? existingGamePath, string serverUrl, bool loginRequired = true, string aircraftPack = "NyergesDesign")
    {
        InitializeComponent();
        // The title bar and version text are set on Loaded, once the window exists; a handler
        // added later by TriggerUpdate runs after this one and overwrites the version text.
        Loaded += (_, _) =>
        {
            App.SetTitleBarTheme(this, null);
            UpdateStatusText.Text = $"v{AppVersion.Current}";
        };

        _serverUrl = serverUrl;
        _loginRequired = loginRequired;
        GamePathBox.Text = existingGamePath ?? "";
        // Not awaited: the constructor does not wait for the server, and the combo fills whenever
        // the call completes; failures are handled inside the method.
        _ = PopulatePackComboAsync(aircraftPack);

        if (!loginRequired)
        {
            LoginSection.Visibility = Visibility.Collapsed;
            return;
        }

        if (!string.IsNullOrWhiteSpace(existingUsername))
        {
            UsernameBox.Text = existingUsername;
            LoginStatus.Text = "Logged in as " + existingUsername;
            // An existing login is shown in the theme's normal foreground, unlike the green that
            // SetLoginStatus uses for a login made in this window.
            LoginStatus.Foreground = FindResource("AppFg") as System.Windows.Media.Brush;
        }
    }

    private async Task PopulatePackComboAsync(string preferredPack)
    {
        List<string> packs;
        try
        {
            using var client = new ServerApiClient(_serverUrl, "");
            packs = await client.GetAircraftPacksAsync();
            // An empty list and any exception both give the same two built-in packs, so the combo
            // is never left empty.
            if (packs.Count == 0) packs = new List<string> { "default", "JustFlight" };
        }
        catch
        {
            packs = new List<string> { "default", "JustFlight" };
        }

        // Puts "default" first, the other built-in pack second, then the rest alphabetically
        // ignoring case; for example [Zeta, alpha, default] becomes [default, alpha, Zeta].
        packs = packs
            .OrderBy(p => string.Equals(p, "default", StringComparison.OrdinalIgnoreCase) ? 0 :
                          string.Equals(p, "JustFlight", StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Clearing removes any items defined in markup. The preferred pack is matched ignoring
        // case, and if it is not in the list the first entry is selected.
        AircraftPackCombo.Items.Clear();
        foreach (var pack in packs)
        {
            var item = new ComboBoxItem { Content = pack, Tag = pack };
            AircraftPackCombo.Items.Add(item);
            if (string.Equals(pack, preferredPack, StringComparison.OrdinalIgnoreCase))
                item.IsSelected = true;
        }
        if (AircraftPackCombo.SelectedItem is null && AircraftPackCombo.Items.Count > 0)
            AircraftPackCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Only schedules work for the Loaded event, so it has an effect only when called before the
    /// window is shown; the download then starts without the confirmation prompt used by the manual
    /// check.
    /// </summary>
    public void TriggerUpdate(UpdateInfo info)
    {
        Loaded += async (_, _) =>
        {
            UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x3f, 0xb9, 0x50));
            UpdateStatusText.Text = $"v{info.Version} available — downloading...";
            await DownloadAndInstallAsync(info.DownloadUrl);
        };
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Select your Tower Simulator 3 folder",
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, and only an explicit true means a folder was chosen;
        // cancelling leaves the text unchanged.
        if (dlg.ShowDialog(this) == true)
            GamePathBox.Text = dlg.FolderName;
    }

    /// <summary>
    /// Async void handler: only InvalidOperationException is caught here, and a null result is
    /// reported as the server being unreachable.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            SetLoginStatus("Enter username and password.", false);
            return;
        }

        // The button stays disabled during the request and is re-enabled in finally on every path,
        // including the early return on a null result.
        LoginButton.IsEnabled = false;
        SetLoginStatus("Logging in...", null);
        try
        {
            using var client = new ServerApiClient(_serverUrl, "");
            var result = await client.LoginAsync(username, password);
            if (result is null)
            {
                SetLoginStatus("Could not reach server. Check your connection.", false);
                return;
            }
            // Both properties are set only on success, so a later failed login leaves earlier
            // values in place.
            NewLicenseKey = result.LicenseKey;
            NewUsername = username;
            // A null Tier leaves an empty text after the separator.
            SetLoginStatus($"Logged in as {username}  ·  {result.Tier?.ToUpperInvariant()}", true);
        }
        catch (InvalidOperationException ex)
        {
            SetLoginStatus(ex.Message, false);
        }
        finally { LoginButton.IsEnabled = true; }
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        new ChangePasswordWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// success true gives green, false gives red, and null gives the subtle theme brush, or gray
    /// when that resource is not a Brush.
    /// </summary>
    private void SetLoginStatus(string message, bool? success)
    {
        LoginStatus.Text = message;
        LoginStatus.Foreground = success switch
        {
            true  => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50)),
            false => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36)),
            _     => FindResource("AppSubtleFg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // If login is required, the user must have logged in or already be logged in
        var haveKey = !_loginRequired
                   || NewLicenseKey is not null
                   || !string.IsNullOrWhiteSpace(App.Config.LicenseKey);

        if (!haveKey)
        {
            System.Windows.MessageBox.Show(this, "Please log in before saving.", "Login Required",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // The folder must exist at save time; GamePath is trimmed, so surrounding spaces are
        // ignored.
        if (string.IsNullOrWhiteSpace(GamePath) || !System.IO.Directory.Exists(GamePath))
        {
            System.Windows.MessageBox.Show(this, "Game folder must be a valid folder.",
                "Missing Info", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult ends ShowDialog with true, after which GamePath, AircraftPack and
        // the new login values can be read.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// The button is re-enabled on every outcome except going ahead with the download, where
    /// DownloadAndInstallAsync takes over the button state.
    /// </summary>
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        UpdateStatusText.Text = "Checking...";
        UpdateStatusText.Foreground = FindResource("AppSubtleFg") as System.Windows.Media.Brush
                                      ?? System.Windows.Media.Brushes.Gray;

        using var client = new ServerApiClient(_serverUrl, "");
        // A null result is treated as the server being unreachable.
        var info = await client.CheckForUpdateAsync();

        if (info is null)
        {
            UpdateStatusText.Text = "Could not reach server.";
            CheckUpdateButton.IsEnabled = true;
            return;
        }

        // IsNewerVersion returns false when either version fails to parse, so an unparsable
        // version is reported as up to date.
        if (!IsNewerVersion(info.Version, AppVersion.Current))
        {
            UpdateStatusText.Text = $"v{AppVersion.Current} — you're up to date.";
            CheckUpdateButton.IsEnabled = true;
            return;
        }

        UpdateStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x3f, 0xb9, 0x50));
        UpdateStatusText.Text = $"v{info.Version} available!";

        var confirm = System.Windows.MessageBox.Show(this,
            $"Version {info.Version} is available.\nDownload and install now?",
            "Update Available",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Information);

        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            CheckUpdateButton.IsEnabled = true;
            return;
        }

        await DownloadAndInstallAsync(info.DownloadUrl);
    }

    /// <summary>
    /// Compares only the text before the first space. For example, remote "1.4.0 beta" and current
    /// "1.3.9" parse to 1.4.0 &gt; 1.3.9, which gives true; equal versions give false.
    /// </summary>
    private static bool IsNewerVersion(string remote, string current)
    {
        string Numeric(string v) => v.Split(' ')[0];
        return System.Version.TryParse(Numeric(remote), out var r)
            && System.Version.TryParse(Numeric(current), out var c)
            && r > c;
    }

    /// <summary>
    /// On success the application shuts down after the installer starts; on either failure a
    /// message is shown and the check button comes back.
    /// </summary>
    private async Task DownloadAndInstallAsync(string downloadUrl)
    {
        UpdateStatusText.Text = "Downloading...";
        UpdateStatusText.Foreground = FindResource("AppSubtleFg") as System.Windows.Media.Brush
                                      ?? System.Windows.Media.Brushes.Gray;
        CheckUpdateButton.IsEnabled = false;

        // A new folder for each download, so no file placed at a known temp path is run.
        var tempSetup = System.IO.Path.Combine(System.IO.Directory.CreateTempSubdirectory("TS3Wingman-").FullName, "TS3Wingman-Setup.exe");
        try
        {
            using var http = new System.Net.Http.HttpClient();
            // The whole installer is read into memory before it is written to disk.
            var bytes = await http.GetByteArrayAsync(downloadUrl);
            await System.IO.File.WriteAllBytesAsync(tempSetup, bytes);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, $"Download failed: {ex.Message}", "Update Failed",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            UpdateStatusText.Text = "Download failed.";
            CheckUpdateButton.IsEnabled = true;
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = tempSetup,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, $"Failed to launch installer: {ex.Message}", "Update Failed",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            UpdateStatusText.Text = "Installer launch failed.";
            CheckUpdateButton.IsEnabled = true;
            return;
        }

        // Reached only when Process.Start did not throw; shutdown does not wait for the installer
        // process to finish.
        System.Windows.Application.Current.Shutdown();
    }

}
