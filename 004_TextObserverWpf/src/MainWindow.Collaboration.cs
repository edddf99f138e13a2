using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TextObserver.Bridge;
using TextObserver.Core;
using TextObserver.Core.Auth;
using TextObserver.Core.Collaboration;
using TextObserver.R;
using TextObserver.Wpf.Capture;
using TextObserver.Wpf.Collaboration;

namespace TextObserver.Wpf;

/// <summary>
/// Factorial Map / correspondence analysis dashboard: renders analysis results as a 3D map of rows and columns,
/// and hosts the account menus and the LAN collaboration panel.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Updates the subheader status and logs to AppLog.
    /// </summary>
    private void SetStatus(string message)
    {
        SubHeaderTextBlock.Text = message;
        AppLog.Raw(message);
    }

    /// <summary>Clipboard copy of the diagnostics log panel content.</summary>
    private void LogCopy_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(OutputTextBox.Text))
        {
            Clipboard.SetText(OutputTextBox.Text);
        }
    }

    /// <summary>Empties the diagnostics log panel.</summary>
    private void LogClear_Click(object sender, RoutedEventArgs e) => OutputTextBox.Clear();

    /// <summary>
    /// Reads the minimum term frequency from the toolbar. Falls back to 1 when the field is not an integer.
    /// </summary>
    private int ReadMinFrequency()
    {
        // Any integer is accepted as is, including 0 and negative values. Only text that fails to
        // parse falls back to 1.
        return int.TryParse(MinFrequencyTextBox.Text, out int value) ? value : 1;
    }

    /// <summary>
    /// Reads the maximum vocabulary cap from the toolbar. Falls back to 2000 when the field is not an integer.
    /// </summary>
    private int ReadMaxTerms()
    {
        // As with the minimum frequency, parsed values are not range-checked here. Only text that
        // fails to parse falls back to 2000.
        return int.TryParse(MaxTermsTextBox.Text, out int value) ? value : 2000;
    }

    /// <summary>Reads the "Exclude punctuation-only" toolbar toggle.</summary>
    private bool ReadExcludePunctuation()
    {
        // An indeterminate (null) check state counts as checked. Only an explicit false turns the
        // exclusion off.
        return ExcludePunctuationCheckBox.IsChecked != false;
    }

    /// <summary>
    /// Reads a moving-window width from a toolbar field. Falls back to defaultSize when the field is
    /// not an integer and clamps negative values to 0.
    /// </summary>
    private int ReadWindowSize(string text, int defaultSize)
    {
        // Negative widths are clamped to 0. Text that is not a number falls back to defaultSize,
        // so "-3" gives 0 but "abc" gives the default.
        return int.TryParse(text, out int value) ? Math.Max(0, value) : defaultSize;
    }

    /// <summary>
    /// True when the language dropdown is set to French, false otherwise.
    /// </summary>
    private bool IsFrenchUi()
    {
        // Both the native and the English spelling of the item label count as French. Any other
        // item, or no selection, means English.
        return (LanguageComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
            is "Français" or "French";
    }

    /// <summary>
    /// Static variant for code paths that don't have a reference to this window. Defaults to French
    /// when no main window is active.
    /// </summary>
    internal static bool IsFrenchUiStatic()
    {
        // With no MainWindow instance available, this returns true, so the text falls back to
        // French.
        return (System.Windows.Application.Current?.MainWindow as MainWindow)?.IsFrenchUi() ?? true;
    }

    /// <summary>
    /// Base URL for the bridge control endpoints, as configured (Textan:Bridge).
    /// </summary>
    private string ResolveBridgeBaseUrl()
    {
        var options = _services.GetService(typeof(Microsoft.Extensions.Options.IOptions<BridgeOptions>)) as Microsoft.Extensions.Options.IOptions<BridgeOptions>;
        return (options?.Value.BaseUrl ?? new BridgeOptions().BaseUrl).TrimEnd('/') + "/";
    }

    private void OpenAdmin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            IHost? host = (System.Windows.Application.Current as App)?._host;
            // The window is resolved from the app host's container. This gives null when the host
            // or the registration is absent, and that case is reported to the user.
            var adminWindow = host?.Services.GetService(typeof(AdminUserManagementWindow)) as AdminUserManagementWindow;
            if (adminWindow == null)
            {
                MessageBox.Show(this, "Admin Panel not available.", "Admin", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            adminWindow.Owner = this;
            adminWindow.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFriends_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A missing host or FriendsWindow does nothing, and exceptions are ignored.
            IHost? host = (System.Windows.Application.Current as App)?._host;
            (host?.Services.GetService(typeof(FriendsWindow)) as FriendsWindow)?.Show();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Updates the Admin menu item visibility + window title based on auth state.
    /// </summary>
    private void UpdateAuthUI()
    {
        if (_authState.IsAuthenticated && _authState.CurrentUser != null)
        {
            Title = "TextObserver Bridge — " + _authState.CurrentUser.DisplayName;
            // A user with a null role list is treated as a non-admin.
            AdminMenuItem.Visibility = _authState.CurrentUser.Roles?.Contains("Admin") == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        else
        {
            Title = "TextObserver Bridge";
            AdminMenuItem.Visibility = Visibility.Collapsed;
        }
    }

    private void OpenSessions_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The sessions window opens only if it was created earlier; otherwise the click has no
            // effect.
            if (_sessionsWindow != null)
            {
                _sessionsWindow.Owner = this;
                _sessionsWindow.Show();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_authState.CurrentToken != null)
            {
                IHost? host = (System.Windows.Application.Current as App)?._host;
                var authService = host?.Services.GetService(typeof(TextObserver.Core.Auth.IAuthService)) as TextObserver.Core.Auth.IAuthService;
                if (authService != null)
                    await authService.LogoutAsync(_authState.CurrentToken.Token);
            }

            // Local auth state is cleared after the server logout attempt, including when no token
            // or no auth service was present.
            _authState.CurrentToken = null;
            _authState.CurrentUser = null;

            MessageBox.Show(IsFrenchUi() ? "Déconnecté." : "Logged out.");
    }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override async void OnClosed(EventArgs e)
    {
        // Animation and recording stop before the collaboration session is disposed. Shutdown runs
        // last so the async dispose can finish first.
        StopAnimation();
        _sequenceRecorder?.Dispose();
        await _collab.DisposeAsync();
        base.OnClosed(e);
        Application.Current.Shutdown();
    }

    // ── LAN Collaboration ────────────────────────────────────────────────────

    /// <summary>Affiche le panneau hôte ou rejoindre selon le mode choisi.</summary>
    private void CollabMode_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while the XAML is still loading, before these panels exist.
        // Returning early avoids touching null fields.
        if (HostPanel == null || JoinPanel == null) { return; }
        if (HostModeRadio.IsChecked == true)
        {
            HostPanel.Visibility = Visibility.Visible;
            JoinPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            HostPanel.Visibility = Visibility.Collapsed;
            JoinPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Démarre l'hébergement de la session collaborative.</summary>
    private async void StartHosting_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StartHostingButton.IsEnabled = false;
            StartHostingButton.Content = "Starting…";
            // Blank or whitespace-only names fall back to "Host".
            var code = await _collab.HostSessionAsync(CollabDisplayNameBox.Text.Trim() is { Length: > 0 } h ? h : "Host");
            CollabCodeText.Text = code;
            CodeSharePanel.Visibility = Visibility.Visible;
            StopHostingButton.Visibility = Visibility.Visible;
            StartHostingButton.Visibility = Visibility.Collapsed;
            AddCollabEvent("Hosting — code: " + code);
            UpdateCollabUI();
        }
        catch (Exception ex)
        {
            StartHostingButton.IsEnabled = true;
            StartHostingButton.Content = "Start hosting";
            MessageBox.Show("Hosting error: " + ex.Message, "Collaboration", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Se connecte à une session existante via son code.</summary>
    private async void JoinSession_Click(object sender, RoutedEventArgs e)
    {
        var code = JoinAddressBox.Text.Trim();
        if (string.IsNullOrEmpty(code))
        {
            return;
        }
        try
        {
            JoinButton.IsEnabled = false;
            JoinButton.Content = "Connecting…";
            // Blank or whitespace-only names fall back to "Guest".
            var snapshot = await _collab.JoinSessionAsync(code, JoinDisplayNameBox.Text.Trim() is { Length: > 0 } j ? j : "Guest");
            DisconnectButton.Visibility = Visibility.Visible;
            JoinButton.Visibility = Visibility.Collapsed;
            AddCollabEvent($"Joined session {snapshot.Code} — {snapshot.MemberNames.Count} member(s)");

            // Applique le résultat d'analyse courant
            if (snapshot.LastAnalysisResultJson != null)
            {
                try
                {
                    // Failures while applying the snapshot's analysis are swallowed, so a bad
                    // payload does not undo a join that has already succeeded.
                    if (System.Text.Json.JsonSerializer.Deserialize<AnalysisResult>(snapshot.LastAnalysisResultJson) is { } result)
                    {
                        _lastResult = result;
                        RenderFactorialMap3D(result);
                    }
                }
                catch { }
            }

            // Applique le dernier fichier corpus partagé → définit InputPathTextBox
            if (snapshot.LastCorpusFileName != null && snapshot.LastCorpusContentBase64 != null)
            {
                try
                {
                    var bytes = Convert.FromBase64String(snapshot.LastCorpusContentBase64);
                    // GetFileName drops any directory part of the sender's name, so the file is
                    // written directly in the temp folder.
                    var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(snapshot.LastCorpusFileName));
                    // A file with the same name in the temp folder is overwritten.
                    await File.WriteAllBytesAsync(tmp, bytes);
                    InputPathTextBox.Text = tmp;
                    AddCollabEvent("Corpus applied: " + snapshot.LastCorpusFileName);
                }
                catch { }
            }

            UpdateCollabUI();
        }
        catch (Exception ex)
        {
            JoinButton.IsEnabled = true;
            JoinButton.Content = "Join";
            MessageBox.Show("Hosting error: " + ex.Message, "Collaboration", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Arrête l'hébergement ou se déconnecte.</summary>
    private async void StopCollab_Click(object sender, RoutedEventArgs e)
    {
        // All host and join controls go back to their idle state whether this side was hosting or
        // joined.
        await _collab.DisconnectAsync();
        CodeSharePanel.Visibility = Visibility.Collapsed;
        StopHostingButton.Visibility = Visibility.Collapsed;
        DisconnectButton.Visibility = Visibility.Collapsed;
        StartHostingButton.Visibility = Visibility.Visible;
        JoinButton.Visibility = Visibility.Visible;
        StartHostingButton.IsEnabled = true;
        StartHostingButton.Content = "Start hosting";
        JoinButton.IsEnabled = true;
        JoinButton.Content = "Join";
        AddCollabEvent("Session closed.");
        UpdateCollabUI();
    }

    /// <summary>Copie le code de session dans le presse-papiers.</summary>
    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        // ConnectionString is null when no session is active, and then the clipboard is left
        // unchanged.
        if (_collab.ConnectionString != null) { Clipboard.SetText(_collab.ConnectionString); }
    }

    /// <summary>Clic sur le code dans le panel = copier.</summary>
    private void CollabCode_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_collab.ConnectionString != null) { Clipboard.SetText(_collab.ConnectionString); }
    }

    /// <summary>Envoie le message du chat.</summary>
    private async void SendChat_Click(object sender, RoutedEventArgs e)
    {
        await _collab.SendChatAsync(ChatInputBox.Text);
        ChatInputBox.Clear();
    }

    /// <summary>Envoie le chat avec Entrée.</summary>
    private async void ChatInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only the Return key sends. The message is sent as it is, empty text included.
        if (e.Key == System.Windows.Input.Key.Return)
        {
            await _collab.SendChatAsync(ChatInputBox.Text);
            ChatInputBox.Clear();
        }
    }

    /// <summary>Rafraîchit l'affichage collaboration.</summary>
    private void UpdateCollabUI()
    {
        // Force ItemsSource refresh
        MembersPanel.ItemsSource = null;
        // The source is first set to null so the list rebinds even when Members is the same
        // collection instance as before.
        MembersPanel.ItemsSource = _collab.Members;

        if (_collab.IsConnected)
        {
            CollabDot.Fill = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            CollabStatusText.Text = _collab.IsHosting
                ? $"Hosting — {_collab.SessionCode} — {_collab.Members.Count} member(s)"
                : $"Connected — {_collab.SessionCode} — {_collab.Members.Count} member(s)";
            OpenLogFileButton.Visibility = Visibility.Visible;
        }
        else
        {
            CollabDot.Fill = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
            CollabStatusText.Text = "Offline";
            OpenLogFileButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Gère la fermeture de session par l'hôte depuis un client.</summary>
    private async void OnCollabHostEnded()
    {
        AddCollabEvent("Host closed the session.");
        // The host has already ended the session, so the local side disconnects to reset its own
        // state before the UI is refreshed.
        await _collab.DisconnectAsync();
        UpdateCollabUI();
        MessageBox.Show(this, IsFrenchUi()
            ? "L'hôte a fermé la session.\n\nLa session collaborative est terminée."
            : "Host closed the session.\n\nThe collaborative session has ended.",
            "Collaboration", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Ouvre le fichier de log des analyses.</summary>
    private void OpenLogFile_Click(object sender, RoutedEventArgs e)
    {
        var path = _collab.SessionLogFilePath;
        if (string.IsNullOrEmpty(path)) { return; }
        // The /select switch opens Explorer with the log file highlighted instead of opening the
        // file.
        try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\""); }
        catch (Exception ex) { SetStatus($"Cannot open logfile: {ex.Message}"); }
    }

    /// <summary>Ajoute un événement au journal partagé.</summary>
    private void AddCollabEvent(string text)
    {
        var entry = $"[{DateTime.Now:HH:mm:ss}] {text}";
        // Entries are newest first. Once the list passes 200, the entry at index 200 (the oldest)
        // is removed, so at most 200 are kept.
        SharedEventsListBox.Items.Insert(0, entry);
        if (SharedEventsListBox.Items.Count > 200)
        {
            SharedEventsListBox.Items.RemoveAt(200);
        }
    }

    /// <summary>Ajoute une entrée au journal diagnostique.</summary>
    private void AddDiagLog(string text)
    {
        // Dispatcher.Invoke lets callers on non-UI threads write to the list. The list is capped
        // at 100 entries, newest first.
        Dispatcher.Invoke(() =>
        {
            var entry = $"[{DateTime.Now:HH:mm:ss}] {text}";
            DiagListBox.Items.Insert(0, entry);
            if (DiagListBox.Items.Count > 100)
            {
                DiagListBox.Items.RemoveAt(100);
            }
        });
    }

    /// <summary>Efface le journal diagnostique.</summary>
    private void ClearDiag_Click(object sender, RoutedEventArgs e) => DiagListBox.Items.Clear();

    /// <summary>
    /// Résultat d'analyse reçu du partenaire. Affiche la Factorial Map 3D comparative quand le
    /// bouton côte à côte est actif ; sinon remplace l'affichage Factorial Map 3D par le résultat du partenaire.
    /// </summary>
    private void OnRemoteAnalysisResult(AnalysisResultPayload payload)
    {
        try
        {
            if (System.Text.Json.JsonSerializer.Deserialize<AnalysisResult>(payload.ResultJson) is not { } result) { return; }
            // When side-by-side is on, the partner's result goes only to the peer pane, and
            // _lastResult and the main map stay unchanged.
            if (SideBySideToggle.IsChecked == true)
            {
                _peerResult = result;
                _peerResultLabel = payload.SentBy;
                RenderPeerComparisonPane(result, payload.SentBy);
            }
            else
            {
                // Otherwise the partner's result replaces the local one, so later renders that use
                // _lastResult show the partner's data.
                _lastResult = result;
                RenderFactorialMap3D(result);
            }
            AddCollabEvent($"Analysis received from {payload.SentBy} (corpus: {payload.CorpusName})");
        }
        catch { }
    }

    /// <summary>
    /// Toggles the side-by-side comparison pane driven by the SideBySideToggle button.
    /// When turned on, re-renders the peer's most recent analysis in the newly visible pane; turning it off
    /// hides the pane and clears it without disturbing the main Factorial Map 3D view.
    /// </summary>
    private void SideBySideToggle_Click(object sender, RoutedEventArgs e)
    {
        bool on = SideBySideToggle.IsChecked == true;
        // A width of 0 collapses the splitter column. The star width lets the peer column share
        // the remaining space with the main map.
        PeerSplitterColumn.Width = on ? new System.Windows.GridLength(5) : new System.Windows.GridLength(0);
        PeerViewportColumn.Width = on ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);
        PeerSplitter.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        PeerPaneContainer.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

        // Turning the pane on re-renders only if a peer result was stored earlier. Otherwise the
        // pane stays empty until a result arrives.
        if (on && _peerResult != null)
        {
            RenderPeerComparisonPane(_peerResult, _peerResultLabel);
        }
        else if (!on)
        {
            // Turning the pane off clears its visuals, but _peerResult is kept so it can be shown
            // again later.
            PeerFactorialMap3D.Children.Clear();
        }
    }

    /// <summary>
    /// Mirrors RenderFactorialMap3D's geometry into the peer-comparison viewport.
    /// </summary>
    private void RenderPeerComparisonPane(AnalysisResult result, string? peerName)
    {
        PeerPaneLabel.Text = string.IsNullOrWhiteSpace(peerName) ? "peer" : $"peer: {peerName}";

        int dimX = GetSelectedDimension(XDimComboBox, 1);
        int dimY = GetSelectedDimension(YDimComboBox, 2);
        int dimZ = GetSelectedDimension(ZDimComboBox, 3);
        // This keeps the X and Y axes on different dimensions. For example, X=2 and Y=2 gives Y=1,
        // and X=1 and Y=1 gives Y=2. A Z that matches X or Y is reset to dimension 3.
        if (dimX == dimY) { dimY = dimX == 1 ? 2 : 1; }
        if (dimZ == dimX || dimZ == dimY) { dimZ = 3; }
        int xIndex = dimX - 1;
        int yIndex = dimY - 1;
        int zIndex = dimZ - 1;
        // This is the highest zero-based coordinate index the plot reads. In 2D mode Z is left
        // out. For example, X=1, Y=2, Z=3 gives index 2, so every point needs at least three
        // coordinates.
        int availableDims = _is2DMode ? Math.Max(xIndex, yIndex) : Math.Max(xIndex, Math.Max(yIndex, zIndex));

        // The viewport is cleared before rebuilding, so calling this again replaces the earlier
        // peer render instead of stacking on top of it.
        PeerFactorialMap3D.Children.Clear();
        PeerFactorialMap3D.Children.Add(new HelixToolkit.Wpf.SunLight());
        // The camera is cloned so the peer pane opens from the same viewpoint as the main map.
        // Moving one view afterwards does not move the other.
        PeerFactorialMap3D.Camera = FactorialMap3D.Camera.Clone();

        void PeerAxis(Point3D a, Point3D b)
        {
            var line = new LinesVisual3D { Color = Colors.DimGray, Thickness = 1 };
            line.Points.Add(a);
            line.Points.Add(b);
            PeerFactorialMap3D.Children.Add(line);
        }

        PeerAxis(new Point3D(-2, 0, 0), new Point3D(2, 0, 0));
        PeerAxis(new Point3D(0, -2, 0), new Point3D(0, 2, 0));
        if (!_is2DMode) { PeerAxis(new Point3D(0, 0, -2), new Point3D(0, 0, 2)); }

        bool showLabels = ShouldShowLabels();
        double scale = GetPointScale();

        if (ShowRowsCheckBox.IsChecked == true)
        {
            var rowCloud = new PointsVisual3D { Color = Colors.RoyalBlue, Size = 5 * scale };
            var rowLabels = new ModelVisual3D();
            for (int i = 0; i < result.RowCoordinates.Length; i++)
            {
                // A point whose coordinate array is too short for the chosen dimensions is skipped
                // instead of being indexed out of range. The result is that it silently disappears
                // from the cloud.
                if (result.RowCoordinates[i].Length <= availableDims) { continue; }
                // When a label is missing or blank, a 1-based ordinal is used. For example, index
                // 0 becomes "row 1".
                string label = i < result.RowLabels.Length && !string.IsNullOrWhiteSpace(result.RowLabels[i])
                    ? result.RowLabels[i]
                    : $"row {i + 1}";
                // In 2D mode every point lies in the Z=0 plane, and zIndex is never read.
                var position = new Point3D(result.RowCoordinates[i][xIndex], result.RowCoordinates[i][yIndex], _is2DMode ? 0 : result.RowCoordinates[i][zIndex]);
                rowCloud.Points.Add(position);
                if (showLabels)
                {
                    rowLabels.Children.Add(MakeCloudLabel(label, position));
                }
            }
            PeerFactorialMap3D.Children.Add(rowCloud);
            if (showLabels)
            {
                PeerFactorialMap3D.Children.Add(rowLabels);
            }
        }

        if (ShowColsCheckBox.IsChecked == true)
        {
            var colCloud = new PointsVisual3D { Color = Colors.IndianRed, Size = 5 * scale };
            var colLabels = new ModelVisual3D();
            for (int j = 0; j < result.ColumnCoordinates.Length; j++)
            {
                // Column points use the same length rule as row points: too few coordinates means
                // the point is skipped.
                if (result.ColumnCoordinates[j].Length <= availableDims) { continue; }
                string label = j < result.ColumnLabels.Length && !string.IsNullOrWhiteSpace(result.ColumnLabels[j])
                    ? result.ColumnLabels[j]
                    : $"col {j + 1}";
                var position = new Point3D(result.ColumnCoordinates[j][xIndex], result.ColumnCoordinates[j][yIndex], _is2DMode ? 0 : result.ColumnCoordinates[j][zIndex]);
                colCloud.Points.Add(position);
                if (showLabels)
                {
                    colLabels.Children.Add(MakeCloudLabel(label, position));
                }
            }
            PeerFactorialMap3D.Children.Add(colCloud);
            if (showLabels)
            {
                PeerFactorialMap3D.Children.Add(colLabels);
            }
        }

        // This fits the camera to the rebuilt content, overriding the cloned main-map viewpoint.
        PeerFactorialMap3D.ZoomExtents();
    }

    /// <summary>
    /// Collaborative corpus received from the host: writes the bytes to a temp file, points InputPathTextBox at it, and
    /// adds a line to the shared events journal.
    /// </summary>
    private async void OnRemoteCorpusLoaded(CorpusPayload payload)
    {
        try
        {
            var bytes = Convert.FromBase64String(payload.ContentBase64);
            // The directory part of the remote name is removed here as well. A later corpus with
            // the same file name replaces the earlier temp file.
            string tempPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(payload.FileName));
            await File.WriteAllBytesAsync(tempPath, bytes);
            InputPathTextBox.Text = tempPath;
            AddCollabEvent($"Corpus received from {payload.SentBy} ({payload.FileName})");
        }
        catch { }
    }
}
