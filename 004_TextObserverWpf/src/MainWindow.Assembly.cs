/*
 * Rebuilds the whole 3D viewport from an AnalysisResult, in one of two modes. Bar mode draws rows
 * and columns as boxes standing on a lit floor grid, placed by two chosen dimensions, with height
 * taken from frequency. Scatter mode draws them as points in 2D or 3D. When a different result
 * object arrives, the cloud panel and hidden-label sets are reset first. Every call then clears
 * the per-render caches and children and adds lights, axes, geometry and labels. It then
 * reattaches cloud layers and sets the camera and rotation. Local functions at the end score rows
 * and columns and turn those scores into bar heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using TextObserver.Core;

namespace TextObserver.Wpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Row and column labels may be shorter than the coordinate arrays. Missing or blank labels
        /// fall back to a localized prefix plus the one-based index, so index 4 with no label
        /// becomes prefix + "5".
        /// </summary>
        void RenderFactorialMap3D(AnalysisResult result)
        {
            // Any running transition is dropped before the viewport children are cleared below, so
            // it cannot keep animating visuals that are about to be discarded.
            AbandonTransitionIfAny();

            // The check is by reference, not by value. Re-rendering the same result, for example
            // after a dimension or mode change, keeps the user's hidden rows and columns and skips
            // repopulating the panel. The hidden sets are cleared before PopulateCloudPanel so the
            // panel is built from an empty hidden state.
            if (!ReferenceEquals(_cloudPopulatedFor, result))
            {
                InvalidateDrillZoomReference();
                _cloudPopulatedFor = result;

                // Keeping a previous document's hidden layer makes the new cloud look empty.
                _hiddenRowLabels.Clear();
                _hiddenColLabels.Clear();
                PopulateCloudPanel(result);

                AutoAlignLayersToNewCloud(result);
            }

            // Dimensions are one-based here, defaulting to 1, 2 and 3 when a combo box gives
            // nothing usable.
            int xDim = GetSelectedDimension(XDimComboBox, 1);
            int yDim = GetSelectedDimension(YDimComboBox, 2);
            int zDim = GetSelectedDimension(ZDimComboBox, 3);

            // Resolves clashes between axes. With X=1 and Y=1, Y becomes 2. With X=2 and Y=2, Y
            // becomes 1. With X=1, Y=1 and Z=2, Y first becomes 2, then Z matches Y and is reset
            // to 3.
            if (xDim == yDim)
            {
                yDim = xDim == 1 ? 2 : 1;
            }

            if (zDim == xDim || zDim == yDim)
            {
                zDim = 3;
            }

            // Converted to zero-based indices into each coordinate array, so dimension 1 reads
            // element 0.
            int safeX = xDim - 1;
            int safeY = yDim - 1;
            int safeZ = zDim - 1;

            // dims is the highest index that will be read. In scatter mode a point is drawn only
            // if its coordinate array has more than dims entries. In 2D mode Z is ignored, so a
            // point with only two coordinates still qualifies.
            int dims = _is2DMode ? Math.Max(safeX, safeY) : Math.Max(safeX, Math.Max(safeY, safeZ));

            string[] draggedRows = ReadRowsSelection();
            // A null set means no rows are being dragged and every row passes the filter.
            // Otherwise only the dragged names are shown, matched case-insensitively.
            var draggedRowSet = draggedRows is { Length: > 0 }
                ? new HashSet<string>(draggedRows, StringComparer.OrdinalIgnoreCase)
                : null;

            // 毎回すべて再生成する。
            _renderedPoints.Clear();
            // These caches are keyed to visuals built by the previous render, so they are cleared
            // together before the children are removed. _markedPointsVisual is nulled because its
            // visual disappears with Children.Clear, and the info panel is hidden because it may
            // describe a point that no longer exists.
            ResetAxisContribPreview();
            StopHeartbeat();
            _animatedLabels.Clear();
            _labelVisuals.Clear();
            _labelDefaultBrush.Clear();
            _labelDefaultFontSize.Clear();
            _markedPointsVisual = null;
            InfoPanel.Visibility = Visibility.Collapsed;

            FactorialMap3D.Children.Clear();

            int totalRowCount = _isBarMode ? result.RowCoordinates.Length : 0;

            // When the slider sits at or above its maximum, no top-N limit is applied and every
            // non-hidden row is kept.
            int topNLimit = _barTopN >= (int)BarTopNSlider.Maximum
                ? int.MaxValue
                : _barTopN;
            int[] barRowIndices = Array.Empty<int>();
            if (_isBarMode && ShowRowsCheckBox.IsChecked == true)
            {
                // Bar mode shows only the non-hidden rows with the highest raw frequency. They are
                // sorted by RowScore in descending order and cut to topNLimit. Because this array
                // is already ordered by score, the label budget further down goes to the most
                // frequent rows first.
                barRowIndices = Enumerable.Range(0, result.RowCoordinates.Length)
                                          .Where(i => !_hiddenRowLabels.Contains(
                                              i < result.RowLabels.Length ? result.RowLabels[i]
                                              : string.Concat(Research.Text.Value("fm_row_prefix"), i + 1)))
                                          .OrderByDescending(i => RowScore(i, GetRowLabel(i)))
                                          .Take(topNLimit)
                                          .ToArray();
            }
            int displayedRows = barRowIndices.Length;

            // BAR: 座標を 3.5 倍に拡大して棒と間隔の視認性を上げる
            double vizScale = _isBarMode ? 3.5 : 1.0;
            double barPointScale = _isBarMode ? GetPointScale() : 1.0;
            // Bars get thinner as more rows are displayed. With 100 displayed rows and a point
            // scale of 1, the width is 6.65 / 10 = 0.665. The clamp keeps the width between 0.03
            // and 1.2, and Math.Max(1, …) avoids dividing by zero when no rows are displayed.
            double barBaseWidth = _isBarMode
                ? Math.Clamp(6.6499999999999995 * barPointScale / Math.Max(1, Math.Sqrt(displayedRows)), 0.03, 1.2)
                : 0.18;
            double barBaseDepth = barBaseWidth;
            double barSpan = _isBarMode ? 12.0 : 0.0;
            double innerLength = _isBarMode ? 4.0 : 0.0;

            // Bar mode uses an ambient light plus two directional lights from different sides,
            // where scatter mode uses a single SunLight. The floor and grid built below are sized
            // from the data's spread.
            if (_isBarMode)
            {
                FactorialMap3D.Children.Add(new ModelVisual3D { Content = new AmbientLight(Color.FromRgb(150, 150, 150)) });
                FactorialMap3D.Children.Add(new ModelVisual3D { Content = new DirectionalLight(Color.FromRgb(225, 225, 225), new Vector3D(-0.5, -1.0, -0.5)) });
                FactorialMap3D.Children.Add(new ModelVisual3D { Content = new DirectionalLight(Color.FromRgb(90, 95, 110), new Vector3D(AnimHoldFraction, -0.3, 0.7)) });

                // maxExtent starts at 4.0 so a tightly clustered cloud still gets a reasonable
                // floor. It grows to the largest absolute scaled X or Z among the displayed rows
                // and all columns that have enough coordinates.
                double maxExtent = 4.0;
                foreach (int idx in barRowIndices)
                {
                    if (result.RowCoordinates[idx].Length > Math.Max(safeX, safeY))
                    {
                        double x = Math.Abs(result.RowCoordinates[idx][safeX] * vizScale);
                        double z = Math.Abs(result.RowCoordinates[idx][safeY] * vizScale);
                        maxExtent = Math.Max(maxExtent, Math.Max(x, z));
                    }
                }
                for (int i = 0; i < result.ColumnCoordinates.Length; i++)
                {
                    if (result.ColumnCoordinates[i].Length > Math.Max(safeX, safeY))
                    {
                        double x = Math.Abs(result.ColumnCoordinates[i][safeX] * vizScale);
                        double z = Math.Abs(result.ColumnCoordinates[i][safeY] * vizScale);
                        maxExtent = Math.Max(maxExtent, Math.Max(x, z));
                    }
                }

                innerLength = maxExtent;
                // The span covers ±(maxExtent + barBaseWidth), so even the outermost bar's
                // footprint fits, plus AnimHoldFraction. With maxExtent 10 and width 0.5, that
                // gives 21 + AnimHoldFraction.
                barSpan = (maxExtent + barBaseWidth) * 2.0 + AnimHoldFraction;

                FactorialMap3D.Children.Add(new ModelVisual3D
                {
                    Content = new GeometryModel3D(
                        BuildBoxMesh(0, -0.005, 0, barSpan, 0.01, barSpan),
                        new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(220, 220, 220)))
                    )
                });

                double grid = barSpan / 2.0;
                // Spacing is a twentieth of the span but never below 0.5. With barSpan 20, grid is
                // 10 and spacing is 1, giving 21 positions from -10 to 10, each adding one segment
                // along X and one along Z.
                double gridSpacing = Math.Max(0.5, barSpan / 20.0);
                var gridColor = Color.FromArgb(80, 120, 120, 120);
                var gridLines = new LinesVisual3D
                {
                    Color = gridColor,
                    Thickness = 0.5
                };
                // The 0.001 tolerance keeps the last line when repeated addition of gridSpacing
                // lands just past grid. Snapping rounds each position to a multiple of the
                // spacing, which removes the accumulated drift. The lines sit at y=0.003, slightly
                // above y=0.
                for (double t = -grid; t <= grid + 0.001; t += gridSpacing)
                {
                    double snapped = Math.Round(t / gridSpacing) * gridSpacing;
                    gridLines.Points.Add(new Point3D(-grid, 0.003, snapped));
                    gridLines.Points.Add(new Point3D(grid, 0.003, snapped));
                    gridLines.Points.Add(new Point3D(snapped, 0.003, -grid));
                    gridLines.Points.Add(new Point3D(snapped, 0.003, grid));
                }
                FactorialMap3D.Children.Add(gridLines);
            }
            else
            {
                FactorialMap3D.Children.Add(new SunLight());
            }

            AddAxes3D();

            bool showLabels = ShouldShowLabels();
            double pointScale = GetPointScale();
            // When labels are off, both containers stay null; the ?. calls below then do nothing
            // and nothing is added at the end.
            ModelVisual3D? labelVisual = showLabels ? new ModelVisual3D() : null;
            ModelVisual3D? colLabelVisual = showLabels ? new ModelVisual3D() : null;

            // Used only in bar mode, as the divisor in BarHeight. It takes the largest row total,
            // or else the largest vocabulary total, and never drops below 1, so the division is
            // never by zero.
            double maxRawFreq = 1.0;
            if (_isBarMode)
            {
                double[]? rowTotals = result.RowTotals;
                if (rowTotals is { Length: > 0 })
                {
                    maxRawFreq = Math.Max(1.0, rowTotals.Max());
                }
                else if (_vocabLookup.Count > 0)
                {
                    maxRawFreq = Math.Max(1.0, _vocabLookup.Values.Max(r => r.Total));
                }
            }

            // The corpus size comes from row totals, else column totals, else vocabulary totals,
            // else 1. ColumnScore multiplies a column's mass by it when the column has no total of
            // its own.
            double totalCorpusFreq = result.RowTotals is { Length: > 0 } rt ? rt.Sum()
                                   : result.ColumnTotals is { Length: > 0 } ct ? ct.Sum()
                                   : _vocabLookup.Count > 0 ? _vocabLookup.Values.Sum(r => (double)r.Total)
                                   : 1.0;


            double barHeightUnit = 1.0;
            if (_isBarMode)
            {
                // The tallest bar reaches 80% of the floor's half-extent, with a minimum of 1.5.
                // For example, maxExtent 10 gives a unit of 8.
                barHeightUnit = Math.Max(1.5, innerLength * 0.8);
            }

            // Every bar is at least 1.2% of the unit tall, so rows with a zero score stay visible.
            // Despite their names, minRowH and minColH end up holding the tallest row and column
            // heights, which the bins below divide by.
            double minBarH = barHeightUnit * 0.012;
            double minRowH = minBarH;
            double minColH = minBarH;
            if (_isBarMode)
            {
                // The scan covers every row and column, not only the displayed ones. The colour
                // bins are therefore relative to the tallest bar in the whole result.
                for (int i = 0; i < result.RowCoordinates.Length; i++)
                {
                    string name = i < result.RowLabels.Length ? result.RowLabels[i] : "Document a";
                    double h = BarHeight(RowScore(i, name));
                    if (h > minRowH) minRowH = h;
                }
                for (int i = 0; i < result.ColumnCoordinates.Length; i++)
                {
                    double h = BarHeight(ColumnScore(i));
                    if (h > minColH) minColH = h;
                }
            }

            if (ShowRowsCheckBox.IsChecked == true)
            {
                if (_isBarMode)
                {
                    // Bars are grouped into 20 height bins, and each bin becomes one merged mesh
                    // with one material. This adds at most 20 models instead of one per bar.
                    const int barBins = 20;
                    var rowMeshLists = new List<(Point3D[] v, int[] t)>[barBins];
                    for (int b = 0; b < barBins; b++) rowMeshLists[b] = new();

                    bool showBarLabels = showLabels;
                    // At most MaxDocumentPaneLabels rows get labels. Rows skipped by the dragged
                    // filter do not use up the budget.
                    int labelBudget = Math.Min(displayedRows, MaxDocumentPaneLabels);
                    int rowLabelCount = 0;
                    // Font ranges shrink as more rows are displayed: 10–24 for up to 50 rows, 8–18
                    // for up to 150, and 7–14 beyond that.
                    double barLabelMin = displayedRows <= 50 ? 10.0 : displayedRows <= 150 ? 8.0 : 7.0;
                    double barLabelMax = displayedRows <= 50 ? 24.0 : displayedRows <= 150 ? 18.0 : 14.0;

                    foreach (int i in barRowIndices)
                    {
                        string documentName = i < result.RowLabels.Length && !string.IsNullOrWhiteSpace(result.RowLabels[i])
                            ? result.RowLabels[i]
                            : string.Concat(Research.Text.Value("fm_row_prefix"), i + 1);

                        // Rows not in the dragged selection are left out entirely. They get no
                        // bar, no pick point and no label.
                        if (draggedRowSet is not null && !draggedRowSet.Contains(documentName))
                        {
                            continue;
                        }

                        // A row needs both the X and Y dimensions to be placed on the floor. Z is
                        // not used in bar mode.
                        if (result.RowCoordinates[i].Length <= Math.Max(safeX, safeY))
                        {
                            continue;
                        }

                        double x = result.RowCoordinates[i][safeX] * vizScale;
                        double z = result.RowCoordinates[i][safeY] * vizScale;
                        double rawScore = RowScore(i, documentName);
                        double h = BarHeight(rawScore);
                        // ratio is the height relative to the tallest row, and bin is its
                        // twentieth. A bar half as tall as the tallest gives ratio 0.5 and bin 10.
                        // The tallest gives 20, which is clamped to 19.
                        double ratio = Math.Clamp(h / minRowH, 0.0, 1.0);
                        int bin = Math.Clamp((int)(ratio * barBins), 0, barBins - 1);

                        // The box goes into its bin's list and is only merged into a model after
                        // the loop.
                        CollectBoxIntoMeshList(rowMeshLists[bin], x, h / 2, z, barBaseDepth, h, barBaseWidth);

                        // The rendered point sits at the top of the bar, at height h, not on the
                        // floor.
                        var pos = new Point3D(x, h, z);
                        _renderedPoints.Add(new RenderedPoint(documentName, true, i, pos));

                        if (showBarLabels && rowLabelCount < labelBudget)
                        {
                            rowLabelCount++;
                            // Example: with up to 50 displayed rows and ratio 0.5, the size is 10
                            // + 0.5 × 14 = 17.
                            double fontSize = barLabelMin + ratio * (barLabelMax - barLabelMin);
                            var visual = new BillboardTextVisual3D
                            {
                                Text = documentName,
                                Position = new Point3D(x, h + barHeightUnit * 0.035, z),
                                Foreground = Brushes.MidnightBlue,
                                FontSize = fontSize
                            };
                            // These three dictionaries are keyed by name, so a later row with the
                            // same name replaces an earlier one's entries.
                            _labelVisuals[documentName] = visual;
                            _labelDefaultBrush[documentName] = Brushes.MidnightBlue;
                            _labelDefaultFontSize[documentName] = fontSize;
                            labelVisual?.Children.Add(visual);
                        }
                    }

                    for (int b = 0; b < barBins; b++)
                    {
                        if (rowMeshLists[b].Count == 0)
                        {
                            continue;
                        }

                        // Each bin is coloured by its midpoint. Bin 0 uses rank 0.025 and bin 19
                        // uses 0.975.
                        double rank = (b + 0.5) / barBins;
                        FactorialMap3D.Children.Add(new ModelVisual3D
                        {
                            Content = new GeometryModel3D(
                                MergeMeshLists(rowMeshLists[b]),
                                new DiffuseMaterial(BarPreviewColorBrush(rank, isRow: true)))
                        });
                    }

                    // BeginInvoke queues the call, so it runs after this method returns. By then
                    // labelVisual has been added to the viewport and the camera has been set.
                    Dispatcher.BeginInvoke(new Action(() => PositionLabelsNearPoints(labelVisual)));
                }
                else
                {
                    // Scatter rows are drawn as one PointsVisual3D, sized by the point scale.
                    var rowsView = new PointsVisual3D
                    {
                        Color = Colors.RoyalBlue,
                        Size = 5.0 * pointScale
                    };


                    var rowsNamed = new List<(string Name, Point3D Pos, BillboardTextVisual3D? Visual)>(result.RowCoordinates.Length);

                    // A null budget means every eligible row is labelled. Otherwise only names in
                    // the returned set get a label.
                    HashSet<string> rowLabelBudget = BuildScatterLabelBudget(
                        result.RowCoordinates,
                        result.RowLabels,
                        Research.Text.Value("fm_row_prefix"),
                        dims, draggedRowSet, showLabels);

                    for (int i = 0; i < result.RowCoordinates.Length; i++)
                    {
                        // Rows lacking the highest selected dimension are skipped. Hidden rows are
                        // also filtered here, unlike in bar mode, where they were removed while
                        // building barRowIndices.
                        if (result.RowCoordinates[i].Length <= dims)
                        {
                            continue;
                        }

                        string documentName = i < result.RowLabels.Length && !string.IsNullOrWhiteSpace(result.RowLabels[i])
                            ? result.RowLabels[i]
                            : string.Concat(Research.Text.Value("fm_row_prefix"), i + 1);

                        if (draggedRowSet is not null && !draggedRowSet.Contains(documentName))
                        {
                            continue;
                        }

                        if (_hiddenRowLabels.Contains(documentName))
                        {
                            continue;
                        }

                        // In 2D mode every point is flattened to z = 0 so the map lies in one
                        // plane.
                        var rowPos = new Point3D(
                            result.RowCoordinates[i][safeX],
                            result.RowCoordinates[i][safeY],
                            _is2DMode ? 0.0 : result.RowCoordinates[i][safeZ]
                        );
                        rowsView.Points.Add(rowPos);
                        _renderedPoints.Add(new RenderedPoint(documentName, true, i, rowPos));

                        BillboardTextVisual3D? visual = null;
                        if (showLabels)
                        {
                            if (rowLabelBudget is null || rowLabelBudget.Contains(documentName))
                            {
                                visual = MakeCloudLabel(documentName, rowPos);
                                _labelVisuals[documentName] = visual;
                                _labelDefaultBrush[documentName] = CloudLabelBrush;
                                _labelDefaultFontSize[documentName] = 14.0;
                                labelVisual?.Children.Add(visual);
                            }
                        }
                        // Rows without a label are still recorded, with a null visual, so the
                        // contribution preview sees every drawn row.
                        rowsNamed.Add((documentName, rowPos, visual));
                    }

                    FactorialMap3D.Children.Add(rowsView);

                    // Runs after the points visual is added to the viewport, so the preview
                    // receives the live visual together with the name and position of each row.
                    CaptureRowsForContribPreview(rowsView, labelVisual, rowsNamed);
                }
            }

            if (ShowColsCheckBox.IsChecked == true)
            {
                if (_isBarMode)
                {
                    const int barBins = 20;
                    var colMeshLists = new List<(Point3D[] v, int[] t)>[barBins];
                    for (int b = 0; b < barBins; b++) colMeshLists[b] = new();

                    // Bar-mode columns ignore the dragged row selection. Every column with enough
                    // coordinates gets a bar and, when labels are shown, a label with no budget.
                    for (int i = 0; i < result.ColumnCoordinates.Length; i++)
                    {
                        // Needs the selected X and Y coordinates for the floor position; hidden columns
                        // are not filtered in bar mode.
                        if (result.ColumnCoordinates[i].Length > Math.Max(safeX, safeY))
                        {
                            string layerName = i < result.ColumnLabels.Length && !string.IsNullOrWhiteSpace(result.ColumnLabels[i])
                                ? result.ColumnLabels[i]
                                : string.Concat(Research.Text.Value("fm_column_prefix"), i + 1);

                            double x = result.ColumnCoordinates[i][safeX] * vizScale;
                            double z = result.ColumnCoordinates[i][safeY] * vizScale;

                            double rawScore = ColumnScore(i);
                            double h = BarHeight(rawScore);
                            // Uses the same binning as rows, but relative to the tallest column
                            // rather than the tallest row.
                            double ratio = Math.Clamp(h / minColH, 0.0, 1.0);
                            int bin = Math.Clamp((int)(ratio * barBins), 0, barBins - 1);

                            CollectBoxIntoMeshList(colMeshLists[bin], x, h / 2, z, barBaseDepth, h, barBaseWidth);

                            var pos = new Point3D(x, h, z);
                            _renderedPoints.Add(new RenderedPoint(layerName, false, i, pos));

                            if (showLabels)
                            {
                                // Column label sizes run from 12 for the shortest bars to 24 for
                                // the tallest.
                                double fontSize = 12 + ratio * 12;
                                var visual = new BillboardTextVisual3D
                                {
                                    Text = layerName,
                                    Position = new Point3D(x, h + barHeightUnit * 0.035, z),
                                    Foreground = Brushes.DarkRed,
                                    FontSize = fontSize,
                                    FontWeight = FontWeights.SemiBold
                                };
                                _labelVisuals[layerName] = visual;
                                _labelDefaultBrush[layerName] = Brushes.DarkRed;
                                _labelDefaultFontSize[layerName] = fontSize;
                                colLabelVisual?.Children.Add(visual);
                            }
                        }
                    }

                    for (int b = 0; b < barBins; b++)
                    {
                        if (colMeshLists[b].Count == 0) continue;
                        double rank = (b + 0.5) / barBins;
                        FactorialMap3D.Children.Add(new ModelVisual3D
                        {
                            Content = new GeometryModel3D(
                                MergeMeshLists(colMeshLists[b]),
                                new DiffuseMaterial(BarPreviewColorBrush(rank, isRow: false)))
                        });
                    }
                }

                else
                {

                    // Positions are gathered first so one of three drawing styles below can be
                    // chosen from the final count.
                    var accCoordsLocal = new List<Point3D>();
                    // Null is passed as the dragged set, so dragging rows never changes which
                    // columns are labelled.
                    HashSet<string> colLabelBudget = BuildScatterLabelBudget(
                        result.ColumnCoordinates,
                        result.ColumnLabels,
                        Research.Text.Value("fm_column_prefix"),
                        dims, null, showLabels);

                    for (int i = 0; i < result.ColumnCoordinates.Length; i++)
                    {
                        if (result.ColumnCoordinates[i].Length > dims)
                        {
                            string layerName = i < result.ColumnLabels.Length && !string.IsNullOrWhiteSpace(result.ColumnLabels[i])
                                ? result.ColumnLabels[i]
                                : string.Concat(Research.Text.Value("fm_column_prefix"), i + 1);
                            if (_hiddenColLabels.Contains(layerName))
                            {
                                continue;
                            }

                            var pos = new Point3D(
                                result.ColumnCoordinates[i][safeX],
                                result.ColumnCoordinates[i][safeY],
                                _is2DMode ? 0.0 : result.ColumnCoordinates[i][safeZ]
                            );
                            accCoordsLocal.Add(pos);
                            _renderedPoints.Add(new RenderedPoint(layerName, false, i, pos));

                            if (showLabels)
                            {
                                if (colLabelBudget is null || colLabelBudget.Contains(layerName))
                                {
                                    var visual = MakeCloudLabel(layerName, pos);
                                    _labelVisuals[layerName] = visual;
                                    _labelDefaultBrush[layerName] = CloudLabelBrush;
                                    _labelDefaultFontSize[layerName] = 14.0;
                                    colLabelVisual?.Children.Add(visual);
                                }
                            }
                        }
                    }

            // With constant point size on, each column is drawn as a billboard "●" text glyph. The
            // font size is 13 times the point scale, but never below 6.
            if (accCoordsLocal.Count > 0 && ConstantPointSizeEnabled)
                    {
                        var cloudVisual = new ModelVisual3D();
                        double desiredSize = Math.Max(6.0, 13.0 * pointScale);
                        foreach (Point3D pos in accCoordsLocal)
                {
                    cloudVisual.Children.Add(new BillboardTextVisual3D
                            {
                                Text = "●",
                                Position = pos,
                                Foreground = new SolidColorBrush(Color.FromRgb(192, 57, 43)),
                                FontSize = desiredSize
                            });
                }

                        FactorialMap3D.Children.Add(cloudVisual);
                    }
                    else if (accCoordsLocal.Count > 0 && accCoordsLocal.Count <= MaxTransitionSphereColumns)
                    {
                        // Up to MaxTransitionSphereColumns columns are drawn as shaded spheres
                        // merged into a single model. The radius follows the point scale: 0.03 at
                        // scale 1.
                        double sphereRadius = 0.03 * pointScale;
                        var cloudMeshLists = new List<(Point3D[] v, int[] t)>(accCoordsLocal.Count);
                        foreach (Point3D pos in accCoordsLocal)
                        {
                            CollectSphereIntoMeshList(cloudMeshLists, pos, sphereRadius, 12, 8);
                        }

                        FactorialMap3D.Children.Add(new ModelVisual3D
                        {
                            Content = new GeometryModel3D(
                                MergeMeshLists(cloudMeshLists),
                                new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(192, 57, 43))))
                        });
                    }
                    else if (accCoordsLocal.Count > 0)
                    {
                        // Above that count, columns fall back to a PointsVisual3D, sized at 9
                        // times the point scale.
                        var cloud = new PointsVisual3D
                        {
                            Color = Colors.IndianRed,
                            Size = 9.0 * pointScale
                        };

                        foreach (Point3D pos in accCoordsLocal)
                        {
                            cloud.Points.Add(pos);
                        }

                        FactorialMap3D.Children.Add(cloud);
                    }
                }
            }

            // Label containers are added only when non-empty, and after all the geometry, so they
            // come last among the children built here.
            if (labelVisual is not null && labelVisual.Children.Count > 0)
            {
FactorialMap3D.Children.Add(labelVisual);            }
            if (colLabelVisual is not null && colLabelVisual.Children.Count > 0)
            {
FactorialMap3D.Children.Add(colLabelVisual);            }

            // Runs after Children.Clear and the rebuild, so cloud layers get attached to the new
            // scene.
            ReattachCloudLayers();

            // The keep-camera flag is consumed on every render, so it only affects one render. Bar
            // mode clears it without using it.
            bool keepCamera = _keepCameraOnNextRender;
            _keepCameraOnNextRender = false;

            if (_isBarMode)
            {
                // The bar camera distance is set only on the first bar render, to 1.1 × barSpan
                // but at least 10. After that ApplyBarCamera reuses the user's distance even when
                // the data changes.
                if (!_barCameraInitialized)
                {
                    _barDistance = Math.Max(10, barSpan * 1.1);
                    _barCameraInitialized = true;
                }
                ApplyBarCamera();
            }
            else if (!keepCamera)
            {
                // In scatter mode the view zooms to the bounds of what was rendered, or to the
                // whole viewport when no bounds are available.
                var bounds = ComputeRenderedBounds();
                if (bounds.HasValue)
                {
                    var b = bounds.Value;
                    FactorialMap3D.ZoomExtents(b, 0);
                }
                else
                {
                    FactorialMap3D.ZoomExtents(0);
                }
            }
            // A rotation is reapplied only when some cloud angle is non-zero, so the rebuilt
            // geometry keeps the user's orientation.
            if (_cloudAngleX != 0 || _cloudAngleY != 0 || _cloudAngleZ != 0)
            {
                ApplyCloudRotation();
            }

            // Unlike the documentName fallbacks above, this uses a blank label as it stands and
            // only falls back to the prefix when the index is past the end of the labels.
            string GetRowLabel(int i) => i < result.RowLabels.Length
                ? result.RowLabels[i]
                : string.Concat(Research.Text.Value("fm_row_prefix"), i + 1);

            // A row's raw frequency: its total in the result, else its vocabulary total, else its
            // mass (relative only).
            double RowScore(int i, string label) => result.RowTotals is { } rt && i < rt.Length ? rt[i]
                : _vocabLookup.TryGetValue(label, out var row) ? row.Total
                : result.RowMass is { } rm && i < rm.Length ? rm[i] : 0;

            // A column's raw frequency: its total, else its mass times the corpus size.
            double ColumnScore(int i) => result.ColumnTotals is { } ct && i < ct.Length ? ct[i]
                : result.ColumnMass is { } cm && i < cm.Length ? cm[i] * totalCorpusFreq : 0;

            // Bar height on the scale where the most frequent row reaches barHeightUnit; never
            // below the floor height.
            double BarHeight(double score) => Math.Max(minBarH, barHeightUnit * score / maxRawFreq);
        }
    }
}
