using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using TextObserver.Core;

namespace TextObserver.Wpf
{
    // Cloud view tab support : interactive column/row tables bound to WPF checkboxes,
    // coordinate binding and the lexical counts grid bound to a sortable DataTable.
    public partial class MainWindow
    {
        // True when the axis-contribution slider currently hides the point with this label.
        private bool IsHiddenByContribSlider(string label) => _contribHiddenLabels.Count > 0 && _contribHiddenLabels.Contains(label);

        // Restores every hidden point -- called when a new factor-map view is rendered.
        private void ResetAxisContribPreview()
        {
            _contribPoints = null;
            _contribLabelContainer = null;
            _contribRows = null;
            _contribHiddenLabels.Clear();
            if (_contribFramePending)
            {
                // Unsubscribing here keeps a frame scheduled before the reset from applying a
                // stale threshold to a view that no longer exists; the pending flag must be
                // cleared with it so the next slider move can subscribe again.
                System.Windows.Media.CompositionTarget.Rendering -= OnAxisContribFrame;
                _contribFramePending = false;
            }
        }

        // Records the AC-plane points/labels of the just-rendered view for the scatter-plot preview.
        private void CaptureRowsForContribPreview(
            HelixToolkit.Wpf.PointsVisual3D points,
            System.Windows.Media.Media3D.ModelVisual3D labelContainer,
            System.Collections.Generic.List<(string Label, System.Windows.Media.Media3D.Point3D Pos, HelixToolkit.Wpf.BillboardTextVisual3D? Billboard)> rows)
        {
            _contribPoints = points;
            _contribLabelContainer = labelContainer;
            _contribRows = rows;
            _contribHiddenLabels.Clear();
        }

        // Refreshes the per-token axis-contribution lookup whenever a fresh FCA result is available.
        private void RebuildContribLookup(FcaImportResult fca)
        {
            var map = new System.Collections.Generic.Dictionary<string, double[]>(fca.Rows.Count, System.StringComparer.OrdinalIgnoreCase);
            foreach (var p in fca.Rows) map[p.Name] = p.AxisContributions;
            _contribByLabel = map;
        }

        // Slider thumb moved : marks a preview refresh as needed and schedules one at most once per frame.
        private void RequestAxisContribPreview(int axisIndex, double threshold, System.Windows.Controls.TextBlock valueLabel)
        {
            _contribFrameAxis = axisIndex;
            _contribFrameThreshold = threshold;
            _contribFrameLabel = valueLabel;
            // Only the latest axis, threshold and label are kept; extra thumb moves within one
            // frame just overwrite them, so a drag costs at most one preview pass per rendered
            // frame.
            if (_contribFramePending) return;
            _contribFramePending = true;
            System.Windows.Media.CompositionTarget.Rendering += OnAxisContribFrame;
        }

        // Applies the pending preview once per rendered frame.
        private void OnAxisContribFrame(object? sender, EventArgs e)
        {
            // Rendering fires every frame, so the handler removes itself first and runs once per
            // request; the flag is cleared before applying so a request made during the apply
            // schedules a fresh frame.
            System.Windows.Media.CompositionTarget.Rendering -= OnAxisContribFrame;
            _contribFramePending = false;
            ApplyAxisContribPreview(_contribFrameAxis, _contribFrameThreshold, _contribFrameLabel);
        }

