/*
 * Builds and manages a sequence of correspondence-analysis results that the 3D factorial map can
 * play back and interpolate between. The sequence builder clones the last built vocabulary table
 * and trims it to growing prefixes of its columns. It exports each prefix to a temporary file,
 * runs the analysis service on it, and fills three parallel collections of results, names and
 * active flags. Playback state (_animFrom, _animTo, _animLerpT) is reset to a resting position
 * whenever the sequence is rebuilt, cleared or navigated from the configuration dialog, and the
 * map is then redrawn from _lastResult. Other handlers start and stop screenshot recording of the
 * map, ask before analysing a pathological partitioning, report errors and switch the UI language.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TextObserver.Core;
using Path = System.IO.Path;

namespace TextObserver.Wpf;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Each window dataset keeps the first k columns for k from 3 up to the total. With 6 columns,
    /// four analyses run on 3, 4, 5 and 6 columns, labelled 1/4 to 4/4. Windows that fail are
    /// counted and skipped, and playback is only activated when at least two succeed.
    /// </summary>
    private async void BuildInterpolatedSequence_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();

        // ── Guard: require a loaded table with at least 2 datasets ────────
        if (_lastBuiltTable is null || _lastBuiltTable.ColumnNames.Count < 3)
        {
            MessageBox.Show(this, fr
                ? $"{UiMessages.FrNeedsTableInputBase} ({UiMessages.FrNeedsTableInputColumns})."
                : $"{UiMessages.EnNeedsTableInputBase} ({UiMessages.EnNeedsTableInputColumns}).",
                fr ? UiMessages.FrMissingInputTitle : UiMessages.EnMissingInputTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The table is captured in a local so every window is cut from the same table, even if
        // _lastBuiltTable changes during the awaits below.
        VocabularyTable sourceTable = _lastBuiltTable;

        // ── 1. Read the column count and the analysis settings ───────────
        int totalCols = sourceTable.ColumnNames.Count;
        int minFreq = ReadMinFrequency();
        int maxTerms = ReadMaxTerms();

        InterpolatedSequenceButton.IsEnabled = false;
        ShowLoadingOverlay(fr ? "Building sequence of datasets…" : "Building sequence of datasets…");

        // The three animation collections are indexed together, so they are cleared together, and
        // any previous sequence is discarded before the first window is analysed.
        _animDatasets.Clear();
        _animNames.Clear();
        _animSequence.Clear();

        var builtCount = 0;
        var skippedCount = 0;

        try
        {
            // ── 2. For each k in [3, totalCols], clone and trim to the first k columns ──
            for (int k = 3; k <= totalCols; k++)
            {
                var stageLabel = fr
                    ? $"Dataset de fenêtre {k - 2}/{totalCols - 2} : premières {k} colonnes"
                    : $"Building window dataset {k - 2}/{totalCols - 2}: first {k} columns";
                PushLoadingStep(stageLabel);

                // tempPath starts null so the finally block only deletes a file once a path has
                // been chosen.
                string? tempPath = null;
                try
                {
                    var sub = sourceTable.CloneTable();
                    // The clone is trimmed to its first k columns by removing k through totalCols
                    // - 1; for the last window, where k equals totalCols, the whole clone is kept.
                    if (k < totalCols)
                        sub.RemoveColumns(k, totalCols - 1);

                    // ── 3. Export to a temp .tab file and run the full CA pipeline ──
                    tempPath = Path.Combine(Path.GetTempPath(), $"TextObserver_{Guid.NewGuid():N}.txt");
                    // The GUID in the file name keeps each window's export distinct in the shared
                    // temp folder.
                    sub.ExportToTabFile(tempPath);

                    // The await resumes on the UI thread, so windows are analysed one after
                    // another and the collections below are only touched by the dispatcher.
                    var result = await _analysisService.RunCorrespondenceAnalysisAsync(
                        new AnalysisRequest(tempPath, maxTerms, minFreq));

                    _animDatasets.Add(result);
                    _animNames.Add($"{k} columns");
                    // Every newly built dataset enters the sequence as active.
                    _animSequence.Add(true);
                    builtCount++;
                }
                catch
                {
                    // A sub-table that produces zero columns or zero terms simply throws –
                    // skip it without aborting the entire build.
                    skippedCount++;
                }
                finally
                {
                    // Errors from File.Delete are swallowed so a failed cleanup cannot change the
                    // window's outcome or stop the loop.
                    if (tempPath is not null && File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { /* best-effort cleanup */ }
                    }
                }
            }

            // ── 4. Activate interpolation across all successfully built datasets ─────
            UpdateAnimationPanel();
            // The caption shows how many datasets were built successfully.
            AddToSequenceButton.Content = fr
                ? $"Interpolation AB ({_animDatasets.Count})"
                : $"A→B Interpolation ({_animDatasets.Count})";

            if (_animDatasets.Count >= 2)
            {
                // Playback rests on the newest dataset: from and to both point at the last index
                // and the lerp factor is 1.0, so no transition is in progress, and that result
                // becomes _lastResult and is drawn.
                AlignSequenceToNewest();
                _animFrom = _animTo = _animDatasets.Count - 1;
                _animLerpT = 1.0;
                AbandonTransitionIfAny();
                UpdateDatasetLabel();
                _lastResult = _animDatasets[^1];
                RenderFactorialMap3D(_lastResult);
                PushLoadingStep(fr ? "Interpolated sequence ready for playback" : "Interpolated sequence ready for playback");

                var summary = fr
                    ? $"Séquence construite avec {builtCount} dataset(s). Ignorés : {skippedCount}."
                    : $"Built sequence with {builtCount} dataset(s). Skipped: {skippedCount}.";
                SetStatus(summary);
                ShowOutputTab();
            }
            else
            {
                // With fewer than two datasets, the collections keep whatever was built (zero or
                // one) and the animation panel stays collapsed.
                MessageBox.Show(this, fr
                    ? "Impossible de construire au moins deux datasets valides. Vérifiez que le fichier chargé contient assez de corpus et de colonnes pour produire plusieurs analyses successives."
                    : "Unable to build at least two valid datasets. Check that the loaded file contains enough corpus and columns to produce multiple consecutive analyses.",
                    fr ? UiMessages.FrMissingInputTitle : UiMessages.EnMissingInputTitle,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // This runs even when something outside a window's own try throws, so the button is
            // always re-enabled and the overlay hidden.
            InterpolatedSequenceButton.IsEnabled = true;
            await Task.Delay(MaxDocumentPaneLabels);
            HideLoadingOverlay();
        }
    }

    /// <summary>
    /// A click while recording stops the recorder. Otherwise a dialog asks for output path, format,
    /// frame rate and maximum duration, and a new recorder of FactorialMap3D is started.
    /// </summary>
    private async void RecordSequenceToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_sequenceRecorder?.IsRecording == true)
        {
            await _sequenceRecorder.StopAsync();
            return;
        }

        var dlg = new Capture.RecordSequenceDialog { Owner = this };
        // Cancelling, or leaving the path empty, unchecks the toggle that the click itself
        // checked.
        if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.OutputBasePath))
        {
            RecordSequenceToggle.IsChecked = false;
            return;
        }

        // Any earlier recorder is disposed before it is replaced.
        _sequenceRecorder?.Dispose();
        // The size callback reads the map's current ActualWidth and ActualHeight on each call,
        // truncated to whole pixels.
        _sequenceRecorder = new Capture.ScreenshotSequenceRecorder(
            FactorialMap3D,
            () => ((int)FactorialMap3D.ActualWidth, (int)FactorialMap3D.ActualHeight));

        // Recorder events are passed through Dispatcher.Invoke because their handlers update UI
        // elements.
        _sequenceRecorder.ProgressChanged += (frameCount, elapsed) => Dispatcher.Invoke(() =>
        {
            RecordSequenceStatusText.Visibility = Visibility.Visible;
            RecordSequenceStatusText.Text = $"● Recording  {frameCount} frames  {elapsed:mm\\:ss}";
        });
        // Completion and failure both uncheck the toggle and hide the status text, leaving the
        // control ready for a new recording.
        _sequenceRecorder.Completed += outputPath => Dispatcher.Invoke(() =>
        {
            RecordSequenceToggle.IsChecked = false;
            RecordSequenceStatusText.Visibility = Visibility.Collapsed;
            SetStatus("Sequence saved → " + outputPath);
        });
        _sequenceRecorder.Failed += ex => Dispatcher.Invoke(() =>
        {
            RecordSequenceToggle.IsChecked = false;
            RecordSequenceStatusText.Visibility = Visibility.Collapsed;
            ShowOperationalError(UiMessages.FrSequenceFailedTitle, UiMessages.EnSequenceFailedTitle, ex);
        });

        _sequenceRecorder.Start(dlg.OutputBasePath, dlg.SelectedFormat, dlg.Fps, dlg.MaxDuration);
    }

    private void UpdateAnimationPanel()
    {
        // The panel is only shown when there are at least two datasets to move between.
        AnimationPanel.Visibility = _animDatasets.Count > 1
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateDatasetLabel();
    }

    private void UpdateDatasetLabel()
    {
        // Returns without change when DatasetIndexLabel is null.
        if (DatasetIndexLabel is null) return;
        // Shows the 1-based target index, for example "3 / 5" when _animTo is 2 and five datasets
        // exist, and a dash for zero or one dataset.
        DatasetIndexLabel.Text = _animDatasets.Count <= 1
            ? "–"
            : $"{_animTo + 1} / {_animDatasets.Count}";
    }

    private void InterpolationConfig_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        if (_animDatasets.Count < 2)
        {
            MessageBox.Show(this,
                fr ? UiMessages.FrNeedTwoDatasets : UiMessages.EnNeedTwoDatasets,
                fr ? UiMessages.FrMissingInputTitle : UiMessages.EnMissingInputTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The dialog receives the active flags and names. It drives playback through two
        // callbacks: PlayFrom resets to the chosen index and starts animating if at least two
        // entries are active, while JumpTo only moves there and redraws.
        var dlg = new InterpolationConfigWindow(_animSequence, _animNames)
        {
            Owner    = this,
            PlayFrom = index =>
            {
                StopAnimation();
                AbandonTransitionIfAny();
                // PlayFrom clears single-step mode before playing; JumpTo leaves it unchanged.
                _animSingleStep = false;
                _animFrom = _animTo = index;
                _animLerpT = 1.0;
                UpdateDatasetLabel();
                _lastResult = _animDatasets[index];
                RenderFactorialMap3D(_lastResult);
                if (_animSequence.ActiveCount >= 2)
                {
                    // The map first shows the chosen dataset at rest, then AnimAdvanceToNext sets
                    // up the move toward the next dataset before the animation starts.
                    AnimAdvanceToNext();
                    StartAnimation();
                }
            },
            JumpTo = index =>
            {
                if (_animTo == index) return; // Live navigation only — not a Play action
                StopAnimation();
                AbandonTransitionIfAny();
                _animFrom = _animTo = index;
                _animLerpT = 1.0;
                UpdateDatasetLabel();
                _lastResult = _animDatasets[index];
                RenderFactorialMap3D(_lastResult);
            },
        };
        dlg.ShowDialog();
    }

    private void ClearSequence_Click(object sender, RoutedEventArgs e)
    {
        // Animation and any transition are stopped before the collections are emptied, so nothing
        // reads an index that no longer exists.
        StopAnimation();
        AbandonTransitionIfAny();
        _animSingleStep = false;
        _animDatasets.Clear();
        _animNames.Clear();
        _animSequence.Clear();
        _animFrom = _animTo = 0;
        _animLerpT = 1.0;
        AddToSequenceButton.Content = IsFrenchUi() ? UiMessages.FrAddDataset : UiMessages.EnAddDataset;
        UpdateAnimationPanel();
        // _lastResult is kept, so the map still shows the last analysis after the sequence is
        // gone.
        if (_lastResult is not null) RenderFactorialMap3D(_lastResult);
    }

    /// <summary>
    /// Inspects the vocabulary table's partitioning. When the column structure is
    /// degenerate (too many columns, near-empty tokens per column), shows a caution
    /// dialog and asks whether to proceed.
    /// Returns false when the user chooses to abort.
    /// </summary>
    private bool ConfirmPartitioningIsUsable(VocabularyTable table, bool fr)
    {
        var diag = table.DiagnosePartitioning();
        if (!diag.IsPathological)
            return true;

        // Two log texts are built: a short summary and a longer detail line.
        string warnSummary =
            $"Pathological partitioning: {diag.Columns} columns, {diag.TotalTokens:N0} tokens "
            + $"({diag.TokensPerColumn:F1} per column, fill rate {diag.FillRate:P1}).";

        string warnDetails =
            $"Partitioning check: {diag.Columns} columns, {diag.TotalTokens:N0} tokens "
            + $"({diag.TokensPerColumn:F1}/column, fill {diag.FillRate:P1}). User asked whether to proceed before side effects are applied.";

        AppLog.Warn(warnSummary, warnDetails, nameof(MainWindow));

        string msgBody = fr
            ? $"Le partitionnement du tableau semble pathologique : {diag.Columns:N0} colonnes pour {diag.TotalTokens:N0} tokens "
              + $"({diag.TokensPerColumn:F1} par colonne, taux de remplissage {diag.FillRate:P1}). L'analyse risque d'être peu fiable."
              + Environment.NewLine + Environment.NewLine + "Continuer quand même ?"
            : $"The table partitioning looks pathological: {diag.Columns:N0} columns for {diag.TotalTokens:N0} tokens "
              + $"({diag.TokensPerColumn:F1} per column, fill rate {diag.FillRate:P1}). The analysis may be unreliable."
              + Environment.NewLine + Environment.NewLine + "Proceed anyway?";

        // No is the default button, so dismissing the dialog with Enter aborts the analysis.
        var result = MessageBox.Show(this, msgBody,
            fr ? UiMessages.FrAnalysisWarningTitle : UiMessages.EnAnalysisWarningTitle,
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

        if (result != MessageBoxResult.Yes)
        {
            AppLog.Info("Stopped by user",
                "Stopped before side effects by the user after a pathological-partitioning dialog.",
                nameof(MainWindow));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reports the error in three places: as text in OutputTextBox, in the log with both language
    /// contexts, and in an error dialog.
    /// </summary>
    private void ShowOperationalError(string contextFr, string contextEn, Exception ex)
    {
        bool fr = IsFrenchUi();
        string title = fr ? contextFr : contextEn;
        var details = title + UiMessages.FrContexteSep + Environment.NewLine + ex.Message;
        OutputTextBox.Text = details;
        AppLog.Exception(ex, contextFr, contextEn, nameof(MainWindow));
        ErrorDialog.Show(ex, false, fr);
    }

    private void LanguageComboBox_SelectionChanged(object sender, RoutedEventArgs e)
    {
        // Falls back to FrLocaleCode when no ComboBoxItem is selected or its content is null.
        string selected =
            (LanguageComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
            ?? UiMessages.FrLocaleCode;

        // When IsFrenchUi() is true, "fr" is passed whatever item is selected; otherwise the
        // selected item's text is passed.
        ApplyLanguage(IsFrenchUi() ? "fr" : selected);
    }
}
