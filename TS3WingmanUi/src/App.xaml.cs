/*
 * Starts the WPF application and shares its settings with every window. Startup runs in a fixed
 * order: a named mutex allows only one instance, the config is loaded, the logo service gets the
 * server URL, and the theme is applied. A login dialog then appears if no license key is stored,
 * and a setup dialog if no game path is stored. Only then is the main window shown. Static helpers
 * read and write the shared Config to switch theme dictionaries, keep window bounds and darken
 * native title bars. AirportDisplay labels an ICAO code with a flag emoji built from a country
 * code.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

public partial class App : Application
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
    /// <summary>
    /// When this window attribute is set to 1 the title bar is drawn dark, and when it is set to 0
    /// it is drawn light.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>
    /// One shared, mutable Config. The helpers below change it and write it to disk through
    /// ConfigService.Save.
    /// </summary>
    public static AppConfig Config { get; private set; } = new();
    public static ConfigService ConfigService { get; private set; } = new();
    public static string? UserTier { get; set; }
    private static System.Threading.Mutex? _instanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The process asks to own the mutex at once. If createdNew is false, another process
        // already holds this name.
        _instanceMutex = new System.Threading.Mutex(true, "TS3Wingman_SingleInstance", out var createdNew);
        if (!createdNew)
        {
            // Not owned here, so OnExit must not release it.
            _instanceMutex.Dispose();
            _instanceMutex = null;
            MessageBox.Show("TS3Wingman is already running.", "Already Running",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Returning after Shutdown stops the rest of startup from opening any windows.
            Shutdown();
            return;
        }

        try
        {
            base.OnStartup(e);

            Config = ConfigService.LoadOrCreateDefault();
            AirlineLogoService.SetServerUrl(Config.ServerUrl);
            ApplyTheme(Config.DarkMode, saveConfig: false);

            // With the default OnLastWindowClose mode, closing a startup dialog while it is the
            // only window would end the app before MainWindow opens.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (string.IsNullOrWhiteSpace(Config.LicenseKey))
            {
                var start = new LoginWindow();
                // ShowDialog returns a nullable bool, so cancelling or closing the dialog, not
                // just a false result, exits.
                if (start.ShowDialog() != true) { Shutdown(); return; }
                Config.LicenseKey = start.LicenseKey;
                Config.Username = start.Username;
                ConfigService.Save(Config);
            }

            if (string.IsNullOrWhiteSpace(Config.GamePath))
            {
                var setup = new FirstRunWindow(Config.Username, Config.GamePath, Config.ServerUrl);
                if (setup.ShowDialog() != true) { Shutdown(); return; }
                Config.GamePath = setup.GamePath;
                Config.AircraftPack = setup.AircraftPack;
                ConfigService.Save(Config);
            }

            // After the dialogs are done, the app ends when the main window closes.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Startup Crash", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // This is null when the instance check failed, so only the owning instance releases the
        // mutex.
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    public static void ApplyTheme(bool dark, bool saveConfig = true)
    {
        var merged = Current.Resources.MergedDictionaries;
        // The current theme is found by "/Themes/" in its Source and removed before the new one is
        // added, so only one theme dictionary stays merged.
        var existing = merged.FirstOrDefault(d =>
            d.Source != null && d.Source.ToString().Contains("/Themes/"));
        if (existing != null) merged.Remove(existing);

        merged.Add(new ResourceDictionary
        {
            Source = new Uri(
                $"pack://application:,,,/Themes/{(dark ? "Dark" : "Light")}.xaml")
        });

        foreach (Window w in Current.Windows)
            SetTitleBarTheme(w, dark);

        // Startup passes false because the value was just read from the config.
        if (saveConfig)
        {
            Config.DarkMode = dark;
            ConfigService.Save(Config);
        }
    }

public static void RestoreWindowPosition(Window window, string key)
{
    // With no saved entry, the window keeps its own startup placement.
    if (!Config.WindowPositions.TryGetValue(key, out var pos))
        return;

    // Example: a virtual screen with left 0 and width 1920 turns a saved Left of 2500 into
    // min(2500, 1820) = 1820.
    var screenWidth  = SystemParameters.VirtualScreenWidth;
    var screenHeight = SystemParameters.VirtualScreenHeight;

    // Clamp to keep at least 100px visible on screen
    var left = Math.Max(SystemParameters.VirtualScreenLeft,
                        Math.Min(pos.Left, SystemParameters.VirtualScreenLeft + screenWidth - 100));
    // The top edge keeps 40px on screen. With top 0 and height 1080, a saved Top of -300 becomes
    // max(0, min(-300, 1040)) = 0.
    var top  = Math.Max(SystemParameters.VirtualScreenTop,
                        Math.Min(pos.Top,  SystemParameters.VirtualScreenTop  + screenHeight - 40));

    window.WindowStartupLocation = WindowStartupLocation.Manual;
    window.Left   = left;
    window.Top    = top;
    // Width and height are restored as saved, without clamping.
    window.Width  = pos.Width;
    window.Height = pos.Height;
}

public static void SaveWindowPosition(Window window, string key)
{
    // A maximized or minimized window is not saved, so the last normal bounds stay in the config.
    if (window.WindowState != WindowState.Normal) return;
    Config.WindowPositions[key] = new WindowPosition
    {
        Left   = window.Left,
        Top    = window.Top,
        Width  = window.Width,
        Height = window.Height
    };
    ConfigService.Save(Config);
}

    public static void SetTitleBarTheme(Window window, bool? dark = null)
    {
        var isDark = dark ?? Config.DarkMode;
        var hwnd = new WindowInteropHelper(window).Handle;
        // The handle is zero until the window has a native source, which is why callers apply this
        // in Loaded.
        if (hwnd == IntPtr.Zero) return;
        int value = isDark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
    }
}

public sealed class AirportDisplay
{
    public string Icao { get; }
    public string Display { get; }
    public string CountryCode { get; }
    public AirportDisplay(string icao, string countryCode)
    {
        Icao = icao;
        CountryCode = countryCode;
        Display = ToFlagEmoji(countryCode) + " " + icao;
    }
    private static string ToFlagEmoji(string countryCode)
    {
        const int REGIONAL_INDICATOR_A = 0x1F1E6;
        const string WhiteFlag = "🏳\uFE0F";
        if (string.IsNullOrWhiteSpace(countryCode))
            return WhiteFlag;
        var code = countryCode.Trim().ToUpperInvariant();
        if (code.Length != 2 ||
            code[0] < 'A' || code[0] > 'Z' ||
            code[1] < 'A' || code[1] > 'Z')
            return WhiteFlag;
        // Each letter maps to a regional indicator symbol. For "DE", 'D' gives 0x1F1E6 + 3 and 'E'
        // gives 0x1F1E6 + 4, and the pair forms one flag.
        var first = char.ConvertFromUtf32(REGIONAL_INDICATOR_A + (code[0] - 'A'));
        var second = char.ConvertFromUtf32(REGIONAL_INDICATOR_A + (code[1] - 'A'));
        return first + second;
    }
}
