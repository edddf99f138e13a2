using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using TextObserver.Core;
using TextObserver.Core.Collaboration;

namespace TextObserver.Wpf;

/// <summary>
/// The dataset sequence: animated transitions between two clouds (matched labels move, the
/// others fade out or in) and the play / step controls of the animation panel.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// True between StartAnimation and StopAnimation; PlayPause_Click reads it to choose between
    /// pause and play.
    /// </summary>
    private bool _animRunning;

    /// <summary>Builds one side (rows or columns) of a transition: labels in both clouds move, the others vanish or appear.</summary>
    private TransitionFamily BuildFamily(string[] fromLabels, double[][] fromCoords, string kind,
        string[] toLabels, double[][] toCoords, int x, int y, int z, int maxDim, Color color, double pointScale,
        bool isRow, Func<string, bool> visible, bool showLabels, HashSet<string>? fromBudget, HashSet<string>? toBudget,
        HashSet<string> marked)
    {
        // Labels are matched case-insensitively, and TryAdd keeps the first point under a label,
        // so labels differing only in case count as one point. A point with no coordinate at
        // maxDim is dropped. A blank label becomes kind plus its 1-based index, so index 2 gives
        // kind followed by "3".
        Dictionary<string, (Point3D Pos, int Index)> Place(string[] labels, double[][] coords)
        {
            var map = new Dictionary<string, (Point3D, int)>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < coords.Length; i++)
            {
                if (coords[i].Length <= maxDim) continue;
                var label = i < labels.Length && !string.IsNullOrWhiteSpace(labels[i]) ? labels[i] : $"{kind}{i + 1}";
                if (visible(label)) map.TryAdd(label, (ToPoint(coords[i], x, y, z), i));
            }
            return map;
        }

        var from = Place(fromLabels, fromCoords);
        var to = Place(toLabels, toCoords);
        // Only labels present in both clouds and visible move; any label that is not visible
        // neither moves nor fades.
        var stable = to.Where(kv => from.ContainsKey(kv.Key)).ToList();
        var vanish = from.Where(kv => !to.ContainsKey(kv.Key)).ToList();
        var appear = to.Where(kv => !from.ContainsKey(kv.Key)).ToList();
        // Rows are drawn smaller than columns: with pointScale 2, row points get size 10 and
        // column points size 18.
        double size = (isRow ? 5.0 : 9.0) * pointScale;
        var fam = new TransitionFamily
        {
            BaseColor = color,
            IsRow = isRow,
            StableLabels = stable.Select(kv => kv.Key).ToArray(),
            StableA = stable.Select(kv => from[kv.Key].Pos).ToArray(),
            StableB = stable.Select(kv => kv.Value.Pos).ToArray(),
            StableToIndex = stable.Select(kv => kv.Value.Index).ToArray(),
            VanishLabels = vanish.Select(kv => kv.Key).ToArray(),
            VanishPos = vanish.Select(kv => kv.Value.Pos).ToArray(),
            AppearLabels = appear.Select(kv => kv.Key).ToArray(),
            AppearPos = appear.Select(kv => kv.Value.Pos).ToArray(),
            AppearToIndex = appear.Select(kv => kv.Value.Index).ToArray(),
        };
        fam.Stable = new PointsVisual3D { Color = color, Size = size, Points = new Point3DCollection(fam.StableA) };
        fam.Vanishing = new PointsVisual3D { Color = color, Size = size, Points = new Point3DCollection(fam.VanishPos) };
        // Appearing points start fully transparent, so frame 0 shows only the source cloud.
        fam.Appearing = new PointsVisual3D { Color = Color.FromArgb(0, color.R, color.G, color.B), Size = size, Points = new Point3DCollection(fam.AppearPos) };
        fam.MarkedStable = Enumerable.Range(0, fam.StableLabels.Length).Where(i => marked.Contains(fam.StableLabels[i])).ToArray();
        if (!showLabels) return fam;

        var labelVisuals = new List<BillboardTextVisual3D>();
        var labelPoints = new List<int>();
        for (int i = 0; i < fam.StableLabels.Length; i++)
        {
            var label = fam.StableLabels[i];
            // A stable label is skipped only when both budgets are given and neither contains it;
            // if either budget is null, every stable label gets a visual.
            if (fromBudget is not null && !fromBudget.Contains(label) && toBudget is not null && !toBudget.Contains(label)) continue;
            var visual = MakeCloudLabel(label, fam.StableA[i]);
            if (fam.MarkedStable.Contains(i)) visual.Foreground = new SolidColorBrush(_markColor);
            labelVisuals.Add(visual);
            labelPoints.Add(i);
            fam.StableLabelHost.Children.Add(visual);
        }
        fam.StableLabelVisuals = labelVisuals.ToArray();
        // Maps each label visual to its index in StableA, so each frame can move the label with
        // its point.
        fam.StableLabelPoint = labelPoints.ToArray();
        for (int i = 0; i < fam.VanishLabels.Length; i++)
            if (fromBudget is null || fromBudget.Contains(fam.VanishLabels[i]))
                fam.VanishLabelHost.Children.Add(MakeCloudLabel(fam.VanishLabels[i], fam.VanishPos[i]));
        for (int i = 0; i < fam.AppearLabels.Length; i++)
            if (toBudget is null || toBudget.Contains(fam.AppearLabels[i]))
                fam.AppearLabelHost.Children.Add(MakeCloudLabel(fam.AppearLabels[i], fam.AppearPos[i]));
        return fam;
    }

    /// <summary>Replaces the scene by the two families of the transition, at its start.</summary>
    private void ShowTransition(CloudTransition transition)
    {
        // AppearLabelHost is left out here; ApplyTransitionFrame swaps it in for VanishLabelHost
        // at mid-course.
        FactorialMap3D.Children.Clear();
        FactorialMap3D.Children.Add(new SunLight());
        AddAxes3D();
        // Old points are dropped so clicks during the transition cannot hit the previous cloud.
        _renderedPoints.Clear();
        InfoPanel.Visibility = Visibility.Collapsed;
        foreach (var fam in new[] { transition.Rows, transition.Cols })
        {
            foreach (var visual in fam.PointVisuals()) FactorialMap3D.Children.Add(visual);
            FactorialMap3D.Children.Add(fam.StableLabelHost);
            FactorialMap3D.Children.Add(fam.VanishLabelHost);
            AddTransitionPoints(fam);
        }
        ApplyTransitionFrame(transition, 0);
    }

    /// <summary>Moves the matched points to their place at <paramref name="t"/> (0..1) and fades the others.</summary>
    private void ApplyTransitionFrame(CloudTransition transition, double t)
    {
        // Ease in and out, so the move starts and ends softly.
        double e = t * t * (3 - 2 * t);
        // At e = 0.5 both alphas are 128.
        byte fadeOut = (byte)Math.Round(255 * (1 - e)), fadeIn = (byte)Math.Round(255 * e);
        foreach (var fam in new[] { transition.Rows, transition.Cols })
        {
            var at = new Point3D[fam.StableA.Length];
            for (int i = 0; i < at.Length; i++)
                at[i] = fam.StableA[i] + (fam.StableB[i] - fam.StableA[i]) * e;
            fam.Stable!.Points = new Point3DCollection(at);
            for (int i = 0; i < fam.StableLabelVisuals.Length; i++)
                fam.StableLabelVisuals[i].Position = at[fam.StableLabelPoint[i]];
            var c = fam.BaseColor;
            fam.Vanishing!.Color = Color.FromArgb(fadeOut, c.R, c.G, c.B);
            fam.Appearing!.Color = Color.FromArgb(fadeIn, c.R, c.G, c.B);
            // Labels of vanishing points leave, and those of appearing points come, at mid-course.
            bool secondHalf = e >= 0.5;
            // The Contains test makes the swap happen once. It is never undone, because t only
            // grows within a transition.
            if (secondHalf && FactorialMap3D.Children.Contains(fam.VanishLabelHost))
            {
                FactorialMap3D.Children.Remove(fam.VanishLabelHost);
                FactorialMap3D.Children.Add(fam.AppearLabelHost);
            }
        }
    }

    /// <summary>Stops a running cloud-to-cloud transition where it is; the caller shows what comes next.</summary>
    private void AbandonTransitionIfAny()
    {
        if (_transition is null) return;
        foreach (var fam in new[] { _transition.Rows, _transition.Cols })
        {
            foreach (var visual in fam.PointVisuals()) FactorialMap3D.Children.Remove(visual);
            FactorialMap3D.Children.Remove(fam.StableLabelHost);
            FactorialMap3D.Children.Remove(fam.VanishLabelHost);
            // Removing AppearLabelHost covers a transition stopped after mid-course.
            FactorialMap3D.Children.Remove(fam.AppearLabelHost);
        }
        _transition = null;
    }

    /// <summary>Turns every dataset of the sequence to the orientation of the newest one.</summary>
    private void AlignSequenceToNewest()
    {
        if (_animDatasets.Count < 2) return;
        var (x, y, z) = DisplayedDimensionIndices();
        var newest = _animDatasets[^1];
        // The newest dataset is left unchanged; every earlier one is aligned to it.
        for (int i = 0; i < _animDatasets.Count - 1; i++)
            _animDatasets[i] = CloudAlignment.Align(newest, _animDatasets[i], x, y, z, out _);
    }

    /// <summary>Starts the transition from the dataset shown towards <paramref name="target"/>.</summary>
    private void BeginTransition(int target)
    {
        AbandonTransitionIfAny();
        // The new transition starts from the previous target, even if the previous transition was
        // stopped before it arrived.
        _animFrom = _animTo;
        _animTo = target;
        _animLerpT = 0;
        // A slider value of zero keeps the previous duration.
        if (AnimSpeedSlider.Value > 0) _animDuration = AnimSpeedSlider.Value;
        // A copy of the marks taken now, so they can be put back on the target cloud on arrival.
        _marquageBeforeTransition = _animatedLabels.ToList();
        _transition = BuildTransition(_animDatasets[_animFrom], _animDatasets[_animTo]);
        ShowTransition(_transition);
        UpdateDatasetLabel();
    }

    /// <summary>Next step of the sequence: a transition towards the next active dataset.</summary>
    private void AnimAdvanceToNext()
    {
        if (_animDatasets.Count < 2) return;
        // The active-dataset sequence is used only when it covers every dataset; otherwise the
        // step wraps, so with 3 datasets, 2 goes to 0.
        int next = _animSequence.Count == _animDatasets.Count ? _animSequence.NextActive(_animTo) : (_animTo + 1) % _animDatasets.Count;
        // No active dataset, or only the one already shown: nothing to play.
        if (next < 0 || next == _animTo) return;
        BeginTransition(next);
    }

    /// <summary>One transition from the dataset shown to <paramref name="datasetIndex"/>, then stop there.</summary>
    private void PlayStepTo(int datasetIndex)
    {
        if (datasetIndex < 0 || datasetIndex >= _animDatasets.Count) return;
        StopAnimation();
        _animSingleStep = true;
        BeginTransition(datasetIndex);
        StartAnimation();
    }

    private void StartAnimation()
    {
        // This sentinel makes the first frame add no progress, so time spent paused does not make
        // the cloud jump.
        _animLastRenderingTime = TimeSpan.MinValue;
        // Unsubscribing first keeps a second start from running the handler twice per frame.
        CompositionTarget.Rendering -= OnAnimationFrame;
        CompositionTarget.Rendering += OnAnimationFrame;
        _animRunning = true;
        PlayPauseButton.Content = "⏸";
    }

    private void StopAnimation()
    {
        CompositionTarget.Rendering -= OnAnimationFrame;
        _animRunning = false;
        PlayPauseButton.Content = "▶";
    }

    private void OnAnimationFrame(object? sender, EventArgs e)
    {
        if (_transition is null)
        {
            StopAnimation();
            return;
        }
        var now = _animClock.Elapsed;
        double elapsed = _animLastRenderingTime == TimeSpan.MinValue ? 0 : (now - _animLastRenderingTime).TotalMilliseconds;
        _animLastRenderingTime = now;
        // The duration is in milliseconds: with 2000 ms and a 16 ms frame, progress grows by 0.008
        // per frame. Math.Max guards against a zero duration.
        _animLerpT = Math.Min(1, _animLerpT + elapsed / Math.Max(1, _animDuration));
        ApplyTransitionFrame(_transition, _animLerpT);
        if (_animLerpT < 1) return;

        // Arrived: the target dataset becomes the shown cloud, with the marks it had before.
        var arrived = _transition.To;
        // Both values are read before AbandonTransitionIfAny clears _transition.
        var marks = _marquageBeforeTransition;
        AbandonTransitionIfAny();
        _lastResult = arrived;
        _keepCameraOnNextRender = true;
        RenderFactorialMap3D(arrived);
        if (marks is { Count: > 0 })
            ApplyMarquageState(new MarquageState(marks, _markColor.ToString(), _markSizeMultiplier), false);
        if (_animSingleStep)
        {
            _animSingleStep = false;
            StopAnimation();
            return;
        }
        AnimAdvanceToNext();
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_animDatasets.Count < 2) return;
        if (_animRunning)
        {
            StopAnimation();
            return;
        }
        _animSingleStep = false;
        // When paused mid-transition, play resumes that same transition instead of starting the
        // next one.
        if (_transition is null) AnimAdvanceToNext();
        StartAnimation();
    }

    private void PrevDataset_Click(object sender, RoutedEventArgs e)
    {
        if (_animDatasets.Count < 2) return;
        // Wraps backwards, so with 3 datasets, 0 goes to 2. A negative index from PreviousActive
        // is ignored by PlayStepTo.
        PlayStepTo(_animSequence.Count == _animDatasets.Count
            ? _animSequence.PreviousActive(_animTo)
            : (_animTo - 1 + _animDatasets.Count) % _animDatasets.Count);
    }

    private void NextDataset_Click(object sender, RoutedEventArgs e)
    {
        if (_animDatasets.Count < 2) return;
        PlayStepTo(_animSequence.Count == _animDatasets.Count
            ? _animSequence.NextActive(_animTo)
            : (_animTo + 1) % _animDatasets.Count);
    }
}
