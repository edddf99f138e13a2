/*
 * Supplies the 3D factorial map's geometry helpers, its switching between 3D, flat 2D and bar
 * modes, and mouse picking and navigation. The helpers compute padded bounds, choose which labels
 * to show when there are too many, and build box and sphere meshes, either directly or as raw
 * arrays that MergeMeshLists joins into one MeshGeometry3D. Each mode toggle sets the _is2DMode or
 * _isBarMode flag, swaps controls and camera, then re-renders _lastResult through
 * RenderFactorialMap3D. Bar mode attaches its own mouse handlers on check and detaches them on
 * uncheck. Those handlers keep azimuth, elevation, distance and vertical pan in fields and rebuild
 * an orthographic camera from them on every change. In both modes a press and release under 6
 * pixels apart counts as a click that picks the nearest projected point.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HelixToolkit.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Serilog;
using TextObserver.Core;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace TextObserver.Wpf
{
    public partial class MainWindow : Window
    {
        // ── Helpers ───────────────────────────────────────────────────────────

        private Rect3D? ComputeRenderedBounds()
        {
            // With no rendered points the bounds are null, so visible layer points count only when
            // at least one rendered point exists.
            if (_renderedPoints.Count == 0) return null;
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var p in _renderedPoints.Select(rp => rp.Pos).Concat(VisibleLayerPoints()))
            {
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                if (p.Z < minZ) minZ = p.Z; if (p.Z > maxZ) maxZ = p.Z;
            }
            // Pads 0.15 on every side, adding 0.30 to each size. For example, X values from -1 to
            // 1 give X = -1.15 and SizeX = 2.30, and a single point still gets a 0.30 box.
            return new Rect3D(minX - 0.15, minY - 0.15, minZ - 0.15,
                              Math.Max(0.01, maxX - minX + 0.30),
                              Math.Max(0.01, maxY - minY + 0.30),
                              Math.Max(0.01, maxZ - minZ + 0.30));
        }

        /// <summary>
        /// Returns null when labels are off or every eligible label fits within MaxScatterLabels,
        /// meaning no cap applies. Otherwise returns the allowed subset, ranked by the vocabulary
        /// Total.
        /// </summary>
        private HashSet<string>? BuildScatterLabelBudget(
            double[][] coordinates,
            string[] labels,
            string fallbackPrefix,
            int maxDim,
            HashSet<string>? wordFilterSet,
            bool showLabels3D)
        {
            if (!showLabels3D) return null;

            var labelled = new List<string>(Math.Min(4096, coordinates.Length));
            for (var i = 0; i < coordinates.Length; i++)
            {
                // A row whose coordinate array has no element at index maxDim cannot be placed on
                // the selected axes, so it gets no label.
                if (coordinates[i].Length <= maxDim) continue;
                // Blank or missing labels fall back to the prefix plus a 1-based index, so index 4
                // becomes the prefix followed by 5. This matches how unnamed points are named
                // elsewhere.
                var label = i < labels.Length && !string.IsNullOrWhiteSpace(labels[i])
                    ? labels[i]
                    : $"{fallbackPrefix}{i + 1}";
                // Membership uses whatever comparer wordFilterSet was built with. A null filter
                // admits every label.
                if (wordFilterSet is null || wordFilterSet.Contains(label))
                    labelled.Add(label);
            }

            // With labels at or under the cap, null tells the caller to draw all of them.
            if (labelled.Count <= MaxScatterLabels) return null;

            // Labels missing from _vocabLookup rank as 0. OrderByDescending is stable, so ties
            // keep input order. Take runs before the case-insensitive set collapses duplicates, so
            // the result can hold fewer than MaxScatterLabels distinct labels.
            return labelled
                .OrderByDescending(l => _vocabLookup.TryGetValue(l, out var row) ? row.Total : 0)
                .Take(MaxScatterLabels)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds an axis-aligned box centred on (cx, cy, cz) with full edge lengths sx, sy, sz.
        /// Corners 0 to 3 lie on the z0 face and corners 4 to 7 on the z1 face, in the same x/y
        /// order.
        /// </summary>
        private static MeshGeometry3D BuildBoxMesh(double cx, double cy, double cz,
                                                   double sx, double sy, double sz)
        {
            var x0 = cx - sx / 2; var x1 = cx + sx / 2;
            var y0 = cy - sy / 2; var y1 = cy + sy / 2;
            var z0 = cz - sz / 2; var z1 = cz + sz / 2;
            var mesh = new MeshGeometry3D();
            var pos = mesh.Positions;
            var idx = mesh.TriangleIndices;
            pos.Add(new Point3D(x0, y0, z0)); pos.Add(new Point3D(x1, y0, z0));
            pos.Add(new Point3D(x1, y1, z0)); pos.Add(new Point3D(x0, y1, z0));
            pos.Add(new Point3D(x0, y0, z1)); pos.Add(new Point3D(x1, y0, z1));
            pos.Add(new Point3D(x1, y1, z1)); pos.Add(new Point3D(x0, y1, z1));
            // Splits quad a-b-c-d into triangles a-b-c and a-c-d. The corner order sets the
            // winding, and so which side of the face is the front.
            void Face(int a, int b, int c, int d) { idx.Add(a); idx.Add(b); idx.Add(c); idx.Add(a); idx.Add(c); idx.Add(d); }
            // The six faces are z0, z1, x0, x1, y1 and y0, giving 12 triangles and 36 indices.
            Face(0, 1, 2, 3); Face(5, 4, 7, 6); Face(4, 0, 3, 7);
            Face(1, 5, 6, 2); Face(3, 2, 6, 7); Face(4, 5, 1, 0);
            return mesh;
        }

        /// <summary>
        /// Uses the same corners and triangle order as BuildBoxMesh, but stores raw arrays so many
        /// boxes can later become one mesh in MergeMeshLists.
        /// </summary>
        private static void CollectBoxIntoMeshList(
            List<(Point3D[] Positions, int[] Indices)> bucket,
            double cx, double cy, double cz, double sx, double sy, double sz)
        {
            var x0 = cx - sx / 2; var x1 = cx + sx / 2;
            var y0 = cy - sy / 2; var y1 = cy + sy / 2;
            var z0 = cz - sz / 2; var z1 = cz + sz / 2;
            var pos = new[]
            {
                new Point3D(x0, y0, z0), new Point3D(x1, y0, z0), new Point3D(x1, y1, z0), new Point3D(x0, y1, z0),
                new Point3D(x0, y0, z1), new Point3D(x1, y0, z1), new Point3D(x1, y1, z1), new Point3D(x0, y1, z1)
            };
            var idx = new[]
            {
                0,1,2, 0,2,3,  5,4,7, 5,7,6,
                4,0,3, 4,3,7,  1,5,6, 1,6,2,
                3,2,6, 3,6,7,  4,5,1, 4,1,0
            };
            bucket.Add((pos, idx));
        }

        /// <summary>
        /// Builds a latitude/longitude sphere with (stacks + 1) * (slices + 1) vertices. The
        /// defaults give 9 * 13 = 117 vertices and 8 * 12 * 2 = 192 triangles. The lon = 0 and lon
        /// = slices columns coincide, and each pole ring repeats one point.
        /// </summary>
        private static void CollectSphereIntoMeshList(
            List<(Point3D[] Positions, int[] Indices)> bucket,
            Point3D centre, double radius, int slices = 12, int stacks = 8)
        {
            var positions = new Point3D[(stacks + 1) * (slices + 1)];
            int pi = 0;
            for (var lat = 0; lat <= stacks; lat++)
            {
                // phi runs from 0 at the +Y pole to pi at the -Y pole, so each ring's height is
                // cos(phi) and its radius is sin(phi).
                var phi   = Math.PI * lat / stacks;
                var cosP  = Math.Cos(phi) * radius;
                var sinP  = Math.Sin(phi) * radius;
                for (var lon = 0; lon <= slices; lon++)
                {
                    var theta = 2 * Math.PI * lon / slices;
                    positions[pi++] = new Point3D(
                        centre.X + sinP * Math.Cos(theta),
                        centre.Y + cosP,
                        centre.Z + sinP * Math.Sin(theta));
                }
            }
            var indices = new List<int>(stacks * slices * 6);
            for (var lat = 0; lat < stacks; lat++)
            {
                for (var lon = 0; lon < slices; lon++)
                {
                    // a is the vertex at (lat, lon), and b is the same longitude one ring lower,
                    // because each ring holds slices + 1 vertices.
                    var a = lat * (slices + 1) + lon;
                    var b = a + slices + 1;
                    indices.Add(a); indices.Add(b); indices.Add(a + 1);
                    indices.Add(a + 1); indices.Add(b); indices.Add(b + 1);
                }
            }
            bucket.Add((positions, indices.ToArray()));
        }

        /// <summary>
        /// Indices in each bucket entry are shifted by the number of vertices already added. For
        /// example, after an 8-corner box, the next box's index 0 becomes 8.
        /// </summary>
        private static MeshGeometry3D MergeMeshLists(List<(Point3D[] Positions, int[] Indices)> bucket)
        {
            var mesh   = new MeshGeometry3D();
            var pos    = mesh.Positions;
            var idx    = mesh.TriangleIndices;
            foreach (var (positions, indices) in bucket)
            {
                int offset = pos.Count;
                foreach (var p in positions) pos.Add(p);
                foreach (var i in indices)   idx.Add(offset + i);
            }
            return mesh;
        }

        /// <summary>
        /// Draws DimGray lines from -2 to 2 on each axis, with labels placed just past the line
        /// ends. Bar mode gets no axes, and 2D mode drops the Z axis.
        /// </summary>
        private void AddAxes3D()
        {
            void Axis(Point3D a, Point3D b)
            {
                var l = new LinesVisual3D { Color = System.Windows.Media.Colors.DimGray, Thickness = 1.0 };
                l.Points.Add(a); l.Points.Add(b);
                FactorialMap3D.Children.Add(l);
            }
            if (_isBarMode) return;
            Axis(new Point3D(-2, 0, 0), new Point3D(2, 0, 0));
            Axis(new Point3D(0, -2, 0), new Point3D(0, 2, 0));
            if (!_is2DMode) Axis(new Point3D(0, 0, -2), new Point3D(0, 0, 2));
            AddAxisLabels3D();
        }

        private void AddAxisLabels3D()
        {
            var percents = _lastVariancePercents;
            // Without variance percentages, no axis labels are drawn at all.
            if (percents == null || percents.Length == 0) return;

            var xIdx = GetSelectedDimension(XDimComboBox, 1);
            var yIdx = GetSelectedDimension(YDimComboBox, 2);
            var zIdx = GetSelectedDimension(ZDimComboBox, 3);

            // idx is 1-based into percents. For example, idx 2 with percents[1] = 23.456 gives
            // "Dim 2 (23.5%)", and an out-of-range idx gets no percentage.
            string DimLabel(int idx) => idx > 0 && idx <= percents.Length ? $"Dim {idx} ({percents[idx - 1]:F1}%)" : $"Dim {idx}";

            var color = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x44, 0x66));
            // A frozen brush cannot be changed afterwards, so the three text labels can share it.
            color.Freeze();

            Add3DText(DimLabel(xIdx), new Point3D(2.25, 0, 0), color);
            Add3DText(DimLabel(yIdx), new Point3D(0, 2.15, 0), color);
            if (!_is2DMode) Add3DText(DimLabel(zIdx), new Point3D(0, 0, 2.15), color);
        }

        // ── 2D/3D Mode ────────────────────────────────────────────────────────
        private void Mode2DToggle_Checked(object sender, RoutedEventArgs e)
        {
            _is2DMode = true;
            ZDimComboBox.IsEnabled = false; ZDimLabelTextBlock.IsEnabled = false;
            FlatModeHint.Visibility = Visibility.Visible;
            // Looks straight down -Z from z = 20 with width 6, so about -3 to 3 is visible
            // horizontally. The negative near plane keeps geometry at any z drawn.
            FactorialMap3D.Camera  = new OrthographicCamera
            {
                Position = new Point3D(0, 0, 20), LookDirection = new Vector3D(0, 0, -1),
                UpDirection = new Vector3D(0, 1, 0), Width = 6,
                NearPlaneDistance = -1000, FarPlaneDistance = 10000
            };
            if (_lastResult is not null) RenderFactorialMap3D(_lastResult);
            RefreshDocumentPanes();
        }

        private void Mode2DToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            _is2DMode = false;
            ZDimComboBox.IsEnabled = true; ZDimLabelTextBlock.IsEnabled = true;
            FlatModeHint.Visibility = Visibility.Collapsed;
            // Restores the default perspective view from (3, 3, 5), aimed back at the origin.
            FactorialMap3D.Camera  = new PerspectiveCamera
            {
                Position = new Point3D(3, 3, 5), LookDirection = new Vector3D(-3, -3, -5),
                UpDirection = new Vector3D(0, 1, 0), FieldOfView = 45, NearPlaneDistance = 0.01
            };
            if (_lastResult is not null) RenderFactorialMap3D(_lastResult);
            RefreshDocumentPanes();
        }

        private void SetScatterControlsVisible(bool visible)
        {
            // Hides the dimension pickers, chart toggles and sequence button, which only apply to
            // the scatter view.
            var v = visible ? Visibility.Visible : Visibility.Collapsed;
            DimSeparator.Visibility         = v;
            XDimLabelTextBlock.Visibility   = v;
            XDimComboBox.Visibility         = v;
            YDimLabelTextBlock.Visibility   = v;
            YDimComboBox.Visibility         = v;
            ZDimLabelTextBlock.Visibility   = v;
            ZDimComboBox.Visibility         = v;
            ChartSeparator.Visibility       = v;
            HistogramToggle.Visibility      = v;
            PieChartToggle.Visibility       = v;
            PartsPieToggle.Visibility       = v;
            FreqLineToggle.Visibility       = v;
            SeqSeparator.Visibility         = v;
            AddToSequenceButton.Visibility  = v;
            NavHintBorder.Visibility        = v;
            // Animation panel keeps its own visibility in scatter mode and is hidden otherwise
            AnimationPanel.Visibility       = visible ? AnimationPanel.Visibility : Visibility.Collapsed;
        }

        private void BarTopNSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise ValueChanged before the label exists while the XAML is loading,
            // so the handler stops there.
            if (BarTopNLabel is null) return;
            int n = (int)BarTopNSlider.Value;
            _barTopN = n;
            // At the slider maximum, the label shows the "all" text instead of a number.
            bool isAll = n >= (int)BarTopNSlider.Maximum;
            BarTopNLabel.Text = isAll ? "Все" : n.ToString();
            if (_isBarMode && _lastResult is not null) PlotControl_Changed(sender, e);
        }

        private void BarModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Resets the bar camera to azimuth 45°, elevation 30°, distance 14 and pan 0.5. It
            // also turns off Helix's own rotate, zoom and pan so that only the handlers attached
            // below move the camera.
            _isBarMode             = true;
            SetScatterControlsVisible(false);
            BarSliderPanel.Visibility = Visibility.Visible;
            FactorialMap3D.ShowCoordinateSystem = false;
            FactorialMap3D.Background            = Brushes.White;
            FactorialMap3D.IsRotationEnabled     = false;
            FactorialMap3D.IsZoomEnabled         = false;
            FactorialMap3D.IsPanEnabled          = false;
            _barAzimuth = 45; _barElevation = 30; _barDistance = 14; _barPanY = 0.5;
            _barCameraInitialized                = false;
            _barLastLodDistance = double.MaxValue;
            // These subscriptions must be paired with the removals in BarModeToggle_Unchecked.
            // Otherwise a second check would attach every handler twice.
            FactorialMap3D.MouseLeftButtonDown  += BarCam_LeftDown;
            FactorialMap3D.MouseRightButtonDown += BarCam_RightDown;
            FactorialMap3D.MouseMove            += BarCam_MouseMove;
            FactorialMap3D.MouseLeftButtonUp    += BarCam_MouseUp;
            FactorialMap3D.MouseRightButtonUp   += BarCam_MouseUp;
            FactorialMap3D.MouseWheel           += BarCam_Wheel;
            ApplyBarCamera();
            if (_lastResult is not null) RenderFactorialMap3D(_lastResult);
        }

        private void BarModeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            _isBarMode = false;
            // Detaches exactly the handlers added on check, then hands navigation back to Helix
            // with trackball rotation and the default perspective camera.
            FactorialMap3D.MouseLeftButtonDown  -= BarCam_LeftDown;
            FactorialMap3D.MouseRightButtonDown -= BarCam_RightDown;
            FactorialMap3D.MouseMove            -= BarCam_MouseMove;
            FactorialMap3D.MouseLeftButtonUp    -= BarCam_MouseUp;
            FactorialMap3D.MouseRightButtonUp   -= BarCam_MouseUp;
            FactorialMap3D.MouseWheel           -= BarCam_Wheel;
            _barCameraInitialized = false;
            SetScatterControlsVisible(true);
            BarSliderPanel.Visibility          = Visibility.Collapsed;
            BarModeStatusBorder.Visibility     = Visibility.Collapsed;
            FactorialMap3D.ShowCoordinateSystem = true;
            ApplyViewportBackground();
            FactorialMap3D.IsRotationEnabled    = true;
            FactorialMap3D.IsZoomEnabled        = true;
            FactorialMap3D.IsPanEnabled         = true;
            FactorialMap3D.CameraRotationMode   = CameraRotationMode.Trackball;
            FactorialMap3D.Camera = new PerspectiveCamera
            {
                Position = new Point3D(3, 3, 5), LookDirection = new Vector3D(-3, -3, -5),
                UpDirection = new Vector3D(0, 1, 0), FieldOfView = 45, NearPlaneDistance = 0.01
            };
            if (_lastResult is not null) RenderFactorialMap3D(_lastResult);
        }

        // ── Bar mode navigation ───────────────────────────────────────────────

        private void ApplyBarCamera()
        {
            // Converts spherical to Cartesian coordinates. Azimuth turns around Y from +Z toward
            // +X, and elevation lifts the camera above the XZ plane. For example, 45°, 30° and
            // distance 14 give an offset of about (8.57, 7, 8.57) from the target (0, _barPanY,
            // 0).
            var az = _barAzimuth * Math.PI / 180.0;
            var el = _barElevation * Math.PI / 180.0;
            var d  = _barDistance;

            var ex = d * Math.Cos(el) * Math.Sin(az);
            var ey = d * Math.Sin(el);
            var ez = d * Math.Cos(el) * Math.Cos(az);

            var target = new Point3D(0, _barPanY, 0);
            var pos    = new Point3D(target.X + ex, target.Y + ey, target.Z + ez);
            var look   = new Vector3D(-ex, -ey, -ez);

            // Moving an orthographic camera closer does not enlarge the scene, so zoom works
            // through Width = distance * 1.2, which is 16.8 at distance 14.
            FactorialMap3D.Camera = new OrthographicCamera
            {
                Position          = pos,
                LookDirection     = look,
                UpDirection       = new Vector3D(0, 1, 0),
                Width             = _barDistance * 1.2,
                NearPlaneDistance = -1000,
                FarPlaneDistance  = 10000
            };
        }

        /// <summary>
        /// Holds the press position separately because _barDragStart moves with every drag step,
        /// and click detection needs the original press point.
        /// </summary>
        private Point _barPressPoint;

        private void BarCam_LeftDown(object sender, MouseButtonEventArgs e)
        {
            _barDraggingLeft = true;
            _barDragStart    = e.GetPosition(FactorialMap3D);
            _barPressPoint   = _barDragStart;
            // Capturing the mouse keeps moves and the release routed here even if the pointer
            // leaves the viewport mid-drag.
            FactorialMap3D.CaptureMouse();
        }
        private void BarCam_RightDown(object sender, MouseButtonEventArgs e)
        {
            _barDraggingRight = true;
            _barDragStart     = e.GetPosition(FactorialMap3D);
            _barPressPoint    = _barDragStart;
            FactorialMap3D.CaptureMouse();
        }

        private void BarCam_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var pos     = e.GetPosition(FactorialMap3D);
            // A release within 6 pixels of the press counts as a click. A left click shows point
            // info, and a right click opens the word context menu.
            bool isClick = (pos - _barPressPoint).Length < 6;
            _barDraggingLeft = _barDraggingRight = false;
            FactorialMap3D.ReleaseMouseCapture();

            if (isClick && e.ChangedButton == MouseButton.Left) TryShowBarInfo(pos);
            else if (isClick && e.ChangedButton == MouseButton.Right) TryShowWordContextMenu(pos);
        }

        private void BarCam_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_barDraggingLeft && !_barDraggingRight) return;
            var pos   = e.GetPosition(FactorialMap3D);
            // The delta is measured from the previous move, so each step rotates or pans by only
            // that increment.
            var delta = pos - _barDragStart;
            _barDragStart = pos;

            if (_barDraggingLeft)
            {
                // Rotation is 0.4° of azimuth and 0.3° of elevation per pixel. Elevation is
                // clamped to 5 to 80 so the look direction never becomes parallel to the fixed +Y
                // up vector.
                _barAzimuth   -= delta.X * 0.4;
                _barElevation  = Math.Clamp(_barElevation - delta.Y * 0.3, 5, 80);
            }
            else if (_barDraggingRight)
            {
                // Pan speed scales with distance. For example, dragging 100 pixels at distance 14
                // moves the target by 2.1 units.
                _barPanY += delta.Y * _barDistance * 0.0015;
            }
            ApplyBarCamera();
            e.Handled = true;
        }

        private void BarCam_Wheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch scales the distance by 0.88 when zooming in or 1.14 when zooming
            // out, kept between 1.5 and 80.
            _barDistance *= e.Delta > 0 ? 0.88 : 1.14;
            _barDistance  = Math.Clamp(_barDistance, 1.5, 80);
            _barLastLodDistance = _barDistance;
            ApplyBarCamera();
            e.Handled = true;
        }

        private void TryShowBarInfo(Point mouse)
        {
            RenderedPoint? best = null;
            // Bar picking takes the projected point nearest the mouse within 70 pixels. Points
            // whose projection has a NaN or infinite X are skipped.
            double bestD = 70.0;
            foreach (var rp in _renderedPoints)
            {
                var p2d = Viewport3DHelper.Point3DtoPoint2D(FactorialMap3D.Viewport, rp.Pos);
                if (double.IsNaN(p2d.X) || double.IsInfinity(p2d.X)) continue;
                var dist = Math.Sqrt((p2d.X - mouse.X) * (p2d.X - mouse.X) + (p2d.Y - mouse.Y) * (p2d.Y - mouse.Y));
                if (dist < bestD) { bestD = dist; best = rp; }
            }
            if (best.HasValue) ShowInfoPanel(best.Value);
            else InfoPanel.Visibility = Visibility.Collapsed;
        }

        private void FactorialMap3D_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Bar mode does its picking in its own mouse-up handler.
            if (_isBarMode) return;

            var mouse = e.GetPosition(FactorialMap3D);
            RenderedPoint? best = null;
            // Scatter picking uses a tighter 22-pixel radius, and rows hidden by the contribution
            // slider cannot be picked.
            double bestD = 22.0;

            foreach (var rp in _renderedPoints)
            {
                if (rp.IsRow && IsHiddenByContribSlider(rp.Label)) continue;
                var p2d = Viewport3DHelper.Point3DtoPoint2D(FactorialMap3D.Viewport, rp.Pos);
                if (double.IsNaN(p2d.X) || double.IsInfinity(p2d.X)) continue;
                var dist = Math.Sqrt((p2d.X - mouse.X) * (p2d.X - mouse.X) + (p2d.Y - mouse.Y) * (p2d.Y - mouse.Y));
                if (dist < bestD) { bestD = dist; best = rp; }
            }

            if (best.HasValue)
            {
                // A double-click on a column point opens its partition, but only at the top zoom
                // level or when deeper levels are allowed.
                if (e.ClickCount == 2 && !best.Value.IsRow &&
                    (_semanticZoom.Level == 0 || _semanticZoom.DeeperAllowed))
                {
                    EnterPartitionExplicitly(best.Value.Label);
                    e.Handled = true;
                    return;
                }
                ShowInfoPanel(best.Value);
                e.Handled = true;
            }
            else
                InfoPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Records where the right press started, so the release can tell a click from a drag.
        /// </summary>
        private void FactorialMap3D_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
            => _scatterRightClickStart = e.GetPosition(FactorialMap3D);

        private void FactorialMap3D_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isBarMode) return;
            var pos = e.GetPosition(FactorialMap3D);
            // A right drag of 6 pixels or more is treated as navigation, so no menu opens.
            if ((pos - _scatterRightClickStart).Length >= 6) return;
            TryShowWordContextMenu(pos);
        }
    }
}
