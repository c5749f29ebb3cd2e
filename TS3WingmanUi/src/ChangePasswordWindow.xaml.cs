/*
 * Dialog that changes the account password on the server. It checks the inputs locally, sends them
 * with the stored license key, shows progress or errors in StatusText, and closes with
 * DialogResult true after a short pause on success.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

public partial class ChangePasswordWindow : Window
{
    public ChangePasswordWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            App.SetTitleBarTheme(this);
            CurrentPasswordBox.Focus();
        };
    }

    /// <summary>
    /// The Save button stays disabled while the request runs so it can't be sent twice. It is
    /// enabled again only when the server returns an error.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var current = CurrentPasswordBox.Password;
        var next = NewPasswordBox.Password;

        if (string.IsNullOrWhiteSpace(current))
        {
            SetStatus("Enter your current password.", error: true);
            return;
        }

        // A null result means the new password passes. Otherwise the returned text is shown as the
        // error.
        var strengthError = PasswordStrength.Validate(next);
        if (strengthError is not null)
        {
            SetStatus(strengthError, error: true);
            return;
        }

        SaveButton.IsEnabled = false;
        SetStatus("Saving...", error: false);

        using var api = new ServerApiClient(App.Config.ServerUrl);
        // A null return means success. A missing license key is sent as an empty string.
        var error = await api.ChangePasswordAsync(App.Config.LicenseKey ?? "", current, next);

        if (error is not null)
        {
            SetStatus(error, error: true);
            SaveButton.IsEnabled = true;
            return;
        }

        SetStatus("Password changed successfully.", error: false);
        // The pause gives the success message time to be seen before the dialog closes.
        await System.Threading.Tasks.Task.Delay(1200);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SetStatus(string message, bool error)
    {
        StatusText.Text = message;
        // Errors are shown in fixed red. Other messages use the theme's AppSubtleFg brush, or gray
        // if that resource is not a Brush.
        StatusText.Foreground = error
            ? new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36))
            : FindResource("AppSubtleFg") as Brush ?? Brushes.Gray;
    }
}