        // Applies the threshold immediately : each token whose fraction on `axisIndex` is below `threshold`
        // is hidden; a threshold at or below the current minimum fraction on that axis restores all.
        private bool ApplyAxisContribPreview(int axisIndex, double threshold, System.Windows.Controls.TextBlock valueLabel)
        {
            // Returns false, leaving every point as it is, until a view has been captured and a
            // contribution lookup built.
            if (_contribPoints == null || _contribRows == null || _contribByLabel == null) return false;
            // An axis with no recorded minimum falls back to 0, so only a threshold of 0 or below
            // shows everything on it.
            double axisMin = _lastFca != null && _lastFca.MinRowContributions.Length > axisIndex ? _lastFca.MinRowContributions[axisIndex] : 0.0;
            // The 1e-9 margin lets a slider resting exactly on the minimum count as "show all"
            // despite floating-point rounding, e.g. min 0.0123 and threshold 0.01230000001.
            bool showAll = threshold <= axisMin + 1e-9;
            var kept = new Point3DCollection(_contribRows.Count);
            var keptBillboards = _contribLabelContainer == null ? null : new List<BillboardTextVisual3D>(64);
            _contribHiddenLabels.Clear();
            foreach (var (label, pos, billboard) in _contribRows)
            {
                bool visible = true;
                // Tokens with no lookup entry, or too few contributions for this axis, stay
                // visible at any threshold.
                if (!showAll && _contribByLabel.TryGetValue(label, out var c) && c.Length > axisIndex)
                {
                    // A contribution equal to the threshold is kept; only strictly lower values
                    // are hidden.
                    visible = c[axisIndex] >= threshold;
                }
                if (!visible)
                {
                    // Hidden labels are recorded so IsHiddenByContribSlider can answer for other
                    // drawing code without recomputing.
                    _contribHiddenLabels.Add(label);
                    continue;
                }
                kept.Add(pos);
                if (billboard != null) keptBillboards?.Add(billboard);
            }
            // Assigning a new collection, rather than editing the old one in place, replaces the
            // drawn points in one step.
            _contribPoints.Points = kept;
            // In 3-D mode the labels are Visual3D children rather than points : attach only visible ones.
            if (_contribLabelContainer != null && keptBillboards != null)
            {
                // Labels are rebuilt from the kept list on each pass, so hidden ones come back
                // when the threshold is lowered again.
                _contribLabelContainer.Children.Clear();
                foreach (var bb in keptBillboards) _contribLabelContainer.Children.Add(bb);
            }
            if (valueLabel != null)
                valueLabel.Text = IsFrenchUi()
                    ? $"{UiText.Fr.FcaSliderSeuil}{threshold.ToString("0.000", CultureInfo.CurrentCulture)}{UiText.Fr.FcaSliderPointsAffiches}{kept.Count}{UiText.Fr.FcaSliderSuffix}"
                    : $"{UiText.Fr.FcaSliderSeuil}{threshold.ToString("0.000", CultureInfo.CurrentCulture)}{UiText.Fr.FcaSliderPointsAffiches}{kept.Count}{UiText.En.FcaSliderSuffix}";
            return true;
        }

        private void InitialiseCloudPanel()
        {
            CloudColsGrid.ItemsSource = _cloudColRows;
            CloudRowsGrid.ItemsSource = _cloudRowRows;
            InitialiseThematicLists();
        }

        // Wires the three thematic-list panels : each gets its provider of selected forms
        // and the copy-to-regex callbacks.
        private void InitialiseThematicLists()
        {
            RowsThematicList.BaseTitle = UiText.Fr.ListTitleRows;
            // Row lists draw from the full row set, so checked rows hidden by the name filter are
            // still included.
            RowsThematicList.SelectedForms = () => CheckedLabels(_cloudRowRowsAll);
            RowsThematicList.CopyToRegex = SendToMarkRegex;

            ColsThematicList.BaseTitle = UiText.Fr.ListTitleCols;
            ColsThematicList.SelectedForms = () => CheckedLabels(_cloudColRows);
            ColsThematicList.CopyToRegex = SendToColumnsRegex;

            LexicalThematicList.BaseTitle = UiText.Fr.ListTitleLexical;
            LexicalThematicList.SelectedForms = SelectedLexicalForms;
            LexicalThematicList.CopyToRegex = SendToMarkRegex;
            LexicalThematicList.CopyToColumnsRegex = SendToColumnsRegex;
        }

        // The token labels of the checked (Visible) analysis points.
        private static List<string> CheckedLabels(IEnumerable<CloudPointRow> rows)
            => rows.Where(r => r.Visible).Select(r => r.Label).ToList();

        // Lexical tab : the selected lines of the lexical grid when there are any,
        // otherwise all ticked (active) lines.
        private List<string> SelectedLexicalForms()
        {
            var forms = new List<string>();
            var sel = CloudLexicalGrid.SelectedItems;
            // An explicit grid selection takes priority over the tick marks; with nothing
            // selected, every ticked line is used.
            var picked = sel != null && sel.Count > 0
                ? sel.Cast<object>()
                : LexicalRows().Where(IsLexicalRowActive).Cast<object>();
            foreach (var o in picked)
                if (o is DataRowView drv)
                {
                    var f = LexicalFormOf(drv);
                    if (!string.IsNullOrWhiteSpace(f)) forms.Add(f);
                }
            return forms;
        }

