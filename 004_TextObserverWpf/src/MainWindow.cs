using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using TextObserver.Core;
using HelixToolkit.Wpf;
using TextObserver.Core.Collaboration;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace TextObserver.Wpf;

public partial class MainWindow
{
    // ------------------------------------------------------------------
    // FCA 3D cloud computed from our own code
    // ------------------------------------------------------------------

    /// <summary>
    /// Enrichit les tableaux ACM avec l'analyse FCA spectrale (inerties + contributions).
    /// Appelé après chaque analyse (run normal ou recalculate).
    /// Enrich the CA tables with spectral FCA analysis (inertia + contributions).
    /// Called after every analysis run (standard or recalculate).
    /// </summary>
    private void PopulateEnrichedCaTables(AnalysisResult result)
    {
        // A new dataset must start un-zoomed: reset the semantic zoom before the cloud
        // is re-rendered by the caller.
        ResetSemanticZoom();

        var fca = FcaImportBuilder.Build(result);

        // The percents are kept for later use outside this method.
        _lastVariancePercents = fca.VariancePercents;

        // One grid row is made per eigenvalue. Missing percent entries show as 0, so shorter
        // percent arrays cannot throw.
        VarianceGrid.ItemsSource = Enumerable.Range(0, fca.EigenValues.Length).Select(i =>
            new VarianceGridRow(i + 1,
                fca.EigenValues[i],
                i < fca.VariancePercents.Length ? fca.VariancePercents[i] : 0,
                i < fca.AccumulatedVariancePercents.Length ? fca.AccumulatedVariancePercents[i] : 0)).ToList();

        RowsContributionGrid.ItemsSource = fca.Rows
            .Select(r =>
            {
                // The search starts at axis 1 with value 0, so a row whose contributions are all
                // zero or negative reports axis 1 with 0. On ties the earliest axis wins, because
                // the comparison is strict.
                var bestDim = 1;
                var bestVal = 0.0;
                for (var a = 0; a < r.AxisContributions.Length; a++)
                    if (r.AxisContributions[a] > bestVal) { bestVal = r.AxisContributions[a]; bestDim = a + 1; }
                return new ContributionGridRow(r.Name, r.Mass, bestDim, bestVal);
            })
            .OrderByDescending(r => r.Contribution)
            .Take(300)
            .ToList();

        ColsContributionGrid.ItemsSource = fca.Columns
            .Select(c =>
            {
                var bestDim = 1;
                var bestVal = 0.0;
                for (var a = 0; a < c.AxisContributions.Length; a++)
                    if (c.AxisContributions[a] > bestVal) { bestVal = c.AxisContributions[a]; bestDim = a + 1; }
                return new ContributionGridRow(c.Name, c.Mass, bestDim, bestVal);
            })
            .OrderByDescending(c => c.Contribution)
            .Take(300)
            .ToList();

        // Populate the axis-contribution sliders (per side).
        PopulateAxisContribSliders(fca);
    }

    // ------------------------------------------------------------------
    // Top labels rendered in 3D (HelixToolkit billboards)
    // ------------------------------------------------------------------

    private static BillboardTextVisual3D MakeCloudLabel(string label, Point3D position)
        => new()
        {
            Text = label,
            Position = position,
            Foreground = CloudLabelBrush,
            FontSize = 14,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom
        };

    // ------------------------------------------------------------------
    // Constant point size
    // ------------------------------------------------------------------

    private bool ConstantPointSizeEnabled { get; set; }

    /// <summary>
    /// Schedules the axis-threshold → rows-filter conversion out of the slider-drag hot
    /// path: the filter text/status/cloud wait until the slider has settled.
    /// </summary>
    private void ScheduleAxisContribSelection(int axisIndex, double threshold)
    {
        // Each slider move overwrites the pending axis and threshold and restarts the timer. Only
        // the last value, 180 ms after movement stops, becomes the row filter.
        _pendingAxisIndex = axisIndex;
        _pendingAxisThreshold = threshold;
        _axisContribTimer ??= CreateAxisContribTimer();
        _axisContribTimer.Stop();
        _axisContribTimer.Start();
    }

