/*
 * Drives several MainWindow features: result windows, a specificity grid and signed bar chart, a
 * sequence of bridge checks, a correspondence-analysis run, readers for the corpus-limit controls,
 * and regex-based marking of plotted labels. Click handlers read the current text boxes and cached
 * fields (`_lastBuiltTable`, the cooccurrence line lists, `_lastSpecificitesAnalysis`,
 * `_lastResult`) and hand them to child windows or services. The specificity chart is built from
 * the same cached analysis both inline and in a detached window. The label show and hide handlers
 * share one regex builder and the `_labelVisuals` and `_labelDefaultBrush` maps filled elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ala;
using HelixToolkit.Wpf;
using Microsoft.Extensions.DependencyInjection;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using TextObserver.Bridge;
using TextObserver.Core;
using Serilog;
using Serilog.Events;


namespace TextObserver.Wpf
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private void OpenCorpusText_Click(object sender, RoutedEventArgs e)
        {
            // The window gets a delegate rather than a value, so it reads the input box each time
            // it calls it. It gets null when no corpus source resolves, otherwise the source
            // paired with the partition attribute in use at that moment.
            var win = new CorpusTextWindow { Owner = this, CurrentCorpus = () =>
            {
                var src = ResolveCorpusTextSource(InputPathTextBox.Text, false);
                return string.IsNullOrWhiteSpace(src)
                    ? ((string Source, string Attribute)?)null
                    : (src, CurrentPartitionAttribute);
            }};
            win.Show();
        }

        private void OpenGeneralizedCooc_Click(object sender, RoutedEventArgs e)
        {
            // When no corpus source resolves, the raw input text is passed instead, so the window
            // always receives a non-null string.
            var src = ResolveCorpusTextSource(InputPathTextBox.Text, false) ?? InputPathTextBox.Text;
            new GeneralizedCoocWindow(_concordanceService, _lastBuiltTable, src,
                    PartitionVarComboBox.Items.OfType<string>().ToList(), CurrentPartitionAttribute)
                { Owner = this }.Show();
        }

        private void OpenCoocFilterList_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally, unlike the other windows here, so the main window waits until it is
            // closed.
            new CoocFilterListWindow { Owner = this }.ShowDialog();
        }

        private void OpenSpecif_Click(object sender, RoutedEventArgs e)
        {
            // The callback lets the specificity window push a pattern back: it fills the mark box
            // and expands its panel so the pattern is visible.
            new SpecifWindow(
                _lastBuiltTable,
                pattern =>
                {
                    RegexMarkTextBox.Text = pattern;
                    RegexMarkExpander.IsExpanded = true;
                })
            { Owner = this }.Show();
        }

        private void OpenCoocGraph_Click(object sender, RoutedEventArgs e)
        {
            // Without filtered cooccurrence lines there is nothing to graph, so an information box
            // is shown and no window is created.
            if (_cooccurrenceFilteredLines.Count == 0)
            {
                var fr = IsFrenchUi();
                MessageBox.Show(
                    fr ? ala.axg.ny() : ala.axg.nY(),
                    fr ? ala.axg.nz() : ala.axg.nZ(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The window comes from the DI container; GetRequiredService throws if it is not
            // registered.
            var graphWindow = _services.GetRequiredService<GraphVizWindow>();
            graphWindow.Owner = this;
            // Graph over the filtered selection, visually grown by morphology
            // ancestors drawn from the unfiltered results.
            graphWindow.SetData(CoocQueryTextBox.Text,
                RecursiveCooccurrenceService.WithAncestors(_cooccurrenceFilteredLines, _cooccurrenceAllLines));
            graphWindow.Show();
        }

        private void RenderSpecificitesAnalysis(SpecificitesAnalysis analysis, bool fr)
        {
            // With no data, the grid and plot are cleared. The count label shows the analysis note
            // if it has one, else a message chosen by whether the mode is Unavailable.
            if (!analysis.HasData)
            {
                SpecificitesGrid.ItemsSource = null;
                SpecifHistogramPlot.Model = null;
                SpecifFreqValueLabel.Text = ala.axg.fQ();
                SpecifCountLabel.Text = analysis.Note ?? (analysis.Mode == SpecificitesMode.Unavailable
                    ? fr ? ala.axg.Ob() : ala.axg.OB()
                    : fr ? ala.axg.Oa() : ala.axg.OA());
                return;
            }

            // One grid row per (form, partition): the contrast classes are the
            // partitions of the attribute in use, so the grid stays meaningful
            // for alternative attributes (e.g. emotion rather than register).
            var rows = analysis.Series.SelectMany(s => s.Rows.Select(r =>
                new SpecificitesGridRow(s.Form, r.PartitionLabel, r.Frequency, r.Specificity, r.RoundedSpecificity))).ToList();
            SpecificitesGrid.ItemsSource = rows;
            SpecifFreqValueLabel.Text = analysis.TotalFrequency.ToString(ala.axg.cl());
            SpecifCountLabel.Text = fr
                ? analysis.Series.Count + ala.axg.Oc() + analysis.PartitionNames.Count + ala.axg.Gr()
                : analysis.Series.Count + ala.axg.OC() + analysis.PartitionNames.Count + ala.axg.Gr();

            // Keep the analysis so the histogram can be detached on demand.
            _lastSpecificitesAnalysis = analysis;
            SpecifHistogramPlot.Model = BuildSpecificitesModel(analysis, fr);
        }

        private static PlotModel BuildSpecificitesModel(SpecificitesAnalysis analysis, bool fr)
        {
            var multi = analysis.Series.Count > 1;
            // A single series gets its form, upper-cased, in the title; zero or several series get
            // the generic title.
            var title = analysis.Series.Count == 1
                ? fr ? ala.axg.Oe() + analysis.Series[0].Form.ToUpperInvariant() : ala.axg.OE() + analysis.Series[0].Form.ToUpperInvariant()
                : fr ? ala.axg.Od() : ala.axg.OD();
            var model = new PlotModel
            {
                Title = title, TitleFontSize = 13,
                PlotAreaBorderColor = ThemeManager.OxyBorder(), TextColor = ThemeManager.OxyText(), TitleColor = ThemeManager.OxyText(),
                Background = OxyColors.Transparent
            };

            // The second argument is true only when there are more than 12 partitions.
            var categoryAxis = GroupedBarChart.CategoryAxis(analysis.PartitionNames, analysis.PartitionNames.Count > 12);
            categoryAxis.TextColor = ThemeManager.OxyText(); categoryAxis.TicklineColor = ThemeManager.OxyAxis();
            model.Axes.Add(categoryAxis);
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left, Title = fr ? ala.axg.fz() : ala.axg.fZ(),
                ExtraGridlines = new[] { 0d }, ExtraGridlineColor = ThemeManager.OxyAxis(), ExtraGridlineThickness = 1.2,
                MajorGridlineStyle = LineStyle.Dot, MajorGridlineColor = ThemeManager.OxyGrid(),
                TextColor = ThemeManager.OxyText(), TicklineColor = ThemeManager.OxyAxis()
            });

            // Six colours, reused in order; series index 6 gets palette[0] again through i %
            // palette.Length.
            OxyColor[] palette =
            [
                OxyColor.FromRgb(0xE8, 0x4A, 0x4A), OxyColor.FromRgb(0x3D, 0x5A, 0xE8),
                OxyColor.FromRgb(0x2F, 0xB8, 0x4A), OxyColor.FromRgb(0xE8, 0x9A, 0x1E),
                OxyColor.FromRgb(0x8A, 0x4A, 0xE8), OxyColor.FromRgb(0x14, 0xA8, 0xA8)
            ];
            var groups = new List<GroupedBarChart.Group>(analysis.Series.Count);
            // Signed bars: overuse (positive specificity) rises above the axis,
            // underuse falls below.
            for (var i = 0; i < analysis.Series.Count; i++)
            {
                var ser = analysis.Series[i];
                var vals = new double[analysis.PartitionNames.Count];
                // Bounded by both lengths: with 3 partitions and 2 rows, vals becomes [spec0,
                // spec1, 0]. Rows beyond the partition count are dropped, and values are matched
                // by position, not by label.
                for (var p = 0; p < vals.Length && p < ser.Rows.Count; p++)
                    vals[p] = ser.Rows[p].Specificity;
                groups.Add(new GroupedBarChart.Group(
                    ser.Form, vals, palette[i % palette.Length]));
            }
            GroupedBarChart.AddGroups(model, analysis.PartitionNames.Count, groups, 220, 130);

            // A legend is added only when bars of several forms share each category.
            if (multi)
                model.Legends.Add(new Legend { LegendPosition = LegendPosition.BottomCenter, LegendPlacement = LegendPlacement.Outside, LegendOrientation = LegendOrientation.Horizontal,
                    LegendTextColor = ThemeManager.OxyText() });
            return model;
        }

        private void SpecifHistogramDetach_Click(object sender, RoutedEventArgs e)
        {
            var fr = IsFrenchUi();
            var analysis = _lastSpecificitesAnalysis;
            // The handler needs an analysis that has data, which is only stored by
            // RenderSpecificitesAnalysis.
            if (analysis == null || !analysis.HasData)
            {
                SetStatus(fr ? ala.axg.Of() : ala.axg.OF());
                return;
            }
            var title = string.Join(ala.axg.CG(), analysis.Series.Select(s => s.Form));
            // The factory reads `_lastSpecificitesAnalysis` and the UI language when invoked, not
            // now, so the detached chart can reflect later analyses. It yields null once no
            // analysis with data is stored.
            new ChartWindow(fr ? ala.axg.Od() : ala.axg.OD(),
                    () => _lastSpecificitesAnalysis is { HasData: true } a
                        ? BuildSpecificitesModel(a, IsFrenchUi())
                        : null,
                    title, ala.axg.jl())
                { Owner = this }
                .Show();
        }

        /// <summary>Runs the in-app calibration checks against the bridge and
        /// lists their results.</summary>
        private async void RunCalibration_Click(object sender, RoutedEventArgs e)
        {
            var fr = IsFrenchUi();
            var baseUrl = ResolveBridgeBaseUrl();
            var rows = new List<CalibrationGridRow>();
            // Each check is timed and every exception is caught into a failure row, so one failing
            // check never stops the later ones. Steps are awaited in turn, so rows appear in run
            // order.
            async Task Step(string name, Func<Task<string>> action)
            {
                var started = Stopwatch.StartNew();
                try
                {
                    var details = await action().ConfigureAwait(true);
                    rows.Add(new CalibrationGridRow(name, ala.axg.GX(), started.ElapsedMilliseconds, details));
                }
                catch (Exception ex)
                {
                    rows.Add(new CalibrationGridRow(name, fr ? ala.axg.Pc() : ala.axg.Pd(), started.ElapsedMilliseconds, ex.Message));
                }
            }

            // The spec query runs whether or not the connection succeeded; only the returned
            // message depends on the result.
            await Step(ala.axg.ahu(), async () =>
            {
                var ok = await ConnectBridgeAsync().ConfigureAwait(true);
                await QueryBridgeSpecsAsync().ConfigureAwait(true);
                return ok
                    ? (fr ? ala.axg.ahv() : ala.axg.ahw()) + baseUrl
                    : (fr ? ala.axg.ahx() : ala.axg.ahy());
            });

            // Both probes run even if the first fails; the result string carries one pass or fail
            // marker for each, then the run request's status code.
            await Step(ala.axg.ahV(), async () =>
            {
                // Wrong token must be rejected (401).
                using var auth = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                auth.DefaultRequestHeaders.Add(ala.axg.EImf(), ala.axg.OK());
                using var authResp = await auth.PostAsync(new Uri(baseUrl + ala.axg.OL()), content: null).ConfigureAwait(true);
                var authOk = authResp.StatusCode == System.Net.HttpStatusCode.Unauthorized;

                using var runClient = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(10) };
                using var response = await runClient.PostAsJsonAsync(
                    ala.axg.OM(),
                    new
                    {
                        engineName = ala.axg.SX(),
                        corpusPath = ResolveCorpusTextSource(InputPathTextBox.Text, false) ?? ala.axg.av(),
                        outputPath = OutputPathTextBox.Text
                    }).ConfigureAwait(true);
                // The run request counts as passing on 400, 200 or 208.
                var runOk = response.StatusCode is System.Net.HttpStatusCode.BadRequest
                    or System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.AlreadyReported;
                return (authOk ? ala.axg.RQ() : ala.axg.QX())
                    + (runOk ? ala.axg.RQ() : ala.axg.QX()) + ala.axg.nB() + (int)response.StatusCode + ala.axg.RE();
            });

            await Step(ala.axg.SX(), async () =>
            {
                // This check reports the status code and whether the HD header is present. It
                // passes only when the status is 400 and that header is present together.
                using var client = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(8) };
                using var response = await client.PostAsJsonAsync(
                    ala.axg.OM(),
                    new
                    {
                        engineName = ala.axg.SX(),
                        corpusPath = ResolveCorpusTextSource(InputPathTextBox.Text, false) ?? ala.axg.av(),
                        outputPath = OutputPathTextBox.Text
                    }).ConfigureAwait(true);
                return ala.axg.nB() + (int)response.StatusCode + ala.axg.xj()
                    + (response.Headers.Contains(ala.axg.HD()) ? ala.axg.NJ() : ala.axg.MX()) + ala.axg.fs()
                    + (response.StatusCode == System.Net.HttpStatusCode.BadRequest
                        && response.Headers.Contains(ala.axg.HD()) ? ala.axg.RQ() : ala.axg.QX());
            });

            await Step(ala.axg.QJ(), async () =>
            {
                // Same check as the previous one but with a different engine name and different
                // body fields (previous corpus path and pivot path).
                using var client = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(8) };
                using var response = await client.PostAsJsonAsync(
                    ala.axg.OM(),
                    new
                    {
                        engineName = ala.axg.Dy(),
                        previousTextCorpusPath = ResolveCorpusTextSource(InputPathTextBox.Text, false) ?? ala.axg.av(),
                        pivotPath = OutputPathTextBox.Text
                    }).ConfigureAwait(true);
                return ala.axg.nB() + (int)response.StatusCode + ala.axg.xj()
                    + (response.Headers.Contains(ala.axg.HD()) ? ala.axg.NJ() : ala.axg.MX()) + ala.axg.fs()
                    + (response.StatusCode == System.Net.HttpStatusCode.BadRequest
                        && response.Headers.Contains(ala.axg.HD()) ? ala.axg.RQ() : ala.axg.QX());
            });

            CalibrationGrid.ItemsSource = rows;
            // Any row whose status is not the success status, ignoring case, counts as an issue.
            // Four checks with one exception give issues = 1 and the second label form.
            var issues = rows.Count(r => !string.Equals(r.Status, ala.axg.GX(), StringComparison.OrdinalIgnoreCase));
            CalibrationTabCountLabel.Text = issues == 0
                ? rows.Count + (fr ? ala.axg.ahY() : ala.axg.ahx())
                : rows.Count + (fr ? ala.axg.ahw() : ala.axg.ahv()) + issues + (fr ? ala.axg.ahX() : ala.axg.ahW());
            // The calibration tab is brought forward and a plain-text copy of all rows is written
            // to the output box, one line per check.
            ResultsTabControl.SelectedItem = CalibrationTabItem;
            OutputTextBox.Text = (fr ? ala.axg.ahZ() : ala.axg.ahy())
                + ala.axg.ct() + baseUrl + ala.axg.Oi() + Environment.NewLine
                + string.Join(Environment.NewLine,
                    rows.Select(r => r.Check + ala.axg.dR() + r.Status + ala.axg.ct() + r.DurationMs + ala.axg.aeO() + r.Details));
        }

        /// <summary>
        /// Runs the analysis and updates every dependent view. Failures are caught and reported in
        /// the status bar and output box, and the loading overlay is hidden on both paths.
        /// </summary>
        private async Task RunCaSafeAsync(AnalysisRequest request)
        {
            try
            {
                var result = await _analysisService.RunCorrespondenceAnalysisAsync(request);
                var fr = IsFrenchUi();
                PushLoadingStep(fr ? ala.axg.aHt() : ala.axg.aHT());
                // At most 5 singular values and 10 column labels are listed, each list followed by
                // a suffix only when it was cut.
                OutputTextBox.Text =
                    ala.axg.ahq() + string.Join(ala.axg.CG(), result.SingularValues.Take(5).Select(v => v.ToString(ala.axg.qQ()))) +
                    (result.SingularValues.Length > 5 ? ala.axg.gU() : ala.axg.av()) + Environment.NewLine +
                    ala.axg.aFq() + result.RowLabels.Length + ala.axg.ahR() + result.ColumnLabels.Length + Environment.NewLine +
                    ala.axg.ahr() + string.Join(ala.axg.CG(), result.ColumnLabels.Take(10)) +
                    (result.ColumnLabels.Length > 10 ? ala.axg.gU() : ala.axg.av());

                // Pre-edit snapshot is meaningless for a fresh analysis — clear it so the
                // crosshair overlay doesn't bleed values from the previous contrast.
                _preEditResult = null;
                // Stored before the renderers run, since later handlers read `_lastResult`.
                _lastResult = result;
                RenderFactorialMap3D(result);
                PopulateEnrichedCaTables(result);
                // The broadcast task is not awaited, so the remaining UI updates go on without
                // waiting for it.
                _collab.BroadcastAnalysisResultAsync(
                    System.IO.Path.GetFileName(InputPathTextBox.Text), _lastResult);
                // Trailing slashes are trimmed first: for "data/corpus/"
                // GetFileNameWithoutExtension would return an empty string, and after trimming it
                // returns "corpus".
                var label = System.IO.Path.GetFileNameWithoutExtension(request.InputPath.TrimEnd('/'));
                Title = AppTitle + ala.axg.Cf() + label;
                var frNow = IsFrenchUi();
                SetStatus(frNow
                    ? result.RowLabels.Length + ala.axg.Rd() + result.ColumnLabels.Length + ala.axg.ahs()
                    : result.RowLabels.Length + ala.axg.RD() + result.ColumnLabels.Length + ala.axg.ahS());
                ShowOutputTab();
                PushLoadingStep(fr ? ala.axg.aFL() : ala.axg.aFk());
                RefreshWordFilterTab();
            }
            catch (Exception ex)
            {
                // The language is read again here because the try block may have failed before its
                // own read.
                var fr = IsFrenchUi();
                SetStatus(fr ? ala.axg.aht() : ala.axg.ahT());
                OutputTextBox.Text = fr ? ala.axg.ahU() + Environment.NewLine + ex.Message : ala.axg.ahU() + Environment.NewLine + ex.Message;
                ShowOutputTab();
                PushLoadingStep(fr ? ala.axg.aFu() : ala.axg.aFU());
            }
            finally { await Task.Delay(MaxDocumentPaneLabels); HideLoadingOverlay(); }
        }

        /// <summary>Reads the Structure combo text.</summary>
        private string? ReadLimitStructure()
        {
            // Whitespace-only or empty text becomes null, so callers can treat "no structure" with
            // a single null check.
            var typed = LimitStructureComboBox.Text;
            return string.IsNullOrWhiteSpace(typed) ? null : typed.Trim();
        }

        /// <summary>Reads the typed Attribute name, or null when it is empty.</summary>
        private string? ReadLimitAttribute()
        {
            var typed = LimitAttributeComboBox.Text;
            return string.IsNullOrWhiteSpace(typed) ? null : typed.Trim();
        }

        /// <summary>Reads the selected values (multiple allowed).</summary>
        private IReadOnlyList<string>? ReadLimitValues()
        {
            // List items may be rows or plain strings; anything else becomes null and is dropped.
            // After trimming, duplicates are merged ignoring case, keeping the first, so "Press"
            // and " press " give ["Press"]. An empty result is returned as null, not as an empty
            // list.
            var values = LimitValuesListBox.SelectedItems
                .Cast<object?>()
                .Select(o => o is CwbPartValueRow r ? r.Value : o as string)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return values.Count == 0 ? null : values;
        }

        /// <summary>Copies the currently visible part names to the clipboard, one per line.</summary>
        private void CopyVisibleParts_Click(object sender, RoutedEventArgs e)
        {
            // Works on the view, so only parts that pass the current filter are copied, with the
            // same trim and case-insensitive dedup as ReadLimitValues.
            if (_cwbPartValuesView is null) { OutputTextBox.Text = IsFrenchUi() ? ala.axg.Og() : ala.axg.OG(); return; }
            var parts = _cwbPartValuesView.Cast<object?>()
                .Select(o => o is CwbPartValueRow r ? r.Value : o as string)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (parts.Count == 0) { OutputTextBox.Text = IsFrenchUi() ? ala.axg.Oh() : ala.axg.OH(); return; }
            Clipboard.SetText(string.Join(Environment.NewLine, parts));
            OutputTextBox.Text = IsFrenchUi()
                ? ala.axg.OJ() + parts.Count + ala.axg.Oi()
                : ala.axg.OI() + parts.Count + ala.axg.Oi();
        }

        /// <summary>Selects all parts from the UNFILTERED array (ignores name-filter text box).</summary>
        private void SelectAllPartsUnfiltered_Click(object sender, RoutedEventArgs e)
        {
            // Uses the full list rather than the view; the count label is refreshed afterwards
            // because adding to SelectedItems does not update it here.
            if (_cwbPartValues.Count == 0) return;
            LimitValuesListBox.SelectedItems.Clear();
            foreach (var row in _cwbPartValues)
                LimitValuesListBox.SelectedItems.Add(row);
            UpdatePartsCount();
        }

        private string? ReadLimitValue()
        {
            // Returns the first value in selection order, or null when nothing valid is selected.
            var values = ReadLimitValues();
            return values?.FirstOrDefault();
        }

        private bool ReadLimitExclude()
        {
            // IsChecked is a nullable bool, so an indeterminate box counts as not excluded.
            return ExcludeLimitValuesCheckBox.IsChecked == true;
        }

        private Regex? BuildMarkRegex()
        {
            // Individual form matching: one alternative per term.
            var pattern = string.Join(ala.axg.IU(), FormPattern.SplitTerms(RegexMarkTextBox?.Text ?? ala.axg.av())
                .Select(t => FormPattern.PatternOf(t, null, out _))
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => ala.axg.aeo() + p + ala.axg.dr()));
            // Null means "no filter": for no usable terms, or when the combined pattern does not
            // compile. Show then reveals every label and Hide changes nothing.
            if (string.IsNullOrEmpty(pattern)) return null;
            try { return new Regex(pattern, RegexOptions.IgnoreCase); }
            catch { return null; }
        }

        private void ColorPicker_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts on the current mark colour; alpha is not carried over, and FromRgb
            // below makes the result fully opaque.
            using var dlg = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(_markColor.R, _markColor.G, _markColor.B),
                FullOpen = true,
                AllowFullOpen = true
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            var c = dlg.Color;
            _markColor = System.Windows.Media.Color.FromRgb(c.R, c.G, c.B);
            ActiveColorPreview.Background = new SolidColorBrush(_markColor);
            // Deselect all preset swatches
            foreach (var child in ColorSwatchPanel.Children.OfType<Border>())
                child.BorderThickness = (child.ToolTip?.ToString() == ala.axg.Oj() || child.ToolTip?.ToString() == ala.axg.OK()) ? new Thickness(1) : new Thickness(0);
        }

        private void Swatch_Click(object sender, MouseButtonEventArgs e)
        {
            // All swatch borders are reset the same way as in ColorPicker_Click before the clicked
            // one is highlighted. The mark colour changes only if its background is a solid brush.
            if (sender is not Border b) return;
            foreach (var child in ColorSwatchPanel.Children.OfType<Border>())
                child.BorderThickness = (child.ToolTip?.ToString() == ala.axg.Oj() || child.ToolTip?.ToString() == ala.axg.OK()) ? new Thickness(1) : new Thickness(0);
            b.BorderThickness = new Thickness(2);
            b.BorderBrush = System.Windows.Media.Brushes.DimGray;
            if (b.Background is SolidColorBrush sb)
            {
                _markColor = sb.Color;
                ActiveColorPreview.Background = b.Background;
            }
        }

        private void RegexShow_Click(object sender, RoutedEventArgs e)
        {
            var regex = BuildMarkRegex();
            foreach (var (label, visual) in _labelVisuals)
            {
                // A null regex shows everything. Only labels with a recorded default brush are
                // changed; others keep their current foreground.
                bool show = regex == null || regex.IsMatch(label);
                if (!show && _labelDefaultBrush.TryGetValue(label, out var def))
                    visual.Foreground = System.Windows.Media.Brushes.Transparent;
                else if (show && _labelDefaultBrush.TryGetValue(label, out var original))
                    visual.Foreground = original;
            }
        }

        private void RegexHide_Click(object sender, RoutedEventArgs e)
        {
            var regex = BuildMarkRegex();
            foreach (var (label, visual) in _labelVisuals)
            {
                // Hiding only makes matches transparent and never restores others, so repeated
                // hides add up until Show restores the default brushes.
                if (regex != null && regex.IsMatch(label))
                    visual.Foreground = System.Windows.Media.Brushes.Transparent;
            }
        }
    }
}