        // "copy to regex" actions : fill the regex box (expanding it) or the Columns filter, focus it.
        private void SendToMarkRegex(string pattern)
        {
            RegexMarkTextBox.Text = pattern;
            RegexMarkExpander.IsExpanded = true;
            RegexMarkTextBox.Focus();
        }

        /// <summary>Fills the Columns regex filter and focuses it.</summary>
        private void SendToColumnsRegex(string pattern)
        {
            ColsRegexTextBox.Text = pattern;
            ColsRegexTextBox.Focus();
        }

        // Fills the Cloud-tab tables from the latest AFC result (labels, masses and the first three axis coordinates).
        private void PopulateCloudPanel(AnalysisResult result)
        {
            // Suspending renders stops each SetVisibleQuiet or filter change from redrawing the
            // 3-D map while the tables are being rebuilt.
            _cloudSuspendRender = true;
            try
            {
                _cloudColRows.Clear();
                _cloudRowRows.Clear();
                _cloudRowRowsAll = new List<CloudPointRow>(result.RowLabels.Length);
                for (int i = 0; i < result.ColumnLabels.Length; i++)
                {
                    // Blank column labels become T1, T2 … from their position, so they can still
                    // serve as keys in the hidden-label set.
                    string label = string.IsNullOrWhiteSpace(result.ColumnLabels[i]) ? $"T{i + 1}" : result.ColumnLabels[i];
                    var r = new CloudPointRow
                    {
                        Label = label, IsRow = false,
                        Mass = Val(result.ColumnMass, i),
                        Axis1 = Coord(result.ColumnCoordinates, i, 0),
                        Axis2 = Coord(result.ColumnCoordinates, i, 1),
                        Axis3 = Coord(result.ColumnCoordinates, i, 2)
                    };
                    // Visibility is restored from the session hidden sets by label, so a point
                    // hidden in an earlier result stays hidden when a later result has the same
                    // label.
                    r.SetVisibleQuiet(!_hiddenColLabels.Contains(label));
                    r.VisibilityChanged = OnCloudPointVisibilityChanged;
                    _cloudColRows.Add(r);
                }
                for (int i = 0; i < result.RowLabels.Length; i++)
                {
                    // Blank row labels get F1, F2 … in the same way.
                    string label = string.IsNullOrWhiteSpace(result.RowLabels[i]) ? $"F{i + 1}" : result.RowLabels[i];
                    var r = new CloudPointRow
                    {
                        Label = label, IsRow = true,
                        Mass = Val(result.RowMass, i),
                        Axis1 = Coord(result.RowCoordinates, i, 0),
                        Axis2 = Coord(result.RowCoordinates, i, 1),
                        Axis3 = Coord(result.RowCoordinates, i, 2)
                    };
                    r.SetVisibleQuiet(!_hiddenRowLabels.Contains(label));
                    r.VisibilityChanged = OnCloudPointVisibilityChanged;
                    _cloudRowRowsAll.Add(r);
                }
                ApplyCloudRowsFilter();
                PopulateCloudLexicalTable();
                // Cloud-tab header : the columns of the result, prefixed with a caption.
                bool fr = IsFrenchUi();
                string cloudCols = result.ColumnLabels.Length != 0 ? string.Join(UiText.Fr.LabelSeparator, result.ColumnLabels) : UiText.Fr.NoColumnLabels;
                // Long headers are cut to 90 characters plus an ellipsis.
                if (cloudCols.Length > 90) cloudCols = cloudCols.Substring(0, 90) + "\u2026";
                CloudNameLabel.Text = (fr ? UiText.Fr.CorpsLabel : UiText.En.CorpsLabel) + cloudCols;
                UpdateCloudCounters();
            }
            finally { _cloudSuspendRender = false; }
        }

        // Invoked (on the UI thread) when one point's visibility checkbox is toggled : keeps the
        // session hidden-label set in sync, updates the counters and refreshes the factor map.
        private void OnCloudPointVisibilityChanged(CloudPointRow row)
        {
            var hidden = row.IsRow ? _hiddenRowLabels : _hiddenColLabels;
            // The hidden sets are keyed by label, so two points sharing a label toggle together
            // the next time the tables are filled.
            if (row.Visible) hidden.Remove(row.Label);
            else hidden.Add(row.Label);
            UpdateCloudCounters();
            // Skipped while a batch runs; the batch does its own single render.
            if (!_cloudSuspendRender && _lastResult != null) RenderFactorialMap3D(_lastResult);
        }

