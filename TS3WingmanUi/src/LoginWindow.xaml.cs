/*
 * Signs the user in against the configured server and, on success, hands the license key and
 * username back to whoever opened this window modally. The login button and the Enter key both go
 * through DoLoginAsync. It disables the button while the request runs and re-enables it in a
 * finally block. If the email is not yet confirmed, the user is offered a resend; other failures
 * appear in the status text. A completed sign-up returns the same two properties as a normal
 * login.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TS3Wingman.Core;

namespace TS3Wingman.Ui;

/// <summary>
/// Modal sign-in window shown before the main app when not already authenticated.
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>License key handed back to the main window on a successful login.</summary>
    public string? LicenseKey { get; private set; }

    /// <summary>Username used for the successful sign-in.</summary>
    public string? Username { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        // Runs once the window has loaded, so focus lands in the username box when it opens.
        Loaded += (_, _) =>
        {
            App.SetTitleBarTheme(this);
            UsernameBox.Focus();
        };
    }

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // Checking IsEnabled stops Enter from starting a second login while one is running,
        // because DoLoginAsync disables the button for that time.
        if (e.Key == Key.Enter && LoginButton.IsEnabled)
            _ = DoLoginAsync();
    }

    private void Login_Click(object sender, RoutedEventArgs e) => _ = DoLoginAsync();

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ForgotPasswordWindow { Owner = this };
        dlg.ShowDialog();
    }

    private void SignUp_Click(object sender, RoutedEventArgs e)
    {
        var signUp = new SignUpWindow { Owner = this };
        if (signUp.ShowDialog() != true)
            return;

        // Signing up also logs the user in - hand the same credentials back
        // to the caller exactly as a normal login would.
        LicenseKey = signUp.LicenseKey;
        Username   = signUp.Username;
        DialogResult = true;
        Close();
    }

    private async Task DoLoginAsync()
    {
        // Only the username is trimmed; the password is sent exactly as typed.
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            // Missing input shows a neutral status and sends no request; the button is never
            // disabled on this path.
            SetStatus("Enter your username and password.", error: false);
            return;
        }

        LoginButton.IsEnabled = false;
        SetStatus("Signing in...", error: false);

        try
        {
            using var client = new ServerApiClient(App.Config.ServerUrl);
            LoginResponse? login;
            try
            {
                login = await client.LoginAsync(username, password);
            }
            catch (EmailNotConfirmedException ex)
            {
                // Falls back to generic wording when the server sent no address, giving "sent a
                // confirmation link to your inbox".
                var target = string.IsNullOrWhiteSpace(ex.Email) ? "your inbox" : ex.Email;
                var choice = MessageBox.Show(
                    this,
                    ex.Message
                    + $"\n\nWe sent a confirmation link to {target}. Click the link in that email, then sign in again."
                    + "\n\nDidn't get it? Click Yes to resend.",
                    "Confirm your email",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (choice == MessageBoxResult.Yes)
                {
                    SetStatus("Resending confirmation email...", error: false);
                    using var resendClient = new ServerApiClient(App.Config.ServerUrl);
                    var sent = await resendClient.ResendConfirmationAsync(username);
                    // The error flag is the opposite of sent, so only a failed resend is shown in
                    // red.
                    SetStatus(sent
                        ? $"Confirmation email sent to {target}. Check your inbox."
                        : "Could not resend confirmation email. Try again shortly.",
                        error: !sent);
                }
                else
                {
                    SetStatus("Please confirm your email before signing in.", error: true);
                }
                // Returning skips the success path; the finally block still re-enables the button.
                return;
            }
            catch (InvalidOperationException ex)
            {
                // Wrong password or no such account - surface the server's own message.
                SetStatus(ex.Message, error: true);
                return;
            }

            // A null response counts as a connection failure, unlike rejected credentials, which
            // arrive as an InvalidOperationException.
            if (login is null)
            {
                SetStatus("Could not reach server. Check your connection.", error: true);
                return;
            }

            // Both properties are set before DialogResult, so they are ready when the caller's
            // ShowDialog returns true.
            LicenseKey   = login.LicenseKey;
            Username     = username;
            DialogResult = true;
            Close();
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void SetStatus(string message, bool error)
    {
        StatusText.Text       = message;
        // Errors use a fixed red; other messages use the AppSubtleFg brush, or gray if that
        // resource is not a Brush.
        StatusText.Foreground = error
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36))
            : FindResource("AppSubtleFg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }
}
