/*
 * Nested types hold the state for animating the 3D point cloud from one analysis result to
 * another, alongside small records and a toggle used by the window's grids and lists. A
 * CloudTransition pairs the From and To results with one TransitionFamily for rows and one for
 * columns. Each family keeps point visuals, position and label arrays, and ColumnMarker objects
 * that are moved with MoveTo and faded with SetAlpha as the transition runs. LexicalColumnChoice
 * reports toggles both through INotifyPropertyChanged and through a plain Changed callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using TextObserver.Core;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    /// <summary>One labelled or spherical marker in the 3D cloud, moved and faded during a transition.</summary>
    private sealed class ColumnMarker
    {
        public required Visual3D Visual { get; init; }

        public TranslateTransform3D? Translate { get; init; }

        public SolidColorBrush? SphereBrush { get; init; }

        public BillboardTextVisual3D? Glyph { get; init; }

        /// <summary>
        /// Glyph takes precedence: a marker with a glyph only updates its billboard position;
        /// otherwise the translate offsets are set, and a marker with neither is left where it is.
        /// </summary>
        public void MoveTo(Point3D p)
        {
            if (Glyph != null)
            {
                Glyph.Position = p;
                return;
            }
            if (Translate == null)
            {
                return;
            }
            Translate.OffsetX = p.X;
            Translate.OffsetY = p.Y;
            Translate.OffsetZ = p.Z;
        }

        /// <summary>
        /// Only the alpha of baseColor is replaced, so alpha 128 over opaque red gives
        /// half-transparent red. A sphere brush is recoloured in place, while a glyph receives a
        /// fresh brush on each call.
        /// </summary>
        public void SetAlpha(byte alpha, Color baseColor)
        {
            Color color = Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
            if (SphereBrush != null)
            {
                SphereBrush.Color = color;
                return;
            }
            if (Glyph != null)
            {
                Glyph.Foreground = new SolidColorBrush(color);
            }
        }
    }

    /// <summary>The points of one side (rows or columns) of a cloud transition.</summary>
    private sealed class TransitionFamily
    {
        public PointsVisual3D? Stable;
        public PointsVisual3D? Vanishing;
        public PointsVisual3D? Appearing;

        public required Color BaseColor { get; init; }

        public required bool IsRow { get; init; }

        /// <summary>
        /// Yields whichever of the three point visuals are set, then the marker visuals in stable,
        /// vanishing, appearing order. A family that was never filled yields nothing, because the
        /// marker arrays start empty.
        /// </summary>
        public IEnumerable<Visual3D> PointVisuals()
        {
            if (Stable != null)
            {
                yield return Stable;
            }
            if (Vanishing != null)
            {
                yield return Vanishing;
            }
            if (Appearing != null)
            {
                yield return Appearing;
            }
            foreach (ColumnMarker marker in StableMarkers)
            {
                yield return marker.Visual;
            }
            foreach (ColumnMarker marker in VanishMarkers)
            {
                yield return marker.Visual;
            }
            foreach (ColumnMarker marker in AppearMarkers)
            {
                yield return marker.Visual;
            }
        }

        /// <summary>
        /// Positions are drawn from both StableA and StableB, followed by the vanishing and
        /// appearing positions. An unfilled family gives an empty sequence.
        /// </summary>
        public IEnumerable<Point3D> AllPositions()
        {
            return StableA.Concat(StableB).Concat(VanishPos).Concat(AppearPos);
        }

        /// <summary>
        /// Every array starts empty rather than null, so PointVisuals and AllPositions can
        /// enumerate before a transition fills them.
        /// </summary>
        public Point3D[] StableA = [];
        public Point3D[] StableB = [];
        public string[] StableLabels = [];
        public int[] StableToIndex = [];
        public ColumnMarker[] StableMarkers = [];
        public Point3D[] VanishPos = [];
        public string[] VanishLabels = [];
        public Point3D[] AppearPos = [];
        public string[] AppearLabels = [];
        public int[] AppearToIndex = [];
        public ColumnMarker[] VanishMarkers = [];
        public ColumnMarker[] AppearMarkers = [];
        public BillboardTextVisual3D[] StableLabelVisuals = [];
        public int[] StableLabelPoint = [];
        public readonly ModelVisual3D StableLabelHost = new();
        public readonly ModelVisual3D VanishLabelHost = new();
        public readonly ModelVisual3D AppearLabelHost = new();
        public int[] MarkedStable = [];
    }

    /// <summary>A transition between two analyses, with its row and column families.</summary>
    private sealed class CloudTransition
    {
        public bool LabelsSwapped;

        public required AnalysisResult From { get; init; }

        public required AnalysisResult To { get; init; }

        public required TransitionFamily Rows { get; init; }

        public required TransitionFamily Cols { get; init; }
    }

    /// <summary>A lexical column the user can switch on or off.</summary>
    public sealed class LexicalColumnChoice : INotifyPropertyChanged
    {
        /// <summary>
        /// New choices start active.
        /// </summary>
        private bool _isActive = true;

        public bool IsActive
        {
            get => _isActive;
            set
            {
                // Setting the same value returns early, so neither PropertyChanged nor Changed
                // fires.
                if (_isActive == value)
                {
                    return;
                }
                _isActive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
                // PropertyChanged listeners are notified before the Changed callback runs.
                Changed?.Invoke();
            }
        }

        public Action? Changed { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Name { get; init; } = string.Empty;
    }

    public sealed record SegmentGridRow(int Length, string Text, int Frequency, string Parts, string Maximal, IReadOnlyList<string> PerPart);

    private sealed record DrillLevel(IReadOnlyList<PartitionDrillDown.Filter> Path, AnalysisResult Result, string Name, string Variable, VocabularyTable Table);

    private sealed record TerminalRow(string Line, Brush Colour, AppLogLevel Level, string Search);

    public sealed record TrajectoryGridRow(string Part, string PartSize, string Frequency, string PerTenThousand, string Specificity, string Neighbours);

}