        private void UpdateCloudCounters()
        {
            bool fr = IsFrenchUi();
            int cCols = _cloudColRows.Count(r => r.Visible);
            int cRows = _cloudRowRowsAll.Count(r => r.Visible);
            ColsVisibleCountLabel.Text = fr
                ? UiText.Fr.CountVisiblesPrefix + cCols + UiText.Fr.CountVisiblesJoiner + _cloudColRows.Count
                : UiText.En.CountVisiblesPrefix + cCols + UiText.Fr.CountVisiblesJoiner + _cloudColRows.Count;
            RowsVisibleCountLabel.Text = fr
                ? UiText.Fr.CountVisiblesPrefix + cRows + UiText.Fr.CountVisiblesJoiner + _cloudRowRowsAll.Count
                : UiText.En.CountVisiblesPrefix + cRows + UiText.Fr.CountVisiblesJoiner + _cloudRowRowsAll.Count;
        }

        // Bulk visibility toggle for the "Hide/Show all" buttons ; one re-render for the whole batch.
        private void SetCloudVisibility(IEnumerable<CloudPointRow> rows, bool visible)
        {
            _cloudSuspendRender = true;
            try
            {
                foreach (var r in rows)
                {
                    // SetVisibleQuiet is used so the per-row callback does not re-render for each
                    // row; the hidden sets are updated here by hand in its place.
                    r.SetVisibleQuiet(visible);
                    var hidden = r.IsRow ? _hiddenRowLabels : _hiddenColLabels;
                    if (visible) hidden.Remove(r.Label);
                    else hidden.Add(r.Label);
                }
            }
            finally { _cloudSuspendRender = false; }
            // Counters and the render run after the finally block, once the flag is cleared, so
            // the render is not suppressed.
            UpdateCloudCounters();
            if (_lastResult != null) RenderFactorialMap3D(_lastResult);
        }

        // "Masquer tout" / "Afficher tout" on the columns table ; takes effect on the factorial map.
        private void CloudColsHideAll_Click(object sender, RoutedEventArgs e) => SetCloudVisibility(_cloudColRows, false);
        private void CloudColsShowAll_Click(object sender, RoutedEventArgs e) => SetCloudVisibility(_cloudColRows, true);
        // Same on the rows table (bulk actions apply to the filtered rows only).
        private void CloudRowsHideAll_Click(object sender, RoutedEventArgs e) => SetCloudVisibility(_cloudRowRows, false);
        private void CloudRowsShowAll_Click(object sender, RoutedEventArgs e) => SetCloudVisibility(_cloudRowRows, true);

        // Row-table name filter "Filtrer :".
        private void CloudRowsFilter_Changed(object sender, TextChangedEventArgs e) => ApplyCloudRowsFilter();

