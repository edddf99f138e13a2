/*
 * Builds the right-click menus and camera and rotation controls for the 3D factorial map in the
 * main window. A right-click projects every rendered point to screen space and opens a per-word
 * menu for the nearest one, or a diagram-level menu when none is close enough. Camera presets, the
 * camera move and cloud rotation all start from the rendered cloud's bounding box, using its
 * centre and its largest side. Rotation angles live in three window fields; ApplyCloudRotation
 * turns them into one transform shared by every non-light child of the viewport, and hit-testing
 * reads that same transform back so it matches what is on screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using TextObserver.Core;
namespace TextObserver.Wpf {
    public partial class MainWindow : Window {
        /// <summary>
        /// Finds the rendered point whose screen projection lies closest to the mouse, within 30
        /// pixels. For example, a point projected to (110, 200) with the mouse at (100, 200) is 10
        /// pixels away and wins over one 25 pixels away. If nothing qualifies, it opens the
        /// diagram-level menu instead.
        /// </summary>
        private void TryShowWordContextMenu(System.Windows.Point mouse) {
            RenderedPoint? best = null;
            double bestDist = 30;
            // The cloud may be rotated, so each stored position is passed through the current
            // cloud transform before projection; without it, hits would land where points were
            // before the rotation.
            Transform3D cloudTransform = CurrentCloudTransform();
            foreach (RenderedPoint rp in _renderedPoints) {
                // Row points hidden by the contribution slider are not on screen, so they must not
                // be picked.
                if (rp.IsRow && IsHiddenByContribSlider(rp.Label)) {
                    continue;
                }
                System.Windows.Point p2d = Viewport3DHelper.Point3DtoPoint2D(FactorialMap3D.Viewport, cloudTransform.Transform(rp.Pos));
                // A point that cannot be projected (for example, one behind the camera) yields a
                // non-finite coordinate and is skipped.
                if (double.IsNaN(p2d.X) || double.IsInfinity(p2d.X)) {
                    continue;
                }
                double d = Math.Sqrt((p2d.X - mouse.X) * (p2d.X - mouse.X) + (p2d.Y - mouse.Y) * (p2d.Y - mouse.Y));
                // A strict comparison keeps the first point found when two are at exactly the same
                // distance.
                if (d < bestDist) {
                    bestDist = d;
                    best = rp;
                }
            }
            if (best is null) {
                // No partition hit — fall back to the diagram-level menu
                // (corpus name, clouds, export, rotate, symmetry, …) so every
                // right-click still does something.
                ContextMenu diagramMenu = BuildDiagramContextMenu();
                diagramMenu.PlacementTarget = FactorialMap3D;
                diagramMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                diagramMenu.IsOpen = true;
                return;
            }
            // The struct value is copied into a local so the menu lambdas below capture a stable
            // value.
            RenderedPoint rp2 = best.Value;
            string word = rp2.Label;
            // The header prefix differs for row points and column (partition) points.
            string prefix = rp2.IsRow ? ala.axg.QH() : ala.axg.Qg();
            var menu = new ContextMenu();
            var header = new MenuItem {
                Header = prefix + ala.axg.bL() + word,
                IsEnabled = false,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.Black
            };
            menu.Items.Add(header);
            menu.Items.Add(new Separator());
            var freqMenu = new MenuItem { Header = ala.axg.Qh() };
            freqMenu.Click += (_, _) => OpenWordActionPopup(rp2, WordActionKind.Frequences);
            menu.Items.Add(freqMenu);
            var specMenu = new MenuItem { Header = ala.axg.QI() };
            specMenu.Click += (_, _) => OpenWordActionPopup(rp2, WordActionKind.Specificites);
            menu.Items.Add(specMenu);
            var smartMenu = new MenuItem { Header = ala.axg.Qi() };
            // This entry does not open a popup; it only writes a line into the output box and the
            // status bar.
            smartMenu.Click += (_, _) => {
                OutputTextBox.Text = ala.axg.aeV() + word;
                SetStatus(ala.axg.aev() + word);
            };
            menu.Items.Add(smartMenu);
            menu.Items.Add(new Separator());
            var concMenu = new MenuItem { Header = ala.axg.QJ() };
            concMenu.Click += (_, _) => OpenWordActionPopup(rp2, WordActionKind.Concordance);
            menu.Items.Add(concMenu);
            var coocMenu = new MenuItem { Header = ala.axg.Qj() };
            coocMenu.Click += (_, _) => OpenWordActionPopup(rp2, WordActionKind.Cooccurrence);
            menu.Items.Add(coocMenu);
            var topologyMenu = new MenuItem { Header = ala.axg.QK() };
            topologyMenu.Click += (_, _) => OpenWordTopologyFor(word);
            menu.Items.Add(topologyMenu);
            // Specific-forms lookup is offered only for non-row points, whose label is passed on
            // as a partition name. The header text depends on IsFrenchUi, and the word sits
            // between two strings.
            if (!rp2.IsRow) {
                menu.Items.Add(new Separator());
                var specificFormsMenu = new MenuItem {
                    Header = IsFrenchUi()
                        ? $"{ala.axg.Ky()}{word}{ala.axg.Gj()}"
                        : $"{ala.axg.ka()}{word}{ala.axg.Jq()}"
                };
                specificFormsMenu.Click += (_, _) => ShowSpecificFormsForPartition(word);
                menu.Items.Add(specificFormsMenu);
            }
            // MousePoint placement opens the menu where the user clicked, relative to the
            // viewport.
            menu.PlacementTarget = FactorialMap3D;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }
        /// <summary>
        /// After a Yes/No confirmation, removes everything drawn in the viewport. It also empties
        /// the point and label lists, so later hit-tests find nothing until the next render.
        /// </summary>
        private void DeleteCurrentCloud() {
            // Confirm
            bool fr = IsFrenchUi();
            var result = System.Windows.MessageBox.Show(
                this,
                fr
                    ? ala.axg.qK()
                    : ala.axg.qj(),
                fr
                    ? ala.axg.Ca()
                    : ala.axg.GH(),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            // Any answer other than Yes, including closing the dialog, leaves the scene untouched.
            if (result != System.Windows.MessageBoxResult.Yes) {
                return;
            }
            // Remove every rendered element, then restore the light.
            FactorialMap3D.Children.Clear();
            // Children.Clear removed the light as well, so one must be added back first; otherwise
            // later content would render unlit.
            FactorialMap3D.Children.Add(new SunLight());
            _renderedPoints.Clear();
            _labelVisuals.Clear();
            // Clear() also detached the user-added cloud layers — reattach.
            ReattachCloudLayers();
            SetStatus(fr
                ? ala.axg.qL()
                : ala.axg.qk());
        }
        /// <summary>
        /// Zooms to the rendered bounds with a 400 ms animation. When no bounds are available, it
        /// falls back to Helix's own extent of the whole scene.
        /// </summary>
        private void MoveCameraToCloud() {
            // Frame the current cloud.
            Rect3D? bounds = ComputeRenderedBounds();
            if (bounds.HasValue) {
                FactorialMap3D.ZoomExtents(bounds.Value, 400);
            } else {
                FactorialMap3D.ZoomExtents(400);
            }
        }
        /// <summary>
        /// Places the camera relative to the cloud centre, scaled by the cloud's largest dimension.
        /// Without bounds, it uses the origin and an extent of 2.
        /// </summary>
        private void ApplyCameraPreset(CameraPreset preset) {
            Rect3D? bounds = ComputeRenderedBounds();
            Point3D center = bounds.HasValue
                ? new Point3D(bounds.Value.X + bounds.Value.SizeX / 2,
                    bounds.Value.Y + bounds.Value.SizeY / 2,
                    bounds.Value.Z + bounds.Value.SizeZ / 2)
                : new Point3D(0, 0, 0);
            double extent = bounds.HasValue
                ? Math.Max(bounds.Value.SizeX, Math.Max(bounds.Value.SizeY, bounds.Value.SizeZ))
                : 2;
            // Flat or single-point clouds give a zero extent, which would put the camera on the
            // centre; 2 is used instead.
            if (extent <= 0) {
                extent = 2;
            }
            switch (preset) {
                // The camera moves back along its current unit look direction. For example, with
                // extent 10, the centre at the origin and the camera looking along (0,0,-1), it
                // lands at (0,0,8).
                case CameraPreset.Foreground: {
                    // Pull the camera in toward the cloud, keeping the orbit.
                    FactorialMap3D.Camera.Position = center - LookVector(FactorialMap3D) * (extent * 0.8);
                    break;
                }
                case CameraPreset.Background: {
                    // Same as Foreground, but three extents away, so with extent 10 the camera
                    // sits 30 units from the centre.
                    FactorialMap3D.Camera.Position = center - LookVector(FactorialMap3D) * (extent * 3.0);
                    break;
                }
                case CameraPreset.Front: {
                    // Fixed view down the negative Z axis from 2.2 extents in front. For extent 10
                    // and centre (1,2,3), the camera is at (1,2,25).
                    FactorialMap3D.Camera.Position = new Point3D(center.X, center.Y, center.Z + extent * 2.2);
                    FactorialMap3D.Camera.LookDirection = new Vector3D(0, 0, -1);
                    FactorialMap3D.Camera.UpDirection = new Vector3D(0, 1, 0);
                    break;
                }
                case CameraPreset.Back: {
                    // Mirror of Front: it sits 2.2 extents behind and looks along positive Z.
                    FactorialMap3D.Camera.Position = new Point3D(center.X, center.Y, center.Z - extent * 2.2);
                    FactorialMap3D.Camera.LookDirection = new Vector3D(0, 0, 1);
                    FactorialMap3D.Camera.UpDirection = new Vector3D(0, 1, 0);
                    break;
                }
            }
            // For the two distance presets, the camera is re-aimed at the centre. The new look
            // vector spans the full distance to the centre, for example (0,0,-8) in the Foreground
            // example.
            if (preset is CameraPreset.Foreground or CameraPreset.Background) {
                FactorialMap3D.Camera.LookDirection = center - FactorialMap3D.Camera.Position;
            }
        }
        /// <summary>
        /// Returns the camera's look direction as a unit vector. A near-zero vector cannot be
        /// normalised and would give NaN, so (0,0,-1) is used instead.
        /// </summary>
        private static Vector3D LookVector(HelixViewport3D viewport) {
            Vector3D look = viewport.Camera.LookDirection;
            if (look.Length < 1e-9) {
                return new Vector3D(0, 0, -1);
            }
            look.Normalize();
            return look;
        }
        /// <summary>
        /// Builds the diagram-level menu from the current window state each time it opens, so
        /// enabled flags and the checked state reflect the data at that moment.
        /// </summary>
        private System.Windows.Controls.ContextMenu BuildDiagramContextMenu() {
            bool fr = IsFrenchUi();
            var menu = new System.Windows.Controls.ContextMenu();
            // ── Header: corpus and visualisation names ───────────────────────
            string datasetName = _lastResult is not null && _lastResult.ColumnLabels.Length > 0
                ? string.Join(ala.axg.c(), _lastResult.ColumnLabels)
                : _lastBuiltTable?.CorpusName
                  ?? System.IO.Path.GetFileNameWithoutExtension(InputPathTextBox.Text ?? string.Empty);
            // An empty corpus name or an empty input path ends up here and is replaced by a fixed
            // fallback string.
            if (string.IsNullOrWhiteSpace(datasetName)) {
                datasetName = fr
                    ? ala.axg.QL()
                    : ala.axg.Qk();
            }
            // Long names are cut to their first 40 characters plus a suffix, so a 50-character
            // name shows 40 of them.
            if (datasetName.Length > 40) {
                datasetName = datasetName[..40] + ala.axg.gU();
            }
            menu.Items.Add(new System.Windows.Controls.MenuItem {
                Header = ala.axg.Ql() + datasetName,
                IsEnabled = false,
                FontWeight = System.Windows.FontWeights.SemiBold,
            });
            // The second disabled header depends only on whether more than one animation dataset
            // is loaded.
            menu.Items.Add(new System.Windows.Controls.MenuItem {
                Header = _animDatasets.Count > 1
                    ? fr ? ala.axg.Qn() : ala.axg.QN()
                    : fr ? ala.axg.Qm() : ala.axg.QM(),
                IsEnabled = false,
            });
            menu.Items.Add(new System.Windows.Controls.Separator());
            // ── Clouds 3D ────────────────────────────────────────────────────
            bool hasData = _lastResult is not null;
            var cloudsMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.Qo()
                    : ala.axg.QO(),
                IsEnabled = hasData,
            };
            cloudsMenu.Click += (_, _) => DuplicateCloud();
            menu.Items.Add(cloudsMenu);
            var cloudsLayerMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.Qp()
                    : ala.axg.QP(),
                IsEnabled = hasData,
            };
            cloudsLayerMenu.Click += (_, _) => DuplicateCloudAsLayer();
            menu.Items.Add(cloudsLayerMenu);
            var cloudsDeleteMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.Ca()
                    : ala.axg.GH(),
                IsEnabled = hasData,
            };
            cloudsDeleteMenu.Click += (_, _) => DeleteCurrentCloud();
            menu.Items.Add(cloudsDeleteMenu);
            // ── Export ───────────────────────────────────────────────────────
            var exportMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.bz()
                    : ala.axg.cH(),
            };
            var exportPngMenu = new System.Windows.Controls.MenuItem {
                Header = ala.axg.QQ(),
            };
            exportPngMenu.Click += (_, _) => ExportViewportAsPng(FactorialMap3D, ala.axg.Oq());
            exportMenu.Items.Add(exportPngMenu);
            var exportSvgMenu = new System.Windows.Controls.MenuItem {
                Header = ala.axg.Qq(),
            };
            exportSvgMenu.Click += (_, _) => ExportViewportAsSvg(FactorialMap3D, ala.axg.aeW());
            exportMenu.Items.Add(exportSvgMenu);
            menu.Items.Add(exportMenu);
            menu.Items.Add(new System.Windows.Controls.Separator());
            // ── Cloud rotation ───────────────────────────────────────────────
            var cloudOptionsMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.QR()
                    : ala.axg.QR(),
            };
            var cloudRotateMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.QS()
                    : ala.axg.Qr(),
            };
            // In 2D mode, only the third axis (Z) is offered for rotation, so the flat map stays
            // in its plane.
            if (!_is2DMode) {
                cloudRotateMenu.Items.Add(BuildAngleMenu(ala.axg.Ik(), 0));
                cloudRotateMenu.Items.Add(BuildAngleMenu(ala.axg.IL(), 1));
            }
            cloudRotateMenu.Items.Add(BuildAngleMenu(ala.axg.Il(), 2));
            cloudOptionsMenu.Items.Add(cloudRotateMenu);
            // Reset passes nulls with reset set, which zeroes all three stored angles.
            var cloudResetRotationMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.QT()
                    : ala.axg.Qs(),
            };
            cloudResetRotationMenu.Click += (_, _) => SetCloudRotation(null, null, null, reset: true);
            cloudOptionsMenu.Items.Add(cloudResetRotationMenu);
            menu.Items.Add(cloudOptionsMenu);
            var cameraMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.QU()
                    : ala.axg.Qt(),
            };
            var cameraPosMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.QV()
                    : ala.axg.Qu(),
            };
            AddCameraPreset(cameraPosMenu, fr
                ? ala.axg.QW()
                : ala.axg.Qv(), CameraPreset.Foreground);
            AddCameraPreset(cameraPosMenu, fr
                ? ala.axg.QX()
                : ala.axg.Qw(), CameraPreset.Background);
            AddCameraPreset(cameraPosMenu, fr
                ? ala.axg.QY()
                : ala.axg.Qx(), CameraPreset.Front);
            AddCameraPreset(cameraPosMenu, fr
                ? ala.axg.QZ()
                : ala.axg.Qy(), CameraPreset.Back);
            cameraMenu.Items.Add(cameraPosMenu);
            var cameraMoveMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.qA()
                    : ala.axg.Qz(),
            };
            cameraMoveMenu.Click += (_, _) => MoveCameraToCloud();
            cameraMenu.Items.Add(cameraMoveMenu);
            menu.Items.Add(cameraMenu);
            var cloudSymMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.HW()
                    : ala.axg.Hv(),
            };
            var cloudSymGLMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.qB()
                    : ala.axg.qa(),
            };
            // Only the symmetry submenu is gated on data; its child items are not disabled
            // individually.
            cloudSymGLMenu.IsEnabled = hasData;
            var cloudSymXMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.qC()
                    : ala.axg.qb(),
            };
            cloudSymXMenu.Click += (_, _) => ApplyAxisSymmetry(0); // X
            cloudSymGLMenu.Items.Add(cloudSymXMenu);
            var cloudSymYMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.qD()
                    : ala.axg.qc(),
            };
            cloudSymYMenu.Click += (_, _) => ApplyAxisSymmetry(1); // Y
            cloudSymGLMenu.Items.Add(cloudSymYMenu);
            // Z mirroring, like Z rotation, is offered only outside 2D mode.
            if (!_is2DMode) {
                var cloudSymZMenu = new System.Windows.Controls.MenuItem {
                    Header = fr
                        ? ala.axg.qE()
                        : ala.axg.qd(),
                };
                cloudSymZMenu.Click += (_, _) => ApplyAxisSymmetry(2); // Z
                cloudSymGLMenu.Items.Add(cloudSymZMenu);
            }
            cloudSymMenu.Items.Add(cloudSymGLMenu);
            menu.Items.Add(cloudSymMenu);
            var toggleConstantSizeMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.qF()
                    : ala.axg.qe(),
            };
            // Because the item is checkable, WPF flips IsChecked before Click runs, so the handler
            // reads the new state.
            toggleConstantSizeMenu.IsCheckable = true;
            toggleConstantSizeMenu.IsChecked = ConstantPointSizeEnabled;
            toggleConstantSizeMenu.ToolTip = fr
                ? ala.axg.qG()
                : ala.axg.qf();
            // The new size setting only takes effect through a full re-render of the last result,
            // and only when one exists.
            toggleConstantSizeMenu.Click += (_, _) => {
                ConstantPointSizeEnabled = toggleConstantSizeMenu.IsChecked;
                if (_lastResult is not null) {
                    RenderFactorialMap3D(_lastResult);
                }
            };
            menu.Items.Add(toggleConstantSizeMenu);
            var corpusInfoMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.mn()
                    : ala.axg.mN(),
            };
            corpusInfoMenu.Click += (_, _) => OpenCorpusInfo_Click(this, new RoutedEventArgs());
            menu.Items.Add(corpusInfoMenu);
            menu.Items.Add(new System.Windows.Controls.Separator());
            // ── Interpolated sequence ────────────────────────────────────────
            var rhizoMenu = new System.Windows.Controls.MenuItem {
                Header = fr
                    ? ala.axg.qH()
                    : ala.axg.qg(),
            };
            // The interpolated sequence needs at least three columns in the built table; otherwise
            // the entry is disabled.
            rhizoMenu.IsEnabled = _lastBuiltTable is not null && _lastBuiltTable.ColumnNames.Count >= 3;
            rhizoMenu.Click += (_, _) => BuildInterpolatedSequence_Click(this, new RoutedEventArgs());
            menu.Items.Add(rhizoMenu);
            return menu;
        }
        // Returns the transform currently set on the rendered cloud items (lights excluded).
        private Transform3D CurrentCloudTransform() {
            // Takes the transform of the first non-light child. ApplyCloudRotation gives every
            // non-light child the same transform, so one child is enough. An empty scene, or one
            // with only lights, yields the identity.
            foreach (Visual3D child in FactorialMap3D.Children) {
                if (!IsLight(child)) {
                    return child.Transform ?? Transform3D.Identity;
                }
            }
            return Transform3D.Identity;
        }
        // Bare light visuals and LightSetup objects stay fixed while the cloud turns.
        private static bool IsLight(Visual3D child) =>
            child is ModelVisual3D { Content: Light } || child is LightSetup;
        // Nested submenu builder for a rotation axis (0=X, 1=Y, 2=Z).
        private System.Windows.Controls.MenuItem BuildAngleMenu(string label, int axis) {
            // Builds eight entries, from 0 to 315 degrees in steps of 45.
            var menu = new System.Windows.Controls.MenuItem {
                Header = label,
            };
            for (int angle = 0; angle < 360; angle += 45) {
                // The for-loop variable is shared across iterations, so each lambda needs its own
                // copy; without it, every entry would apply the value left after the loop ends
                // (360).
                int captured = angle;
                var item = new System.Windows.Controls.MenuItem {
                    Header = captured.ToString(),
                };
                // Only the menu's own axis receives a value; the other two are null, so their
                // stored angles are kept.
                item.Click += (_, _) => SetCloudRotation(
                    axis == 0 ? captured : null,
                    axis == 1 ? captured : null,
                    axis == 2 ? captured : null);
                menu.Items.Add(item);
            }
            return menu;
        }
        // Adds a single camera preset entry to a submenu.
        private void AddCameraPreset(System.Windows.Controls.MenuItem parent, string header, CameraPreset preset) {
            var item = new System.Windows.Controls.MenuItem {
                Header = header,
            };
            // The preset is a parameter, so each lambda captures its own value without an extra
            // copy.
            item.Click += (_, _) => ApplyCameraPreset(preset);
            parent.Items.Add(item);
        }
        // Applies an explicit rotation (0-360) around each axis of the
        // rendered cloud. Null leaves the corresponding axis untouched; reset
        // zeroes all three.
        private void SetCloudRotation(double? x, double? y, double? z, bool reset = false) {
            // Angles are absolute, not added to earlier values: choosing 90 on X after 45 on X
            // leaves X at 90.
            if (reset) {
                _cloudAngleX = _cloudAngleY = _cloudAngleZ = 0;
            } else {
                if (x.HasValue) {
                    _cloudAngleX = x.Value;
                }
                if (y.HasValue) {
                    _cloudAngleY = y.Value;
                }
                if (z.HasValue) {
                    _cloudAngleZ = z.Value;
                }
            }
            // Rebuilds the transform from the stored angles, then reports all three angles in the
            // status bar.
            ApplyCloudRotation();
            SetStatus(IsFrenchUi()
                ? $"{ala.axg.qJ()}{_cloudAngleX}{ala.axg.qI()}{_cloudAngleY}{ala.axg.qi()}{_cloudAngleZ}{ala.axg.IO()}"
                : $"{ala.axg.qh()}{_cloudAngleX}{ala.axg.qI()}{_cloudAngleY}{ala.axg.qi()}{_cloudAngleZ}{ala.axg.IO()}");
        }
        // Applies a rotation transform to every rendered cloud item (points,
        // labels) — but NOT the lights — rotating them about the
        // cloud's centre so the whole model turns in place.
        private void ApplyCloudRotation() {
            // Rotation pivots on the centre of the rendered bounds, or the origin when there are
            // none, so the cloud turns in place rather than around the world origin.
            Rect3D? rendered = ComputeRenderedBounds();
            Point3D centre = rendered.HasValue
                ? new Point3D(
                    rendered.Value.X + rendered.Value.SizeX / 2,
                    rendered.Value.Y + rendered.Value.SizeY / 2,
                    rendered.Value.Z + rendered.Value.SizeZ / 2)
                : new Point3D(0, 0, 0);
            Transform3D transform;
            // With all angles zero, the identity transform replaces any earlier rotation instead
            // of building an empty group.
            if (_cloudAngleX == 0 && _cloudAngleY == 0 && _cloudAngleZ == 0) {
                transform = Transform3D.Identity;
            } else {
                var group = new Transform3DGroup();
                // Zero-angle axes add no child to the group. Each child rotates about the same
                // centre, and the group applies them in order: X, then Y, then Z.
                void AddRotation(Vector3D axis, double angle) {
                    if (angle == 0) {
                        return;
                    }
                    group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(axis, angle), centre));
                }
                AddRotation(new Vector3D(1, 0, 0), _cloudAngleX);
                AddRotation(new Vector3D(0, 1, 0), _cloudAngleY);
                AddRotation(new Vector3D(0, 0, 1), _cloudAngleZ);
                transform = group;
            }
            // The same transform instance is assigned to every non-light child, replacing whatever
            // transform it had. CurrentCloudTransform depends on this to read any one of them.
            foreach (Visual3D child in FactorialMap3D.Children) {
                if (IsLight(child)) {
                    continue;
                }
                child.Transform = transform;
            }
        }
    }
}
