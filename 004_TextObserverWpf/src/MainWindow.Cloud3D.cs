using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>
/// The 3D factorial map's comparison cloud layers, scene labels and the
/// transition between two analyses.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Builds a small billboarded scene label that always faces the camera.
    /// </summary>
    private static BillboardTextVisual3D MakeLayerLabel(string text, Point3D at,
        Brush brush, double size, bool bold = false) => new()
    {
        Text = text,
        Position = at,
        Foreground = brush,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Bottom,
    };

    /// <summary>Fill, stroke and label colours derived from <see cref="CloudLayer.Opacity"/>
    /// and the layer's tint — one helper feeding both the rendering pass and
    /// <see cref="ApplyLayerOpacity"/>, so the two can never disagree.</summary>
    private static (Color fill, Color stroke, Brush label) LayerColors(CloudLayer layer)
    {
        // Opacity is clamped to 0–1 before scaling, so out-of-range values give alpha 0 or 255
        // instead of wrapping in the byte cast; 0.5 gives alpha 127.
        var a = (byte)Math.Clamp(layer.Opacity * 255, 0, 255);
        var t = layer.Tint;
        var fill = Color.FromArgb(a, t.R, t.G, t.B);
        // Stroke is the tint darkened to 70% and the label to 60%, both with the same alpha; a
        // channel of 200 becomes 140 and 120.
        var stroke = Color.FromArgb(a, (byte)(t.R * 0.7), (byte)(t.G * 0.7), (byte)(t.B * 0.7));
        var labelBrush = new SolidColorBrush(Color.FromArgb(a, (byte)(t.R * 0.6), (byte)(t.G * 0.6), (byte)(t.B * 0.6)));
        // Frozen so the shared brush can be handed to many labels without change tracking.
        labelBrush.Freeze();
        return (fill, stroke, labelBrush);
    }

    /// <summary>Pushes the current <see cref="CloudLayer.Opacity"/> into a layer's already-built
    /// scene objects in place, without re-rendering: the first point set gets the fill colour,
    /// the following ones the stroke colour, and every label the label brush.</summary>
    private void ApplyLayerOpacity(CloudLayer layer)
    {
        var (fill, stroke, labelBrush) = LayerColors(layer);
        // Relies on the render order: the first point set in Root is the fill set and any later
        // ones are strokes.
        int colorIndex = 0;
        foreach (var visual in layer.Root.Children)
        {
            if (visual is PointsVisual3D points)
            {
                points.Color = colorIndex++ == 0 ? fill : stroke;
                continue;
            }
            // Labels are looked for one level down, inside ModelVisual3D hosts only; other child
            // types are left untouched.
            if (visual is not ModelVisual3D host)
            {
                continue;
            }
            foreach (var lbl in host.Children.OfType<BillboardTextVisual3D>())
            {
                lbl.Foreground = labelBrush;
            }
        }
    }

    private void ReattachCloudLayers()
    {
        // The host is emptied and detached first, so each call rebuilds from scratch and the host
        // is never added twice.
        _cloudLayersHost.Children.Clear();
        if (FactorialMap3D.Children.Contains(_cloudLayersHost))
        {
            FactorialMap3D.Children.Remove(_cloudLayersHost);
        }
        // The comparison layers belong to the cloud view only: in bar mode
        // or when semantically zoomed in, the host stays detached.
        if (_isBarMode || _semanticZoom.Level > 0)
        {
            return;
        }
        if (_cloudLayers.Count == 0)
        {
            return;
        }
        string key = LayerRenderKey();
        foreach (var layer in _cloudLayers)
        {
            if (!layer.Visible)
            {
                continue;
            }
            // A layer rendered under other display settings is rendered
            // again; the render key captures those settings.
            if (layer.RenderKey != key)
            {
                // Only layers that are visible and out of date are re-rendered; hidden ones keep
                // their stale render until shown.
                RenderCloudLayer(layer);
            }
            _cloudLayersHost.Children.Add(layer.Root);
        }
        // The host is attached only when at least one layer is visible, leaving no empty node in
        // the scene.
        if (_cloudLayersHost.Children.Count > 0)
        {
            FactorialMap3D.Children.Add(_cloudLayersHost);
        }
    }

    /// <summary>Every visible layer's displayed point positions.</summary>
    private IEnumerable<Point3D> VisibleLayerPoints()
    {
        if (_isBarMode)
        {
            yield break; // no cloud to compare against in bar mode
        }
        if (_semanticZoom.Level > 0)
        {
            yield break;
        }
        var (xIdx, yIdx, zIdx) = DisplayedDimensionIndices();
        // The highest dimension index in use; in 2D the z index is ignored, so coordinates need
        // not reach it.
        int maxDim = _is2DMode ? Math.Max(xIdx, yIdx) : Math.Max(xIdx, Math.Max(yIdx, zIdx));
        foreach (var layer in _cloudLayers)
        {
            if (!layer.Visible) continue;
            foreach (var coords in layer.Result.RowCoordinates.Concat(layer.Result.ColumnCoordinates))
            {
                // Points with too few dimensions for the displayed axes are skipped rather than
                // indexed out of range.
                if (coords.Length <= maxDim) continue;
                // The layer offsets shift x and y only; z is flattened to 0 in 2D.
                yield return new Point3D(
                    coords[xIdx] + layer.OffsetX,
                    coords[yIdx] + layer.OffsetY,
                    _is2DMode ? 0 : coords[zIdx]);
            }
        }
    }

    private void UpdateCloudLayersHeader()
    {
        bool fr = IsFrenchUi();
        CloudLayersHeader.Text = _cloudLayers.Count != 0
            ? (fr ? $"Calques de comparaison ({_cloudLayers.Count})" : $"Comparison layers ({_cloudLayers.Count})")
            : (fr ? "Calques de comparaison" : "Comparison layers");
        CloudLayersEmptyHint.Visibility = _cloudLayers.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Prepares the animated move from one analysis to the next: row and
    /// column families matched by label, with the label budgets of both
    /// ends and the marking held before the transition.
    /// </summary>
    private CloudTransition BuildTransition(AnalysisResult from, AnalysisResult to)
    {
        var (xIdx, yIdx, zIdx) = DisplayedDimensionIndices();
        double pointScale = GetPointScale();
        bool showLabels = ShouldShowLabels();
        int maxDim = _is2DMode ? Math.Max(xIdx, yIdx) : Math.Max(xIdx, Math.Max(yIdx, zIdx));
        string[]? wordFilter = ReadRowsSelection();
        // The word filter matches case-insensitively; an empty selection means no filter rather
        // than filtering everything out.
        HashSet<string>? wordFilterSet = wordFilter is { Length: > 0 }
            ? new HashSet<string>(wordFilter, StringComparer.OrdinalIgnoreCase)
            : null;
        bool showRows = ShowRowsCheckBox.IsChecked == true;
        bool showCols = ShowColsCheckBox.IsChecked == true;

        // Budgets are built for both ends because the visible label set can differ between the two
        // analyses; no budgets at all when labels are hidden.
        var fromRowBudget = showLabels ? BuildScatterLabelBudget(from.RowCoordinates, from.RowLabels, "row", maxDim, wordFilterSet, true) : null;
        var toRowBudget = showLabels ? BuildScatterLabelBudget(to.RowCoordinates, to.RowLabels, "row", maxDim, wordFilterSet, true) : null;
        // Columns get no word filter; the selection only limits rows.
        var fromColBudget = showLabels ? BuildScatterLabelBudget(from.ColumnCoordinates, from.ColumnLabels, "col", maxDim, null, true) : null;
        var toColBudget = showLabels ? BuildScatterLabelBudget(to.ColumnCoordinates, to.ColumnLabels, "col", maxDim, null, true) : null;
        // The marking from before the transition is used, compared case-insensitively, so marked
        // labels stay marked through the move.
        var marked = new HashSet<string>(_marquageBeforeTransition ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

        return new CloudTransition
        {
            From = from,
            To = to,
            Rows = BuildFamily(from.RowLabels, from.RowCoordinates, "row", to.RowLabels, to.RowCoordinates,
                xIdx, yIdx, zIdx, maxDim, AnimRowColor, pointScale, true,
                label => showRows
                    && (wordFilterSet is null || wordFilterSet.Contains(label))
                    && !_hiddenRowLabels.Contains(label),
                showLabels, fromRowBudget, toRowBudget, marked),
            Cols = BuildFamily(from.ColumnLabels, from.ColumnCoordinates, "col", to.ColumnLabels, to.ColumnCoordinates,
                xIdx, yIdx, zIdx, maxDim, AnimColColor, pointScale, false,
                label => showCols && !_hiddenColLabels.Contains(label),
                showLabels, fromColBudget, toColBudget, marked),
        };
    }
}