        // Shows the all-rows set minus those whose label misses the filter text (case-insensitive).
        private void ApplyCloudRowsFilter()
        {
            // Null-conditional access guards calls made before the filter box exists, for example
            // during window start-up; an empty or blank filter shows every row.
            string f = CloudRowsFilterBox?.Text?.Trim();
            _cloudRowRows.Clear();
            foreach (var r in _cloudRowRowsAll)
                if (string.IsNullOrEmpty(f) || r.Label.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
                    _cloudRowRows.Add(r);
        }

        // Lexical tab : the vocabulary table of the latest build, bound as a checked + sortable DataTable.
        // When the same build is shown again, the unticked lines keep their state.
        private void PopulateCloudLexicalTable()
        {
            bool fr = IsFrenchUi();
            var table = _lastBuiltTable;
            if (table == null || table.Rows.Count == 0)
            {
                CloudLexicalGrid.ItemsSource = null;
                LexicalColumnsList.ItemsSource = null;
                _lexicalColumns.Clear();
                _lexicalTableShown = null;
                LexicalCountLabel.Text = fr ? UiText.Fr.LexTableNone : UiText.En.LexTableNone;
                UpdateLexicalSelectionLabel();
                return;
            }
            // unticked forms of the currently bound rows, kept when the same table is shown again.
            HashSet<string>? oldChecked = ReferenceEquals(table, _lexicalTableShown)
                ? LexicalRows().Where(r => !IsLexicalRowActive(r)).Select(LexicalFormOf).Where(f => f != null).ToHashSet(StringComparer.Ordinal)!
                : null;
            _lexicalTableShown = table;

            var dt = new DataTable();
            dt.Columns.Add(LexicalActiveHeader, typeof(bool));
            dt.Columns.Add(fr ? UiText.Fr.LexObjLine : UiText.En.LexObjLine, typeof(string));
            foreach (var cn in table.ColumnNames) dt.Columns.Add(cn, typeof(int));
            dt.Columns.Add(UiText.Fr.ColTotalTokens, typeof(int));
            int shown = 0;
            // Rows are ordered by total, descending, so the 5000-row cap keeps the most frequent
            // forms.
            foreach (var r in table.Rows.OrderByDescending(x => x.Total))
            {
                if (shown++ >= 5000) break; // keeps the table responsive with huge vocabularies
                // Layout: active flag, signature, one count per column, then the total, which
                // gives ColumnNames.Count + 3 cells.
                var vals = new object[table.ColumnNames.Count + 3];
                vals[0] = oldChecked == null ? r.Selected : !oldChecked.Contains(r.Signature);
                vals[1] = r.Signature;
                // A row with fewer counts than there are columns gets 0 in the missing cells.
                for (int i = 0; i < table.ColumnNames.Count; i++) vals[i + 2] = i < r.Counts.Length ? r.Counts[i] : 0;
                vals[vals.Length - 1] = r.Total;
                dt.Rows.Add(vals);
            }
            // a tick / untick refreshes the selection label.
            dt.ColumnChanged += (_, e) => { if (e.Column?.Ordinal == 0) UpdateLexicalSelectionLabel(); };
            CloudLexicalGrid.ItemsSource = dt.DefaultView;
            PopulateLexicalColumnChoices(table.ColumnNames);
            // The shown figure is capped at 5000 to match the loop above.
            LexicalCountLabel.Text = Math.Min(table.Rows.Count, 5000).ToString(UiText.Fr.CountFormat)
                + (fr ? UiText.Fr.LexObjLinesShownOf : UiText.En.LexObjLinesShownOf)
                + table.Rows.Count.ToString(UiText.Fr.CountFormat) + UiText.Fr.LexObjLinesAcross
                + table.ColumnNames.Count + UiText.En.LexObjSubsets;
            UpdateLexicalSelectionLabel();
        }
        // ===== « Concordance / Spécificités » tabs mirror these actions on the main tab's controls =====

        // Concordance tab ▶ : forward the query (+ windows) to the main tab and run its search.
        private void ConcTabApply_Click(object sender, RoutedEventArgs e)
        {
            string q = ConcTabQueryBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(q))
            {
                SetStatus(IsFrenchUi() ? UiText.Fr.StatusQueryEmpty : UiText.En.StatusQueryEmpty);
                return;
            }
            ConcordanceQueryTextBox.Text = q;
            // Window sizes are copied only when they parse as positive integers; other input
            // leaves the main tab's values as they are.
            if (int.TryParse(ConcTabLeftBox.Text, out int l) && l > 0) LeftWindowTextBox.Text = l.ToString();
            if (int.TryParse(ConcTabRightBox.Text, out int r) && r > 0) RightWindowTextBox.Text = r.ToString();
            ConcordanceGo_Click(sender, e);
        }

