/*
 * Handles what happens after a point on the factorial map is clicked or a chart toggle changes.
 * ShowInfoPanel fills the side panel with the point's counts, masses and coordinates on the chosen
 * axes, adds per-part count bars for row points, and stores the point in _lastClickedPoint so
 * RenderFreqLineChart can chart that word's relative frequency across parts. ToolbarToggle_Changed
 * picks one OxyPlot chart for the shared Chart3DPlot, built from _lastResult singular values or
 * _lastBuiltTable counts. RebuildVocabLookup must run after the table is rebuilt, because the info
 * panel, the word popup and the frequency chart all look words up through _vocabLookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ala;
using TextObserver.Bridge;
using TextObserver.Core;
using TextObserver.Core.TreeCloud;
// Resolve WPF ambiguities
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    // ─── Symmetry along selected axis ────────────────────────────────
    private void ApplyAxisSymmetry(int screenAxis)
    {
        // There is nothing to mirror until an analysis has produced a result.
        if (_lastResult == null) return;
        // Dimensions are 1-based with defaults 1, 2 and 3. Collisions are resolved before use: if
        // Y equals X, Y becomes 2 (or 1 when X is already 2), and Z is reset to 3 when it matches
        // either. For example, X=2, Y=2, Z=2 becomes X=2, Y=1, Z=3.
        int xDim = GetSelectedDimension(XDimComboBox, 1);
        int yDim = GetSelectedDimension(YDimComboBox, 2);
        int zDim = GetSelectedDimension(ZDimComboBox, 3);
        if (xDim == yDim) yDim = xDim == 1 ? 2 : 1;
        if (zDim == xDim || zDim == yDim) zDim = 3;

        // Map screen-relative axis to absolute FCA coordinate-dimension index.
        int val = screenAxis switch
        {
            0 => xDim - 1,
            1 => yDim - 1,
            _ => zDim - 1
        };

        // Negate the selected FCA dimension on the positions (rows +
        // columns).
        foreach (var coords in _lastResult.RowCoordinates)
        {
            // Coordinates are negated in place, so the flip stays in _lastResult and the info
            // panel shows it too. A second call on the same axis restores the original signs.
            // Arrays too short to hold this dimension are left alone.
            if (val < coords.Length) coords[val] = -coords[val];
        }
        foreach (var coords in _lastResult.ColumnCoordinates)
        {
            if (val < coords.Length) coords[val] = -coords[val];
        }

        // Mirror the cloud layers along the same dimension.
        MirrorCloudLayers(val);

        // The map is redrawn only after both the points and the cloud layers are mirrored, so they
        // appear flipped together.
        RenderFactorialMap3D(_lastResult);

        // Char arithmetic turns screen axis 0, 1 or 2 into 'X', 'Y' or 'Z'. The status line pairs
        // this letter with the 1-based dimension val + 1.
        char axisLabel = (char)('X' + screenAxis);
        SetStatus(IsFrenchUi()
            ? $"{ala.axg.qm()}{axisLabel}{ala.axg.qM()}{val + 1}{ala.axg.dr()}"
            : $"{ala.axg.ql()}{axisLabel}{ala.axg.qM()}{val + 1}{ala.axg.dr()}");
    }

    // ─── Word Action modal (3-tab popup for clicked point) ────────────

    private void OpenWordActionPopup(RenderedPoint rp, WordActionKind tab)
    {
        // The popup is created once, on first use, and then reused for every later click. Owner
        // ties it to the main window.
        if (_wordActionWindow == null)
        {
            _wordActionWindow = new WordActionWindow(_concordanceService, _cooccurrenceService, _analysisService, _treeCloudService)
            {
                Owner = this,
            };
        }
        // When the label is not in the lookup (for example, a column point), vrow stays at its
        // default value and is passed on as it is.
        _vocabLookup.TryGetValue(rp.Label, out var vrow);
        _wordActionWindow.ShowFor(rp.Label, rp.IsRow, InputPathTextBox.Text ?? string.Empty, vrow, _lastBuiltTable, tab, CurrentPartitionAttribute);
    }

    // ─── Info panel ──────────────────────────────────────────────────

    private void ShowInfoPanel(RenderedPoint rp)
    {
        int xDim = GetSelectedDimension(XDimComboBox, 1);
        int yDim = GetSelectedDimension(YDimComboBox, 2);
        int zDim = GetSelectedDimension(ZDimComboBox, 3);

        // Row points and column points get different badge text, badge colour and title prefix.
        if (rp.IsRow)
        {
            InfoPanelBadge.Text = ala.axg.iu();
            InfoPanelBadge.Foreground = new SolidColorBrush(Color.FromRgb(0x41, 0x69, 0xe1));
            InfoPanelTitle.Text = ala.axg.qN() + rp.Label;
        }
        else
        {
            InfoPanelBadge.Text = ala.axg.qn();
            InfoPanelBadge.Foreground = new SolidColorBrush(Color.FromRgb(0xcd, 0x5c, 0x5c));
            InfoPanelTitle.Text = ala.axg.qO() + rp.Label;
        }

        // Row stats add the word's total from the vocabulary row. Column stats add the part total
        // from the built table, or fallback text when the index is out of range.
        var stats = new StringBuilder();
        if (rp.IsRow)
        {
            stats.Append(ala.axg.qo());
            if (_vocabLookup.TryGetValue(rp.Label, out var vrow))
                stats.Append($"{ala.axg.qP()}{vrow.Total.ToString(ala.axg.cl())}");
            // The mass is added only when the index is in range and the mass is positive, so zero
            // masses are omitted rather than printed.
            if (_lastResult != null && rp.Idx < _lastResult.RowMass.Length && _lastResult.RowMass[rp.Idx] > 0)
                stats.Append($"{ala.axg.qp()}{_lastResult.RowMass[rp.Idx].ToString(ala.axg.qQ())}");
        }
        else
        {
            if (_lastBuiltTable != null && rp.Idx < _lastBuiltTable.ColumnNames.Count)
                stats.Append($"{ala.axg.qq()}{_lastBuiltTable.GetTotalByPart(rp.Idx).ToString(ala.axg.cl())}");
            else
                stats.Append(ala.axg.qR());
            if (_lastResult != null && rp.Idx < _lastResult.ColumnMass.Length && _lastResult.ColumnMass[rp.Idx] > 0)
                stats.Append($"{ala.axg.qp()}{_lastResult.ColumnMass[rp.Idx].ToString(ala.axg.qQ())}");
        }
        InfoPanelStats.Text = stats.ToString();

        // Coordinates: one line per visible FCA axis (Dim 1..Dim k from
        // the X/Y/Z-axis ComboBoxes), depending on render mode.
        double[]? coords = _lastResult == null ? null :
            rp.IsRow
                ? (rp.Idx < _lastResult.RowCoordinates.Length ? _lastResult.RowCoordinates[rp.Idx] : null)
                : (rp.Idx < _lastResult.ColumnCoordinates.Length ? _lastResult.ColumnCoordinates[rp.Idx] : null);
        var coordText = new StringBuilder();
        if (coords != null)
        {
            // The selected dimensions are 1-based and these indices are 0-based. Each axis line is
            // written only if the coordinate array reaches that index, and Z is skipped in 2D
            // mode. For example, with X=1, Y=2 and a 2-element array, two lines are shown.
            int xIdx = xDim - 1, yIdx = yDim - 1, zIdx = zDim - 1;
            if (coords.Length > xIdx) coordText.AppendLine($"{ala.axg.qr()}{xDim}{ala.axg.kg()}{coords[xIdx].ToString(ala.axg.qS())}");
            if (coords.Length > yIdx) coordText.AppendLine($"{ala.axg.qr()}{yDim}{ala.axg.kg()}{coords[yIdx].ToString(ala.axg.qS())}");
            if (!_is2DMode && coords.Length > zIdx)
                coordText.AppendLine($"{ala.axg.qr()}{zDim}{ala.axg.kg()}{coords[zIdx].ToString(ala.axg.qS())}");
        }
        // TrimEnd removes the newline left by the last AppendLine.
        InfoPanelCoords.Text = coordText.ToString().TrimEnd();

        // Word frequency across parts — actual vocabulary counts (not FCA conditional probs).
        if (rp.IsRow && _lastBuiltTable != null && _vocabLookup.TryGetValue(rp.Label, out var vocRow))
        {
            // maxCount is kept at 1 or more, so empty or all-zero counts cannot cause a division
            // by zero. Bars are scaled so the largest count spans 46 units: counts 10 and 5 give
            // widths 46 and 23. Parts beyond the length of Counts get a count of 0.
            int maxCount = vocRow.Counts.Length > 0 ? vocRow.Counts.Max() : 1;
            maxCount = Math.Max(maxCount, 1);

            var freqItems = _lastBuiltTable.ColumnNames.Select((name, i) => new FreqItem
            {
                Part = name,
                Count = i < vocRow.Counts.Length ? vocRow.Counts[i] : 0,
                BarWidth = (i < vocRow.Counts.Length ? vocRow.Counts[i] : 0) * 46.0 / maxCount
            }).ToList();

            InfoPanelFreqList.ItemsSource = freqItems;
            // The frequency border is hidden when the table has no parts.
            InfoPanelFreqBorder.Visibility = freqItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            InfoPanelFreqBorder.Visibility = Visibility.Collapsed;
        }

        InfoPanel.Visibility = Visibility.Visible;
        // The point is recorded before the chart redraw so that RenderFreqLineChart reads this
        // point and not the previous one.
        _lastClickedPoint = rp;

        // The line chart is redrawn whenever its toggle is checked, because it depends on the
        // clicked word. The other charts do not change with the selection.
        if (FreqLineToggle.IsChecked == true)
        {
            RenderFreqLineChart();
        }
    }

    private void InfoPanelClose_Click(object sender, RoutedEventArgs e)
    {
        // Only hides the panel. _lastClickedPoint is kept, so the frequency chart still refers to
        // the last point.
        InfoPanel.Visibility = Visibility.Collapsed;
    }

    private void ToolbarToggle_Changed(object sender, RoutedEventArgs e)
    {
        bool hist = HistogramToggle.IsChecked == true;
        bool pie = PieChartToggle.IsChecked == true;
        bool partsPie = PartsPieToggle.IsChecked == true;
        bool freqLine = FreqLineToggle.IsChecked == true;

        // With all four toggles off, the chart panel is hidden and nothing is drawn.
        if (!hist && !pie && !partsPie && !freqLine)
        {
            Chart3DPanel.Visibility = Visibility.Collapsed;
            return;
        }

        Chart3DPanel.Visibility = Visibility.Visible;

        // All charts draw into the same Chart3DPlot, so only the first checked toggle is used, in
        // this priority order: histogram, variance pie, parts pie, then frequency line.
        if (hist)
        {
            RenderEigenvalueHistogram();
        }
        else if (pie)
        {
            RenderVariancePie();
        }
        else if (partsPie)
        {
            RenderPartsPie();
        }
        else if (freqLine)
        {
            RenderFreqLineChart();
        }
    }

    private void RenderEigenvalueHistogram()
    {
        // Early returns leave Chart3DPlot.Model unchanged, so the previous chart stays visible.
        if (_lastResult == null) return;
        var sv = _lastResult.SingularValues;
        if (sv.Length == 0) return;

        // Eigenvalues are the squared singular values, and each bar's percentage is its share of
        // their sum. Singular values 3, 2, 1 give 9, 4, 1 with a total of 14, which is about 64,
        // 29 and 7 percent.
        var eigenvalues = sv.Select(s => s * s).ToArray();
        double total = eigenvalues.Sum();

        var plotModel = new OxyPlot.PlotModel
        {
            Title = ala.axg.qs(),
            Background = OxyPlot.OxyColors.White,
            Axes =
            {
                new OxyPlot.Axes.CategoryAxis
                {
                    // With the category axis on the left, the BarSeries bars run horizontally. The
                    // labels list starts empty and is filled in the loop below.
                    Position = OxyPlot.Axes.AxisPosition.Left,
                    Title = ala.axg.qT(),
                    Labels = { },
                },
                new OxyPlot.Axes.LinearAxis
                {
                    Position = OxyPlot.Axes.AxisPosition.Bottom,
                    Title = ala.axg.qt(),
                    MinimumPadding = 0,
                    AbsoluteMinimum = 0,
                }
            }
        };

        var barSeries = new OxyPlot.Series.BarSeries
        {
            FillColor = OxyPlot.OxyColor.FromRgb(0x2d, 0x6c, 0xdf),
            StrokeThickness = 0,
        };

        // At most ten axes are drawn, but total includes every eigenvalue, so the shown
        // percentages can add up to less than 100.
        for (int i = 0; i < Math.Min(eigenvalues.Length, 10); i++)
        {
            double pct = total > 0 ? eigenvalues[i] / total * 100.0 : 0;
            ((OxyPlot.Axes.CategoryAxis)plotModel.Axes[0]).Labels.Add($"{ala.axg.qU()}{i + 1}{ala.axg.kg()}{pct.ToString(ala.axg.cM())}{ala.axg.Op()}");
            // The -1 category index places each item by its order in Items, so bar i lines up with
            // label i.
            barSeries.Items.Add(new OxyPlot.Series.BarItem(eigenvalues[i], -1));
        }

        plotModel.Series.Add(barSeries);
        Chart3DPlot.Model = plotModel;
    }

    private void RenderVariancePie()
    {
        if (_lastResult == null) return;
        var sv = _lastResult.SingularValues;
        if (sv.Length == 0) return;

        var eigenvalues = sv.Select(s => s * s).ToArray();
        double total = eigenvalues.Sum();
        // A zero total would make every percentage a division by zero.
        if (total == 0) return;

        var plotModel = new OxyPlot.PlotModel
        {
            Title = ala.axg.qu(),
            Background = OxyPlot.OxyColors.White,
        };

        var pieSeries = new OxyPlot.Series.PieSeries
        {
            StrokeThickness = 1.0,
            InsideLabelPosition = 0.6,
            AngleSpan = 360,
        };

        var colors = new[]
        {
            OxyPlot.OxyColor.FromRgb(0x2d, 0x6c, 0xdf), OxyPlot.OxyColor.FromRgb(0xdc, 0x50, 0x50),
            OxyPlot.OxyColor.FromRgb(0x50, 0xb4, 0x50), OxyPlot.OxyColor.FromRgb(0xdc, 0xa0, 0x28),
            OxyPlot.OxyColor.FromRgb(0x8c, 0x50, 0xc8), OxyPlot.OxyColor.FromRgb(0x3c, 0xb4, 0xc8),
            OxyPlot.OxyColor.FromRgb(0xc8, 0x64, 0xa0), OxyPlot.OxyColor.FromRgb(0x64, 0x8c, 0x50),
            OxyPlot.OxyColor.FromRgb(0xb4, 0x78, 0x3c), OxyPlot.OxyColor.FromRgb(0x78, 0x78, 0x78),
        };

        // Only the first ten eigenvalues become slices. PieSeries sizes slices by their share of
        // the summed slice values, so the shown slices fill the full circle relative to one
        // another.
        for (int i = 0; i < Math.Min(eigenvalues.Length, 10); i++)
        {
            double pct = eigenvalues[i] / total * 100.0;
            // The ten colours are indexed modulo their count. With at most ten slices, each slice
            // gets a distinct colour.
            pieSeries.Slices.Add(new OxyPlot.Series.PieSlice($"{ala.axg.qU()}{i + 1}{ala.axg.E()}{pct.ToString(ala.axg.cM())}{ala.axg.Op()}", pct) { Fill = colors[i % colors.Length] });
        }

        plotModel.Series.Add(pieSeries);
        Chart3DPlot.Model = plotModel;
    }

    private void RenderPartsPie()
    {
        if (_lastBuiltTable == null || _lastBuiltTable.ColumnNames.Count == 0) return;
        bool isFr = IsFrenchUi();

        // A table with no counted occurrences gives no chart, and the previous model stays in
        // place.
        int grandTotal = _lastBuiltTable.GetTotal();
        if (grandTotal <= 0)
        {
            return;
        }

        var plotModel = new OxyPlot.PlotModel
        {
            Title = isFr ? ala.axg.qv() : ala.axg.qV(),
            Background = OxyPlot.OxyColors.White,
        };

        var pieSeries = new OxyPlot.Series.PieSeries
        {
            StrokeThickness = 1.0,
            InsideLabelPosition = 0.6,
            AngleSpan = 360,
        };

        var colors = new[]
        {
            OxyPlot.OxyColor.FromRgb(0x2d, 0x6c, 0xdf), OxyPlot.OxyColor.FromRgb(0xdc, 0x50, 0x50),
            OxyPlot.OxyColor.FromRgb(0x50, 0xb4, 0x50), OxyPlot.OxyColor.FromRgb(0xdc, 0xa0, 0x28),
            OxyPlot.OxyColor.FromRgb(0x8c, 0x50, 0xc8), OxyPlot.OxyColor.FromRgb(0x3c, 0xb4, 0xc8),
            OxyPlot.OxyColor.FromRgb(0xc8, 0x64, 0xa0), OxyPlot.OxyColor.FromRgb(0x64, 0x8c, 0x50),
            OxyPlot.OxyColor.FromRgb(0xb4, 0x78, 0x3c), OxyPlot.OxyColor.FromRgb(0x78, 0x78, 0x78),
        };

        // There is one slice per part with no cap, so colours repeat after ten parts.
        for (int i = 0; i < _lastBuiltTable.ColumnNames.Count; i++)
        {
            int sum = _lastBuiltTable.GetTotalByPart(i);
            double pct = sum * 100.0 / grandTotal;
            pieSeries.Slices.Add(new OxyPlot.Series.PieSlice($"{_lastBuiltTable.ColumnNames[i]}{ala.axg.E()}{pct.ToString(ala.axg.cM())}{ala.axg.Op()}", pct)
            {
                Fill = colors[i % colors.Length]
            });
        }

        plotModel.Series.Add(pieSeries);
        Chart3DPlot.Model = plotModel;
    }

    private void RenderFreqLineChart()
    {
        // Without a built table, the chart is left as it is.
        if (_lastBuiltTable == null) return;

        var freqModel = new OxyPlot.PlotModel { Background = OxyPlot.OxyColors.White };
        bool isFr = IsFrenchUi();

        // No row point selected, or its word is unknown: show an empty chart with a hint title.
        if (_lastClickedPoint is not { IsRow: true } rp)
        {
            freqModel.Title = isFr ? ala.axg.qw() : ala.axg.qW();
            Chart3DPlot.Model = freqModel;
            return;
        }
        // A row point whose label is missing from the lookup gets an empty chart whose title names
        // the word.
        if (!_vocabLookup.TryGetValue(rp.Label, out var vocRow))
        {
            freqModel.Title = isFr ? ala.axg.qx() + rp.Label + ala.axg.Gj() : ala.axg.qX() + rp.Label + ala.axg.am();
            Chart3DPlot.Model = freqModel;
            return;
        }

        // Relative frequency per 10,000 occurrences in each part.
        int[] partTotals = _lastBuiltTable.ColumnNames
            .Select((_, ci) => _lastBuiltTable.Rows.Sum(r => ci < r.Counts.Length ? r.Counts[ci] : 0))
            .ToArray();
        // partTotals is computed just above by summing each part's column over all rows; rows with
        // shorter Counts count as zero there.
        int nParts = _lastBuiltTable.ColumnNames.Count;
        var freqs = Enumerable.Range(0, nParts)
            .Select(ci =>
            {
                int raw = ci < vocRow.Counts.Length ? vocRow.Counts[ci] : 0;
                // An empty part's total is replaced by 1, so its frequency comes out as 0 instead
                // of a division by zero. For example, a word seen 3 times in a part of 1,500
                // occurrences scores 3 × 10000 / 1500 = 20.
                int partTotal = ci < partTotals.Length && partTotals[ci] > 0 ? partTotals[ci] : 1;
                return raw * 10000.0 / partTotal;
            })
            .ToArray();

        freqModel.Title = isFr
            ? ala.axg.qZ() + rp.Label + ala.axg.qz()
            : ala.axg.qY() + rp.Label + ala.axg.qy();

        var catAxis = new OxyPlot.Axes.CategoryAxis
        {
            Position = OxyPlot.Axes.AxisPosition.Bottom,
            Title = isFr ? ala.axg.cC() : ala.axg.cC(),
            GapWidth = 0.4,
            IsTickCentered = true,
        };

        // Part names longer than 12 characters are cut to 12 and given a suffix so the axis labels
        // stay short.
        foreach (var part in _lastBuiltTable.ColumnNames)
            catAxis.Labels.Add(part.Length > 12 ? part.Substring(0, 12) + ala.axg.gU() : part);

        freqModel.Axes.Add(catAxis);
        freqModel.Axes.Add(new OxyPlot.Axes.LinearAxis
        {
            Position = OxyPlot.Axes.AxisPosition.Left,
            Title = isFr ? ala.axg.Ra() : ala.axg.RA(),
            MinimumPadding = 0.1,
            AbsoluteMinimum = 0,
        });

        var lineSeries = new OxyPlot.Series.LineSeries
        {
            Title = rp.Label,
            Color = OxyPlot.OxyColor.FromRgb(0x2d, 0x6c, 0xdf),
            StrokeThickness = 2,
            MarkerType = OxyPlot.MarkerType.Circle,
            MarkerSize = 5,
            MarkerFill = OxyPlot.OxyColor.FromRgb(0x2d, 0x6c, 0xdf),
            MarkerStroke = OxyPlot.OxyColors.White,
            MarkerStrokeThickness = 1.5,
        };

        // A semi-transparent area fills the space under the line. Points2 at y=0 sets its lower
        // edge.
        var areaSeries = new OxyPlot.Series.AreaSeries
        {
            Color = OxyPlot.OxyColor.FromArgb(40, 0x2d, 0x6c, 0xdf),
            StrokeThickness = 0,
        };

        // The x value is the part index, which matches the category index of each axis label.
        for (int i = 0; i < nParts; i++)
        {
            lineSeries.Points.Add(new OxyPlot.DataPoint(i, freqs[i]));
            areaSeries.Points.Add(new OxyPlot.DataPoint(i, freqs[i]));
            areaSeries.Points2.Add(new OxyPlot.DataPoint(i, 0));
        }

        // The area is added before the line, so the line and its markers are drawn on top of the
        // fill.
        freqModel.Series.Add(areaSeries);
        freqModel.Series.Add(lineSeries);
        Chart3DPlot.Model = freqModel;
    }

    private void RebuildVocabLookup()
    {
        // The lookup is cleared first so words from the previous table do not remain.
        _vocabLookup.Clear();
        if (_lastBuiltTable != null)
        {
            // TryAdd keeps the first row when two rows share a signature.
            foreach (var row in _lastBuiltTable.Rows)
                _vocabLookup.TryAdd(row.Signature, row);

            int actualCount = _lastBuiltTable.Rows.Count;
            // An empty table leaves the term-count controls unchanged.
            if (actualCount > 0)
            {
                // The control updates are queued on the dispatcher rather than run inline. The
                // slider maximum follows the row count, and the default top N is min(200, count).
                // With 150 rows the value is 150 and the label shows the all-terms text; with
                // 5,000 rows it is 200.
                Dispatcher.BeginInvoke(() =>
                {
                    MaxTermsTextBox.Text = actualCount.ToString();
                    BarTopNSlider.Maximum = actualCount;
                    int defaultTop = Math.Min(200, actualCount);
                    BarTopNSlider.Value = defaultTop;
                    _barTopN = defaultTop;
                    BarTopNLabel.Text = defaultTop >= actualCount ? ala.axg.QG() : defaultTop.ToString();
                });
            }
        }
    }

    // ---- Séquence d'interpolation -------------------------------------

    private void AddToSequence_Click(object sender, RoutedEventArgs e)
    {
        // Without a result there is nothing to add, so an information message is shown and the
        // sequence stays unchanged.
        if (_lastResult == null)
        {
            bool isFr = IsFrenchUi();
            MessageBox.Show(
                isFr ? ala.axg.Rb() : ala.axg.RB(),
                isFr ? ala.axg.Rc() : ala.axg.RC(),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The dataset list, the name list and _animSequence each gain one entry here, which keeps
        // them the same length.
        _animDatasets.Add(CloudAlignment.Copy(_lastResult));
        bool isFr2 = IsFrenchUi();
        // The entry name combines the current cloud name with the row and column label counts.
        _animNames.Add(
            isFr2
                ? CurrentCloudName() + ala.axg.Cf() + _lastResult.RowLabels.Length + ala.axg.Rd() + _lastResult.ColumnLabels.Length + ala.axg.Gr()
                : CurrentCloudName() + ala.axg.Cf() + _lastResult.RowLabels.Length + ala.axg.RD() + _lastResult.ColumnLabels.Length + ala.axg.Gr());

        // Each new dataset ends a transition segment by default.
        _animSequence.Add(cycleNext: true);

        // Align the orientation of every dataset in the sequence to the newest one.
        AlignSequenceToNewest();

        // Park the animation positions directly at the new dataset (no transition yet,
        // no auto-cycle): the user sees the freshly added map sitting steady.
        AbandonTransitionIfAny();
        // From and To both point at the newest index, and with lerp 1.0 the displayed state is
        // exactly that dataset.
        _animFrom = _animTo = _animDatasets.Count - 1;
        _animLerpT = 1.0;
        UpdateAnimationPanel();

        bool isFrAdd = IsFrenchUi();
        // The button caption shows the new length of the sequence.
        AddToSequenceButton.Content = isFrAdd ? ala.axg.Re() + _animDatasets.Count + ala.axg.dr() : ala.axg.RE() + _animDatasets.Count + ala.axg.dr();
    }
}
