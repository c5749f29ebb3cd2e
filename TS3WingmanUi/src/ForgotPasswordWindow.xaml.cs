/*
 * Runs a two-step password reset: the user requests a code by username, then enters that code and
 * a new password, which is checked locally before being sent. The second panel and button appear
 * only after the first request returns without throwing. The dialog closes with a true result two
 * seconds after a successful reset.
 */
using System.Windows;
using System.Windows.Controls;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

public partial class ForgotPasswordWindow : Window
{
    public ForgotPasswordWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => { App.SetTitleBarTheme(this); UsernameBox.Focus(); };
    }

    private async void RequestCode_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(username)) { SetStatus("Enter your username.", true); return; }

        // After a successful request the button stays disabled, so a code is requested only once;
        // it is re-enabled only on failure.
        RequestButton.IsEnabled = false;
        SetStatus("Sending reset code...", false);
        try
        {
            using var client = new ServerApiClient(App.Config.ServerUrl, "");
            await client.RequestPasswordResetAsync(username);
            // Always reveal step 2 so we don't reveal whether the username exists
            Step2Panel.Visibility = Visibility.Visible;
            ResetButton.Visibility = Visibility.Visible;
            SetStatus("If that username has a registered email address, a reset code has been sent. Check your inbox.", false);
        }
        // A refusal comes as InvalidOperationException, an unreachable server as another error;
        // either is shown, since an exception left in this async void handler ends the program.
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
            RequestButton.IsEnabled = true;
        }
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        // The code is upper-cased so it can be typed in either case; the username is read again
        // from the step-one box and may have been edited since.
        var token    = TokenBox.Text.Trim().ToUpperInvariant();
        var newPass  = NewPasswordBox.Password;
        var confirm  = ConfirmPasswordBox.Password;

        if (string.IsNullOrWhiteSpace(token)) { SetStatus("Enter your reset code.", true); return; }
        // Checks run in order: code present, the strength rule (a null result means acceptable),
        // then the confirmation match; the first failure is shown and nothing is sent.
        var pwError = PasswordStrength.Validate(newPass);
        if (pwError != null) { SetStatus(pwError, true); return; }
        if (newPass != confirm) { SetStatus("Passwords do not match.", true); return; }

        ResetButton.IsEnabled = false;
        SetStatus("Resetting password...", false);
        using var client = new ServerApiClient(App.Config.ServerUrl, "");
        // Failure comes back as an error string and success as null.
        var error = await client.ResetPasswordAsync(username, token, newPass);

        if (error is not null)
        {
            SetStatus(error, true);
            ResetButton.IsEnabled = true;
            return;
        }

        SetStatus("Password reset successfully. You can now log in.", false);
        // Both buttons stay disabled after success, so the same code cannot be submitted again
        // during the pause.
        ResetButton.IsEnabled = false;
        RequestButton.IsEnabled = false;
        await System.Threading.Tasks.Task.Delay(2000);
        // Closing the window during the pause has already ended the dialog.
        if (!IsVisible) return;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// error true paints the message red; false uses the subtle theme brush, or gray when that
    /// resource is not a Brush.
    /// </summary>
    private void SetStatus(string message, bool error)
    {
        StatusText.Text = message;
        StatusText.Foreground = error
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36))
            : FindResource("AppSubtleFg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }
}