        // Enter launches the search.
        private void ConcTabQuery_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return) ConcTabApply_Click(sender, e);
        }


        // Spécificités tab ▶ : forward the forms and the mode to the main panel and run.
        private void SpecifTabRun_Click(object sender, RoutedEventArgs e)
        {
            string f = SpecifTabFormsBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(f))
            {
                SetStatus(IsFrenchUi() ? UiText.Fr.StatusFormsEmpty : UiText.En.StatusFormsEmpty);
                return;
            }
            SpecifWordTextBox.Text = f;
            // The index is copied only when it is within range of the main combo; it assumes both
            // combos list the modes in the same order.
            if (SpecifTabModeCombo.SelectedIndex >= 0 && SpecifTabModeCombo.SelectedIndex < SpecifModeCombo.Items.Count)
                SpecifModeCombo.SelectedIndex = SpecifTabModeCombo.SelectedIndex;
            RunSpecificites_Click(sender, e);
        }

        // Enter launches the computation.
        private void SpecifTabForms_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) SpecifTabRun_Click(sender, e);
        }

        private void SpecifTabMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            // _syncingSpecifMode is set while the panel pushes its mode to this tab, which stops
            // the change from echoing back.
            if (_syncingSpecifMode || SpecifModeCombo == null || SpecifTabModeCombo == null) return;
            if (SpecifTabModeCombo.SelectedIndex >= 0 && SpecifTabModeCombo.SelectedIndex < SpecifModeCombo.Items.Count)
                SpecifModeCombo.SelectedIndex = SpecifTabModeCombo.SelectedIndex;
        }

        private void SyncSpecifTabBarFromPanel()
        {
            if (SpecifTabFormsBox == null || SpecifTabModeCombo == null) return;
            SpecifTabFormsBox.Text = SpecifWordTextBox.Text;
            _syncingSpecifMode = true;
            try { SpecifTabModeCombo.SelectedIndex = SpecifModeCombo.SelectedIndex; }
            finally { _syncingSpecifMode = false; }
        }

        // Lexical Spécificités tab ▶ : forward the query + hypergeometric parameters to the main tab and run.
        private async void DhyperTabRun_Click(object sender, RoutedEventArgs e)
        {
            DhyperQTextBox.Text = DhyperTabQBox.Text;
            DhyperMTextBox.Text = DhyperTabMBox.Text;
            DhyperNTextBox.Text = DhyperTabNBox.Text;
            DhyperKTextBox.Text = DhyperTabKBox.Text;
            await RunDhyperAsync();
            // Reads the main result once the run has written it.
            DhyperTabResultLabel.Text = DhyperResultTextBlock.Text;
        }

        // Enter launches the hypergeometric computation.
        private void DhyperTab_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) DhyperTabRun_Click(sender, e);
        }

        // Cooccurrences tab ▶ : forward the pole to the main panel and run.
        private void CoocTabApply_Click(object sender, RoutedEventArgs e)
        {
            string pole = CoocTabPoleBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(pole))
            {
                SetStatus(IsFrenchUi() ? UiText.Fr.StatusPoleEmpty : UiText.En.StatusPoleEmpty);
                return;
            }
            CoocQueryTextBox.Text = pole;
            RunCooccurrence_Click(sender, e);
        }

        // Enter launches the query.
        private void CoocTabPole_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return) CoocTabApply_Click(sender, e);
        }

        // Mirrors the recursivity choice onto the main panel's combo.
        private void CoocTabRecursivity_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (CoocRecursivityCombo == null || CoocTabRecursivityCombo == null) return;
            if (CoocTabRecursivityCombo.SelectedIndex >= 0 && CoocTabRecursivityCombo.SelectedIndex < CoocRecursivityCombo.Items.Count)
                CoocRecursivityCombo.SelectedIndex = CoocTabRecursivityCombo.SelectedIndex;
        }

        // Lexicometry tab : the counts grid as CSV, one signature;counts;total line per form.
        private void CloudLexicalExport_Click(object sender, RoutedEventArgs e)
        {
            bool fr = IsFrenchUi();
            if (_lastBuiltTable == null || _lastBuiltTable.Rows.Count == 0)
            {
                SetStatus(fr ? UiText.Fr.StatusExportNothing : UiText.En.StatusExportNothing);
                return;
            }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = UiText.Fr.FilterCsv, FileName = (_lastBuiltTable.CorpusName ?? UiText.Fr.DefaultStatusDataName) + UiText.Fr.LexExportFileSuffix
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var sb = new StringBuilder();
                sb.Append(fr ? UiText.Fr.LexObjLine : UiText.En.LexObjLine);
                foreach (var cn in _lastBuiltTable.ColumnNames) sb.Append(';').Append(cn);
                sb.AppendLine(UiText.Fr.LexExportTotalHeader);
                // The export includes every row, not just the 5000 shown in the grid, in the same
                // descending-total order.
                foreach (var r in _lastBuiltTable.Rows.OrderByDescending(x => x.Total))
                {
                    // Signatures are wrapped in quotes with the quote character escaped, so
                    // separators inside a form do not split its field; counts and totals are
                    // written unquoted.
                    sb.Append('"').Append(r.Signature.Replace(UiText.Fr.CsvQuote, UiText.Fr.CsvQuoteEscaped)).Append('"');
                    foreach (var v in r.Counts) sb.Append(';').Append(v);
                    sb.Append(';').Append(r.Total).AppendLine();
                }
                // UTF-8 with a byte-order mark so spreadsheet programs detect the encoding of
                // accented forms.
                File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
                SetStatus(fr ? UiText.Fr.StatusTableExported + dlg.FileName : UiText.En.StatusTableExported + dlg.FileName);
            }
            catch (Exception ex) { ShowOperationalError(UiText.Fr.ActionExport, UiText.Fr.OperationFailSave, ex); }
        }
    }
}
