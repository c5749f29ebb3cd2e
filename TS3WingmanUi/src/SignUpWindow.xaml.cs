/*
 * Dialog that collects sign-up details, checks them locally and registers the account with the
 * server. Pressing Enter in a box and clicking the button both lead to DoSignUpAsync. That method
 * runs the checks in order and stops at the first failure. It disables the button while the
 * request runs, and on success it closes with DialogResult false, so the caller returns to
 * sign-in.
 */
using System.Windows;

namespace TS3Wingman.Ui;

public partial class SignUpWindow : Window
{
    public string? LicenseKey { get; private set; }
    public string? Username { get; private set; }

    public SignUpWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // On load, the title bar theme is applied and focus moves to the username box.
            App.SetTitleBarTheme(this);
            UsernameBox.Focus();
        };
    }

    private void Input_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter is handled per box (IsDefault is False), so the display-name and email boxes do
        // not submit.
        // A disabled button means a request is still pending, so Enter starts no second one.
        if (e.Key == System.Windows.Input.Key.Enter && SignUpButton.IsEnabled)
            _ = DoSignUpAsync();
    }

    private void SignUp_Click(object sender, RoutedEventArgs e) => _ = DoSignUpAsync();

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Checks run in a fixed order, and only the first failing one is shown. The email must be
    /// non-blank and contain '@'. The password must pass PasswordStrength.Validate and match the
    /// confirmation.
    /// </summary>
    private async Task DoSignUpAsync()
    {
        var username = UsernameBox.Text.Trim();
        var displayName = DisplayNameBox.Text.Trim();
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;

        if (string.IsNullOrWhiteSpace(username))
        {
            SetStatus("Username is required.", true);
            return;
        }

        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            SetStatus("A valid email address is required.", true);
            return;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            SetStatus("Password is required.", true);
            return;
        }

        var strengthError = PasswordStrength.Validate(password);
        if (strengthError != null)
        {
            SetStatus(strengthError, true);
            return;
        }

        if (password != confirm)
        {
            SetStatus("Passwords do not match.", true);
            return;
        }

        // The button is disabled before the await and re-enabled in finally, which covers success,
        // a null result and a caught exception alike.
        SignUpButton.IsEnabled = false;
        SetStatus("Creating account...", false);

        try
        {
            using var client = new TS3Wingman.Core.ServerApiClient(App.Config.ServerUrl);
            // A blank display name is sent as null.
            var result = await client.RegisterAsync(
                username,
                password,
                string.IsNullOrWhiteSpace(displayName) ? null : displayName,
                string.IsNullOrWhiteSpace(email) ? null : email);

            // A null result is treated as the server being unreachable.
            if (result == null)
            {
                SetStatus("Could not reach server. Check your connection.", true);
                return;
            }

            MessageBox.Show(this,
                $"Account created. We've sent a confirmation link to {email}.\n\n" +
                "Click the link in that email, then sign in from the login screen.\n\n" +
                "Didn't get it? Try signing in and choose \"Resend\" when prompted.",
                "Confirm your email", MessageBoxButton.OK, MessageBoxImage.Information);

            // Success still returns false, the same result as the sign-in link, because the
            // message tells the user to confirm the email and then sign in.
            DialogResult = false;
            Close();
        }
        catch (InvalidOperationException ex)
        {
            // The client's InvalidOperationException message is shown as-is; other exception types
            // are not caught here.
            SetStatus(ex.Message, true);
        }
        finally
        {
            SignUpButton.IsEnabled = true;
        }
    }

    private void SetStatus(string message, bool error)
    {
        StatusText.Text = message;
        StatusText.Foreground = error
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36))
            : FindResource("AppSubtleFg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }
}
