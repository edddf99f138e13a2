/*
 * Lets a lexical table be linked to its continuous source text, and lets one word form be followed
 * across the corpus parts as a grid, two bar charts and a semicolon CSV export. It also shows
 * update state in the status bar and Help menu, switches the map between 3D, 2D and Bars views,
 * and lists workspaces and chooses where output files go. _lastTrajectory is shared between
 * rendering and CSV export. _viewMode and _suspendViewModeEvents are shared between the mode
 * handlers and button syncing. _activeWorkspace links the corpus prompt, the workspace labels and
 * output path resolution.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using TextObserver.Core;
using TextObserver.Core.Workspaces;
using TextObserver.Wpf.Updates;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    // -------------------------------------------------------------------
    // Loading the lexical table exports word/part-of-speech rows, never
    // the continuous text. The corpus is needed only to rebuild specificity
    // profiles per chapter, so ask once per (table, source-text) pairing and
    // remember the answer in the workspace manifest / a small settings file.
    // -------------------------------------------------------------------
    private string? AskForCorpusTextSource(string tablePath)
    {
        // The language is read once, so every dialog and log message in this call uses the same
        // language even if the UI switches midway.
        var fr = IsFrenchUi();
        var tableName = System.IO.Path.GetFileName(tablePath);
        // Any answer other than Yes returns null at once, so the caller continues without a linked
        // text and nothing is remembered.
        var answer = System.Windows.MessageBox.Show(
            fr
                ? $"Vous allez charger une table lexicale ({tableName}).\n\n" +
                  "Cette table exporte, pour chaque mot, sa fréquence, sa catégorie grammaticale, sa lemmatisation " +
                  "et sa spécificité — mais elle ne contient pas le texte continu.\n\n" +
                  "Pour reconstruire le texte de chaque chapitre, afin de calculer les spécificités par chapitre et le contexte de chaque mot-pivot, " +
                  "TextObserver a besoin du fichier texte d'origine. Voulez-vous l'associer maintenant ?"
                : $"You are about to load a lexical table ({tableName}).\n\n" +
                  "This table exports, for each word, its frequency, part of speech, lemmatization and specificity — but it does not contain the continuous text.\n\n" +
                  "To rebuild the text of each chapter, in order to compute per-part specificities and the context of each pivot word, " +
                  "TextObserver needs the original text file. Would you like to associate it now?",
            fr ? "Texte continu associé ?" : "Associate the source text?",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (answer != System.Windows.MessageBoxResult.Yes) return null;

        // The starting folder is the first of three candidates that still exists: the last text
        // folder, then the workspace corpus path, then the table's own folder. If none exists it
        // is null and the dialog uses its default.
        var dialog = new OpenFileDialog
        {
            Title = fr
                ? $"Associer le texte d'origine pour « {tableName} »"
                : $"Associate the source text for “{tableName}”",
            Filter = fr
                ? "Textes et chronologies (*.txt;*.csv)|*.txt;*.csv|Tous les fichiers (*.*)|*.*"
                : "Texts and chronologies (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*",
            InitialDirectory = FirstExistingDirectory(
                _lastTextCorpusDirectory,
                _activeWorkspace?.CorpusPath,
                System.IO.Path.GetDirectoryName(tablePath))
        };
        // Cancelling the file dialog also returns null before anything is stored.
        if (dialog.ShowDialog() != true) return null;

        var chosen = dialog.FileName;
        // Refuse a pick that is itself a lexical table.
        if (CorpusTextSource.IsLexicalTable(chosen))
        {
            // After this warning nothing is remembered, so the next load of the same table asks
            // again.
            System.Windows.MessageBox.Show(
                fr
                    ? "Le fichier choisi est une table lexicale, pas le texte continu. Choisissez le fichier .txt ou .csv d'origine."
                    : "The chosen file is a lexical table, not the continuous text. Please pick the original .txt or .csv file.",
                fr ? "Fichier incorrect" : "Incorrect file",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return null;
        }

        // The pairing is recorded before the workspace is touched, so it is kept even when there
        // is no active workspace or the manifest save fails.
        CorpusTextSource.RememberSource(tablePath, chosen);
        if (_activeWorkspace is not null)
        {
            _activeWorkspace.Manifest.SourceCorpusPath = chosen;
            // Only IOException is swallowed. The link is still returned and logged, and only the
            // workspace manifest may be left without it. Any other exception type propagates to
            // the caller.
            try { _activeWorkspace.Save(); } catch (IOException) { /* non-fatal */ }
        }
        AppLog.Success(
            $"Texte d'origine associé à « {tableName} » : {chosen}",
            $"Source text linked to “{tableName}”: {chosen}",
            "Corpus");
        return chosen;
    }

    private static string? FirstExistingDirectory(params string?[] candidates)
    {
        // Order sets priority. Blank or missing paths are skipped, and null is returned when none
        // qualify. For example, if the remembered folder was deleted but the workspace corpus
        // folder exists, the latter is chosen.
        return candidates.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d) && Directory.Exists(d!));
    }

    // -------------------------------------------------------------------
    // Forme éditoriale : trajectoire
    // -------------------------------------------------------------------
    private void TrajectoryForm_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter runs the same handler as the button. That handler is async void, so this returns
        // as soon as its first await is reached.
        if (e.Key == Key.Enter) TrajectoryRun_Click(sender, new RoutedEventArgs());
    }

    private async void TrajectoryRun_Click(object sender, RoutedEventArgs e)
    {
        var fr = IsFrenchUi();
        // A null Text becomes empty and padding is trimmed, so "  chat " is tracked as "chat" and
        // blanks alone count as no form.
        var form = (TrajectoryFormBox.Text ?? string.Empty).Trim();
        // The table check comes before the form check, so with no table loaded the user is told to
        // load one even if the box is empty.
        if (_lastBuiltTable is null || _lastBuiltTable.Rows.Count == 0)
        {
            SetStatus(fr
                ? "Chargez d’abord une table lexicale pour suivre une forme dans l’ordre du corpus."
                : "Load a lexical table first to follow a form through corpus order.");
            return;
        }
        if (form.Length == 0)
        {
            SetStatus(fr ? "Saisissez une forme à suivre." : "Type a form to track.");
            return;
        }

        var neighbours = ReadTrajectoryNeighbours();
        // The corpus is resolved from the current input path and passed into the request as
        // whatever the resolver returns.
        var corpus = ResolveCorpusTextSource(InputPathTextBox.Text, prompt: false);
        var partition = CurrentPartitionAttribute;

        // The button is disabled for the duration of the await so a second run cannot overlap. The
        // finally block re-enables it and hides the overlay even when the build throws.
        TrajectoryRunButton.IsEnabled = false;
        ShowLoadingOverlay(fr ? $"Suivi de la forme « {form} »…" : $"Tracking the form “{form}”…");
        try
        {
            var service = new WordTrajectoryService(new SpecificitesAnalyzer(_analysisService), _cooccurrenceService);
            var request = new WordTrajectoryRequest(_lastBuiltTable, form, corpus, neighbours, 5, 5, partition,
                CoocFilterListWindow.Active);
            // After the await, execution resumes on the WPF dispatcher, so RenderTrajectory may
            // touch controls directly.
            var trajectory = await service.BuildAsync(request);
            // Any exception from building or rendering is reported through ShowOperationalError
            // instead of escaping the async void handler.
            RenderTrajectory(trajectory, fr);
        }
        catch (Exception ex)
        {
            ShowOperationalError(
                "Impossible de suivre cette forme.",
                "Contrôlez l’association du texte continu et réessayez.",
                ex);
        }
        finally
        {
            HideLoadingOverlay();
            TrajectoryRunButton.IsEnabled = true;
        }
    }

    private int ReadTrajectoryNeighbours()
    {
        // The neighbour count comes from the selected item's text. It is clamped to 0–20, so "50"
        // gives 20. With no selection or non-numeric content, the default is 3.
        if (TrajectoryNeighboursCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item
            && int.TryParse(item.Content?.ToString(), out var n))
        {
            return Math.Clamp(n, 0, 20);
        }
        return 3;
    }

    private void RenderTrajectory(WordTrajectory trajectory, bool fr)
    {
        // The trajectory is stored even when it is empty. The CSV export then refuses it through
        // its own HasData check instead of exporting stale results.
        _lastTrajectory = trajectory;
        // With no data, the grid and both plots are cleared so results for a previous form do not
        // remain on screen under the new message.
        if (!trajectory.HasData)
        {
            TrajectoryGrid.ItemsSource = null;
            TrajectoryFreqPlot.Model = null;
            TrajectorySpecifPlot.Model = null;
            TrajectorySummaryLabel.Text = fr
                ? $"La forme « {trajectory.Form} » est absente de toutes les parties (ou de la partition active)."
                : $"The form “{trajectory.Form}” is absent from every part (or from the active partition).";
            return;
        }

        // The grid uses the current culture for display, grouping digits ("N0") and using two
        // decimals per ten thousand and one for specificity. The CSV export uses invariant
        // formatting instead.
        TrajectoryGrid.ItemsSource = trajectory.Points.Select(p => new TrajectoryGridRow(
            p.Part,
            p.PartSize.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
            p.Frequency.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
            p.PerTenThousand.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture),
            p.Specificity.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture),
            string.Join(", ", p.Neighbours.Select(n => n.Token)))).ToList();

        var peak = trajectory.Peak;
        var trough = trajectory.Trough;
        var absent = trajectory.AbsentFrom;
        // Peak and Trough use null-conditional access, so a missing point prints as empty text. At
        // most four absent parts are named, with an ellipsis added beyond four. Six absent parts
        // give "Absent from 6 parts: a, b, c, d…".
        TrajectorySummaryLabel.Text = fr
            ? $"{trajectory.TotalFrequency:N0} occurrences. Pic : {peak?.Part} ({peak?.Specificity:0.00}). Creux : {trough?.Part} ({trough?.Specificity:0.00})."
              + (absent.Count > 0 ? $" Absente de {absent.Count} parties : {string.Join(", ", absent.Take(4))}{(absent.Count > 4 ? "…" : string.Empty)}" : string.Empty)
            : $"{trajectory.TotalFrequency:N0} occurrences. Peak: {peak?.Part} ({peak?.Specificity:0.00}). Trough: {trough?.Part} ({trough?.Specificity:0.00})."
              + (absent.Count > 0 ? $" Absent from {absent.Count} parts: {string.Join(", ", absent.Take(4))}{(absent.Count > 4 ? "…" : string.Empty)}" : string.Empty);

        // The same points are charted twice: once as frequency per ten thousand and once as
        // specificity.
        TrajectoryFreqPlot.Model = BuildTrajectoryPlot(trajectory, fr, relative: true);
        TrajectorySpecifPlot.Model = BuildTrajectoryPlot(trajectory, fr, relative: false);
    }

    private static PlotModel BuildTrajectoryPlot(WordTrajectory trajectory, bool fr, bool relative)
    {
        var model = new PlotModel
        {
            Title = relative
                ? (fr ? "Fréquence relative (‱) par partie" : "Relative frequency (‱) per part")
                : (fr ? "Spécificité (CA) par partie" : "Specificity (CA) per part"),
            TitleFontSize = 12,
            PlotAreaBorderColor = ThemeManager.OxyBorder(),
            TextColor = ThemeManager.OxyText(),
            TitleColor = ThemeManager.OxyText(),
            Background = OxyColors.Transparent
        };
        // Category order follows the order of trajectory.Points, so both charts and the grid list
        // parts in the same sequence.
        var cats = trajectory.Points.Select(p => p.Part).ToList();

        // Axis labels are rotated only when there are more than eight parts, to keep long part
        // names readable.
        var catAxis = GroupedBarChart.CategoryAxis(cats, rotateLabels: cats.Count > 8);
        catAxis.TextColor = ThemeManager.OxyText();
        catAxis.TicklineColor = ThemeManager.OxyAxis();
        model.Axes.Add(catAxis);
        // An extra gridline at 0 is drawn only on the specificity chart. The relative-frequency
        // chart gets none.
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            ExtraGridlines = relative ? null : new[] { 0.0 },
            ExtraGridlineColor = ThemeManager.OxyAxis(),
            MajorGridlineStyle = LineStyle.Dot,
            MajorGridlineColor = ThemeManager.OxyGrid(),
            TextColor = ThemeManager.OxyText(),
            TicklineColor = ThemeManager.OxyAxis()
        });

        // Both charts hold a single bar group named after the form. Only the value picked per
        // point and the colour differ between them.
        var values = trajectory.Points.Select(p => relative ? p.PerTenThousand : p.Specificity).ToList();
        var group = new GroupedBarChart.Group(trajectory.Form, values, relative ? OxyColor.FromRgb(0x2D, 0x6C, 0xDF) : OxyColor.FromRgb(0xC0, 0x39, 0x2B));
        GroupedBarChart.AddGroups(model, cats.Count, new[] { group }, 220, 130, false);
        return model;
    }

    private void TrajectoryCsv_Click(object sender, RoutedEventArgs e)
    {
        var fr = IsFrenchUi();
        // Export needs a trajectory that was computed and has data. A missing one and an empty one
        // give the same message.
        if (_lastTrajectory is null || !_lastTrajectory.HasData)
        {
            SetStatus(fr ? "Rien à exporter — calculez d’abord une trajectoire." : "Nothing to export — compute a trajectory first.");
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Valeurs séparées par des points-virgules (*.csv)|*.csv",
            FileName = "textobserver-trajectoire-" + SafeFileName(_lastTrajectory.Form) + ".csv"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var lines = new List<string>
            {
                "forme;partie;taille_de_la_part;frequence_brute;occurrences_sur_10000;specificite_ca;voisins_majeurs"
            };
            // Numbers use the invariant culture, so decimals always use '.' and never clash with
            // the ';' separator under a French UI. Neighbours inside a cell are joined with " | "
            // for the same reason.
            lines.AddRange(_lastTrajectory.Points.Select(p => string.Join(';',
                _lastTrajectory.Form, p.Part,
                p.PartSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
                p.Frequency.ToString(System.Globalization.CultureInfo.InvariantCulture),
                p.PerTenThousand.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                p.Specificity.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture),
                string.Join(" | ", p.Neighbours.Select(n => n.Token)))));
            // This UTF8Encoding instance writes a byte-order mark at the start of the file, which
            // marks the accented header and forms as UTF-8.
            File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
            SetStatus(fr ? $"Exporté : {dialog.FileName}" : $"Exported: {dialog.FileName}");
        }
        catch (Exception ex)
        {
            ShowOperationalError(
                "Impossible d’exporter la trajectoire.",
                "Fermez le fichier s’il est ouvert ailleurs et choisissez un autre emplacement.",
                ex);
        }
    }

    private static string SafeFileName(string s)
    {
        // Each character that is not a letter or digit becomes '_', and the length is kept.
        // "l'homme" becomes "l_homme", and an empty form gives an empty string.
        return new string(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    }

    /// <summary>
    /// Ouvre l’onglet Trajectoire directement sur une forme donnée — utilisé par les cartes du signal
    /// pour renvoyer vers son histoire dans la partition active.
    /// </summary>
    public void ShowTrajectoryFor(string form)
    {
        // The text must be set before the run, because TrajectoryRun_Click reads the form back
        // from this box.
        TrajectoryFormBox.Text = form;
        // The outer results tab is selected before its inner trajectory tab, so the inner one is
        // visible once the run renders.
        ResultsTabItem.IsSelected = true;
        TrajectoryTabItem.IsSelected = true;
        // The run is not awaited, so this method returns while the trajectory is still being
        // built.
        TrajectoryRun_Click(this, new RoutedEventArgs());
    }

    // -------------------------------------------------------------------
    // Updates
    // -------------------------------------------------------------------
    internal void AttachUpdateService(UpdateService service)
    {
        _updates = service;
        // Every Changed event re-renders the indicator, including repeated progress changes during
        // a download.
        service.Changed += (_, _) => RenderUpdateIndicator();
        // The indicator is rendered once immediately, so the current state is shown without
        // waiting for the first Changed event.
        RenderUpdateIndicator();
    }

    private void RenderUpdateIndicator()
    {
        if (_updates is null) return;
        var fr = IsFrenchUi();
        var manifest = _updates.Available;
        // Each visible state also requires a manifest. A Ready, Downloading or Available state
        // with a null manifest falls to default and hides the indicator.
        switch (_updates.State)
        {
            case UpdateState.Ready when manifest is not null:
                UpdateStatusText.Text = fr
                    ? $"Mise à jour {manifest.Latest} prête — redémarrer"
                    : $"Update {manifest.Latest} ready — restart";
                UpdateStatusButton.ToolTip = fr
                    ? "Une mise à jour est installée. Cliquez pour redémarrer TextObserver et l’appliquer."
                    : "An update is installed. Click to restart TextObserver and apply it.";
                UpdateStatusItem.Visibility = Visibility.Visible;
                ShowUpdateDot(fr
                    ? $"Mise à jour prête — redémarrer {manifest.Latest}"
                    : $"Update ready — restart {manifest.Latest}");
                break;
            case UpdateState.Downloading when manifest is not null:
                UpdateStatusText.Text = fr
                    ? $"Téléchargement… {_updates.Progress:P0}"
                    : $"Downloading… {_updates.Progress:P0}";
                UpdateStatusButton.ToolTip = fr
                    ? "Téléchargement de la mise à jour en cours. Vous pouvez continuer à travailler."
                    : "Downloading the update. You can keep working.";
                UpdateStatusItem.Visibility = Visibility.Visible;
                ShowUpdateDot(fr
                    ? $"Téléchargement de {manifest.Latest}… {_updates.Progress:P0}"
                    : $"Downloading {manifest.Latest}… {_updates.Progress:P0}");
                break;
            case UpdateState.Available when manifest is not null:
                UpdateStatusText.Text = fr
                    ? $"Mise à jour disponible ({manifest.Latest})"
                    : $"Update available ({manifest.Latest})";
                UpdateStatusButton.ToolTip = fr
                    ? "Une nouvelle version est disponible. Cliquez pour voir les nouveautés."
                    : "A new version is available. Click to see what's new.";
                UpdateStatusItem.Visibility = Visibility.Visible;
                ShowUpdateDot(fr ? $"Mise à jour disponible ({manifest.Latest})" : $"Update available ({manifest.Latest})");
                break;
            default:
                UpdateStatusItem.Visibility = Visibility.Collapsed;
                HideUpdateDot(fr);
                break;
        }
    }

    private void ShowUpdateDot(string label)
    {
        // The menu entry is turned into a bold gold label, and the dot is made visible and set
        // pulsing.
        UpdateMenuText.Text = label;
        UpdateMenuText.FontWeight = System.Windows.FontWeights.SemiBold;
        UpdateMenuText.Foreground = GoldBrush;
        UpdateMenuItem.ToolTip = IsFrenchUi() ? "Ouvrir la fenêtre de mise à jour" : "Open the update window";
        UpdateDot.Visibility = Visibility.Visible;
        StartDotPulse();
    }

    private void HideUpdateDot(bool fr)
    {
        StopDotPulse();
        UpdateDot.Visibility = Visibility.Collapsed;
        UpdateMenuText.Text = fr ? "Vérifier les mises à jour…" : "Check for Updates…";
        UpdateMenuText.FontWeight = System.Windows.FontWeights.Normal;
        UpdateMenuText.Foreground = null;
        UpdateMenuItem.ToolTip = fr
            ? "Vérifier s’il existe une nouvelle version de TextObserver."
            : "Check whether a newer version of TextObserver is available.";
    }

    private void StartDotPulse()
    {
        // The flag stops the animation from being restarted on each re-render, which happens on
        // every progress change while downloading.
        if (_dotPulsing) return;
        _dotPulsing = true;
        // Opacity fades from 1 to 0.25 over 950 ms and then reverses, so one full pulse lasts 1.9
        // s and repeats forever.
        var pulse = new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.25, TimeSpan.FromMilliseconds(950))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        };
        UpdateDot.BeginAnimation(OpacityProperty, pulse);
    }

    private void StopDotPulse()
    {
        if (!_dotPulsing) return;
        _dotPulsing = false;
        // Passing null removes the running animation. Opacity is then set back to 1 so the dot is
        // not left at a partly faded value.
        UpdateDot.BeginAnimation(OpacityProperty, null);
        UpdateDot.Opacity = 1;
    }

    private void ApplyUpdatesLanguage(bool fr)
    {
        // Called on a language switch. Without an update service, the menu is reset to the plain
        // check-for-updates wording in the new language.
        CheckUpdateMenuItem.Header = fr ? "Vérifier les mises à jour…" : "Check for Updates…";
        CheckUpdateMenuItem.ToolTip = fr
            ? "Vérifier s’il existe une nouvelle version de TextObserver."
            : "Check whether a newer version of TextObserver is available.";
        if (_updates is not null) RenderUpdateIndicator();
        else HideUpdateDot(fr);
    }

    private void UpdateStatus_Click(object sender, RoutedEventArgs e) => ShowUpdateWindow();

    internal void ShowUpdateWindow()
    {
        // Without an attached service there is nothing to show, so the click does nothing.
        if (_updates is null) return;
        try
        {
            // The window is modal and owned by the main window, and opening errors are reported
            // instead of rethrown.
            new UpdateWindow(_updates) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowOperationalError(
                "Impossible d’ouvrir la fenêtre de mise à jour.",
                "Réessayez depuis le menu Aide.",
                ex);
        }
    }

    private void ViewMode_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while SyncViewModeButtons is setting the toggles.
        if (_suspendViewModeEvents) return;
        if (sender is not ToggleButton button) return;
        // Any Tag other than "2D" or "Bars", including null, selects the 3D view.
        var target = (button.Tag as string) switch
        {
            "2D" => ViewMode.TwoD,
            "Bars" => ViewMode.Bars,
            _ => ViewMode.ThreeD
        };
        // Clicking the active mode would otherwise leave its toggle unchecked. Resyncing re-checks
        // it so one mode button always stays checked.
        if (target == _viewMode)
        {
            SyncViewModeButtons();
            return;
        }
        ApplyViewMode(target);
    }

    private void ApplyViewMode(ViewMode mode)
    {
        // The previous mode is kept because the handlers to call depend on the transition, not
        // only on the target mode.
        var previous = _viewMode;
        _viewMode = mode;
        ReleaseCameraAnimations();
        InvalidateDrillZoomReference();
        // Leaving Bars always undoes bar mode first, whatever the new mode is.
        if (previous == ViewMode.Bars && mode != ViewMode.Bars)
        {
            BarModeToggle_Unchecked(this, new RoutedEventArgs());
        }
        // 2D from 3D or Bars enters flat mode. 3D from 2D leaves it. 3D from Bars needs only the
        // bar undo above. Bars from 2D first leaves flat mode and then enters bars.
        switch (mode)
        {
            case ViewMode.TwoD when previous == ViewMode.ThreeD || previous == ViewMode.Bars:
                Mode2DToggle_Checked(this, new RoutedEventArgs());
                break;
            case ViewMode.ThreeD when previous == ViewMode.TwoD:
                Mode2DToggle_Unchecked(this, new RoutedEventArgs());
                break;
            case ViewMode.Bars:
                if (previous == ViewMode.TwoD) Mode2DToggle_Unchecked(this, new RoutedEventArgs());
                BarModeToggle_Checked(this, new RoutedEventArgs());
                break;
        }
        // These run after _viewMode is updated, so navigation, buttons and the drill badge all
        // reflect the new mode.
        ApplyNavigationConstraints();
        SyncViewModeButtons();
        UpdateDrillLevelBadge();
    }

    /// <summary>
    /// 2D locks rotation of the viewport; pan and zoom stay available in every mode.
    /// </summary>
    private void ApplyNavigationConstraints()
    {
        // Only the 2D view disables rotation and shows the flat hint. FlatModeHint is null-checked
        // before use.
        var flat = _viewMode == ViewMode.TwoD;
        FactorialMap3D.IsRotationEnabled = !flat;
        FactorialMap3D.RotateAroundMouseDownPoint = !flat;
        FactorialMap3D.IsPanEnabled = true;
        FactorialMap3D.IsZoomEnabled = true;
        if (FlatModeHint is not null)
            FlatModeHint.Visibility = flat ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Le zoom sémantique ne s’applique pas au mode Bars.
    /// </summary>
    private bool SemanticZoomAppliesToCurrentMode => _viewMode != ViewMode.Bars;

    private void SyncViewModeButtons()
    {
        // The finally block clears the suspend flag even if setting a toggle throws, so later
        // clicks are not ignored forever.
        _suspendViewModeEvents = true;
        try
        {
            Mode3DToggle.IsChecked = _viewMode == ViewMode.ThreeD;
            Mode2DToggle.IsChecked = _viewMode == ViewMode.TwoD;
            BarModeToggle.IsChecked = _viewMode == ViewMode.Bars;
        }
        finally
        {
            _suspendViewModeEvents = false;
        }
    }

    // -------------------------------------------------------------------
    // Workspaces
    // -------------------------------------------------------------------
    private void InitialiseWorkspaces()
    {
        // The grid is bound once to the same collection, and RefreshWorkspaces clears and refills
        // it in place.
        WorkspacesGrid.ItemsSource = _workspaceRows;
        RefreshWorkspaces();
    }

    private void RefreshWorkspaces()
    {
        _workspaceRows.Clear();
        // Registry entries whose folder has gone are pruned from the list.
        foreach (var entry in _workspaceService.List(pruneMissing: true))
        {
            // "—" is kept when a workspace has no linked text or cannot be opened.
            var corpus = "—";
            try
            {
                // Resolve the linked source text relative to this workspace's
                // own location, not the active workspace's.
                var resolved = new WorkspaceService().Open(entry.Path).ResolveSourceCorpus();
                corpus = resolved is null ? "—" : System.IO.Path.GetFileName(resolved);
            }
            catch (Exception)
            {
                // A workspace the registry still lists but whose folder can no
                // longer be opened — show it as unlinked rather than aborting
                // the whole refresh for every workspace below it.
            }
            // The last-opened time is converted from UTC to local time and printed in the current
            // culture's short date and time ("g").
            _workspaceRows.Add(new WorkspaceRow(entry.Name, corpus,
                entry.LastOpenedUtc.ToLocalTime().ToString("g"), entry.Path));
        }
        UpdateActiveWorkspaceLabel();
    }

    private void UpdateActiveWorkspaceLabel()
    {
        var fr = IsFrenchUi();
        if (_activeWorkspace is null)
        {
            ActiveWorkspaceLabel.Text = fr
                ? "Aucun espace de travail. Ouvrez un texte ou une table pour en créer un."
                : "No workspace. Open a text or a table to create one.";
            return;
        }

        // The label joins name, root folder and the linked text's file name. The last part is
        // omitted when no text resolves.
        var corpus = _activeWorkspace.ResolveSourceCorpus();
        ActiveWorkspaceLabel.Text = _activeWorkspace.Manifest.Name + " — " + _activeWorkspace.RootPath +
            (corpus is null ? string.Empty : " — " + System.IO.Path.GetFileName(corpus));
    }

    /// <summary>
    /// Where a newly-written artefact should live. With an active workspace the
    /// file goes into the workspace's folder for <paramref name="folder"/>.
    /// Without one, fall back to <paramref name="fallbackDirectory"/>, which is
    /// created if needed.
    /// </summary>
    private string ResolveOutputPath(WorkspaceFolder folder, string fileName, string fallbackDirectory)
    {
        // With an active workspace, the fallback directory is neither used nor created.
        if (_activeWorkspace is not null) return _activeWorkspace.PathFor(folder, fileName);

        // CreateDirectory does nothing when the folder already exists, so repeated calls are
        // harmless.
        System.IO.Directory.CreateDirectory(fallbackDirectory);
        return System.IO.Path.Combine(fallbackDirectory, fileName);
    }
}
