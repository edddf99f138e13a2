/*
 * Modal login dialog that checks a username and password through the injected auth service. On
 * success it stores the token and user in the shared auth state and closes with DialogResult true.
 * When the options disable authentication, it accepts and closes itself as soon as it loads,
 * without asking for credentials. Its labels are chosen once, at construction, from the main
 * window's French-or-not flag.
 */
using System.Windows;

namespace TextObserver.Wpf;

/// <summary>
/// Fenêtre de connexion pour l'authentification des utilisateurs.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly Core.Auth.IAuthService _authService;
    private readonly Core.Auth.AuthState _authState;
    private readonly Core.Auth.AuthOptions _options;

    public LoginWindow(Core.Auth.IAuthService authService, Core.Auth.AuthState authState, Core.Auth.AuthOptions options)
    {
        InitializeComponent();
        _authService = authService;
        _authState = authState;
        _options = options;

        ApplyLanguage(MainWindow.IsFrenchUiStatic() ? ala.axg.m() : ala.axg.M());

        // Si l'authentification est désactivée, fermer automatiquement
        if (!_options.AuthEnabled)
        {
            // Setting DialogResult is deferred to Loaded because WPF only allows it once the
            // window is being shown as a dialog.
            Loaded += (_, __) =>
            {
                DialogResult = true;
                Close();
            };
        }
    }

    private void ApplyLanguage(string lang)
    {
        // Any language code other than the French one selects the second set of strings.
        var fr = lang == ala.axg.m();
        Title = fr ? ala.axg.gz() : ala.axg.gZ();
        UsernameLabel.Text = fr ? ala.axg.Ha() : ala.axg.HA();
        PasswordLabel.Text = fr ? ala.axg.Hb() : ala.axg.HB();
        LoginButton.Content = fr ? ala.axg.gz() : ala.axg.gZ();
        CancelButton.Content = fr ? ala.axg.db() : ala.axg.dB();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;

        // The username is trimmed, but the password is passed exactly as typed.
        var username = UsernameTextBox.Text?.Trim() ?? string.Empty;
        var password = PasswordBox.Password ?? string.Empty;

        try
        {
            var token = await _authService.AuthenticateAsync(username, password);

            // A null token means the credentials were rejected, and the window stays open so the
            // user can retry.
            if (token == null)
            {
                ErrorText.Text = MainWindow.IsFrenchUiStatic() ? ala.axg.adW() : ala.axg.adv();
                return;
            }

            _authState.CurrentToken = token;
            // The token is already stored before this lookup, so an exception here leaves it set
            // while the dialog stays open showing the error.
            _authState.CurrentUser = await _authService.GetUserByUsernameAsync(username);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any exception from the service is shown as its message instead of closing the
            // window.
            ErrorText.Text = ex.Message;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
