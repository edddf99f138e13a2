/*
 * Dialog that lets the user pick offline or online mode and writes the choice into the AuthOptions
 * it was given. The constructor preselects a radio button from the current Mode and AuthEnabled
 * while _isInitializing keeps the Checked handlers quiet. After that, the first Click or Checked
 * on either radio calls ApplySelection, which closes the window with DialogResult true. Cancel
 * closes it with false and leaves the options unchanged.
 */
using System.Windows;
using TextObserver.Core.Auth;

namespace TextObserver.Wpf;

public partial class StartupModeWindow : Window
{
    private readonly AuthOptions _options;
    private bool _isInitializing;
    private bool _selectionApplied;

    public StartupModeWindow(AuthOptions options)
    {
        // A null argument falls back to a new AuthOptions, so later reads of _options never hit
        // null.
        _options = options ?? new AuthOptions();
        _isInitializing = true;
        InitializeComponent();
        ApplyLanguage(MainWindow.IsFrenchUiStatic() ? ala.axg.m() : ala.axg.M());

        if (_options.Mode == AppMode.Online || _options.AuthEnabled)
        {
            OnlineRadio.IsChecked = true;
        }
        else
        {
            OfflineRadio.IsChecked = true;
        }

        _isInitializing = false;

        // Click also fires on the radio that is already checked, where Checked does not.
        OfflineRadio.Click += (s, e) => ApplySelection(AppMode.Offline);
        OnlineRadio.Click += (s, e) => ApplySelection(AppMode.Online);
    }

    private void OfflineRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        ApplySelection(AppMode.Offline);
    }

    private void OnlineRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        ApplySelection(AppMode.Online);
    }

    private void ApplySelection(AppMode mode)
    {
        // Clicking an unchecked radio raises both Checked and Click, so this flag makes the second
        // call return; the options are written and Close runs only once.
        if (_selectionApplied) return;
        _selectionApplied = true;
        _options.Mode = mode;
        _options.AuthEnabled = mode == AppMode.Online;
        DialogResult = true;
        Close();
    }

    private void ApplyLanguage(string lang)
    {
        bool isFrench = lang == ala.axg.m();
        Title = isFrench ? ala.axg.xN() : ala.axg.xm();
        ChooseModeLabel.Text = isFrench ? ala.axg.xO() : ala.axg.xn();
        OfflineRadio.Content = isFrench ? ala.axg.xP() : ala.axg.xo();
        OnlineRadio.Content = isFrench ? ala.axg.xQ() : ala.axg.xp();
        CancelButton.Content = isFrench ? ala.axg.db() : ala.axg.dB();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
