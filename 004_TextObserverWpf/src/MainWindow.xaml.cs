/*
 * Keeps snapshots of the cloud under analysis as "documents", each shown in its own small 3D
 * viewport in a side column next to the main map. DuplicateCloud and ActivateDocument take a
 * snapshot through CaptureActiveDocument, and AddDocumentPane builds its pane, registers it in
 * _documents and DocsHost, renders it and resizes the column. ActivateDocument swaps state: it
 * removes the chosen pane, parks the current cloud in the same visual slot, then LoadDocument
 * copies the document's result, table, filters, angles, camera, hidden points and marks back into
 * the window and redraws the main map. RemoveDocumentPane undoes AddDocumentPane and clears the
 * pane references, which makes any later render of that document do nothing. Pinning and
 * DuplicateCloudAsLayer skip the column and hand a copied result to AddCloudLayer instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using TextObserver.Core;
using TextObserver.Core.Collaboration;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    private void ApplyCloudLanguage(bool fr)
    {
        ConcTabLeftLabel.Text = fr ? "Corpus (points) :" : "Corpus (points):";
        ConcTabQueryLabel.Text = fr ? "Requête (texte) :" : "Query (text):";
        ConcTabRightLabel.Text = fr ? "Cloud (vecteurs) :" : "Cloud (vectors):";
        ConcTabApplyButton.Content = fr ? "▶ Aligner" : "▶ Align";
        CloudColsTab.Header = fr ? "🧊 Changes magnifier" : "🧊 Magnify changes";
        CloudRowsTab.Header = fr ? "🧊 Words magnifier" : "🧊 Magnify words";
        CloudLexicalTab.Header = fr ? "🧊 Vocabulary magnifier" : "🧊 Magnify vocabulary";
        ColsHideAllButton.Content = fr ? "✖ Tout masquer" : "✖ Hide all";
        ColsShowAllButton.Content = fr ? "✔ Tout afficher" : "✔ Show all";
        RowsHideAllButton.Content = fr ? "✖ Tout masquer" : "✖ Hide all";
        RowsShowAllButton.Content = fr ? "✔ Tout afficher" : "✔ Show all";
        RowsFilterLabel.Text = fr ? "🔎 Filtre (, séparés) :" : "🔎 Filter (comma):";
        ColVisibleColumn.Header = fr ? "Visible" : "Visible";
        ColNameColumn.Header = fr ? "Nom" : "Name";
        ColMassColumn.Header = fr ? "Masse" : "Mass";
        RowVisibleColumn.Header = fr ? "Visible" : "Visible";
        RowNameColumn.Header = fr ? "Mot" : "Word";
        RowMassColumn.Header = fr ? "Masse" : "Mass";
        // The chained assignment gives the column grid and the row grid the same axis header
        // string.
        ColAxis1Column.Header = RowAxis1Column.Header = fr ? "Axe X" : "Axis X";
        ColAxis2Column.Header = RowAxis2Column.Header = fr ? "Axe Y" : "Axis Y";
        ColAxis3Column.Header = RowAxis3Column.Header = fr ? "Axe Z" : "Axis Z";
        UpdateCloudCounters();
    }

    private void DuplicateCloud_Click(object sender, RoutedEventArgs e) => DuplicateCloud();

    /// <summary>
    /// Detaches a deep copy of the cloud under analysis into the observation column; the active
    /// cloud is unchanged. The copy's name gets a "(duplicata N)" suffix.
    /// </summary>
    private void DuplicateCloud()
    {
        var fr = IsFrenchUi();
        // A null _lastResult means no analysis has run yet, so there is nothing to snapshot.
        if (_lastResult is null)
        {
            SetStatus(fr ? "Aucun nuage à dupliquer." : "No cloud to duplicate.");
            return;
        }
        // A deep copy keeps the parked document from sharing its Result and Table objects with the
        // active cloud, so later work on the active cloud cannot alter it.
        var doc = CaptureActiveDocument(deepCopy: true);
        // The pre-increment gives each duplicate a fresh number: with _documentSerial at 2, a
        // cloud named "novels" becomes "novels (copy 3)".
        doc.Name = $"{CurrentCloudName()}{(fr ? " (duplicata " : " (copy ")}{++_documentSerial})";
        AddDocumentPane(doc);
        SetStatus(fr
            ? $"Cloud '{doc.Name}' détaché en panneau d'observation. Le cloud actif est inchangé."
            : $"Cloud '{doc.Name}' detached to an observation pane. The active cloud is unchanged.");
    }

    /// <summary>
    /// With deepCopy false, Result and Table are the same objects the window holds. The
    /// hidden-label sets and the marked list are always new collections, and the camera is always
    /// cloned. Callers check _lastResult first, because a null result would be stored as is.
    /// </summary>
    private CloudDocument CaptureActiveDocument(bool deepCopy)
    {
        var result = _lastResult;
        return new CloudDocument
        {
            Name = CurrentCloudName(),
            Result = deepCopy ? CloudAlignment.Copy(result) : result,
            Table = deepCopy ? _lastBuiltTable?.CloneTable() : _lastBuiltTable,
            CorpusPath = InputPathTextBox.Text ?? string.Empty,
            WordFilter = RowsSelectTextBox.Text ?? string.Empty,
            ColumnsRemoved = ColsRemoveTextBox.Text ?? string.Empty,
            HiddenRows = new HashSet<string>(_hiddenRowLabels, StringComparer.OrdinalIgnoreCase),
            HiddenCols = new HashSet<string>(_hiddenColLabels, StringComparer.OrdinalIgnoreCase),
            Marked = _animatedLabels.ToList(),
            AngleX = _cloudAngleX,
            AngleY = _cloudAngleY,
            AngleZ = _cloudAngleZ,
            Camera = FactorialMap3D.Camera?.Clone()
        };
    }

    /// <summary>
    /// Builds the pane from the top down: a header bar with the name, an activate button and a
    /// close button, then a viewport below it inside a bordered grid. The document keeps references
    /// to these elements for later rendering and removal.
    /// </summary>
    private void AddDocumentPane(CloudDocument doc)
    {
        var fr = IsFrenchUi();
        var header = new TextBlock
        {
            Text = doc.Name, FontSize = 11.0, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = doc.Name + (string.IsNullOrEmpty(doc.CorpusPath) ? "" : "\n" + doc.CorpusPath)
        };
        header.SetResourceReference(TextBlock.ForegroundProperty, "SystemAccentBrush");
        var activateButton = new Button
        {
            Content = fr ? "⟲ Activer" : "⟲ Activate",
            Padding = new Thickness(6, 1, 6, 1), FontSize = 10.0, Margin = new Thickness(6, 0, 2, 0),
            ToolTip = fr ? "Réactiver ce cloud et remplacer le cloud actif (qui rejoint la pile)."
                         : "Reactivate this cloud and replace the active one (which joins the stack)."
        };
        activateButton.Click += (_, _) => ActivateDocument(doc);
        var closeButton = new Button
        {
            Content = "✕", Padding = new Thickness(5, 1, 5, 1), FontSize = 10.0,
            ToolTip = fr ? "Fermer ce cloud du panneau d'observation." : "Close this cloud from the observation pane."
        };
        closeButton.Click += (_, _) => CloseDocument(doc);
        var headerPanel = new StackPanel { Orientation = Orientation.Horizontal };
        headerPanel.Children.Add(activateButton);
        headerPanel.Children.Add(closeButton);
        // The button panel is docked right and added before the title, so the title, as the last
        // child, fills the remaining width and is trimmed with an ellipsis.
        DockPanel.SetDock(headerPanel, Dock.Right);
        var row = new DockPanel { Margin = new Thickness(6, 3, 4, 3) };
        row.Children.Add(headerPanel);
        row.Children.Add(header);
        var headerBar = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        headerBar.SetResourceReference(Border.BackgroundProperty, "SystemControlBackgroundChromeMediumLowBrush");
        headerBar.SetResourceReference(Border.BorderBrushProperty, "SystemControlForegroundBaseMediumLowBrush"); // chrome divider line
        headerBar.Child = row;
        // A left click anywhere on the header bar also activates the document. ActivateDocument
        // ignores documents that have already left the list, so a late click on a closed pane does
        // nothing.
        headerBar.MouseLeftButtonUp += (_, _) => ActivateDocument(doc);
        headerBar.Cursor = Cursors.Hand;
        // Rotation is moved to the right button and panning to the middle button, which leaves the
        // left button free for the click-to-activate test below.
        var viewport = new HelixToolkit.Wpf.HelixViewport3D
        {
            RotateGesture = new MouseGesture(MouseAction.RightClick), PanGesture = new MouseGesture(MouseAction.MiddleClick),
            ShowCoordinateSystem = true, ShowViewCube = false, ZoomExtentsWhenLoaded = false
        };
        viewport.SetResourceReference(Control.BackgroundProperty, "IxnevanCloudSceneBrush");
        var pressAt = new Point();
        // Preview events tunnel, so the press point is recorded even when the viewport itself
        // handles the mouse.
        viewport.PreviewMouseLeftButtonDown += (_, e) => pressAt = e.GetPosition(viewport);
        viewport.PreviewMouseLeftButtonUp += (_, e) =>
        {
            var p = e.GetPosition(viewport);
            // A release within 4 pixels of the press on both axes counts as a click. A press at
            // (100,50) and a release at (103,52) activates the document, while a release at
            // (110,50) is treated as a drag.
            if (Math.Abs(p.X - pressAt.X) < 4 && Math.Abs(p.Y - pressAt.Y) < 4)
            {
                ActivateDocument(doc); // a click (not a camera drag) opens the pane under analysis.
            }
        };
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(headerBar, 0);
        Grid.SetRow(viewport, 1);
        content.Children.Add(headerBar);
        content.Children.Add(viewport);
        var border = new Border { BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 4), Child = content, MinHeight = 120.0 };
        border.SetResourceReference(Border.BorderBrushProperty, "SystemControlForegroundBaseMediumLowBrush"); // cell frame
        doc.Pane = border;
        doc.Viewport = viewport;
        doc.Title = header;
        _documents.Add(doc);
        DocsHost.Children.Add(border);
        // The pane is rendered once it is registered, and the column is then resized so that it
        // appears for the first document.
        RenderDocumentPane(doc);
        UpdateDocumentsColumn();
    }

    /// <summary>
    /// Clearing the viewport and nulling the references makes RenderDocumentPane return early for
    /// this document from then on.
    /// </summary>
    private void RemoveDocumentPane(CloudDocument doc)
    {
        if (doc.Pane is not null)
        {
            DocsHost.Children.Remove(doc.Pane);
        }
        doc.Viewport?.Children.Clear();
        doc.Pane = null;
        doc.Viewport = null;
        doc.Title = null;
        _documents.Remove(doc);
        UpdateDocumentsColumn();
    }

    /// <summary>The pile column only exists while at least one parked cloud is on display.</summary>
    private void UpdateDocumentsColumn()
    {
        var any = _documents.Count > 0;
        // Zero widths collapse the splitter and the column completely. The 0.8 star width sizes
        // the column relative to the window's other star columns.
        DocsSplitterColumn.Width = any ? new GridLength(5) : new GridLength(0);
        DocsColumn.Width = any ? new GridLength(0.8, GridUnitType.Star) : new GridLength(0);
        DocsSplitter.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        DocsPaneContainer.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        var fr = IsFrenchUi();
        DocsPaneLabel.Text = fr ? $"🧊 Observation ({_documents.Count})" : $"🧊 Under observation ({_documents.Count})";
    }

    private void CloseDocument(CloudDocument doc)
    {
        // Closing only removes the pane, and the snapshot is then dropped. The document object
        // still holds its name for the status message.
        RemoveDocumentPane(doc);
        var fr = IsFrenchUi();
        SetStatus(fr ? $"Cloud '{doc.Name}' fermé du panneau d'observation." : $"Cloud '{doc.Name}' closed from the observation pane.");
    }

    private void RefreshDocumentPanes()
    {
        // Each pane is redrawn with the window's current axes, point scale, label setting and 2D
        // mode, which RenderDocumentPane reads from shared state.
        foreach (var doc in _documents)
        {
            RenderDocumentPane(doc);
        }
    }

    /// <summary>
    /// Renders one parked cloud into its own viewport on the same ixnevanian plane, using the
    /// document's own word filter and hidden markers.
    /// </summary>
    private void RenderDocumentPane(CloudDocument doc)
    {
        // Documents whose pane was removed have no viewport and are skipped.
        if (doc.Viewport is null) { return; }
        int xIdx;
        int yIdx;
        int zIdx;
        (xIdx, yIdx, zIdx) = DisplayedDimensionIndices();
        var vp = doc.Viewport;
        var result = doc.Result;
        // Only coordinate vectors longer than maxIdx are drawn. With indices 0, 1 and 2 in 3D, a
        // vector needs at least 3 entries, so a 2-entry vector is skipped. In 2D mode the z index
        // is ignored.
        var maxIdx = _is2DMode ? Math.Max(xIdx, yIdx) : Math.Max(xIdx, Math.Max(yIdx, zIdx));
        var pointScale = GetPointScale();
        var showLabels = ShouldShowLabels();
        vp.Children.Clear();
        vp.Children.Add(new SunLight());
        // The saved camera is cloned so that moving this viewport never changes the stored one.
        // Without a saved camera, the pane starts from a copy of the main map's camera.
        vp.Camera = doc.Camera?.Clone() ?? FactorialMap3D.Camera.Clone();
        DrawAxisLine(new Point3D(-2, 0, 0), new Point3D(2, 0, 0), vp, pointScale);
        DrawAxisLine(new Point3D(0, -2, 0), new Point3D(0, 2, 0), vp, pointScale);
        if (!_is2DMode)
        {
            DrawAxisLine(new Point3D(0, 0, -2), new Point3D(0, 0, 2), vp, pointScale);
        }
        // A filter of "a, b ,," yields {"a","b"}. An empty filter gives a null set, which means no
        // word is filtered out.
        var filterWords = doc.WordFilter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var wordSet = filterWords.Length == 0 ? null : new HashSet<string>(filterWords, StringComparer.OrdinalIgnoreCase);
        // Beyond MaxDocumentPaneLabels, only the most frequent words of this document keep a
        // printed label (frequencies read from its own table, fallback 0) — the full cloud is kept.
        HashSet<string>? labelSet = null;
        // labelSet stays null unless labels are shown and the words exceed the limit, and null
        // means every visible word gets a label. Frequencies come from the table's Signature and
        // Total, TryAdd keeps the first row for a repeated signature, and words missing from the
        // table count as 0.
        if (showLabels && result.RowLabels.Length > MaxDocumentPaneLabels)
        {
            var freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (doc.Table is not null)
            {
                foreach (var r in doc.Table.Rows)
                {
                    freq.TryAdd(r.Signature, r.Total);
                }
            }
            labelSet = result.RowLabels.Where(l => !string.IsNullOrWhiteSpace(l))
                .OrderByDescending(l => freq.TryGetValue(l, out var f) ? f : 0)
                .Take(MaxDocumentPaneLabels).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        var points = new PointsVisual3D { Color = Colors.RoyalBlue, Size = 5.0 * pointScale };
        var labels = new ModelVisual3D();
        var allPoints = new List<Point3D>();
        for (var index = 0; index < result.RowCoordinates.Length; index++)
        {
            if (result.RowCoordinates[index].Length <= maxIdx)
            {
                continue;
            }
            // A blank or missing label becomes "#n" (1-based). The same text is then used for the
            // filter and hidden-row lookups.
            var label = index < result.RowLabels.Length && !string.IsNullOrWhiteSpace(result.RowLabels[index])
                ? result.RowLabels[index]
                : $"#{index + 1}";
            if (wordSet is not null && !wordSet.Contains(label))
            {
                continue;
            }
            if (doc.HiddenRows.Contains(label))
            {
                continue;
            }
            var center = CoordinateToScene(result.RowCoordinates[index], xIdx, yIdx, zIdx);
            points.Points.Add(center);
            // allPoints collects every drawn row and column point so the pane can be framed on
            // them at the end.
            allPoints.Add(center);
            if (showLabels && (labelSet is null || labelSet.Contains(label)))
            {
                labels.Children.Add(MakeCloudLabel(label, center));
            }
        }
        if (points.Points.Count > 0)
        {
            vp.Children.Add(points);
        }
        var columnMesh = new List<(Point3D[] Positions, int[] Indices)>();
        var columnLabels = new ModelVisual3D();
        for (var index = 0; index < result.ColumnCoordinates.Length; index++)
        {
            if (result.ColumnCoordinates[index].Length <= maxIdx)
            {
                continue;
            }
            var label = index < result.ColumnLabels.Length && !string.IsNullOrWhiteSpace(result.ColumnLabels[index])
                ? result.ColumnLabels[index]
                : $"dim {index + 1}";
            if (doc.HiddenCols.Contains(label))
            {
                continue;
            }
            var point = CoordinateToScene(result.ColumnCoordinates[index], xIdx, yIdx, zIdx);
            allPoints.Add(point);
            // All column spheres are gathered into one list and merged below into a single model
            // that shares one material.
            CollectSphereIntoMeshList(columnMesh, point, 0.03 * pointScale, 12, 8);
            if (showLabels)
            {
                columnLabels.Children.Add(MakeCloudLabel(label, point));
            }
        }
        if (columnMesh.Count > 0)
        {
            vp.Children.Add(new ModelVisual3D
            {
                Content = new GeometryModel3D(MergeMeshLists(columnMesh), new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(192, 57, 43))))
            });
        }
        if (labels.Children.Count > 0)
        {
            vp.Children.Add(labels);
        }
        if (columnLabels.Children.Count > 0)
        {
            vp.Children.Add(columnLabels);
        }
        // The pane is framed on its own points only when there is no saved camera and BoundsOf
        // gives a non-null box.
        if (doc.Camera is null && BoundsOf(allPoints) is { } box)
        {
            vp.ZoomExtents(box); // a cloud without a saved camera is framed on its own points.
        }
    }

    /// <summary>
    /// Adopts a parked cloud back as the worksheet on display: the current cloud (if any) is
    /// re-detached into the column at the document's old slot, the document becomes the active one
    /// (tables, angles, camera, hidden points and marked words), and it leaves the column.
    /// </summary>
    private void ActivateDocument(CloudDocument doc)
    {
        // Stale calls, such as a click arriving after the pane was already closed or activated,
        // end here.
        if (!_documents.Contains(doc))
        {
            return;
        }
        var fr = IsFrenchUi();
        // The pane's position is read before removal so the cloud being parked can take the same
        // slot.
        var slot = DocsHost.Children.IndexOf(doc.Pane!);
        RemoveDocumentPane(doc);
        if (_lastResult is not null)
        {
            // This is a shallow capture: the parked document takes over the current result and
            // table objects, and LoadDocument then replaces the window's references instead of
            // changing those objects. The capture must come before LoadDocument, because it reads
            // the fields and text boxes that LoadDocument overwrites.
            var previous = CaptureActiveDocument(deepCopy: false);
            AddDocumentPane(previous);
            // AddDocumentPane appends at the end, so the pane is moved into the old slot unless
            // that slot is already last. With three panes, activating index 0 leaves two, the
            // appended pane makes three, and 0 < 2 moves it to index 0. Activating index 2 gives 2
            // < 2 false, so the pane stays where it belongs. _documents keeps its own order.
            if (previous.Pane is not null && slot >= 0 && slot < DocsHost.Children.Count - 1)
            {
                DocsHost.Children.Remove(previous.Pane);
                DocsHost.Children.Insert(slot, previous.Pane);
            }
        }
        LoadDocument(doc);
        SetStatus(fr ? $"Cloud '{doc.Name}' reconverti en cloud actif (l'ancien rejoint le panneau d'observation)."
                     : $"Cloud '{doc.Name}' reverted to the active cloud (the previous one joins the observation pane).");
    }

    private void LoadDocument(CloudDocument doc)
    {
        // Any running transition and the heartbeat are stopped before the shared state is replaced
        // underneath them.
        AbandonTransitionIfAny();
        StopHeartbeat();
        _lastResult = doc.Result;
        _lastBuiltTable = doc.Table;
        // The lookup is rebuilt from the document's table, keyed by signature, and TryAdd keeps
        // the first row for a repeated signature. Without a table, the lookup stays empty.
        _vocabLookup.Clear();
        if (_lastBuiltTable is not null)
        {
            foreach (var row in _lastBuiltTable.Rows)
            {
                _vocabLookup.TryAdd(row.Signature, row);
            }
        }
        // The filter boxes are restored before rendering, so the redraw and the word-filter tab
        // read the document's values.
        RowsSelectTextBox.Text = doc.WordFilter;
        ColsRemoveTextBox.Text = doc.ColumnsRemoved;
        _cloudAngleX = doc.AngleX;
        _cloudAngleY = doc.AngleY;
        _cloudAngleZ = doc.AngleZ;
        if (doc.Camera is not null)
        {
            FactorialMap3D.Camera = doc.Camera.Clone();
            // This flag makes the next render keep the restored camera instead of reframing the
            // map.
            _keepCameraOnNextRender = true;
        }
        RenderFactorialMap3D(_lastResult);
        PopulateEnrichedCaTables(_lastResult);
        if (_lastBuiltTable is not null)
        {
            RefreshWordFilterTab();
        }
        if (doc.HiddenRows.Count > 0 || doc.HiddenCols.Count > 0)
        {
            // Hidden labels are matched against the window's row and column lists. Saved labels
            // that match no entry are simply not applied.
            var toHide = _cloudRowRowsAll.Where(r => doc.HiddenRows.Contains(r.Label))
                .Concat(_cloudColRows.Where(c => doc.HiddenCols.Contains(c.Label))).ToList();
            if (toHide.Count > 0)
            {
                if (doc.Camera is not null)
                {
                    _keepCameraOnNextRender = true; // the refresh would otherwise re-frame and undo the hide
                }
                SetCloudVisibility(toHide, visible: false);
            }
        }
        if (doc.Marked.Count > 0)
        {
            // The marked words are restored with the window's current mark colour and size, which
            // the document does not store, and no announcement is made.
            ApplyMarquageState(new MarquageState(doc.Marked, _markColor.ToString(), _markSizeMultiplier), announce: false);
        }
        CloudNameLabel.Text = (IsFrenchUi() ? "Cloud : " : "Cloud: ") + doc.Name;
    }

    /// <summary>
    /// Cloud name: the input folder/file name, "_" plus the active partition attribute if any,
    /// "_" plus the P attribute unless it is the default one.
    /// </summary>
    private string CurrentCloudName()
    {
        var path = InputPathTextBox.Text ?? string.Empty;
        // A synthetic path keeps everything after the prefix as the name, with no extension
        // stripping.
        var fullPath = path.StartsWith(SyntheticPrefix, StringComparison.OrdinalIgnoreCase)
            ? path[SyntheticPrefix.Length..]
            : Path.GetFileNameWithoutExtension(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var baseName = fullPath;
        if (string.IsNullOrWhiteSpace(baseName))
        {
            // With no usable path, the table's corpus name is used, and "cloud" when there is no
            // table either.
            baseName = _lastBuiltTable?.CorpusName ?? "cloud";
        }
        var partition = CurrentPartitionAttribute;
        var pAttribute = ReadPAttribute();
        var partName = string.IsNullOrWhiteSpace(partition) ? baseName : $"{baseName}_{partition}";
        return string.Equals(pAttribute, PAttributeDefault, StringComparison.OrdinalIgnoreCase)
            ? partName
            : $"{partName}_{pAttribute}";
    }

    private void PinCurrentCloud_Click(object sender, RoutedEventArgs e)
    {
        var fr = IsFrenchUi();
        if (_lastResult is null)
        {
            SetStatus(fr ? "Chargez un corpus avant d'épingler un cloud." : "Load a corpus before pinning a cloud.");
            return;
        }
        // A copied result is pinned as a layer with align false, under the same name the cloud
        // would have in the column.
        var layer = AddCloudLayer(CloudAlignment.Copy(_lastResult), CurrentCloudName(), InputPathTextBox.Text ?? "", align: false);
        SetStatus(fr ? $"Cloud '{layer.Name}' épinglé sur le plan ixnevanien (panneau Assistance)."
                     : $"Cloud '{layer.Name}' pinned on the ixnevanian plane (Assistant panel).");
    }

    /// <summary>
    /// Unlike pinning, this returns silently when there is no cloud. Its suffix also carries no
    /// serial number, so repeated duplicates get the same name.
    /// </summary>
    private void DuplicateCloudAsLayer()
    {
        var fr = IsFrenchUi();
        if (_lastResult is null)
        {
            return;
        }
        var layer = AddCloudLayer(CloudAlignment.Copy(_lastResult), CurrentCloudName() + (fr ? " (duplicata" : " (copy") + ")", InputPathTextBox.Text ?? "", align: false);
        SetStatus(fr ? $"Cloud courant ajouté en nouveau nuage '{layer.Name}'." : $"Current cloud added as new cloud '{layer.Name}'.");
    }
}
