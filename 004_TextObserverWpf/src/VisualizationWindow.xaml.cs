/*
 * Draws the row and column coordinate arrays of an analysis result as two coloured point clouds in
 * a Helix 3-D viewport, using three user-chosen components (or two in flat mode). It also lets a
 * click on a point open an info panel with that point's figures. Every redraw rebuilds both the
 * scene and _renderedPoints, and the mouse handler hit-tests against that list, so it always
 * matches what is on screen. When several results are loaded, a dispatcher timer moves each point
 * by linear interpolation from one result to the next. The transition fields must be set by
 * BeginTransition before StartAnimation lets the tick handler read them. Squared singular values
 * can be charted as an OxyPlot bar or pie chart, and the viewport can be saved as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using TextObserver.Core;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace TextObserver.Wpf;

public partial class VisualizationWindow : Window
{
    /// <summary>
    /// The result drawn by Render3D and the source of the masses, coordinates and singular values
    /// shown in the info panel and charts.
    /// </summary>
    private readonly AnalysisResult _result;
    /// <summary>
    /// Compared with "uk-UA" (ignoring case) in ApplyLanguage; a null value selects the
    /// non-Ukrainian resource strings.
    /// </summary>
    private readonly string? _language;
    private readonly bool _initialShowLabels;
    private readonly double _initialPointScale;
    /// <summary>
    /// Stays false until the constructor has seeded every control, so handlers raised during that
    /// seeding skip rendering.
    /// </summary>
    private bool _isInitialized = false;
    /// <summary>
    /// Set by the 2-D toggle handlers; when true, the z component is ignored, points get z = 0 and
    /// only two axes are drawn.
    /// </summary>
    private bool _is2DMode = false;
    /// <summary>
    /// Optional vocabulary table; when null, the info panel shows no occurrence totals and no
    /// frequency breakdown.
    /// </summary>
    private readonly VocabularyTable? _table;

    // Signature → row data, for fast lookup from rendered point labels.
    private readonly Dictionary<string, VocabularyRow> _vocabLookup
        = new(StringComparer.OrdinalIgnoreCase);

    // Points currently drawn in the 3-D scene, used for hit-testing clicks.
    private readonly List<RenderedPoint> _renderedPoints = new();

    // ── Animation helpers ─────────────────────────────────────────────────────

    /// <summary>A 3-D point tagged with its type and index, for hit-testing clicks.</summary>
    private readonly record struct RenderedPoint(
        string Label, bool IsRow, int Idx, Point3D Pos);

    // Animation state
    private readonly List<AnalysisResult> _datasets = new();
    /// <summary>
    /// Index into _datasets of the result a transition starts from; it takes the previous target on
    /// each BeginTransition.
    /// </summary>
    private int _fromDataset;
    /// <summary>
    /// Index into _datasets of the transition target; it also drives the counter label and the next
    /// step of AdvanceToNext.
    /// </summary>
    private int _toDataset;
    /// <summary>
    /// Interpolation factor passed to LerpPt. It is reset to 0 by BeginTransition and grows to 1
    /// with elapsed time in the tick handler.
    /// </summary>
    private double _lerpT = 1.0;   // 0 = all-from, 1 = all-to
    /// <summary>
    /// Transition length in milliseconds. It is replaced by the speed slider value each time a
    /// transition begins.
    /// </summary>
    private double _animDuration = 650;
    /// <summary>
    /// True while play mode chains transitions. If false when a transition completes, the tick
    /// handler stops the timer instead of starting another one.
    /// </summary>
    private bool _animating;
    /// <summary>
    /// Created lazily on the first StartAnimation and reused afterwards.
    /// </summary>
    private DispatcherTimer? _animTimer;
    /// <summary>
    /// UTC time the current transition began; the tick handler divides the time elapsed since then
    /// by _animDuration.
    /// </summary>
    private DateTime _animStart;

    /// <summary>
    /// Takes the result to plot, a language code for the UI strings, and the starting label and
    /// point-size settings. It optionally takes a vocabulary table used to enrich the info panel.
    /// </summary>
    public VisualizationWindow(
        AnalysisResult result,
        string language,
        bool initialShowLabels,
        double initialPointScale,
        VocabularyTable? table = null)
    {
        _result = result;
        _language = language;
        _initialShowLabels = initialShowLabels;
        _initialPointScale = initialPointScale;
        _table = table;

        // Builds the signature lookup before any point can be clicked. TryAdd keeps the first row
        // for signatures that differ only in letter case, because the dictionary compares
        // case-insensitively.
        if (_table is not null)
            foreach (var row in _table.Rows)
                _vocabLookup.TryAdd(row.Signature, row);

        // Must run before any named control is touched, since it creates them.
        InitializeComponent();

        // Populate dimension combos
        for (int i = 1; i <= 10; i++)
        {
            // Items are the strings "1" to "10", which GetDim parses back into 1-based component
            // numbers.
            XDimComboBox.Items.Add(i.ToString());
            YDimComboBox.Items.Add(i.ToString());
            ZDimComboBox.Items.Add(i.ToString());
        }

        // Defaults to components 1, 2 and 3 on x, y and z.
        XDimComboBox.SelectedIndex = 0;
        YDimComboBox.SelectedIndex = 1;
        ZDimComboBox.SelectedIndex = 2;

        ShowLabelsCheckBox.IsChecked = _initialShowLabels;
        // Clamped to the same 0.5 to 3.0 range that GetPointScale enforces, so an out-of-range
        // caller value cannot reach the slider.
        PointScaleSlider.Value = Math.Clamp(_initialPointScale, 0.5, 3.0);

        ApplyLanguage();

        // Set only after all seeding, so the first full draw is the explicit Render call below.
        _isInitialized = true;
        try
        {
            // A failure in the first draw is shown in a message box rather than propagated, so the
            // window still opens.
            Render();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                Properties.Resources.VisWindow_InitRenderError + ex.Message,
                Properties.Resources.MSG_Title_Error,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Picks one of each pair of resource strings for the window title, axis labels, checkbox
    /// captions and reset button, depending on whether the language is "uk-UA".
    /// </summary>
    private void ApplyLanguage()
    {
        bool isUkr = _language?.Equals("uk-UA", StringComparison.OrdinalIgnoreCase) == true;
        Title = isUkr ? Properties.Resources.BtnAfc : Properties.Resources.VisWindow_Title;
        XDimLabelTextBlock.Text = isUkr ? Properties.Resources.UIVis_XDimUkr : Properties.Resources.UIVis_XDim;
        YDimLabelTextBlock.Text = isUkr ? Properties.Resources.UIVis_YDimUkr : Properties.Resources.UIVis_YDim;
        ZDimLabelTextBlock.Text = isUkr ? Properties.Resources.UIVis_ZDimUkr : Properties.Resources.UIVis_ZDim;

        ShowRowsCheckBox.Content = isUkr ? Properties.Resources.BtnRows : Properties.Resources.UIVis_ShowRows;
        ShowColsCheckBox.Content = isUkr ? Properties.Resources.BtnCols : Properties.Resources.VisWindow_ShowColumns;
        ShowLabelsCheckBox.Content = isUkr ? Properties.Resources.VisWindow_ShowLabels : Properties.Resources.UIVis_ShowLabels;
        PointScaleLabelTextBlock.Text = isUkr ? Properties.Resources.UIVis_PointScaleUkr : Properties.Resources.UIVis_PointScale;
        ResetViewButton.Content = isUkr ? Properties.Resources.VisWindow_ResetView : Properties.Resources.UIVis_ResetView;
    }

    /// <summary>
    /// A null (indeterminate) checkbox state counts as unchecked.
    /// </summary>
    private bool ShouldShowLabels() => ShowLabelsCheckBox.IsChecked == true;

    /// <summary>
    /// Clamped again here so the point size stays within 0.5 to 3.0 even if the slider range is
    /// changed in markup.
    /// </summary>
    private double GetPointScale() => Math.Clamp(PointScaleSlider.Value, 0.5, 3.0);

    /// <summary>
    /// Returns the 1-based dimension number for the selected combo item,
    /// or the fallback when nothing valid is selected.
    /// </summary>
    private static int GetDim(System.Windows.Controls.ComboBox cb, int fallback)
    {
        // Parses the selected string item; a parsed value below 1 is raised to 1. A missing
        // selection or a non-numeric item falls back.
        if (cb.SelectedItem is string s && int.TryParse(s, out int part))
            return Math.Max(1, part); // 1-based
        return fallback;
    }

    /// <summary>
    /// Switches to flat mode. It disables the z selector and shows the hint, and puts a camera on
    /// the +z axis looking straight down at the x–y plane.
    /// </summary>
    private void Mode2DToggle_Checked(object sender, RoutedEventArgs e)
    {
        _is2DMode = true;
        ZDimComboBox.IsEnabled = false;
        ZDimLabelTextBlock.IsEnabled = false;
        FlatModeHint.Visibility = Visibility.Visible;
        // Orthographic, so distances on screen do not shrink with depth. Width 6 frames the -2 to
        // 2 axes with a margin.
        FactorialMap3D.Camera = new OrthographicCamera
        {
            Position      = new Point3D(0, 0, 20),
            LookDirection = new Vector3D(0, 0, -1),
            UpDirection   = new Vector3D(0, 1, 0),
            Width         = 6
        };
        // The camera is replaced even before initialisation, but the scene is redrawn only once
        // the window is fully set up.
        if (_isInitialized) Render();
    }

    /// <summary>
    /// Restores 3-D mode with a perspective camera placed at (3, 3, 5) and aimed back through the
    /// origin.
    /// </summary>
    private void Mode2DToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        _is2DMode = false;
        ZDimComboBox.IsEnabled = true;
        ZDimLabelTextBlock.IsEnabled = true;
        FlatModeHint.Visibility = Visibility.Collapsed;
        FactorialMap3D.Camera = new PerspectiveCamera
        {
            Position      = new Point3D(3, 3, 5),
            LookDirection = new Vector3D(-3, -3, -5),
            UpDirection   = new Vector3D(0, 1, 0),
            FieldOfView   = 45
        };
        if (_isInitialized) Render();
    }

    /// <summary>
    /// Shared handler for the selector and checkbox changes; it redraws the static scene from
    /// _result.
    /// </summary>
    private void ControlChanged(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized)
            return;

        // Hide info panel when view changes so stale numbers aren't shown.
        InfoPanel.Visibility = Visibility.Collapsed;

        try { Render(); }
        catch (Exception ex) { System.Windows.MessageBox.Show(Properties.Resources.VisWindow_UpdateError + ex.Message, Properties.Resources.MSG_Title_Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    /// <summary>
    /// Refits the camera to the current scene contents without an animated transition (duration 0).
    /// </summary>
    private void ResetView_Click(object sender, RoutedEventArgs e)
    {
        FactorialMap3D.ZoomExtents(0);
    }

    /// <summary>
    /// Entry point for all static redraws; it does nothing when no result is present.
    /// </summary>
    private void Render()
    {
        if (_result is null)
            return;

        Render3D();
    }

    // ── 3-D rendering ────────────────────────────────────────────────────────

    private void Render3D()
    {
        // Fallbacks 1, 2 and 3 match the default combo selections.
        int xPart = GetDim(XDimComboBox, 1);
        int yPart = GetDim(YDimComboBox, 2);
        int zPart = GetDim(ZDimComboBox, 3);

		// Prevent same-dimension axis
		if (xPart == yPart) yPart = (xPart == 1 ? 2 : 1);
		// If x and y match, y moves to component 1 or 2. z then takes the lowest component in 1–10
		// not used by x or y. Example: x = 2, y = 2, z = 1 gives y = 1, and then z = 3.
		if (zPart == xPart || zPart == yPart)
		{
			for (int p = 1; p <= 10; p++)
			{
				if (p != xPart && p != yPart) { zPart = p; break; }
			}
		}

		// Convert to 0-based indices.
		int xIdx = xPart - 1;
		// Zero-based indices address the per-point coordinate arrays, whose element 0 is component
		// 1.
		int yIdx = yPart - 1;
		int zIdx = zPart - 1;

        // In 2-D (flat) mode, z is irrelevant, we only need components 0, 1.
        // Points lacking the highest requested component are skipped.
        int maxRequestedIdx = _is2DMode ? Math.Max(xIdx, yIdx) : Math.Max(xIdx, Math.Max(yIdx, zIdx));

        // The hit-test list is cleared together with the scene, so clicks only match the points
        // drawn below.
        _renderedPoints.Clear();
        FactorialMap3D.Children.Clear();
        // The light is re-added because Children.Clear removed everything, including lights.
        FactorialMap3D.Children.Add(new SunLight());

        AddAxes3D();

        bool showLabels = ShouldShowLabels();
        double scale = GetPointScale();

        if (ShowRowsCheckBox.IsChecked == true)
        {
            // Row points are drawn at 5 pixels times the scale factor, smaller than the 7-pixel
            // column points.
            var rowCloud = new PointsVisual3D { Color = System.Windows.Media.Colors.RoyalBlue, Size = 5 * scale };
            var rowLabelVisuals = showLabels ? new ModelVisual3D() : null;
            for (int i = 0; i < _result.RowCoordinates.Length; i++)
            {
                var coords = _result.RowCoordinates[i];
                // A point is drawn only if its array holds the highest requested index. For
                // example, with components 1, 2 and 4 the array needs at least 4 values.
                if (coords.Length > maxRequestedIdx)
                {
                    var pt = new Point3D(coords[xIdx], coords[yIdx], _is2DMode ? 0.0 : coords[zIdx]);
                    rowCloud.Points.Add(pt);
                    // Falls back to a resource prefix plus the 1-based index when the label array
                    // is short or the label is blank. Row index 0 becomes the prefix followed by
                    // 1.
                    string rlabel = i < _result.RowLabels.Length && !string.IsNullOrWhiteSpace(_result.RowLabels[i])
                        ? _result.RowLabels[i] : $"{Properties.Resources.TB_Row}{i + 1}";
                    // Stores the data index i, not the position in the cloud, so the info panel
                    // can read masses and coordinates for skipped-point-safe lookups.
                    _renderedPoints.Add(new RenderedPoint(rlabel, true, i, pt));
                    rowLabelVisuals?.Children.Add(new BillboardTextVisual3D { Text = rlabel, Position = pt, Foreground = Brushes.RoyalBlue });
                }
            }
            FactorialMap3D.Children.Add(rowCloud);
            // The label container is added only when it holds at least one label. A null
            // container, when labels are off, fails this test too.
            if (rowLabelVisuals?.Children.Count > 0) FactorialMap3D.Children.Add(rowLabelVisuals);
        }

        if (ShowColsCheckBox.IsChecked == true)
        {
            // Same steps as the row branch, using column coordinates, column labels and the column
            // fallback prefix.
            var colCloud = new PointsVisual3D { Color = System.Windows.Media.Colors.IndianRed, Size = 7 * scale };
            var colLabelVisuals = showLabels ? new ModelVisual3D() : null;
            for (int i = 0; i < _result.ColumnCoordinates.Length; i++)
            {
                var coords = _result.ColumnCoordinates[i];
                if (coords.Length > maxRequestedIdx)
                {
                    var pt = new Point3D(coords[xIdx], coords[yIdx], _is2DMode ? 0.0 : coords[zIdx]);
                    colCloud.Points.Add(pt);
                    string clabel = i < _result.ColumnLabels.Length && !string.IsNullOrWhiteSpace(_result.ColumnLabels[i])
                        ? _result.ColumnLabels[i] : $"{Properties.Resources.VisWindow_ColXX}{i + 1}";
                    _renderedPoints.Add(new RenderedPoint(clabel, false, i, pt));
                    colLabelVisuals?.Children.Add(new BillboardTextVisual3D { Text = clabel, Position = pt, Foreground = Brushes.IndianRed });
                }
            }
            FactorialMap3D.Children.Add(colCloud);
            if (colLabelVisuals?.Children.Count > 0) FactorialMap3D.Children.Add(colLabelVisuals);
        }

        // Refits the camera to the new points on every static redraw.
        FactorialMap3D.ZoomExtents(0);
    }

    // ── Point hit-detection ───────────────────────────────────────────────────

    private void FactorialMap3D_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the left button selects; other buttons leave the event unhandled so the viewport
        // can use them for navigation.
        if (e.ChangedButton != MouseButton.Left) return;

        var clickPos = e.GetPosition(FactorialMap3D);
        RenderedPoint? nearest = null;
        // Starting distance, in screen pixels; only points projected closer than 22 pixels to the
        // click are candidates.
        double nearestDist = 22; // pixel radius threshold

        foreach (var rp in _renderedPoints)
        {
            // Projects each stored 3-D position into viewport pixel coordinates using the current
            // camera.
            var proj = Viewport3DHelper.Point3DtoPoint2D(FactorialMap3D.Viewport, rp.Pos);
            // Points that do not project to a finite position are skipped.
            if (double.IsNaN(proj.X) || double.IsInfinity(proj.X)) continue;
            double d = Math.Sqrt((proj.X - clickPos.X) * (proj.X - clickPos.X)
                               + (proj.Y - clickPos.Y) * (proj.Y - clickPos.Y));
            // Keeps the closest point so far. The strict comparison means that when two points are
            // the same distance away, the first in the list wins, which puts rows ahead of
            // columns.
            if (d < nearestDist) { nearestDist = d; nearest = rp; }
        }

        if (nearest.HasValue)
        {
            ShowInfoPanel(nearest.Value);
            // Marks the click handled only when a point is hit, so a click on empty space still
            // reaches the viewport's own handlers.
            e.Handled = true;
        }
        else
        {
            // A click away from every point closes the panel.
            InfoPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Fills the header, statistics, coordinates and frequency list for the clicked point, then
    /// shows the panel. The component numbers are read again from the selectors.
    /// </summary>
    private void ShowInfoPanel(RenderedPoint rp)
    {
        int xP = GetDim(XDimComboBox, 1);
        int yP = GetDim(YDimComboBox, 2);
        int zP = GetDim(ZDimComboBox, 3);

        // ── Header ────────────────────────────────────────────────────────────
        if (rp.IsRow)
        {
            // Row points get the row badge and title; a column point gets the column versions of
            // both.
            InfoPanelBadge.Text = Properties.Resources.VisWindow_Row;
            InfoPanelBadge.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x41, 0x69, 0xE1));
            InfoPanelTitle.Text = Properties.Resources.VisWindow_Word + rp.Label;
        }
        else
        {
            InfoPanelBadge.Text = Properties.Resources.VisWindow_Col;
            InfoPanelBadge.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xCD, 0x5C, 0x5C));
            InfoPanelTitle.Text = Properties.Resources.VisWindow_Column + rp.Label;
        }

        // ── Statistics ────────────────────────────────────────────────────────
        var stats = new System.Text.StringBuilder();
        if (rp.IsRow)
        {
            stats.Append(Properties.Resources.VisWindow_TotalOccurrences);
            // Looks up the vocabulary row by the displayed label, so occurrence totals appear only
            // when a row label equals a vocabulary signature, ignoring letter case.
            if (_vocabLookup.TryGetValue(rp.Label, out var vrow))
                stats.Append(Properties.Resources.VisWindow_TotalOccurrencesValue + vrow.Total.ToString(Properties.Resources.VisWindow_Times, CultureInfo.CurrentCulture));
            // Mass is shown only when the index is within the mass array and the value is
            // positive.
            if (rp.Idx < _result.RowMass.Length && _result.RowMass[rp.Idx] > 0)
                stats.Append(Properties.Resources.VisWindow_Mass + _result.RowMass[rp.Idx].ToString(Properties.Resources.Format4, CultureInfo.CurrentCulture));
        }
        else
        {
            // Columns use the table's per-part total when the table exists and has that column;
            // otherwise a fixed text is shown.
            if (_table is not null && rp.Idx < _table.ColumnNames.Count)
                stats.Append(Properties.Resources.VisWindow_TotalAllText + _table.GetTotalByPart(rp.Idx).ToString(Properties.Resources.VisWindow_Times, CultureInfo.CurrentCulture));
            else
                stats.Append(Properties.Resources.VisWindow_SegmentIndex);
            if (rp.Idx < _result.ColumnMass.Length && _result.ColumnMass[rp.Idx] > 0)
                stats.Append(Properties.Resources.VisWindow_Mass + _result.ColumnMass[rp.Idx].ToString(Properties.Resources.Format4, CultureInfo.CurrentCulture));
        }
        InfoPanelStats.Text = stats.ToString();

        // ── Factorial coordinates ──────────────────────────────────────────────
        // _renderedPoints.Idx is the 0-based data array index (i iterates over RowCoordinates).
        // Coords stores [Part1/Dim1 incl. trivial, Part2/Dim2, ...], so use (dim - 1).
        var coordCoords = rp.IsRow
            ? (rp.Idx < _result.RowCoordinates.Length ? _result.RowCoordinates[rp.Idx] : null)
            : (rp.Idx < _result.ColumnCoordinates.Length ? _result.ColumnCoordinates[rp.Idx] : null);

        // Each requested component is printed to five decimals. A component the array does not
        // reach is omitted, and z is omitted in flat mode.
        var coordsSb = new System.Text.StringBuilder();
        if (coordCoords is not null)
        {
            int xIdx = xP - 1, yIdx = yP - 1, zIdx = zP - 1;
            if (coordCoords.Length > xIdx) coordsSb.AppendLine($"Part {xP}: {coordCoords[xIdx]:F5}");
            if (coordCoords.Length > yIdx) coordsSb.AppendLine($"Part {yP}: {coordCoords[yIdx]:F5}");
            if (!_is2DMode && coordCoords.Length > zIdx) coordsSb.AppendLine($"Part {zP}: {coordCoords[zIdx]:F5}");
        }
        // TrimEnd removes the newline left by the last AppendLine.
        InfoPanelCoords.Text = coordsSb.ToString().TrimEnd();

        // ── Word-frequency breakdown (rows from vocabulary) ───────────────────
        if (rp.IsRow && _table is not null && _vocabLookup.TryGetValue(rp.Label, out var vRow))
        {
            // Scales bars against the largest count. The floor of 1 avoids dividing by zero when
            // all counts are zero or the array is empty. Example: counts 3 and 6 give bars of 23
            // and 46 pixels.
            int maxCount = vRow.Counts.Length > 0 ? vRow.Counts.Max() : 1;
            maxCount = Math.Max(maxCount, 1);
            // One entry per table column; columns beyond the row's count array show 0 with an
            // empty bar.
            var freqItems = _table.ColumnNames
                .Select((name, i) => new FreqItem
                {
                    Part     = name,
                    Count    = i < vRow.Counts.Length ? vRow.Counts[i] : 0,
                    BarWidth = i < vRow.Counts.Length ? (double)vRow.Counts[i] / maxCount * 46.0 : 0
                })
                .ToList();
            InfoPanelFreqList.ItemsSource = freqItems;
            // The frequency box is hidden when the table has no columns.
            InfoPanelFreqBorder.Visibility = freqItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            InfoPanelFreqBorder.Visibility = Visibility.Collapsed;
        }

        InfoPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hides the panel; its contents stay until the next point is clicked.
    /// </summary>
    private void InfoPanelClose_Click(object sender, RoutedEventArgs e)
        => InfoPanel.Visibility = Visibility.Collapsed;

    // ── Animation: load datasets ──────────────────────────────────────────────

    /// <summary>
    /// Loads several analysis results to animate between.
    /// Shows the animation panel when there are at least two of them.
    /// </summary>
    public void LoadDatasets(IReadOnlyList<AnalysisResult> datasets)
    {
        // Replaces any previously loaded sequence.
        _datasets.Clear();
        _datasets.AddRange(datasets);
        // Both indices start at 0 with factor 1, so the first transition runs from dataset 0 to
        // dataset 1.
        _fromDataset = 0;
        _toDataset   = 0;
        _lerpT       = 1.0;
        // With fewer than two datasets there is nothing to interpolate, so the controls are hidden
        // and play does nothing.
        AnimationPanel.Visibility = _datasets.Count > 1
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateDatasetLabel();
        // Redraws the static view of _result; interpolated drawing only begins once a transition
        // starts.
        if (_isInitialized) Render();
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        // Play needs at least two datasets. The modulo in AdvanceToNext also relies on a non-zero
        // count.
        if (_datasets.Count < 2) return;

        // A second press while playing stops the timer and leaves the last interpolated frame on
        // screen.
        if (_animating)
        {
            StopAnimation();
            PlayPauseButton.Content = Properties.Resources.AnimPlay;
            return;
        }

        PlayPauseButton.Content = Properties.Resources.AnimPause;
        // Sets up the first transition before the timer starts, so the first tick already has a
        // start time and target.
        AdvanceToNext();
        StartAnimation();
    }

    private void PrevDataset_Click(object sender, RoutedEventArgs e)
    {
        // Manual stepping cancels play mode first.
        StopAnimation();
        PlayPauseButton.Content = Properties.Resources.AnimPlay;
        // Adding Count before the modulo keeps the index non-negative, so with 3 datasets and
        // _toDataset 0 this targets (0 - 1 + 3) % 3 = 2.
        BeginTransition((_toDataset - 1 + _datasets.Count) % _datasets.Count);
        // The timer runs one transition, and _animating is then cleared so that, at factor 1, the
        // tick handler stops the timer instead of chaining.
        StartAnimation();
        _animating = false;
    }

    private void NextDataset_Click(object sender, RoutedEventArgs e)
    {
        // Same single-step pattern as the previous button, moving forward with wrap-around from
        // the last dataset to 0.
        StopAnimation();
        PlayPauseButton.Content = Properties.Resources.AnimPlay;
        AdvanceToNext();
        StartAnimation();
        _animating = false;
    }

    /// <summary>
    /// Wraps to 0 after the last dataset. Example: with 3 datasets, target 2 is followed by 0.
    /// </summary>
    private void AdvanceToNext() =>
        BeginTransition((_toDataset + 1) % _datasets.Count);

    /// <summary>
    /// The current target becomes the start, so a new transition begins from where the previous one
    /// was aimed, even if that one had not finished.
    /// </summary>
    private void BeginTransition(int target)
    {
        _fromDataset = _toDataset;
        _toDataset   = target;
        _lerpT       = 0.0;
        _animStart   = DateTime.UtcNow;
        // The slider value is read once per transition, so moving it mid-transition only affects
        // the next one.
        _animDuration = AnimSpeedSlider.Value;
        UpdateDatasetLabel();
    }

    /// <summary>
    /// Removing the handler before adding it keeps exactly one subscription, even when this runs
    /// again from inside the tick handler.
    /// </summary>
    private void StartAnimation()
    {
        _animating = true;
        // A 16 ms interval gives about 60 updates per second.
        _animTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _animTimer.Tick -= AnimTimer_Tick;
        _animTimer.Tick += AnimTimer_Tick;
        _animTimer.Start();
    }

    /// <summary>
    /// Detaches and stops the timer but leaves the current frame and transition fields as they are.
    /// </summary>
    private void StopAnimation()
    {
        _animating = false;
        if (_animTimer != null)
        {
            _animTimer.Tick -= AnimTimer_Tick;
            _animTimer.Stop();
        }
    }

    /// <summary>
    /// Runs on the UI thread. It derives the factor from wall-clock time rather than tick count, so
    /// late ticks do not slow the motion.
    /// </summary>
    private void AnimTimer_Tick(object? sender, EventArgs e)
    {
        // Example: with a 650 ms duration and 325 ms elapsed, the factor is 0.5; anything past 650
        // ms clamps to 1.
        _lerpT = Math.Min((DateTime.UtcNow - _animStart).TotalMilliseconds / _animDuration, 1.0);

        RenderInterpolated3D();

        // In play mode a finished transition immediately starts the next one. In single-step mode
        // the timer stops, with the final frame already drawn.
        if (_lerpT >= 1.0 && _animating)
        {
            AdvanceToNext();
            StartAnimation();
        }
        else if (_lerpT >= 1.0)
            _animTimer?.Stop();
    }

    /// <summary>
    /// Draws one frame between two datasets. Points are paired by index, and the camera is not
    /// refitted, so motion is seen against a fixed view.
    /// </summary>
    private void RenderInterpolated3D()
    {
        // Interpolation needs two distinct loaded results; otherwise the current scene is left as
        // it is.
        if (_datasets.Count < 2) return;
        var d0 = _datasets[_fromDataset];
        var d1 = _datasets[_toDataset];
        double t = _lerpT;

        int xPart = GetDim(XDimComboBox, 1);
        int yPart = GetDim(YDimComboBox, 2);
        int zPart = GetDim(ZDimComboBox, 3);

		// Same duplicate-component resolution as Render3D, so the static and animated views pick
		// the same axes.
		if (xPart == yPart) yPart = (xPart == 1 ? 2 : 1);
		if (zPart == xPart || zPart == yPart)
		{
			for (int p = 1; p <= 10; p++)
			{
				if (p != xPart && p != yPart) { zPart = p; break; }
			}
		}

		int xIdx = xPart - 1;
		int yIdx = yPart - 1;
		int zIdx = zPart - 1;

        int maxIdx = _is2DMode ? Math.Max(xIdx, yIdx) : Math.Max(xIdx, Math.Max(yIdx, zIdx));

        _renderedPoints.Clear();
        FactorialMap3D.Children.Clear();
        FactorialMap3D.Children.Add(new SunLight());

        AddAxes3D();

        bool showLabels = ShouldShowLabels();
        double scale = GetPointScale();

        if (ShowRowsCheckBox.IsChecked == true)
        {
            var cloud = new PointsVisual3D { Color = System.Windows.Media.Colors.RoyalBlue, Size = 5 * scale };
            var lv    = showLabels ? new ModelVisual3D() : null;
            // Only indices present in both datasets are drawn, so extra points in the longer
            // result are not shown.
            for (int i = 0; i < Math.Min(d0.RowCoordinates.Length, d1.RowCoordinates.Length); i++)
            {
                var c0 = d0.RowCoordinates[i]; var c1 = d1.RowCoordinates[i];
                // Both arrays must reach the highest requested index, since LerpPt reads x and y
                // from each without bounds checks.
                if (c0.Length > maxIdx && c1.Length > maxIdx)
                {
                    // Passing -1 for z in flat mode makes LerpPt place the point at z = 0.
                    var pt = LerpPt(c0, c1, xIdx, yIdx, _is2DMode ? -1 : zIdx, t);
                    cloud.Points.Add(pt);
                    // Labels come from the target dataset, so hit-testing and the info panel
                    // describe the result being moved toward.
                    string lbl = i < d1.RowLabels.Length ? d1.RowLabels[i] : $"{Properties.Resources.TB_Row}{i + 1}";
                    _renderedPoints.Add(new RenderedPoint(lbl, true, i, pt));
                    lv?.Children.Add(new BillboardTextVisual3D { Text = lbl, Position = pt, Foreground = Brushes.RoyalBlue });
                }
            }
            FactorialMap3D.Children.Add(cloud);
            if (lv?.Children.Count > 0) FactorialMap3D.Children.Add(lv);
        }

        if (ShowColsCheckBox.IsChecked == true)
        {
            var cloud = new PointsVisual3D { Color = System.Windows.Media.Colors.IndianRed, Size = 7 * scale };
            var lv    = showLabels ? new ModelVisual3D() : null;
            for (int i = 0; i < Math.Min(d0.ColumnCoordinates.Length, d1.ColumnCoordinates.Length); i++)
            {
                var c0 = d0.ColumnCoordinates[i]; var c1 = d1.ColumnCoordinates[i];
                if (c0.Length > maxIdx && c1.Length > maxIdx)
                {
                    // Same pairing and interpolation as the row branch, applied to column
                    // coordinates.
                    var pt = LerpPt(c0, c1, xIdx, yIdx, _is2DMode ? -1 : zIdx, t);
                    cloud.Points.Add(pt);
                    // The target dataset's column label is used, or the column prefix plus the
                    // 1-based index.
                    string lbl = i < d1.ColumnLabels.Length ? d1.ColumnLabels[i] : $"{Properties.Resources.VisWindow_ColXX}{i + 1}";
                    _renderedPoints.Add(new RenderedPoint(lbl, false, i, pt));
                    lv?.Children.Add(new BillboardTextVisual3D { Text = lbl, Position = pt, Foreground = Brushes.IndianRed });
                }
            }
            FactorialMap3D.Children.Add(cloud);
            if (lv?.Children.Count > 0) FactorialMap3D.Children.Add(lv);
        }
    }

    /// <summary>Linear interpolation between two factorial coordinate arrays.</summary>
    private static Point3D LerpPt(double[] from, double[] to, int xIdx, int yIdx, int zIdx, double t)
    {
        // Example: from 1 to 3 at t = 0.25 gives 1 + 2 × 0.25 = 1.5; t = 0 returns the start and t
        // = 1 the end.
        double L(double a, double b) => a + (b - a) * t;
        // z falls back to 0 for a negative index or when either array is too short.
        double z = zIdx >= 0 && from.Length > zIdx && to.Length > zIdx
            ? L(from[zIdx], to[zIdx]) : 0.0;
        return new Point3D(L(from[xIdx], to[xIdx]), L(from[yIdx], to[yIdx]), z);
    }

    /// <summary>
    /// Shows the 1-based target index and the dataset count when there is more than one dataset;
    /// otherwise it shows a fixed message.
    /// </summary>
    private void UpdateDatasetLabel()
    {
        // Leaves the text alone if the label control reference is null.
        if (DatasetIndexLabel == null) return;
        DatasetIndexLabel.Text = _datasets.Count > 1
            ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.VisWindow_DatasetCounter, _toDataset + 1, _datasets.Count)
            : Properties.Resources.VisWindow_NoDatasets;
    }

    // Clean up timer when window closes
    protected override void OnClosed(EventArgs e)
    {
        // Stops and detaches the timer so no tick redraws a closed window.
        StopAnimation();
        base.OnClosed(e);
    }

    /// <summary>
    /// Shared handler for both chart toggles. The panel is hidden when neither is checked, and the
    /// histogram wins when both are.
    /// </summary>
    private void ToolbarToggle_Changed(object sender, RoutedEventArgs e)
    {
        bool hist = HistogramToggle.IsChecked == true;
        bool pie = PieChartToggle.IsChecked == true;

        if (!hist && !pie)
        {
            Chart3DPanel.Visibility = Visibility.Collapsed;
            return;
        }

        Chart3DPanel.Visibility = Visibility.Visible;

        if (hist)
            RenderEigenvalueHistogram();
        else
            RenderVariancePie();
    }

    /// <summary>
    /// Squares each singular value into an eigenvalue and draws horizontal bars for at most the
    /// first 10 values.
    /// </summary>
    private void RenderEigenvalueHistogram()
    {
        var sv = _result.SingularValues;
        // An empty result draws nothing and leaves any previous chart model in place.
        if (sv.Length == 0) return;

        var eigenvalues = sv.Select(v => v * v).ToArray();
        double totalEigen = eigenvalues.Sum();

        var plotModel = new PlotModel
        {
            Title = Properties.Resources.PlotTitle_EigenvalueHistogram,
            Background = OxyColors.White
        };
        var catAxis = new CategoryAxis { Position = AxisPosition.Left, Title = Properties.Resources.AxisTitle_Eigenvalue };
        plotModel.Axes.Add(catAxis);
        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Title = Properties.Resources.AxisTitle_VariancePercentage,
            MinimumPadding = 0,
            AbsoluteMinimum = 0
        });

        var barSeries = new BarSeries { FillColor = OxyColor.FromRgb(45, 108, 223), StrokeThickness = 0 };

        for (int i = 0; i < Math.Min(eigenvalues.Length, 10); i++)
        {
            // The percentage is taken over all eigenvalues, not only the charted ten. Example:
            // singular values 2 and 1 give eigenvalues 4 and 1, which are 80% and 20%.
            double varPct = totalEigen > 0 ? eigenvalues[i] / totalEigen * 100.0 : 0;
            catAxis.Labels.Add($"{Properties.Resources.Label_Dim_Format}{i + 1}: {varPct.ToString(Properties.Resources.Format2, CultureInfo.CurrentCulture)}{Properties.Resources.Char_PercentSign}");
            // Bar length is the raw eigenvalue; the percentage appears only in the category label.
            // A colour index of -1 keeps the series fill colour.
            barSeries.Items.Add(new BarItem(eigenvalues[i], -1));
        }

        plotModel.Series.Add(barSeries);
        Chart3DPlot.Model = plotModel;
    }

    /// <summary>
    /// Draws up to 10 slices sized by each eigenvalue's share of the total over all eigenvalues.
    /// </summary>
    private void RenderVariancePie()
    {
        var sv = _result.SingularValues;
        if (sv.Length == 0) return;

        var eigenvalues = sv.Select(v => v * v).ToArray();
        double totalEigen = eigenvalues.Sum();
        // A zero total would divide by zero in the percentage, so the chart is skipped.
        if (totalEigen == 0) return;

        var plotModel = new PlotModel
        {
            Title = Properties.Resources.PlotTitle_VariancePieChart,
            Background = OxyColors.White
        };
        var pieSeries = new PieSeries
        {
            StrokeThickness = 1,
            InsideLabelPosition = 0.6,
            AngleSpan = 360
        };

        // Ten colours; slice i uses colour i modulo 10, and with at most 10 slices each gets its
        // own colour.
        var colors = new[]
        {
            OxyColor.FromRgb(45, 108, 223), OxyColor.FromRgb(220, 80, 80), OxyColor.FromRgb(80, 180, 80),
            OxyColor.FromRgb(220, 160, 40), OxyColor.FromRgb(140, 80, 200), OxyColor.FromRgb(60, 180, 200),
            OxyColor.FromRgb(200, 100, 160), OxyColor.FromRgb(100, 140, 80), OxyColor.FromRgb(180, 120, 60),
            OxyColor.FromRgb(120, 120, 120)
        };

        for (int i = 0; i < Math.Min(eigenvalues.Length, 10); i++)
        {
            double varPct = eigenvalues[i] / totalEigen * 100.0;
            // Slice values are percentages, so when more than 10 eigenvalues exist, the drawn
            // slices still span the full circle in proportion to one another.
            pieSeries.Slices.Add(new PieSlice($"{Properties.Resources.Label_Dim_Format}{i + 1}{Properties.Resources.Label_PieSeparator}{varPct.ToString(Properties.Resources.Format2, CultureInfo.CurrentCulture)}{Properties.Resources.Char_PercentSign}", varPct) { Fill = colors[i % colors.Length] });
        }

        plotModel.Series.Add(pieSeries);
        Chart3DPlot.Model = plotModel;
    }

    /// <summary>
    /// Draws grey reference lines from -2 to 2 through the origin: two in flat mode, three
    /// otherwise. The length does not depend on the data range.
    /// </summary>
    private void AddAxes3D()
    {
        // Each axis is a separate two-point line visual added directly to the viewport.
        void Axis(Point3D a, Point3D b)
        {
            var v = new LinesVisual3D { Color = System.Windows.Media.Colors.DimGray, Thickness = 1.0 };
            v.Points.Add(a);
            v.Points.Add(b);
            FactorialMap3D.Children.Add(v);
        }

        Axis(new Point3D(-2, 0, 0), new Point3D(2, 0, 0));
        Axis(new Point3D(0, -2, 0), new Point3D(0, 2, 0));
        if (!_is2DMode) Axis(new Point3D(0, 0, -2), new Point3D(0, 0, 2));
    }

    /// <summary>
    /// Saves the viewport as a PNG. The user picks the file first, and nothing is rendered if the
    /// dialog is cancelled.
    /// </summary>
    private void ExportAfc3DPng_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = Properties.Resources.UIVis_Chart_FileName,
            Filter = Properties.Resources.FilterPngImagesAllFiles,
            DefaultExt = Properties.Resources.ExtPng,
            AddExtension = true
        };
        if (dialog.ShowDialog() != true) return;

        // At least 1200 by 800 pixels; a larger on-screen viewport is captured at its actual size.
        int width = (int)Math.Max(1200, FactorialMap3D.ActualWidth);
        int height = (int)Math.Max(800, FactorialMap3D.ActualHeight);
        // Renders the current scene on a white background, so the image matches the live camera,
        // including any interpolated frame.
        BitmapSource bitmap = Viewport3DHelper.RenderBitmap(
            FactorialMap3D.Viewport,
            width,
            height,
            System.Windows.Media.Brushes.White,
            1);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // Write failures, such as a locked or unwritable path, are reported in a message box; the
        // using declaration closes the stream either way.
        try
        {
            using FileStream fs = File.Create(dialog.FileName);
            encoder.Save(fs);
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, Properties.Resources.MSG_Title_Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
    }

    /// <summary>One term in the Info panel's frequency breakdown for the selected word.</summary>
    private sealed class FreqItem
    {
        /// <summary>Part segment name.</summary>
        public string Part { get; init; } = string.Empty;

        /// <summary>Number of occurrences of the word inside that part.</summary>
        public int    Count    { get; init; }

        /// <summary>Horizontal bar length in device-independent pixels.</summary>
        public double BarWidth { get; init; }
    }
}