    private System.Windows.Threading.DispatcherTimer CreateAxisContribTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped first so it fires once per settle, not every 180 ms.
            timer.Stop();
            ApplyAxisContribSelection(_pendingAxisIndex, _pendingAxisThreshold);
        };
        return timer;
    }

    private void ApplyAxisContribSelection(int axisIndex, double threshold)
    {
        if (_lastFca == null) return;

        var sb = new System.Text.StringBuilder();
        var selected = 0;
        foreach (var row in _lastFca.Rows)
        {
            if (row.AxisContributions.Length <= axisIndex) continue;
            // The threshold is inclusive: a row whose contribution equals the threshold is
            // selected. Rows with fewer axes than axisIndex+1 are skipped on the line above.
            if (row.AxisContributions[axisIndex] < threshold) continue;
            if (sb.Length > 0) sb.Append(',');
            sb.Append(row.Name);
            selected++;
        }

        RowsSelectTextBox.Text = sb.ToString();
        SetStatus(IsFrenchUi()
            ? $"Axe {axisIndex + 1} : {selected} mot(s) / phrase(s) avec contribution ≥ {threshold:F4}"
            : $"Axis {axisIndex + 1}: {selected} word(s) / phrase(s) with contribution ≥ {threshold:F4}");

        // The 3D cloud also reflects the new selection. The analysis itself only reruns when
        // the user clicks the Recalculate button explicitly.
        if (_isBarMode && _lastResult != null)
        {
            // Outside bar mode only the filter text and status change. The cloud is not
            // re-rendered here.
            RenderFactorialMap3D(_lastResult);
        }
    }

    private void PopulateAxisContribSliders(TextObserver.Core.FcaImportResult fca)
    {
        _lastFca = fca;
        RebuildContribLookup(fca);

        // The panel and the label list are cleared together. Labels are later looked up by axis
        // index, so they must be rebuilt in the same order as the sliders.
        AxisContribSlidersPanel.Children.Clear();
        _axisContribValueLabels.Clear();
        var fr = IsFrenchUi();
        // At most six axis sliders are built, even when there are more eigenvalues.
        var dims = Math.Min(fca.EigenValues.Length, 6);
        AxisContribHintLabel.Text = fr
            ? "Déplacez un curseur pour sélectionner les mots dont la contribution à l'axe dépasse ce seuil."
            : "Drag a slider to select words whose axis contribution exceeds that threshold.";
        AxisContribHintLabel.FontStyle = FontStyles.Normal;
        AxisContribHintLabel.Foreground = System.Windows.Media.Brushes.SlateGray;

        for (var i = 0; i < dims; i++)
        {
            // A per-iteration copy of the axis index is captured by the ValueChanged handler.
            var axisIdx = i;
            // Axes without min/max data fall back to a 0 to 1 range.
            var min = fca.MinRowContributions.Length > i ? fca.MinRowContributions[i] : 0.0;
            var max = fca.MaxRowContributions.Length > i ? fca.MaxRowContributions[i] : 1.0;
            // A slider needs a positive range. If an axis has equal min and max, say 0.2 and 0.2,
            // the range becomes 0.2 to 1.2, so the tick and change steps are non-zero.
            if (max <= min) max = min + 1.0;

            var headerRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 6, 0, 2)
            };

            var nameLabel = new System.Windows.Controls.TextBlock
            {
                Text = fr ? $"Axe {i + 1}" : $"Axis {i + 1}",
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 11,
                Width = 46
            };

            var valueLabel = new System.Windows.Controls.TextBlock
            {
                Text = $"{min:F4}",
                FontSize = 11,
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new System.Windows.Thickness(6, 0, 0, 0)
            };
            headerRow.Children.Add(nameLabel);
            headerRow.Children.Add(valueLabel);
            _axisContribValueLabels.Add(valueLabel);

            // Slider without tick marks; the value label is updated on drag.
            var slider = new System.Windows.Controls.Slider
            {
                Minimum = min,
                Maximum = max,
                Value = min,
                TickFrequency = (max - min) / 10,
                IsSnapToTickEnabled = false,
                SmallChange = (max - min) / 100,
                LargeChange = (max - min) / 10,
                Margin = new System.Windows.Thickness(0, 0, 0, 0),
                Tag = axisIdx
            };
            slider.ValueChanged += (s, e) =>
            {
                if (_lastFca == null) return;
                // Recursion guard: the cross-slider reset below would otherwise re-enter every
                // OTHER slider's ValueChanged while we are still iterating the panel.
                if (_suppressAxisSliderEvents) return;
                var v = ((System.Windows.Controls.Slider)s!).Value;
                valueLabel.Text = $"{v:F4}";

                // This slider stays where the user dropped it; every OTHER axis slider is reset
                // to its own minimum, so the moved slider owns the selection.
                _suppressAxisSliderEvents = true;
                try
                {
                    foreach (var child in AxisContribSlidersPanel.Children)
                    {
                        if (child is not System.Windows.Controls.StackPanel stackPanel) continue;
                        foreach (var sub in stackPanel.Children)
                        {
                            if (sub is not System.Windows.Controls.Slider otherSlider) continue;
                            if (ReferenceEquals(otherSlider, s)) continue; // never the slider the user is moving
                            if (otherSlider.Tag is not int otherIdx) continue;
                            var otherMin = _lastFca.MinRowContributions.Length > otherIdx
                                ? _lastFca.MinRowContributions[otherIdx] : 0.0;
                            // Setting Value here raises ValueChanged, which returns at once
                            // because of the flag. For that reason the other slider's label is
                            // updated by hand on the next line.
                            otherSlider.Value = otherMin;
                            // The labels list is indexed by axis number and filled in axis order,
                            // so the bounds check covers a Tag beyond the built labels.
                            if (otherIdx < _axisContribValueLabels.Count)
                                _axisContribValueLabels[otherIdx].Text = $"{otherMin:F4}";
                        }
                    }
                }
                finally
                {
                    _suppressAxisSliderEvents = false;
                }

                // Local preview + the text/status work deferred by the timer.
                RequestAxisContribPreview(axisIdx, v, valueLabel);
                ScheduleAxisContribSelection(axisIdx, v);
            };

            var combined = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 2)
            };
            combined.Children.Add(headerRow);
            combined.Children.Add(slider);

            AxisContribSlidersPanel.Children.Add(combined);
        }

        // The expander starts collapsed after each rebuild.
        AxisContribExpander.IsExpanded = false;
    }

    // ------------------------------------------------------------------
    // F-I — interactive selection / filtration picker
    // ------------------------------------------------------------------

    private void OpenWordPicker_Click(object sender, RoutedEventArgs e)
    {
        if (_lastBuiltTable == null || _lastBuiltTable.Rows.Count == 0)
        {
            MessageBox.Show(
                "Analyse the text before opening the picker.",
                "Selection / Filtration — Word",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        WordFilterTabItem.IsSelected = true;
    }

    /// <summary>
    /// Pushes the currently-loaded table + filter into the word filter tab.
    /// </summary>
    private void RefreshWordFilterTab()
    {
        if (_lastBuiltTable == null || _lastBuiltTable.Rows.Count == 0) return;
        // The filter in place when the picker loads is remembered, so clearing the picker can
        // restore it.
        _pickerOriginalFilter = RowsSelectTextBox.Text;
        WordFilterTabItem.IsEnabled = true;
        WordFilterPanelControl.LoadTable(_lastBuiltTable, RowsSelectTextBox.Text);
    }

    private void OnPickerSelectionChanged(System.Collections.Generic.IReadOnlyList<string>? selection)
    {
        if (selection == null)
        {
            // Picker cleared — restore the original filter that was in place when we opened it.
            RowsSelectTextBox.Text = _pickerOriginalFilter;
            if (_lastResult != null)
            {
                RenderFactorialMap3D(_lastResult);
            }
            // Changes applied from a remote update are not rebroadcast. Without this check,
            // collaborators would echo the same filter back and forth.
            if (!_applyingRemoteWordFilter)
            {
                _collab.BroadcastStateAsync(AnalysisCollaborationHost.KindWordFilter,
                    new WordFilterState(_pickerOriginalFilter));
            }
            return;
        }
        // Write the checked tokens into RowsSelect (comma-separated).
        RowsSelectTextBox.Text = selection.Count == 0
            ? string.Empty
            : string.Join(",", selection);

        // Trigger a live 3D redraw so the user sees the effect immediately.
        if (_lastResult != null)
        {
            RenderFactorialMap3D(_lastResult);
        }
        if (!_applyingRemoteWordFilter)
        {
            _collab.BroadcastStateAsync(AnalysisCollaborationHost.KindWordFilter,
                new WordFilterState(RowsSelectTextBox.Text));
        }
    }

    private void ApplyRemoteWordFilter(WordFilterState state)
    {
        // The flag is cleared in finally, so a failed render cannot leave local changes
        // un-broadcast.
        _applyingRemoteWordFilter = true;
        try
        {
            RowsSelectTextBox.Text = state.FilterCsv;
            if (_lastResult != null)
                RenderFactorialMap3D(_lastResult);
            SetStatus("Word filter synchronised from the shared session.");
        }
        finally
        {
            _applyingRemoteWordFilter = false;
        }
    }

    private void OnRecalculateRequested(System.Collections.Generic.IReadOnlyList<string> words)
        => RecalculateAsync(words, false);

    private void OnRecalculateAnimatedRequested(System.Collections.Generic.IReadOnlyList<string> words)
        => RecalculateAsync(words, true);

    /// <summary>
    /// Shared recalculation core. <paramref name="columnsToRemove"/> null → read the
    /// ColsRemove UI text box. Non-null → explicit list, independent of the UI box content.
    /// </summary>
    private async Task RecalculateAsync(System.Collections.Generic.IReadOnlyList<string> words, bool animate,
        string[]? columnsToRemove = null)
    {
        var fr = IsFrenchUi();
        if (_lastBuiltTable == null || _lastBuiltTable.Rows.Count == 0)
        {
            MessageBox.Show(this,
                fr
                    ? "Aucune donnée à recalculer. L'analyse initiale n'a pas produit de table de contingence."
                    : "No data to recalculate. The initial analysis did not produce a contingency table.",
                fr ? "Recalculer l'analyse" : "Recalculate Analysis",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ShowLoadingOverlay(fr ? "Recalcul de l'analyse…" : "Recalculating the analysis…");
        PushLoadingStep(fr
            ? $"Filtrage du tableau D ({words.Count} mots/phrases retenus)…"
            : $"Filtering the D table ({words.Count} words/phrases retained)…");

        string? tempPath = null;
        try
        {
            var minFreq = ReadMinFrequency();
            var maxTerms = ReadMaxTerms();
            // A null argument means the ColsRemove text box is read; an explicit array, even an
            // empty one, ignores the box.
            var columnsToRemove2 = columnsToRemove ?? ReadColumnsToRemove();

            var filtered = _legacyWorkflow.ApplySelectionAndColumnFilters(_lastBuiltTable, words, columnsToRemove2);

            // The filtered table goes through a temporary TSV file. The finally block deletes it
            // whether the analysis succeeds or fails.
            tempPath = filtered.ExportSelectedToTemporaryTsv();
            PushLoadingStep(fr ? "SVD du tableau filtré…" : "SVD of the filtered table…");
            var result = await _analysisService.RunCorrespondenceAnalysisAsync(
                new AnalysisRequest(tempPath, maxTerms, minFreq));

            PushLoadingStep(fr ? "Alignement de la cloud précédente…" : "Aligning the previous cloud…");

            // Align the new cloud onto the previous one on the displayed axes.
            var prev = _lastResult;
            if (prev != null)
            {
                var (axX, axY, axZ) = DisplayedDimensionIndices();
                // The new result is aligned onto the previous one on the currently displayed axes,
                // so the axes don't visibly flip between runs. The alignment's extra output is
                // discarded.
                result = CloudAlignment.Align(prev, result, axX, axY, axZ, out _);
            }

            // When an earlier edit left a pre-edit cloud that differs from the new one, the
            // animation starts from that pre-edit cloud instead of the previous one.
            var anchor = prev;
            // When a non-animated recalculate left a pre-edit cloud behind, the animation starts
            // from that earlier cloud, so the user sees the full change and not only the last
            // step.
            if (animate && _preEditResult != null && !CloudAlignment.SameCloud(_preEditResult, result))
                anchor = _preEditResult;

            if (animate && anchor != null)
            {
                // Seed the anchor as its own sequence entry unless it already is the last one.
                if (_animDatasets.Count == 0 || !CloudAlignment.SameCloud(_animDatasets[^1], anchor))
                {
                    _animDatasets.Add(anchor);
                    _animNames.Add(fr
                        ? $"{CurrentCloudName()} (précédente — {anchor.RowLabels.Length} mots, non animée)"
                        : $"{CurrentCloudName()} (previous — {anchor.RowLabels.Length} words, not animated)");
                    _animSequence.Add(true);
                }

                _animDatasets.Add(result);
                _animNames.Add(fr
                    ? $"{CurrentCloudName()} — recalcul ({words.Count} mots)"
                    : $"{CurrentCloudName()} — recomputed ({words.Count} words)");
                _animSequence.Add(true);

                UpdateAnimationPanel();
                AddToSequenceButton.Content = fr
                    ? $"✖ Retirer de la séquence ({_animDatasets.Count})"
                    : $"✖ Remove from sequence ({_animDatasets.Count})";

                // Refresh the CA tables from the NEW recomputed result.
                PopulateEnrichedCaTables(result);

                // The pre-edit cloud is cleared once it has been used as an anchor, so a later
                // animated recalculate does not replay from it.
                _preEditResult = null;               // consumed by this animation
                // Both ends point at the second-to-last entry, which is the anchor (seeded or
                // already present). PlayStepTo then animates from it to the new result at the last
                // index. With three entries, for example, this starts at index 1 and plays to
                // index 2.
                _animFrom = _animTo = _animDatasets.Count - 2; // the frame the animation starts FROM
                _animLerpT = 1.0;
                _transition = null;
                // The overlay is hidden before playback so it does not cover the animation. The
                // finally block hides it again without harm.
                HideLoadingOverlay();                // don't block the animation
                PlayStepTo(_animDatasets.Count - 1);
            }
            else
            {
                // A non-animated recalculate that changes the cloud remembers the old one, so the
                // next animated recalculate can start from it.
                if (prev != null && !CloudAlignment.SameCloud(prev, result))
                    _preEditResult = prev;           // the recalculate replaces the cloud
                // Capture the current labels BEFORE reassigning _lastResult.
                var snapshot = _animatedLabels.ToList();
                _lastResult = result;
                RenderFactorialMap3D(result);
                PopulateEnrichedCaTables(result);
                // Re-apply the marks after the recalculate so they stay on the same words.
                if (snapshot.Count > 0)
                {
                    ApplyMarquageState(new MarquageState(
                        snapshot, _markColor.ToString(), _markSizeMultiplier), false);
                }
            }

            SetStatus(fr
                ? $"Analyse recalculée à partir de {result.RowLabels.Length} mots × {result.ColumnLabels.Length} colonnes." +
                  (animate ? " La nouvelle cloud est ajoutée à la séquence." : string.Empty)
                : $"Recomputed analysis from {result.RowLabels.Length} words × {result.ColumnLabels.Length} columns." +
                  (animate ? " New cloud added to the animation sequence." : string.Empty));

            OutputTextBox.Text =
                $"{(fr ? "==== Recalcul" : "==== Recompute")} — {words.Count} — {(fr ? "mots sélectionnés" : "selected words")}{Environment.NewLine}" +
                $"{(fr ? "Lignes" : "Rows")}: {result.RowLabels.Length} × {(fr ? "colonnes" : "columns")}: {result.ColumnLabels.Length}";

            PushLoadingStep(fr ? "Recalcul terminé." : "Recompute done.");
        }
        catch (Exception ex)
        {
            ShowOperationalError(
                "Recompute",
                "Unable to recompute the analysis.",
                ex);
            PushLoadingStep(fr ? "Échec du recalcul." : "Recompute failed.");
        }
        finally
        {
            if (tempPath != null && File.Exists(tempPath))
            {
                // Failure to delete the temporary file is swallowed so it cannot replace the
                // original error or skip hiding the overlay.
                try { File.Delete(tempPath); } catch { /* ignore */ }
            }
            // The overlay stays up for one more delay after success or failure, so it is hidden
            // only after this wait.
            await Task.Delay(MaxDocumentPaneLabels);
            HideLoadingOverlay();
        }
    }

    private string[]? ReadRowsSelection()
    {
        // "Words / phrases to take into account" box
        var raw = RowsSelectTextBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Null, not an empty array, means that no entries were given. Commas and blank entries
        // alone count as empty.
        return raw.Length == 0 ? null : raw;
    }

    private string[]? ReadColumnsToRemove()
    {
        // "Columns / statements to remove" box
        var raw = ColsRemoveTextBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return raw.Length == 0 ? null : raw;
    }

    private void ColsRegexRemove_Click(object sender, RoutedEventArgs e) => ApplyColumnRegex(exclude: true);

    private void ColsRegexAdd_Click(object sender, RoutedEventArgs e) => ApplyColumnRegex(exclude: false);

    /// <summary>
    /// Fills «Colonnes / énoncés à supprimer» from a regex against the loaded columns
    /// (read back by ReadColumnsToRemove on Recalculate).
    /// exclude=true → matched columns are added to the list; false → matched columns
    /// are taken out of the list. Does NOT auto-run the analysis.
    /// </summary>
    private void ApplyColumnRegex(bool exclude)
    {
        var fr = IsFrenchUi();
        if (_lastBuiltTable == null || _lastBuiltTable.ColumnNames.Count == 0)
        {
            SetStatus(fr ? "Charge d'abord un fichier pour filtrer les colonnes par motif." : "Load a file first to filter columns by pattern.");
            return;
        }
        var text = ColsRegexTextBox.Text?.Trim() ?? string.Empty;
        // Empty or whitespace-only regex text is a silent no-op.
        if (text.Length == 0) return;

        var pattern = FormPattern.TryCompile(text, null, out var err, out _);
        if (pattern == null)
        {
            SetStatus((fr ? "Regex de colonnes — erreur : " : "Column regex — error: ") + (err ?? text));
            return;
        }
        var matched = _lastBuiltTable.ColumnNames.Where(c => pattern.IsMatch(c)).ToList();
        if (matched.Count == 0)
        {
            SetStatus(fr ? "Aucune colonne ne correspond : la sélection reste inchangée." : "No column matches: the selection is unchanged.");
            return;
        }

        // Work on the CURRENT contents of the ColsRemove box.
        var current = new List<string>(ReadColumnsToRemove() ?? Array.Empty<string>());
        if (exclude)
        {
            foreach (var m in matched)
                if (!current.Contains(m, StringComparer.OrdinalIgnoreCase)) current.Add(m);
        }
        else
        {
            // Removal is also case-insensitive, and it removes only names matched by the pattern.
            // Other listed names stay.
            current.RemoveAll(c => matched.Contains(c, StringComparer.OrdinalIgnoreCase));
        }
        ColsRemoveTextBox.Text = string.Join(",", current);

        // Only list entries that name a real column are subtracted. For example, 20 columns and a
        // list of 5 names with one unknown leave 16 survivors.
        var survivors = _lastBuiltTable.ColumnNames.Count
            - current.Count(c => _lastBuiltTable.ColumnNames.Contains(c, StringComparer.OrdinalIgnoreCase));
        SetStatus(fr
            ? $"{matched.Count} colonne(s) correspondent au motif {(exclude ? "à retirer" : "à conserver")} : {survivors}/{_lastBuiltTable.ColumnNames.Count}"
            : $"{matched.Count} column(s) match the pattern {(exclude ? "to remove" : "to keep")}: {survivors}/{_lastBuiltTable.ColumnNames.Count}");
    }

}
