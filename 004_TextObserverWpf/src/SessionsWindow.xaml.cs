/*
 * Lists the signed-in user's stored tokens and lets the user revoke one. RefreshAsync runs when
 * the window loads and on demand. It reads the tokens from the store, marks each one by comparing
 * its expiry with the current UTC time, and shows them newest expiry first. Revoking removes the
 * chosen token from the store. If it is the token the shared AuthState currently holds, that state
 * is cleared and the window closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TextObserver.Core.Auth;

namespace TextObserver.Wpf;

public partial class SessionsWindow : Window
{
    private readonly ITokenStore _tokenStore;
    private readonly AuthState   _authState;

    public SessionsWindow(ITokenStore tokenStore, AuthState authState)
    {
        InitializeComponent();
        _tokenStore = tokenStore;
        _authState  = authState;

        // ApplyLanguage treats the argument as French only when it equals the value passed here
        // for the French case.
        ApplyLanguage(MainWindow.IsFrenchUiStatic() ? ala.axg.m() : ala.axg.M());

        // Setup refresh on load
        Loaded += async (_, _) => await RefreshAsync();
    }

    private void ApplyLanguage(string lang)
    {
        var fr = lang == ala.axg.m();
        Title = fr ? ala.axg.XJ() : ala.axg.Xi();
        ActiveSessionsLabel.Text = fr ? ala.axg.XK() : ala.axg.Xj();

        // Column headers
        var cols = TokensGrid.Columns;
        // Headers are set only when the grid defines at least three columns, in that order.
        if (cols.Count >= 3)
        {
            cols[0].Header = fr ? ala.axg.Xk() : ala.axg.sT();
            cols[1].Header = fr ? ala.axg.Xl() : ala.axg.XL();
            cols[2].Header = fr ? ala.axg.sM() : ala.axg.sl();
        }

        RevokeButton.Content  = fr ? ala.axg.Xm() : ala.axg.XM();
        RefreshButton.Content = fr ? ala.axg.V() : ala.axg.u();
        CloseButton.Content   = fr ? ala.axg.K() : ala.axg.j();
    }

    private async Task RefreshAsync()
    {
        // With no signed-in user, the grid keeps whatever it already shows.
        if (_authState.CurrentUser == null) return;

        var tokens = await _tokenStore.GetTokensByUserIdAsync(_authState.CurrentUser.Id);

        // Map to display objects
        var displayList = tokens
            .Select(t => new TokenDisplayInfo
            {
                Token = t.Token,
                ExpiresAt = t.ExpiresAt,
                ExpiresAtFormatted = t.ExpiresAt.ToString(ala.axg.aiV()),
                Status = t.ExpiresAt > DateTime.UtcNow
                    ? (MainWindow.IsFrenchUiStatic() ? ala.axg.iw() : ala.axg.iW())
                    : (MainWindow.IsFrenchUiStatic() ? ala.axg.aiW() : ala.axg.aiv())
            })
            .OrderByDescending(t => t.ExpiresAt)
            .ToList();

        TokensGrid.ItemsSource = displayList;
    }

    private async void RevokeButton_Click(object sender, RoutedEventArgs e)
    {
        var fr = MainWindow.IsFrenchUiStatic();

        // With no row selected, the handler only shows a message and stops.
        if (TokensGrid.SelectedItem is not TokenDisplayInfo selected)
        {
            MessageBox.Show(fr ? ala.axg.aiX() : ala.axg.aiw());
            return;
        }

        // The prompt shows only the first eight characters of the token.
        var result = MessageBox.Show(
            fr ? (ala.axg.aiy() + selected.Token.Substring(0, 8) + ala.axg.aiZ())
             : (ala.axg.aix() + selected.Token.Substring(0, 8) + ala.axg.aiY()),
            fr ? ala.axg.aJA() : ala.axg.aiz(),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            await _tokenStore.RemoveTokenAsync(selected.Token);

            // If user revoked their own active token, close the window
            if (_authState.CurrentToken?.Token == selected.Token)
            {
                // Both fields are cleared together, signing the app out locally. The window then
                // closes instead of refreshing, since RefreshAsync would return early with no
                // user.
                _authState.CurrentToken = null;
                _authState.CurrentUser  = null;
                MessageBox.Show(fr ? ala.axg.aJB() : ala.axg.aJa());
                Close();
            }
            else
            {
                // Reloads first so the grid reflects the store after the removal before the
                // confirmation appears.
                await RefreshAsync();
                MessageBox.Show(fr ? ala.axg.aJC() : ala.axg.aJb());
            }
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // Helper class for displaying tokens
    private class TokenDisplayInfo
    {
        public string Token { get; set; } = string.Empty;
        /// <summary>
        /// Kept as a DateTime so the sort uses the real time rather than the formatted string.
        /// </summary>
        public DateTime ExpiresAt { get; set; }
        public string ExpiresAtFormatted { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }
}
