/*
 * Handles the main window's menu and grid actions for the concordance, corpus info, annotations,
 * hypergeometric (dhyper) and cooccurrence panels. Cooccurrence lines held in
 * _cooccurrenceAllLines pass through text-box and range-slider filters into
 * _cooccurrenceFilteredLines. That filtered list then feeds the grid, the OxyPlot bar chart, the
 * detached chart window and the clipboard export. In this code only
 * ApplyCooccurrenceFiltersAndRender refreshes the filtered list, so the views agree only after it
 * runs. BuildCwbFormResolver gives the annotations window a closure that turns token-position keys
 * into word forms read from a CWB .corpus file. Numeric inputs are parsed leniently with
 * fallbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TextObserver.Core;
using TextObserver.Core.Cwb;
using TextObserver.Wpf.Controls;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    private void CopyConcordanceKeyword_Click(object sender, RoutedEventArgs e)
    {
        var row = GetSelectedConcordanceRow();
        if (row is null) return;
        Clipboard.SetText(row.Keyword ?? string.Empty);
    }

    private void ConcordanceGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Every row currently bound to the grid is passed, in grid order, so the text window can
        // step between hits starting at the selected one.
        if (ConcordanceGrid.ItemsSource is not IEnumerable<ConcordanceGridRow> allRows) return;
        if (ConcordanceGrid.SelectedItem is not ConcordanceGridRow selected) return;
        var rows = allRows.ToList();
        var entries = rows
            .Select(r => new ConcordanceTextWindow.Entry(r.StartTokenIndex, r.Keyword, string.Empty))
            .ToList();
        // IndexOf returns -1 if the selection is not in the list, and Math.Max turns that into 0,
        // the first entry.
        var idx = Math.Max(0, rows.IndexOf(selected));
        var win = new ConcordanceTextWindow(InputPathTextBox.Text ?? string.Empty,
            entries, idx) { Owner = this };
        win.Show();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var win = new AboutWindow { Owner = this };
        win.ShowDialog();
    }

    private void Credits_Click(object sender, RoutedEventArgs e)
    {
        var win = new CreditsWindow { Owner = this };
        win.ShowDialog();
    }

    private void OpenCorpusInfo_Click(object sender, RoutedEventArgs e)
    {
        var isFr = IsFrenchUi();
        var registryPath = InputPathTextBox.Text ?? string.Empty;
        // A blank path stops here with a message, so CorpusInfoWindow is never built without a
        // path.
        if (string.IsNullOrWhiteSpace(registryPath))
        {
            MessageBox.Show(
                isFr ? "Veuillez d'abord saisir le chemin du registre CWB (.tsv ou .r) ou d'un corpus .bin."
                     : "Please enter the path to the CWB registry (.tsv or .r) or a .bin corpus first.",
                isFr ? "Chemin du registre manquant"
                     : "Missing registry path",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            // When no language item is selected, the label defaults to French.
            var lang = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Français";
            var dlg = new CorpusInfoWindow(registryPath, lang, CurrentPartitionAttribute, ReadPAttribute()) { Owner = this };
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowOperationalError(
                "Erreur d'informations",
                "Impossible d'ouvrir les informations du corpus.",
                ex);
        }
    }

    private void OpenAnnotations_Click(object sender, RoutedEventArgs e)
    {
        var isFr = IsFrenchUi();
        EnsureAnnotationStoreLoaded();
        // EnsureAnnotationStoreLoaded can still leave the store null, so the window is opened only
        // when a store exists.
        if (_annotationStore is null)
        {
            MessageBox.Show(this,
                isFr ? "Magasin d'annotations indisponible."
                     : "Annotation store unavailable.",
                "Annotations",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var lang = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Français";
        // The resolver is null when no CWB corpus is loaded, and the window is still opened with
        // it.
        var win = new AnnotationsWindow(_annotationStore, BuildCwbFormResolver(), lang) { Owner = this };
        win.Show();
    }

    /// <summary>
    /// Returns null when no corpus or install is loaded, when the attribute's .corpus file is
    /// missing, or when loading the lexicon throws; otherwise it returns a closure over the file
    /// path, an id-to-form map and the token count.
    /// </summary>
    private Func<string, string?>? BuildCwbFormResolver()
    {
        if (_cwbCorpus is null || _cwbInstall is null) return null;
        try
        {
            var entry = _cwbCorpus.Entry;
            // Forms come from the first positional attribute, or from "word" when the entry lists
            // none.
            var posAttribute = entry.PAttributes.FirstOrDefault() ?? "word";
            var lexicon = new CwbLexiconService().LoadLexicon(entry, _cwbInstall.WorkingDirectory, posAttribute);
            var homeResolved = entry.ResolveHomePath(_cwbInstall.WorkingDirectory);
            var corpusPath = Path.Combine(homeResolved, posAttribute + ".corpus");
            if (!File.Exists(corpusPath)) return null;
            var formsById = lexicon.ToDictionary(l => l.Id, l => l.Form);
            // Each token is stored as a 4-byte id, so a 400-byte file holds 100 tokens.
            var tokenCount = new FileInfo(corpusPath).Length / 4L;
            return key =>
            {
                try
                {
                    int start, end;
                    // Keys are "start-end" or a single "start". The dash search begins at index 1
                    // so a leading minus, as in "-5", is not taken as the separator; that key then
                    // parses as -5 and is rejected below. An empty key throws here and the catch
                    // returns null.
                    var dash = key.IndexOf('-', 1);
                    if (dash > 0 && int.TryParse(key.Substring(0, dash), out start)
                        && int.TryParse(key.Substring(dash + 1, key.Length - dash - 1), out end)) { }
                    else if (int.TryParse(key, out start)) end = start;
                    else return null;
                    // A negative start, a reversed range or a start past the last token yields
                    // null.
                    if (start < 0 || end < start || start >= tokenCount) return null;
                    // End is clamped to the last token and to at most five tokens: "10-20" becomes
                    // tokens 10 through 14.
                    end = (int)Math.Min(end, Math.Min(tokenCount - 1, start + 4L));
                    var sb = new List<string>(end - start + 1);
                    // The file is reopened on every call and disposed when the lambda returns.
                    using var fs = File.OpenRead(corpusPath);
                    var buf = new byte[4];
                    for (var i = start; i <= end; i++)
                    {
                        // The offset is computed as a long so large token indexes do not overflow
                        // int.
                        fs.Seek(i * 4L, SeekOrigin.Begin);
                        if (fs.Read(buf, 0, 4) != 4) return null;
                        // Ids are read big-endian, and an id missing from the lexicon shows as
                        // "<unk>".
                        var id = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(buf);
                        sb.Add(formsById.TryGetValue(id, out var s) ? s : "<unk>");
                    }
                    return string.Join(' ', sb);
                }
                catch { return null; }
            };
        }
        catch { return null; }
    }


    /// <summary>
    /// The async void handler only awaits RunDhyperAsync, which catches its own exceptions.
    /// </summary>
    private async void RunDhyper_Click(object sender, RoutedEventArgs e) => await RunDhyperAsync();

    private async Task RunDhyperAsync()
    {
        var isFr = IsFrenchUi();
        try
        {
            // Any field that fails to parse becomes 0 before the request is built.
            var window = ReadDoubleOrDefault(DhyperQTextBox.Text, 0);
            var sum = ReadDoubleOrDefault(DhyperMTextBox.Text, 0);
            var trials = ReadDoubleOrDefault(DhyperNTextBox.Text, 0);
            var varValue = ReadDoubleOrDefault(DhyperKTextBox.Text, 0);

            var request = new DhyperRequest(window, sum, trials, varValue);
            var result = await _analysisService.RunDhyperAsync(request);

            DhyperResultTextBlock.Text = isFr
                ? $"valeur = {result.Value:F4}"
                : $"value = {result.Value:F4}";
            // The log echoes the four inputs under the names q, m, n and k, matching the order
            // passed to DhyperRequest.
            DhyperLogTextBox.Text =
                $"q={window}; m={sum}; n={trials}; k={varValue}{Environment.NewLine}" +
                $"resultat={result.Value:F4}";
            ResultsTabControl.SelectedItem = DhyperTabItem;
        }
        catch (Exception ex)
        {
            DhyperResultTextBlock.Text = isFr ? "erreur" : "error";
            DhyperLogTextBox.Text = ex.Message;
            // The tab is selected on failure too, so the error text is visible.
            ResultsTabControl.SelectedItem = DhyperTabItem;
        }
    }

    private void CooccurrenceFilters_Changed(object sender, RoutedEventArgs e)
    {
        ApplyCooccurrenceFiltersAndRender();
    }

    private void ApplyCooccurrenceFiltersAndRender()
    {
        // Filter-change events can fire before these named controls are assigned; returning avoids
        // a null dereference.
        if (CooccurrenceGrid is null || CooccurrencePlot is null || CoocTokenFilterTextBox is null) return;

        // With no source data, the filtered list, grid and plot are all cleared so stale results
        // do not remain.
        if (_cooccurrenceAllLines.Count == 0)
        {
            _cooccurrenceFilteredLines = Array.Empty<CooccurrenceLine>();
            CooccurrenceGrid.ItemsSource = null;
            CooccurrencePlot.Model = null;
            return;
        }

        var tokenFilter = (CoocTokenFilterTextBox.Text ?? string.Empty).Trim();
        // Defaults are min frequency 1, min count 1 (both clamped to at least 0), min score -10
        // and max shown 50 (at least 1).
        var minFreq = ReadIntOrDefault(CoocMinFreqTextBox.Text, 1, min: 0);
        var minCount = ReadIntOrDefault(CoocMinCountTextBox.Text, 1, min: 0);
        var minScore = ReadDoubleOrDefault(CoocMinScoreTextBox.Text, -10d);
        var maxShown = ReadIntOrDefault(CoocMaxShownTextBox.Text, 50, min: 1);
        var lowThreshold = CoocThresholdSlider.LowerValue;
        var highThreshold = CoocThresholdSlider.UpperValue;

        // Both the min-score box and the slider's lower value bound the score, so the larger of
        // the two applies. The cut to maxShown keeps the strongest associations by absolute score,
        // then by count, whatever their sign. With scores 5, -8 and 2 and maxShown 2, the lines -8
        // and 5 survive. The kept lines are then reordered for display by Level, then score
        // descending, then count descending.
        var filtered = _cooccurrenceAllLines
            .Where(l => string.IsNullOrWhiteSpace(tokenFilter) || l.Token.Contains(tokenFilter, StringComparison.OrdinalIgnoreCase))
            .Where(l => l.Frequency >= minFreq)
            .Where(l => l.Count >= minCount)
            .Where(l => l.Score >= minScore)
            .Where(l => l.Score >= lowThreshold && l.Score <= highThreshold)
            .OrderByDescending(l => Math.Abs(l.Score))
            .ThenByDescending(l => l.Count)
            .Take(maxShown)
            .OrderBy(l => l.Level)
            .ThenByDescending(l => l.Score)
            .ThenByDescending(l => l.Count)
            .ToList();

        _cooccurrenceFilteredLines = filtered;
        CooccurrenceGrid.ItemsSource = filtered;
        RenderCooccurrencePlot(filtered);
        var isFr = IsFrenchUi();
        SetStatus(isFr
            ? $"Filtres cooccurrents appliques: {filtered.Count} token(s)."
            : $"Cooccurrence filters applied: {filtered.Count} token(s).");
    }

    private void RenderCooccurrencePlot(IReadOnlyList<CooccurrenceLine> lines)
    {
        CooccurrencePlot.Model = BuildCooccurrencePlotModel(lines);
    }

    private OxyPlot.PlotModel? BuildCooccurrencePlotModel(IReadOnlyList<CooccurrenceLine> lines)
    {
        // A null model clears the plot, and the detached chart gets null the same way.
        if (lines.Count == 0) return null;

        var isFr = IsFrenchUi();
        var metricLabel = (CoocPlotMetricComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                          ?? "Nombre d'occurrences";
        // The metric is picked by comparing the shown label text; any label other than "Nombre
        // d'occurrences" plots the score, and no selection plots counts.
        var useCount = string.Equals(metricLabel,
            "Nombre d'occurrences",
            StringComparison.OrdinalIgnoreCase);
        // Only the first 30 display lines are charted. They are reversed because a left category
        // axis puts its first label at the bottom, so the first line ends up at the top.
        var top = lines.Take(30).Reverse().ToList();

        var model = new OxyPlot.PlotModel
        {
            Title = "Cooccurrents"
        };
        // The wide left margin leaves room for the token labels.
        model.PlotMargins = new OxyThickness(140, 10, 20, 40);

        var categoryAxis = new CategoryAxis { Position = AxisPosition.Left, GapWidth = 0.2, IsTickCentered = true };
        foreach (var line in top)
        {
            categoryAxis.Labels.Add(line.Token);
        }

        model.Axes.Add(categoryAxis);

        var valueAxis = new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Title = useCount
                ? "Fréquence"
                : "Score d'association",
            MinimumPadding = 0,
            MaximumPadding = 0.05
        };
        // The axis is pinned at zero unless score mode has a negative value, which must stay
        // visible below the base line.
        if (useCount || top.All(l => l.Score >= 0))
        {
            valueAxis.AbsoluteMinimum = 0;
        }

        model.Axes.Add(valueAxis);

        // Bars below BaseValue 0, which are negative scores, take NegativeFillColor.
        var barSeries = new BarSeries
        {
            StrokeColor = OxyColors.Transparent,
            FillColor = useCount ? OxyColor.FromRgb(192, 57, 43) : OxyColors.IndianRed,
            NegativeFillColor = OxyColor.FromRgb(45, 108, 223),
            BaseValue = 0,
            BarWidth = 0.8
        };

        foreach (var line in top)
        {
            // Values are added in the same order as the axis labels, so each bar lines up with its
            // token.
            barSeries.Items.Add(new BarItem(useCount ? line.Count : line.Score));
        }

        model.Series.Add(barSeries);
        return model;
    }

    private void CooccurrencePlotDetach_Click(object sender, RoutedEventArgs e)
    {
        var isFr = IsFrenchUi();
        if (_cooccurrenceFilteredLines.Count == 0)
        {
            SetStatus(isFr
                ? "Aucun graphe cooccurrent a detacher."
                : "No cooccurrence plot to detach.");
            return;
        }

        // The title uses the last concordance query when there is one, and otherwise the
        // cooccurrence query box.
        var query = string.IsNullOrWhiteSpace(_lastConcordanceQuery)
            ? CoocQueryTextBox.Text
            : _lastConcordanceQuery;
        var window = new ChartWindow(
            isFr
                ? "Cooccurrents " + query
                : "Cooccurrents " + query,
            () => BuildCooccurrencePlotModel(_cooccurrenceFilteredLines),
            isFr
                ? "Cooccurrents"
                : "Cooccurrents",
            "Graphe cooccurrent detache")
        {
            Owner = this
        };
        window.Show();
    }

    /// <summary>
    /// Trims the text, uses the fallback when parsing fails, and then applies the lower bound. With
    /// min 0, "-3" gives 0; "abc" with fallback 50 gives 50.
    /// </summary>
    private static int ReadIntOrDefault(string? text, int fallback, int? min = null)
    {
        if (!int.TryParse((text ?? string.Empty).Trim(), out var value))
        {
            value = fallback;
        }

        return min is { } lower ? Math.Max(lower, value) : value;
    }

    private static double ReadDoubleOrDefault(string? text, double fallback)
    {
        // Invariant culture is tried first so "1.5" parses. If that fails, the current culture is
        // tried, so "1,5" parses under a French locale.
        if (!double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            if (!double.TryParse((text ?? string.Empty).Trim(), out value))
            {
                value = fallback;
            }
        }

        return value;
    }

    private CooccurrenceLine? GetSelectedCooccurrenceLine()
    {
        return CooccurrenceGrid.SelectedItem as CooccurrenceLine;
    }

    private void CoocCopyToken_Click(object sender, RoutedEventArgs e)
    {
        var line = GetSelectedCooccurrenceLine();
        if (line is null) return;
        Clipboard.SetText(line.Token);
    }

    private void CoocUseTokenAsQuery_Click(object sender, RoutedEventArgs e)
    {
        var line = GetSelectedCooccurrenceLine();
        if (line is null) return;

        ConcordanceQueryTextBox.Text = line.Token;
        ResultsTabControl.SelectedItem = ConcordanceTabItem;
    }

    /// <summary>
    /// Unlike the "use as query" action, a double-click also runs the concordance search at once.
    /// </summary>
    private void CooccurrenceGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var line = GetSelectedCooccurrenceLine();
        if (line is null) return;

        ConcordanceQueryTextBox.Text = line.Token;
        ConcordanceGo_Click(sender, e);
    }

    private void CopyCooccurrenceGrid_Click(object sender, RoutedEventArgs e)
    {
        if (_cooccurrenceFilteredLines.Count == 0) return;
        // Exports one tab-separated row per filtered line, without a header: token, count,
        // frequency, then score and average distance to two decimals in the current culture.
        Clipboard.SetText(string.Join(Environment.NewLine, _cooccurrenceFilteredLines.Select(l => $"{l.Token}\t{l.Count}\t{l.Frequency}\t{l.Score:F2}\t{l.AverageDistance:F2}")));
    }
}
