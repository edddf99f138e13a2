/*
 * Runs pattern-based queries from several result tabs and shows their results. A query becomes a
 * canonical corpus pattern: text that is not already a pattern is wrapped in quotes, and it is
 * regex-escaped unless it comes from the Specificités tab. The corpus text source is then resolved
 * and loaded as a token stream under the current partition attribute, and the stream goes to the
 * specificity, tree-cloud or repeated-segment services. State shared between calls lives in
 * _lastConcordanceQuery, _lastSegments and the part combos. SegmentsRun_Click must fill
 * _lastSegments before rendering, filtering or CSV export have anything to work on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using TextObserver.Core;
using TextObserver.Core.Patterns;
using TextObserver.Core.TreeCloud;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Parses the query as a corpus pattern (a bare query is quoted, see
    /// <see cref="CorpusPattern.LooksLikePattern"/>) and runs the specificity analysis, returning the
    /// <see cref="SpecificitesAnalysis"/>. Shows a message and returns null when there
    /// is no corpus, the query is unparseable, or a tag filter is used on untagged text.
    /// </summary>
    private async Task<SpecificitesAnalysis?> ComputePatternSpecificitesAsync(string query, bool fr, bool bareTextIsRegex)
    {
        // Preanalysed-first: open the latest preanalysed_* partitioning directly; without one,
        // fall back to the open work/raw.
        string? textSource = ResolveCorpusTextSource(InputPathTextBox.Text, true);
        // A null source means nothing could be opened, so the user is warned and null tells the
        // caller there is no analysis.
        if (textSource == null)
        {
            MessageBox.Show(CorpusTextSource.NoTextSourceMessage(InputPathTextBox.Text, fr),
                fr ? T.DossierNonReconnu() : T.FolderNotRecognised(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // Canonicalises the query. On the regex path a trimmed query starting with a quote,
        // bracket or parenthesis is kept as it is. Anything else is quoted without escaping, so
        // chat.* becomes "chat.*" and its metacharacters stay active.
        string canonical;
        if (bareTextIsRegex)
        {
            string t = query.Trim();
            canonical = t.StartsWith('"') || t.StartsWith('[') || t.StartsWith('(') ? t : "\"" + t + "\"";
        }
        else
        {
            // On the literal path, text that does not look like a pattern is escaped before
            // quoting, so a.b becomes "a\.b" and matches only that exact text.
            canonical = CorpusPattern.LooksLikePattern(query) ? query : "\"" + Regex.Escape(query) + "\"";
        }
        // A parse failure shows the parser's own message and stops before any corpus loading.
        if (!CorpusPattern.TryParse(canonical, out CorpusPattern? pattern, out string? parseError))
        {
            MessageBox.Show(parseError, fr ? T.PatronInvalide() : T.InvalidPattern(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        try
        {
            // Read here, on the calling thread, and captured as a plain string by the background
            // lambda.
            string partitionAttribute = CurrentPartitionAttribute;
            var analysis = await Task.Run(async () =>
            {
                // Loading and analysis run on the thread pool, so a large corpus does not block
                // the window.
                CorpusTokenStream tokens = CorpusTokenStream.Load(textSource, partitionAttribute);
                // Only part-of-speech and lemma constraints need tagged text. Throwing
                // CorpusPatternException routes this case to the same invalid-pattern dialog as a
                // parse error.
                List<string> tagAttrs = pattern.RequiredAttributes.Where(
                    a => a == CorpusPattern.PosAttribute || a == CorpusPattern.LemmaAttribute).ToList();
                if (tagAttrs.Count > 0 && !tokens.IsTagged)
                    throw new CorpusPatternException(fr
                        ? "Le motif comporte un filtre de catégorie (" + string.Join(", ", tagAttrs) + ") mais le texte retenu n'est pas étiqueté (analysez-le avec TreeTagger, ou appliquez un mot, un lexique ou une expression régulière simple)."
                        : "The pattern has a category filter (" + string.Join(", ", tagAttrs) + ") but the selected text is not tagged (analyse it with TreeTagger, or apply a word, a dictionary or a simple regular expression).");
                // A new service is built for each call around the shared _analysisService.
                return await new PatternSpecificitesService(_analysisService).AnalyzeAsync(tokens, pattern);
            });
            // Log the focus pattern and its concordance size.
            AppLog.Info($"Régions spécifiques pour le motif « {query} » : {analysis.TotalFrequency} occurrences compilées.",
                $"Regions of specificity for pattern “{query}”: {analysis.TotalFrequency} occurrences compiled.",
                "Régions spécifiques");
            return analysis;
        }
        catch (CorpusPatternException ex)
        {
            // Only CorpusPatternException is turned into a dialog and a null result; any other
            // exception propagates to the caller.
            MessageBox.Show(ex.Message, fr ? T.PatronInvalide() : T.InvalidPattern(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>
    /// Checks against both the Default and All labels, since the first combo entry may carry either
    /// one depending on the UI language; either label, or an empty selection, means no filter.
    /// </summary>
    private string? ReadConcordancePartFilter()
    {
        // Défaut/(Tous): unconstrained; otherwise the selected part.
        return ConcordancePartCombo.SelectedItem is string s
            && !string.IsNullOrWhiteSpace(s)
            && s != T.Default()
            && s != T.All()
                ? s
                : null;
    }

    private void ConcordanceTreeCloud_Click(object sender, RoutedEventArgs e)
    {
        // Tree cloud of the contexts of the current Concordance query.
        bool fr = IsFrenchUi();
        // Uses the stored _lastConcordanceQuery field rather than the text box, so the cloud
        // follows the query that was last stored there.
        string? query = _lastConcordanceQuery;
        if (string.IsNullOrWhiteSpace(query))
        {
            MessageBox.Show(
                fr ? T.RequeteNuageVide() : T.EmptyCloudQuery(),
                T.ApplicationName(),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // bareTextIsRegex false selects the escaped, exact-token-sequence canonicalisation in
        // LaunchTreeCloudForQuery.
        LaunchTreeCloudForQuery(query, bareTextIsRegex: false, origin: T.Concordance());
    }

    /// <summary>
    /// Extract every context of <paramref name="query"/> (as an exact token sequence,
    /// optionally restricted to the current Concordance "Partie" filter) and run the tree-cloud
    /// pipeline on the extracted text. Shared by the Concordance and Specificités tabs; only the
    /// Concordance origin applies the part filter.
    /// </summary>
    private void LaunchTreeCloudForQuery(string query, bool bareTextIsRegex, string origin)
    {
        bool fr = IsFrenchUi();
        // Loading, extraction and file writing all run synchronously on the calling thread.
        // Pattern errors get the invalid-pattern dialog, and any other failure goes to
        // ShowOperationalError.
        try
        {
            // Preanalysed-first: the latest preanalysed_* partitioning when present, else open work/raw.
            string? textSource = ResolveCorpusTextSource(InputPathTextBox.Text, true);
            if (textSource == null)
            {
                MessageBox.Show(CorpusTextSource.NoTextSourceMessage(InputPathTextBox.Text, fr),
                    fr ? T.DossierNonReconnu() : T.FolderNotRecognised(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string canonical;
            if (bareTextIsRegex)
            {
                // A structured Specificités query passes through unchanged; anything else is quoted.
                string rx = query.Trim();
                // Here the pass-through test is FormQueries.IsStructuredQuery, not the
                // leading-character test in ComputePatternSpecificitesAsync. The two tabs can
                // therefore disagree on which queries are quoted.
                canonical = FormQueries.IsStructuredQuery(rx) ? rx : "\"" + rx + "\"";
            }
            else
            {
                // Concordance query: the default is an exact token sequence.
                canonical = CorpusPattern.LooksLikePattern(query) ? query : "\"" + Regex.Escape(query) + "\"";
            }

            // Parse once, then stream the matching contexts into one aggregated file.
            if (!CorpusPattern.TryParse(canonical, out CorpusPattern? pattern, out string? parseError))
            {
                MessageBox.Show(parseError, fr ? T.PatronInvalide() : T.InvalidPattern(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            CorpusTokenStream tokens = CorpusTokenStream.Load(
                textSource, CurrentPartitionAttribute);
            // Context window sizes in tokens on each side, with 10 used by ReadWindowSize as the
            // fallback for both.
            int left = ReadWindowSize(LeftWindowTextBox.Text, 10);
            int right = ReadWindowSize(RightWindowTextBox.Text, 10);
            // The origin label decides whether the part filter applies; only the Concordance label
            // reads the Concordance part combo.
            string? parts = origin == T.Concordance() ? ReadConcordancePartFilter() : null;
            string extracted = CorpusSubsetExtractor.ExtractPatternContexts(
                tokens, pattern, left, right, CancellationToken.None, parts);
            // An empty extraction stops here. The message names the parts when a part filter was
            // active, so the user can tell a filtered-out query from one with no matches.
            if (string.IsNullOrWhiteSpace(extracted))
            {
                MessageBox.Show(
                    parts is null
                        ? (fr ? T.AucunContexte() : T.NoContexts())
                        : (fr ? "Aucun contexte dans les parties retenues " + parts + "."
                              : "No contexts in the selected parts " + parts + "."),
                    T.ApplicationName(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // With path null the extractor chooses the file location; the origin label is passed
            // as the file-name prefix.
            string extractedPath = CorpusSubsetExtractor.WriteToFile(extracted, path: null, prefix: origin);
            // The cloud title carries the part constraint.
            string cloudTitle = parts is null ? query : query + " [" + parts;
            var window = new TreeCloudWindow(_treeCloudService, fr ? T.Regions() : T.Regions(), extractedPath, cloudTitle)
            {
                Owner = this,
            };
            // Opened modeless with this window as owner, so several clouds can be open at once.
            window.Show();
            AppLog.Info(
                $"Nuage arborescent ({origin}) pour « {query} »{(parts is null ? "" : " (partie " + parts + ")")}.",
                $"Tree cloud ({origin}) for “{query}”{(parts is null ? "" : " (part " + parts + ")")}.",
                "Nuage arborescent");
        }
        catch (CorpusPatternException ex)
        {
            MessageBox.Show(ex.Message, fr ? T.PatronInvalide() : T.InvalidPattern(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            ShowOperationalError("Impossible de lancer le nuage arborescent.", "Unable to start tree cloud.", ex);
        }
    }

    private void SpecifTreeCloud_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        // SpecificitesQuery returns null when the tab has neither a pattern nor a form, and that
        // case is reported instead of being sent on.
        string? query = SpecificitesQuery();
        if (query == null)
        {
            MessageBox.Show(fr ? T.SpecifPatronOuFormeVide() : T.SpecifPatternOrFormEmpty(),
                T.ApplicationName(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // bareTextIsRegex true keeps regex metacharacters active, matching how
        // ComputePatternSpecificitesAsync reads the same query.
        LaunchTreeCloudForQuery(query, bareTextIsRegex: true, origin: T.SpecifOrigin());
    }

    private void SpecifCooccurrence_Click(object sender, RoutedEventArgs e)
    {
        // The Specificités query is sent as-is to the Cooccurrences tab, then run.
        bool fr = IsFrenchUi();
        string? pattern = SpecificitesQuery();
        if (pattern == null)
        {
            MessageBox.Show(fr ? T.SpecifPatronOuFormeVide() : T.SpecifPatternOrFormEmpty(),
                fr ? T.Cooccurrences() : T.Cooccurrences(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The text box has to be set before RunCooccurrence_Click, which is called directly with
        // the original sender and event arguments.
        CoocQueryTextBox.Text = pattern;
        RunCooccurrence_Click(sender, e);
    }

    private void ConcordanceCooccurrence_Click(object sender, RoutedEventArgs e)
    {
        // Send the last Concordance query to the Cooccurrence tab, then run it.
        string? query = _lastConcordanceQuery;
        if (string.IsNullOrWhiteSpace(query))
        {
            bool fr = IsFrenchUi();
            // Reuses the empty-cloud-query message for the cooccurrence hand-off.
            MessageBox.Show(fr ? T.RequeteNuageVide() : T.EmptyCloudQuery(),
                fr ? T.Cooccurrences() : T.Cooccurrences(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        CoocQueryTextBox.Text = query;
        // Companion to the Concordance "Partie" filter: carry it over so the focused
        // occurrence is analysed within the retained segments.
        string? part = ReadConcordancePartFilter();
        if (part != null)
        {
            // Calls the drop-down handler directly so ItemsSource holds the current part list
            // before a selection is attempted. If the part is not in the list, the combo keeps
            // whatever selection the handler left.
            CoocPartCombo_DropDownOpened(CoocPartCombo, EventArgs.Empty);
            // The selected item is taken from the list itself, found by ordinal comparison, so it
            // is the instance the combo holds.
            if (CoocPartCombo.ItemsSource is List<string> parts && parts.Contains(part, StringComparer.Ordinal))
                CoocPartCombo.SelectedItem = parts.First(p => string.Equals(p, part, StringComparison.Ordinal));
        }
        RunCooccurrence_Click(sender, e);
    }

    /// <summary>
    /// RangeChanged only refreshes the label. RangeCommitted also reapplies filters, so rendering
    /// happens once per committed change. A second call would attach both handlers again and render
    /// twice per commit.
    /// </summary>
    private void InitialiseCoocThresholdSlider()
    {
        UpdateCoocThresholdLabel();
        CoocThresholdSlider.RangeChanged += (_, _) => UpdateCoocThresholdLabel();
        CoocThresholdSlider.RangeCommitted += (_, _) =>
        {
            UpdateCoocThresholdLabel();
            ApplyCooccurrenceFiltersAndRender();
        };
    }

    private void UpdateCoocThresholdLabel()
    {
        // Both bounds use two decimals, for example "1.50 – 3.00" in an English culture.
        CoocThresholdValue.Text = $"{CoocThresholdSlider.LowerValue:F2} – {CoocThresholdSlider.UpperValue:F2}";
    }

    private void FitCoocThresholdSliderTo(IReadOnlyList<CooccurrenceLine> lines)
    {
        // An empty result keeps the previous slider range and selection.
        if (lines.Count == 0) return;
        // Bounds are widened to whole numbers and kept at least 1 apart. Scores 2.3 to 2.7 give 2
        // to 3; scores that are all 4.0 give 4 to 5. The selection is reset to the full range.
        double min = Math.Floor(lines.Min(l => l.Score));
        double max = Math.Ceiling(lines.Max(l => l.Score));
        if (max - min < 1) max = min + 1;
        CoocThresholdSlider.Minimum = min;
        CoocThresholdSlider.Maximum = max;
        CoocThresholdSlider.LowerValue = min;
        CoocThresholdSlider.UpperValue = max;
        UpdateCoocThresholdLabel();
    }

    private void CoocPartCombo_DropDownOpened(object sender, EventArgs e)
    {
        // Populate the distinct part values present in the loaded text, on demand, keeping the
        // current selection (by value) and skipping the rebuild when the list is unchanged.
        bool fr = IsFrenchUi();
        // The current selection is remembered by value so it can be restored after the list is
        // rebuilt.
        string? current = CoocPartCombo.SelectedItem as string;

        // The first entry is the Default label in French and All in English; both
        // ReadCoocPartFilter and ReadConcordancePartFilter treat either as no filter.
        List<string> parts = [fr ? T.Default() : T.All()];
        try
        {
            string? source = ResolveCorpusTextSource(InputPathTextBox.Text, false);
            if (source != null)
            {
                // The corpus is loaded again each time the drop-down opens, so the list reflects
                // the current partition attribute.
                CorpusTokenStream txt = CorpusTokenStream.Load(source, CurrentPartitionAttribute);
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string p in txt.SegmentNames)
                    if (!string.IsNullOrEmpty(p) && seen.Add(p)) parts.Add(p);
            }
        }
        catch (Exception ex)
        {
            // A load failure is only logged; the list then holds just the unconstrained entry.
            AppLog.Exception(ex, "Could not list the sub-corpus parts of the corpus.",
                "Impossible de lister les parties du corpus.", "Cooccurrences");
        }

        // An identical list is left alone, so the existing selection is not reset.
        if (CoocPartCombo.ItemsSource is List<string> previous && previous.SequenceEqual(parts, StringComparer.Ordinal))
            return;
        CoocPartCombo.ItemsSource = parts;
        // A previous selection that is no longer listed, or no selection at all, falls back to the
        // unconstrained first entry.
        CoocPartCombo.SelectedItem = current is null ? parts[0]
            : parts.Contains(current, StringComparer.Ordinal)
                ? parts.First(p => string.Equals(p, current, StringComparison.Ordinal))
                : parts[0];
    }

    private string? ReadCoocPartFilter()
    {
        // Défaut/(Tous): unconstrained; otherwise the selected part.
        return CoocPartCombo.SelectedItem is string s
            && !string.IsNullOrWhiteSpace(s)
            && s != T.Default()
            && s != T.All()
                ? s
                : null;
    }

    private int ReadCoocRecursivity()
    {
        // Reads the level from the selected ComboBoxItem's content, falls back to 1, and clamps to
        // 1..MaxDepth, so "0" becomes 1.
        int level = CoocRecursivityCombo.SelectedItem is ComboBoxItem it && int.TryParse(it.Content?.ToString(), out int v)
            ? v
            : 1;
        return Math.Clamp(level, 1, RecursiveCooccurrenceService.MaxDepth);
    }

    private int ReadCoocMinFrequency()
    {
        // Non-numeric input gives 1, and values below 1 are raised to 1: "0" and "-3" both yield
        // 1.
        return int.TryParse(CoocRecMinFreqTextBox.Text, out int v) ? Math.Max(1, v) : 1;
    }

    private void SetCoocLevelColumnsVisible(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The columns are null-checked before use.
        if (CoocLevelColumn is not null) CoocLevelColumn.Visibility = visibility;
        if (CoocViaColumn is not null) CoocViaColumn.Visibility = visibility;
    }

    private void ShowSpecificFormsForPartition(string partition)
    {
        bool fr = IsFrenchUi();
        ResultsTabControl.SelectedItem = FormesSpecifTabItem;
        // The partition combo is filled on first use, so the lookup below has items to search.
        if (FormesSpecifPartCombo.Items.Count == 0) PopulateFormesSpecifPartitions();

        int index = -1;
        for (int ci = 0; ci < FormesSpecifPartCombo.Items.Count; ci++)
        {
            // The match ignores case, so "PartA" finds "parta"; the first match wins.
            if (string.Equals(FormesSpecifPartCombo.Items[ci]?.ToString(), partition, StringComparison.OrdinalIgnoreCase))
            {
                index = ci;
                break;
            }
        }

        if (index < 0)
        {
            MessageBox.Show(fr
                ? "La partie '" + partition + "' est introuvable : actualisez la liste puis réessayez."
                : "Partition '" + partition + "' was not found: refresh the list and try again.",
                fr ? T.Specificites() : T.Specificites(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The index is set before the run so FormesSpecifRun_Click reads the requested partition.
        FormesSpecifPartCombo.SelectedIndex = index;
        // Run the specific forms for the selected part.
        FormesSpecifRun_Click(FormesSpecifRunButton, new RoutedEventArgs());
    }

    private async void SegmentsRun_Click(object sender, RoutedEventArgs e)
    {
        // Statistiques des segments: repeated segments of the corpus.
        bool fr = IsFrenchUi();
        string? source = ResolveCorpusTextSource(InputPathTextBox.Text, false);
        // A whitespace-only source is treated like a missing one.
        if (string.IsNullOrWhiteSpace(source))
        {
            SetStatus(fr ? T.CorpusOUvrirIni() : T.CorpusOpenFirst());
            return;
        }
        // Positional request arguments: the three box values fall back to 2, 8 and 2, while 20000
        // and the final true are fixed values.
        var request = new RepeatedSegmentsRequest(
            source,
            CurrentPartitionAttribute,
            ReadSegmentsNumber(SegmentsMinLengthBox, 2),
            ReadSegmentsNumber(SegmentsMaxLengthBox, 8),
            ReadSegmentsNumber(SegmentsMinFreqBox, 2),
            20000,
            SegmentsMaximalOnlyCheckBox.IsChecked == true,
            SegmentsPunctuationCheckBox.IsChecked == true,
            true);

        // The button stays disabled and the overlay shown until the finally block, whatever the
        // outcome.
        SegmentsRunButton.IsEnabled = false;
        ShowLoadingOverlay(fr ? T.StatistiquesEnCours() : T.StatisticsInProgress());
        try
        {
            // _lastSegments is replaced only on success; a failed run keeps the previous result
            // for rendering and export.
            _lastSegments = await Task.Run(() => new RepeatedSegmentsService().Analyse(request));
            RenderSegments(fr);
        }
        catch (Exception ex)
        {
            ShowOperationalError(T.StatistiquesImpossibles(), T.StatisticsFailed(), ex);
        }
        finally
        {
            HideLoadingOverlay();
            SegmentsRunButton.IsEnabled = true;
        }
    }

    private static int ReadSegmentsNumber(TextBox box, int fallback)
        => int.TryParse((box.Text ?? "").Trim(), out int v) ? v : fallback;

    private void SegmentsFilter_Changed(object sender, TextChangedEventArgs e)
    {
        // Re-filters the cached result without running the analysis again.
        if (_lastSegments != null) RenderSegments(IsFrenchUi());
    }

    private void RenderSegments(bool fr)
    {
        if (_lastSegments == null) return;
        string filter = (SegmentsFilterBox.Text ?? "").Trim();
        // Substring match using the current culture and ignoring case; an empty filter shows every
        // segment.
        var shown = _lastSegments.Segments.Where(s =>
                filter.Length == 0 || s.Text.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        // Per-part columns only when there are at least two parts.
        BuildSegmentPartColumns(_lastSegments.Parts);

        // The parts cell reads "k / n" only when there is more than one part, for example "2 / 3".
        // Zero per-part counts are shown blank.
        SegmentsGrid.ItemsSource = shown.Select(s => new SegmentGridRow(
                s.Length,
                s.Text,
                s.Frequency,
                _lastSegments.Parts.Count > 1 ? s.PartCount + " / " + _lastSegments.Parts.Count : T.NotApplicable(),
                s.IsMaximal ? T.Yes() : "",
                s.PerPart.Select(c => c == 0 ? "" : c.ToString(CultureInfo.CurrentCulture)).ToList()))
            .ToList();

        // The segment count reflects the filtered view, while the token total covers the whole
        // analysis.
        string summary = fr
            ? $"{shown.Count:N0} segments · {_lastSegments.TotalTokens:N0} occurrences"
            : $"{shown.Count:N0} segments · {_lastSegments.TotalTokens:N0} tokens";
        string note = _lastSegments.Note;
        if (!string.IsNullOrEmpty(note)) summary += " · " + note;
        SegmentsSummaryLabel.Text = summary;
        // The status line changes only when the filter leaves nothing.
        if (shown.Count == 0) SetStatus(fr ? T.AucunSegment() : T.NoSegment());
    }

    private void BuildSegmentPartColumns(IReadOnlyList<string> parts)
    {
        while (SegmentsGrid.Columns.Count > 5) SegmentsGrid.Columns.RemoveAt(SegmentsGrid.Columns.Count - 1);
        if (parts.Count <= 1) return;
        for (int i = 0; i < parts.Count; i++)
        {
            // Each part column binds to PerPart by index, so column i shows the count for
            // parts[i].
            SegmentsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = parts[i],
                Binding = new System.Windows.Data.Binding($"PerPart[{i}]"),
                Width = new DataGridLength(64),
                MinWidth = 48,
            });
        }
    }

    private void SegmentsCsv_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        // Export reads _lastSegments directly, so the text filter does not limit what is written.
        if (_lastSegments == null || _lastSegments.Segments.Count == 0)
        {
            SetStatus(fr ? "Rien à exporter." : "Nothing to export.");
            return;
        }

        // UTF-8 with BOM, semicolon-separated.
        var dlg = new SaveFileDialog { Filter = T.CsvSaveFilter(), FileName = T.SegmentsFileName() };
        // Cancelling the dialog returns without a status message.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var header = new List<string>
            {
                T.Length(), T.Segment(), T.Frequency(), T.Parts(), T.Maximal(),
            };
            // Part-name columns are always appended, even when there is only one part, unlike the
            // grid.
            header.AddRange(_lastSegments.Parts);
            var lines = new List<string> { string.Join(';', header) };
            // Only the segment text is quoted, with embedded quotes doubled, so He said "hi"
            // becomes "He said ""hi""". Numbers use the invariant culture and zero counts are
            // written as 0.
            lines.AddRange(_lastSegments.Segments.Select(s => string.Join(';',
                new[]
                {
                    s.Length.ToString(CultureInfo.InvariantCulture),
                    "\"" + s.Text.Replace("\"", "\"\"") + "\"",
                    s.Frequency.ToString(CultureInfo.InvariantCulture),
                    s.PartCount.ToString(CultureInfo.InvariantCulture),
                    s.IsMaximal ? T.Yes() : T.No(),
                }.Concat(s.PerPart.Select(c => c.ToString(CultureInfo.InvariantCulture))))));
            File.WriteAllLines(dlg.FileName, lines, new UTF8Encoding(true));
            SetStatus(fr ? T.StatistiquesExportees() + dlg.FileName
                         : T.StatisticsExported() + dlg.FileName);
        }
        catch (Exception ex)
        {
            // Any write failure, such as a locked file, is reported through ShowOperationalError.
            ShowOperationalError("CSV indisponible", T.StatisticsCsvFailed(), ex);
        }
    }
}
