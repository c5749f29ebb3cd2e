/*
 * Shows and edits the signed-in user's profile inside a user control. When the control loads,
 * LoadProfile asks the server to validate the stored license key and fills the avatar, tier badge,
 * text boxes and counters from that response. Save_Click sends the edited display name and email
 * back through the same API client type. Both paths report their outcome through SetStatus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TS3Wingman.Ui;

public partial class ProfileWindow : UserControl
{
    public ProfileWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadProfile();
    }

    /// <summary>
    /// Declared async void because it runs from the Loaded event. A null result or one whose Valid
    /// is false leaves every field unfilled and shows only the status message.
    /// </summary>
    private async void LoadProfile()
    {
        using var client = new TS3Wingman.Core.ServerApiClient(App.Config.ServerUrl);
        var result = await client.ValidateAsync(App.Config.LicenseKey ?? "");

        if (result is not { Valid: true })
        {
            SetStatus("Could not load profile. Server unreachable.", true);
            return;
        }

        var username = App.Config.Username ?? "";
        // The avatar shows the first character upper-cased, so "pilot" gives "P". An empty stored
        // username shows "?" rather than slicing an empty string.
        AvatarInitial.Text = username.Length > 0 ? username[..1].ToUpperInvariant() : "?";
        UsernameText.Text = username;
        // The badge shows FREE when the server sends no tier.
        TierBadge.Text = result.Tier?.ToUpperInvariant() ?? "FREE";

        DisplayNameBox.Text = result.DisplayName ?? "";
        EmailBox.Text = result.Email ?? "";
        // N0 formats counts with group separators and no decimals, so 12345 shows as 12,345 under
        // an English culture.
        DownloadsText.Text = result.TotalDownloads.ToString("N0");
        FidsText.Text = result.FidsHandled.ToString("N0");
        LastAirportText.Text = result.LastAirport ?? "—";
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        new ChangePasswordWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var displayName = DisplayNameBox.Text.Trim();
        var email = EmailBox.Text.Trim();

        // The display name is required locally before any request is made; an empty email box is
        // sent as null rather than as an empty string.
        if (string.IsNullOrWhiteSpace(displayName))
        {
            SetStatus("Display name cannot be empty.", true);
            return;
        }

        SetStatus("Saving...", false);

        using var client = new TS3Wingman.Core.ServerApiClient(App.Config.ServerUrl);
        var error = await client.UpdateProfileAsync(
            App.Config.LicenseKey ?? "",
            displayName,
            string.IsNullOrWhiteSpace(email) ? null : email
        );

        // UpdateProfileAsync reports failure as a message string, so null means the save
        // succeeded.
        if (error != null)
        {
            SetStatus(error, true);
        }
        else
        {
            SetStatus("Profile saved.", false);
        }
    }

    private void SetStatus(string message, bool error)
    {
        StatusText.Text = message;
        // Errors use a fixed red brush. Other messages use the AppSubtleFg resource, falling back
        // to gray when the value found is not a Brush.
        StatusText.Foreground = error
            ? new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36))
            : FindResource("AppSubtleFg") as Brush ?? Brushes.Gray;
    }
}
