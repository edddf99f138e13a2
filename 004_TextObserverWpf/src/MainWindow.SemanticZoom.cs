/*
 * Drives the partition drill-down (semantic zoom) of the 3D factorial map, and also swaps the
 * segment panel's texts between French and English. A background timer turns the camera distance
 * into a zoom factor relative to a reference distance. It also finds the visible column point
 * nearest the mouse, or the map centre, and hands both to SemanticZoomController, whose Enter or
 * Exit decision starts entering or leaving a partition. Each level is a DrillLevel kept on
 * _drillStack, with _drillCurrent, _lastResult and _lastBuiltTable pointing at the level on
 * screen. Every camera reset clears the zoom reference and pauses evaluation, so the zoom left
 * over from the reset cannot trigger another move at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Collections;
using System.Windows.Media.Animation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Serilog;
using System.Windows.Documents;
using HelixToolkit.Wpf;
using Microsoft.AspNetCore.SignalR.Client;
using TextObserver.Core;
using TextObserver.R;
using TextObserver.Bridge;
using System.Threading.Tasks;

namespace TextObserver.Wpf;

/// <summary>
/// Main TextObserver window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Flips every UI string of the segment panel between French
    /// and English.
    /// </summary>
    /// <param name="fr">True for French, false for English.</param>
    private void ApplySegmentsLanguage(bool fr)
    {
        // TabItem is a HeaderedContentControl: its tab title is Header.
        SegmentsTabItem.Header = fr ? ala.axg.jx() : ala.axg.jX();
        // Each assignment takes the first call when fr is true and the second otherwise; where
        // both sides call the same member, the text is the same in both languages.
        SegmentsRangeLabel.Text = fr ? ala.axg.jy() : ala.axg.jY();
        SegmentsToLabel.Text    = fr ? ala.axg.Ep() : ala.axg.jZ();
        SegmentsFormsLabel.Text = fr ? ala.axg.KA() : ala.axg.jz();
        SegmentsMinFreqLabel.Text = fr ? ala.axg.KB() : ala.axg.Ka();
        SegmentsTimesLabel.Text   = fr ? ala.axg.KC() : ala.axg.Kb();
        SegmentsMaximalOnlyCheckBox.Content = fr ? ala.axg.KD() : ala.axg.Kc();
        SegmentsPunctuationCheckBox.Content = fr ? ala.axg.KE() : ala.axg.Kd();
        SegmentsPunctuationCheckBox.ToolTip = fr ? ala.axg.KF() : ala.axg.Ke();
        SegmentsMaximalOnlyCheckBox.ToolTip = fr ? ala.axg.KG() : ala.axg.Kf();
        SegmentsRunButton.Content = fr ? ala.axg.iK() : ala.axg.Kg();
        SegmentsCsvButton.Content = fr ? ala.axg.aA() : ala.axg.aA();
        SegmentsFilterLabel.Text  = fr ? ala.axg.KH() : ala.axg.hb();
        SegLengthColumn.Header    = fr ? ala.axg.cS() : ala.axg.Kh();
        SegTextColumn.Header      = fr ? ala.axg.jU() : ala.axg.jU();
        SegFreqColumn.Header      = fr ? ala.axg.cr() : ala.axg.cr();
        SegPartsColumn.Header     = fr ? ala.axg.cR() : ala.axg.cq();
        SegMaximalColumn.Header   = fr ? ala.axg.KI() : ala.axg.KI();
    }

    // ------------------------------------------------------------------
    // Semantic zoom (partition drill-down).
    // ------------------------------------------------------------------
    #region Semantic zoom

    private SemanticZoomController _semanticZoom => _semanticZoomInstance ??= new SemanticZoomController(_drillOptions);

    /// <summary>
    /// A zero reference makes the next CurrentZoomFactor call adopt the camera distance of that
    /// moment as the new 1× reference.
    /// </summary>
    private void InvalidateDrillZoomReference() => _drillReferenceDistance = 0;

    /// <summary>
    /// A perspective camera is measured by the length of its look direction and an orthographic one
    /// by its width; any other camera, or none, gives 0, which CurrentZoomFactor turns into a zoom
    /// of 1.
    /// </summary>
    private double CameraDistance()
        => FactorialMap3D.Camera switch
        {
            PerspectiveCamera pc => pc.LookDirection.Length,
            OrthographicCamera oc => oc.Width,
            _ => 0,
        };
    // Polls the zoom every 200 ms and tracks the mouse position over the map.
    private void InitialiseSemanticZoom()
    {
        // Background priority lets this polling give way to input and rendering work on the
        // dispatcher.
        _drillWatchTimer = new DispatcherTimer(DispatcherPriority.Background);
        _drillWatchTimer.Interval = TimeSpan.FromMilliseconds(200);
        _drillWatchTimer.Tick += (_, _) => EvaluateSemanticZoom();
        _drillWatchTimer.Start();
    
        FactorialMap3D.MouseMove += (_, e) =>
        {
            // The position is in the viewport's own coordinates, the same space Point3DtoPoint2D
            // returns, so the two can be compared directly in NearestPartitionToAim.
            _drillMousePosition = e.GetPosition(FactorialMap3D);
        };
    
        FactorialMap3D.MouseLeave += (_, _) =>
        {
            // A null position makes NearestPartitionToAim aim at the centre of the map instead.
            _drillMousePosition = null;
        };
    }
    
    // After a camera reset (partition exit), freeze the zoom evaluation until the
    // animation has visibly finished, so the weak residual zoom does not
    // immediately re-descend and pile levels back up again.
    private void HoldZoomEvaluation(TimeSpan duration)
        => _drillSettledAfter = DateTime.UtcNow + duration;
    
    /// <summary>
    /// Stays true until the moment last set by HoldZoomEvaluation has passed.
    /// </summary>
    private bool ZoomEvaluationOnHold => DateTime.UtcNow < _drillSettledAfter;
    
    private double CurrentZoomFactor()
    {
        // The factor is reference distance divided by current distance: with a reference of 10 and
        // the camera now at 4 it is 2.5 (zoomed in), and at 20 it is 0.5.
        double cameraDistance = CameraDistance();
        // A distance near zero would make the division blow up, so it counts as no zoom.
        if (cameraDistance < 1e-6) { return 1; }
        // The first call after the reference is cleared captures the current distance and reports
        // exactly 1.
        if (_drillReferenceDistance < 1e-6) { _drillReferenceDistance = cameraDistance; return 1; }
        return _drillReferenceDistance / cameraDistance;
    }
    
    // Nearest visible partition to the current aim: the screen distance to
    // the mouse position, or to the centre of the map when the mouse is
    // not over it.
    private (string? Part, double Distance) NearestPartitionToAim()
    {
        // With no points there is no candidate, and a MaxValue distance can never fall inside the
        // entry radius.
        if (_renderedPoints.Count == 0) { return (null, double.MaxValue); }
        Point aim = _drillMousePosition
                    ?? new Point(FactorialMap3D.ActualWidth / 2, FactorialMap3D.ActualHeight / 2);
        // A viewport with no size cannot give meaningful projections, so no candidate is reported.
        if (FactorialMap3D.ActualWidth <= 0 || FactorialMap3D.ActualHeight <= 0) { return (null, double.MaxValue); }
    
        string? best = null;
        var bestDistance = double.MaxValue;
        foreach (RenderedPoint point in _renderedPoints)
        {
            // Only column points count, and hidden column labels are not candidates even though
            // they are still in _renderedPoints.
            if (point.IsRow || _hiddenColLabels.Contains(point.Label)) { continue; }
            Point screen = Viewport3DHelper.Point3DtoPoint2D(FactorialMap3D.Viewport, point.Pos);
            // A projection that gives NaN or infinity for X cannot be measured, so that point is
            // skipped.
            if (double.IsNaN(screen.X) || double.IsInfinity(screen.X)) { continue; }
            double deltaX = screen.X - aim.X;
            double deltaY = screen.Y - aim.Y;
            var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            // The comparison is strict, so when two points are equally close the one earlier in
            // _renderedPoints wins.
            if (distance >= bestDistance) { continue; }
            bestDistance = distance;
            best = point.Label;
        }
    
        return (best, bestDistance);
    }
    
    private void EvaluateSemanticZoom()
    {
        // Each blocking condition also hides the hint, so the badge does not stay visible while
        // zoom decisions are suspended.
        if (_drillBusy || ZoomEvaluationOnHold || !SemanticZoomAppliesToCurrentMode || _lastResult is null)
        {
            HideDrillHint();
            return;
        }
    
        // Reading the zoom can itself set the reference distance when it was just cleared.
        double zoom = CurrentZoomFactor();
        // The candidate is the nearest column point of the displayed map.
        var (part, distance) = NearestPartitionToAim();
        // The hint is refreshed before the controller decides, so it reflects the same part and
        // distance.
        UpdateDrillHint(zoom, part, distance);
    
        // A refusal only holds while the pinpointed partition is the same one.
        if (!string.Equals(part, _drillRefusedPart, StringComparison.OrdinalIgnoreCase))
        {
            // Moving the aim to another part, or to none, lifts a refusal, so the refused part can
            // be proposed again later.
            _drillRefusedPart = null;
        }
    
        // Any other decision from Update needs no action here.
        switch (_semanticZoom.Update(zoom, part, distance))
        {
            case SemanticZoomController.Decision.Enter:
                string? target = _semanticZoom.PendingPart;
                if (target is not null && !string.Equals(target, _drillRefusedPart, StringComparison.OrdinalIgnoreCase))
                {
                    // The entry is started without awaiting it, so this timer tick returns at
                    // once; a part refused earlier is not entered again while it stays under the
                    // aim.
                    _ = EnterPartitionAsync(target);
                }
                break;
            case SemanticZoomController.Decision.Exit:
                // ExitPartition itself does nothing at the root or with an empty stack.
                ExitPartition();
                break;
        }
    }
    
    // The hint badge, shown once the zoom reaches 65 % of the entry threshold.
    private void UpdateDrillHint(double zoom, string? part, double distance)
    {
        // The hint appears from 65 % of the entry zoom: with EnterZoom 2.0 it shows from a factor
        // of 1.3.
        const double showBelowZoom = 0.65;
        double showFrom = _drillOptions.EnterZoom * showBelowZoom;
        // The hint is only offered where a descent is possible: at the root, or at a level whose
        // controller still allows going deeper.
        bool show = (_semanticZoom.Level == 0 || _semanticZoom.DeeperAllowed)
                    && part is not null
                    && distance <= _drillOptions.EnterRadiusPixels
                    && zoom >= showFrom;
    
        if (!show)
        {
            HideDrillHint();
            return;
        }
    
        // The text is rebuilt only when the hinted part changes; HideDrillHint clears
        // _drillHintedPart, so the next show always rebuilds it.
        if (_drillHintedPart != part)
        {
            _drillHintedPart = part;
            DrillHintText.Text = IsFrenchUi()
                ? $"?? Double-cliquer pour explorer\u202f: {part}"
                : $"\u25CE Double-click to explore: {part}";
        }
        DrillHintBadge.Visibility = Visibility.Visible;
    }
    
    private void HideDrillHint()
    {
        // The guard lets this run while the named badge element is still unset.
        if (DrillHintBadge is null) { return; }
        DrillHintBadge.Visibility = Visibility.Collapsed;
        _drillHintedPart = null;
    }
    
    // ------------------------------------------------------------------
    // Drill-down entry and exit.
    // ------------------------------------------------------------------
    
    // Badge showing the current semantic zoom level: level n is shown as n+1.
    private void UpdateDrillLevelBadge()
    {
        // Same guard for the level badge elements as in HideDrillHint.
        if (DrillLevelText is null) { return; }
        bool fr = IsFrenchUi();
        // Level 0 shows the reference wording; level 2, for example, is shown as level 3 with its
        // path values joined by ×.
        if (_semanticZoom.Level == 0)
        {
            DrillLevelText.Text = fr ? "\u00C0 la photo de r\u00E9f\u00E9rence" : "At the reference level";
            DrillLevelText.Foreground = (Brush)FindResource("Blue");
            DrillLevelBadge.Background = (Brush)FindResource("BlueSoft");
        }
        else
        {
            DrillLevelText.Text = fr
                ? $"Niveau de zoom s\u00E9mantique {_semanticZoom.Level + 1} ({string.Join(" × ", _semanticZoom.Path)}"
                : $"Semantic zoom level {_semanticZoom.Level + 1} ({string.Join(" × ", _semanticZoom.Path)}";
            DrillLevelText.Foreground = Brushes.White;
            // Deeper levels use white text on a fixed blue brush instead of the resource brushes
            // used at the root.
            DrillLevelBadge.Background = new SolidColorBrush(Color.FromRgb(0x2D, 0x7D, 0xD2));
        }
    }
    
    /// <summary>
    /// The key is the path's attribute=value pairs separated by a NUL character, followed directly
    /// by the variable name; a null attribute contributes just "=" and the value.
    /// </summary>
    private static string DrillKey(IEnumerable<PartitionDrillDown.Filter> path, string variable)
        => string.Join('\u0000', path.Select(f => f.Attribute + "=" + f.Value)) + "" + variable;
    
    // Current drill path (empty at the root).
    private IReadOnlyList<PartitionDrillDown.Filter> CurrentDrillPath
        => _drillCurrent?.Path ?? Array.Empty<PartitionDrillDown.Filter>();
    
    private async Task<PartitionDrillDown.FineCorpus?> LoadDrillFineAsync(string source)
    {
        // A corpus already loaded from the same source, compared without regard to case, is reused
        // without reading it again.
        if (_drillFine is not null && string.Equals(_drillFineSource, source, StringComparison.OrdinalIgnoreCase))
        {
            return _drillFine;
        }
        // Loading runs on the thread pool to keep the window responsive; the await then resumes on
        // the UI thread, where the fields below are set.
        var fine = await Task.Run(() => PartitionDrillDown.LoadFine(source));
        // An empty corpus returns null and leaves the previous cache untouched.
        if (fine.Segments.Count == 0) { return null; }
        _drillFine = fine;
        _drillFineSource = source;
        // Levels cached for the previous corpus no longer match the new one, so the drill cache is
        // emptied.
        _drillCache.Clear();
        return fine;
    }
    
    // Filter to apply to `part` from the current level: inside a drill level,
    // on its variable (none for the whole corpus); at the root, on the
    // partitioning attribute when the fine corpus knows it, otherwise on the
    // part alone.
    private PartitionDrillDown.Filter FilterFor(string part, PartitionDrillDown.FineCorpus fine)
    {
        string? attribute;
        if (_drillCurrent is not null)
        {
            // The whole-corpus variable maps to a null attribute, so the filter then uses the part
            // value alone.
            attribute = _drillCurrent.Variable == MainWindow.AllVariablesLabel
                ? null
                : _drillCurrent.Variable;
        }
        else
        {
            attribute = CurrentPartitionAttribute;
            // At the root the partition attribute is kept only if at least one fine segment
            // carries it among its attributes.
            if (attribute is not null
                && !fine.Segments.Any(s => s.Attributes != null && s.Attributes.ContainsKey(attribute)))
            {
                attribute = null;
            }
        }
        // For example, at the root with partition attribute "Author" and part "Hugo", this gives
        // Filter("Author", "Hugo").
        return new PartitionDrillDown.Filter(attribute, part);
    }
    
    // Explicit entry into the partition under the aim.
    private void EnterPartitionExplicitly(string part) => _ = EnterPartitionAsync(part);
    
    /// <summary>
    /// Builds the display name from the path values joined by ×, followed by the column count of
    /// the built table and the level's variable.
    /// </summary>
    private static string DrillName(IReadOnlyList<PartitionDrillDown.Filter> path, PartitionDrillDown.Result built)
        => string.Join(" × ", path.Select(f => f.Value)) + $" ({built.Table.ColumnNames.Count} · {built.Variable}";
    
    /// <summary>
    /// Only the special whole-corpus label is translated; any other variable name is shown as it
    /// is.
    /// </summary>
    private static string DrillVariableLabel(string variable, bool fr)
        => variable == AllVariablesLabel ? (fr ? "Corpus entier" : "Whole corpus") : variable;
    
    // Views a drill level (freshly built or retrieved in memory). `subs`: null
    // means "recompute from the fine corpus", a list is sub-variables already
    // available.
    private void ShowDrillLevel(DrillLevel level, IReadOnlyList<PartitionDrillDown.SubVariable>? subs,
        PartitionDrillDown.FineCorpus? fine)
    {
        bool fr = IsFrenchUi();
        // A newly shown level starts with no refused part.
        _drillRefusedPart = null;
        _drillCurrent = level;
        // Other views read _lastResult and _lastBuiltTable, so from here on they work on this
        // level's data.
        _lastResult = level.Result;
        _lastBuiltTable = level.Table;
        RenderFactorialMap3D(level.Result);
        CloudNameLabel.Text = (fr ? "Karte : " : "Map: ") + level.Name;
        DrillBannerText.Text = $"Partition zoom: {string.Join(" × ", level.Path.Select(f => f.Value))}";
    
        // With no sub-variable list and no fine corpus, the combo gets only the whole-corpus
        // entry.
        subs ??= fine is null
            ? Array.Empty<PartitionDrillDown.SubVariable>()
            : PartitionDrillDown.AvailableSubVariables(fine.Segments, level.Path);
        // The flag stops the clearing and selection done in code from reaching
        // DrillVariableCombo_SelectionChanged, and the finally block resets it even if filling
        // fails.
        _suspendDrillVariableEvents = true;
        try
        {
            DrillVariableCombo.Items.Clear();
            foreach (PartitionDrillDown.SubVariable s in subs)
            {
                DrillVariableCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"{s.Attribute} ({s.PartCount})",
                    Tag = s.Attribute,
                });
            }
            DrillVariableCombo.Items.Add(new ComboBoxItem
            {
                Content = fr ? "Corpus entier" : "Whole corpus",
                Tag = AllVariablesLabel,
            });
            // The item whose Tag matches the level's variable becomes selected; if none matches,
            // the combo ends up with nothing selected.
            DrillVariableCombo.SelectedItem = DrillVariableCombo.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == level.Variable);
        }
        finally { _suspendDrillVariableEvents = false; }
    
        DrillBanner.Visibility = Visibility.Visible;
        // A whole-corpus level has no variable to split on, so the controller is told not to go
        // deeper from it.
        _semanticZoom.DeeperAllowed = level.Variable != AllVariablesLabel;
        UpdateDrillLevelBadge();
    }
    
    // Switching the variable of the current drill level: go back to the
    // parent level, then enter the same part again on the chosen variable.
    private async void DrillVariableCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made in code, changes at the root and changes made during a drill operation are
        // all ignored.
        if (_suspendDrillVariableEvents || _drillCurrent is null || _drillBusy) { return; }
        if (DrillVariableCombo.SelectedItem is not ComboBoxItem { Tag: string variable }) { return; }
        if (variable == _drillCurrent.Variable) { return; }
        if (_drillStack.Count == 0) { return; }
        // The last filter of the path holds the part being shown, which is entered again under the
        // new variable.
        string part = _drillCurrent.Path[_drillCurrent.Path.Count - 1].Value;
        DrillLevel previous = _drillStack[_drillStack.Count - 1];
        _drillStack.RemoveAt(_drillStack.Count - 1);
        // A parent with an empty path is the root, which is stored as a null _drillCurrent so that
        // FilterFor handles it as the root.
        _drillCurrent = previous.Path.Count == 0 ? null : previous;
        // The controller steps up one level too, so its level stays in step with the stack before
        // the new descent.
        _semanticZoom.ConfirmExit(); // return to the former parent level, then descend again
        await EnterPartitionAsync(part, variable);
    }
    
    // Exit button: one drill-down level up.
    private void DrillExit_Click(object sender, RoutedEventArgs e) => ExitPartition();
    
    private void ExitPartition()
    {
        // At the root, or with nothing saved on the stack, there is no level to go back to.
        if (_semanticZoom.Level == 0 || _drillStack.Count == 0) { return; }
        bool fr = IsFrenchUi();
        _semanticZoom.ConfirmExit();
        HideDrillHint();
        _drillRefusedPart = null;
    
        // The stack's top entry is the level to return to, and it is removed so that the stack
        // depth follows the controller level.
        DrillLevel previous = _drillStack[_drillStack.Count - 1];
        _drillStack.RemoveAt(_drillStack.Count - 1);
    
        // An empty path marks the root analysis, which has no banner and no variable combo.
        if (previous.Path.Count == 0)
        {
            _drillCurrent = null;
            _lastResult = previous.Result;
            _lastBuiltTable = previous.Table;
            RenderFactorialMap3D(previous.Result);
            CloudNameLabel.Text = previous.Name;
            DrillBanner.Visibility = Visibility.Collapsed;
            UpdateDrillLevelBadge();
            SetStatus(fr ? "Retour à l'analyse globale." : "Returned to the overall analysis.");
        }
        else
        {
            // The parent is shown with no sub-variable list, so its choices are recomputed from
            // the cached fine corpus.
            ShowDrillLevel(previous, null, _drillFine);
            string parentValue = previous.Path[previous.Path.Count - 1].Value;
            SetStatus(fr
                ? $"Zoom de partition\u202f: retour vers « {parentValue} »."
                : $"Partition zoom\u202f: back towards \"{parentValue}\".");
        }
        // Both branches end with the camera reset, which also clears the zoom reference and pauses
        // evaluation.
        AnimateCameraToOverview();
    }
    
    // Clears the semantic zoom control and every drill-down structure.
    private void ResetSemanticZoom()
    {
        // The cached fine corpus is kept; ForgetDrillCorpus is what drops it.
        _semanticZoom.Reset();
        _drillRefusedPart = null;
        _drillStack.Clear();
        _drillCurrent = null;
        // The banner may still be unset, as with the badges.
        if (DrillBanner is not null) { DrillBanner.Visibility = Visibility.Collapsed; }
        UpdateDrillLevelBadge();
        HideDrillHint();
    }
    
    // Drops the cached fine corpus and the drill-down cache.
    private void ForgetDrillCorpus()
    {
        _drillFine = null;
        _drillFineSource = null;
        _drillCache.Clear();
    }
    
    // Smooth return to the original overview.
    private void AnimateCameraToOverview()
    {
        // Only a perspective camera is animated back; any other camera is left where it is.
        if (FactorialMap3D.Camera is not PerspectiveCamera cam) { return; }
    
        // Starting from the settled pose keeps the new animations from fighting any that are still
        // running.
        ReleaseCameraAnimations();
    
        // The look direction is the exact negation of the position, so the camera aims at the
        // origin from a distance of √43, about 6.56.
        var target = new Point3D(3, 3, 5);
        var lookAt = new Vector3D(-3, -3, -5);
        var duration = TimeSpan.FromMilliseconds(750);
    
        // The overview distance becomes the new 1× reference, and evaluation pauses for 1000 ms in
        // all, 250 ms beyond the 750 ms animation.
        InvalidateDrillZoomReference();
        HoldZoomEvaluation(duration + TimeSpan.FromMilliseconds(250));
    
        var eased = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var posAnim = new Point3DAnimation(cam.Position, target, duration) { EasingFunction = eased };
        // On completion the final value is written and the animation removed, so the property is
        // no longer held by the animation and can be moved again.
        posAnim.Completed += (_, _) =>
        {
            cam.Position = target;
            cam.BeginAnimation(PerspectiveCamera.PositionProperty, null);
        };
        var lookAnim = new Vector3DAnimation(cam.LookDirection, lookAt, duration) { EasingFunction = eased };
        lookAnim.Completed += (_, _) =>
        {
            cam.LookDirection = lookAt;
            cam.BeginAnimation(PerspectiveCamera.LookDirectionProperty, null);
        };
    
        cam.BeginAnimation(PerspectiveCamera.PositionProperty, posAnim);
        cam.BeginAnimation(PerspectiveCamera.LookDirectionProperty, lookAnim);
    }
    
    // Cancel any still-running camera animation and snap the camera to its
    // current resting place, so the next animation starts from the true pose.
    private void ReleaseCameraAnimations()
    {
        var cam = FactorialMap3D.Camera;
        if (cam is null) { return; }
        // The current values, animated ones included, are read before the animations are removed
        // and then written back, so the camera stays where it visibly is.
        Point3D pos = cam.Position;
        Vector3D look = cam.LookDirection;
        cam.BeginAnimation(ProjectionCamera.PositionProperty, null);
        cam.BeginAnimation(ProjectionCamera.LookDirectionProperty, null);
        cam.Position = pos;
        cam.LookDirection = look;
    }
    
    // Returns the label visual of `label`, creating it on an on-demand layer
    // when the map does not show one yet.
    HelixToolkit.Wpf.BillboardTextVisual3D? EnsureLabelVisual(string label)
    {
        // A label that already has a visual, shown normally or on demand, is returned as is.
        if (_labelVisuals.TryGetValue(label, out HelixToolkit.Wpf.BillboardTextVisual3D? found)) { return found; }
        // The lookup ignores case and takes the first matching rendered point.
        int i = _renderedPoints.FindIndex(p => string.Equals(p.Label, label, StringComparison.OrdinalIgnoreCase));
        if (i < 0) { return null; }
        RenderedPoint p = _renderedPoints[i];
        // A new layer is made when none exists or the old one is no longer among the viewport's
        // children.
        if (_onDemandLabels is null || !FactorialMap3D.Children.Contains(_onDemandLabels))
        {
            _onDemandLabels = new ModelVisual3D();
            FactorialMap3D.Children.Add(_onDemandLabels);
        }
        var label2 = TextObserver.Wpf.MainWindow.MakeCloudLabel(p.Label, p.Pos);
        _onDemandLabels.Children.Add(label2);
        // The new visual is registered under the point's own spelling of the label, with the
        // default brush and size of 14 that later styling can restore.
        _labelVisuals[p.Label] = label2;
        _labelDefaultBrush[p.Label] = TextObserver.Wpf.MainWindow.CloudLabelBrush;
        _labelDefaultFontSize[p.Label] = 14;
        return label2;
    }
    
    // Removes the on-demand labels that are not being animated, and the
    // on-demand layer itself once it is empty.
    void DropOnDemandLabels()
    {
        if (_onDemandLabels is null) { return; }
        // The children are copied to a list first, because they are removed while being walked.
        foreach (BillboardTextVisual3D t in _onDemandLabels.Children.OfType<BillboardTextVisual3D>().ToList())
        {
            // Labels still being animated stay until their animation no longer needs them.
            if (_animatedLabels.Contains(t.Text)) { continue; }
            _onDemandLabels.Children.Remove(t);
            _labelVisuals.Remove(t.Text);
            _labelDefaultBrush.Remove(t.Text);
            _labelDefaultFontSize.Remove(t.Text);
        }
        // Once every on-demand label has gone, the empty layer is taken out of the viewport as
        // well.
        if (_onDemandLabels.Children.Count == 0)
        {
            FactorialMap3D.Children.Remove(_onDemandLabels);
            _onDemandLabels = null;
        }
    }
    List<FormesSpecifRow> SpecificFormsToShow()
    {
        // The selected rows are used when there are any; otherwise all rows of the grid's source,
        // or none if that source is not a sequence of these rows.
        List<FormesSpecifRow> selected = FormesSpecifGrid.SelectedItems.OfType<FormesSpecifRow>().ToList();
        return selected.Count > 0 ? selected : (FormesSpecifGrid.ItemsSource as IEnumerable<FormesSpecifRow> ?? Array.Empty<FormesSpecifRow>()).ToList();
    }
    
    bool CloudIsReady(bool fr)
    {
        // The map counts as ready only with an analysis result and at least one label visual;
        // otherwise the user is told to run an analysis first, and false is returned.
        if (_lastResult is not null && _labelVisuals.Count > 0) { return true; }
        System.Windows.MessageBox.Show(this,
            fr ? "Lancez d'abord une analyse pour avoir les formes à montrer."
               : "Run an analysis first to have the forms to show.",
            fr ? "Corpus" : "Corpus",
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }
    #endregion
}
