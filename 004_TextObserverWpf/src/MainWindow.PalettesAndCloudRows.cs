/*
 * Holds the colours, brushes and French stop words that the main window shares, along with small
 * helpers and nested row, document and layer types. Array and JSON readers return a default when
 * an index or key is missing, so the callers do not check bounds. The SVG helpers project label
 * visuals to screen coordinates and write escaped text elements with invariant-culture numbers.
 * CloudPointRow and CloudLayer raise PropertyChanged only when a value really changes.
 * CloudPointRow also has a quiet setter that updates bindings without calling its visibility
 * callback.
 */
using HelixToolkit.Wpf;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using TextObserver.Core;
using TextObserver.R;
using WinForms = System.Windows.Forms;
using Media3D = System.Windows.Media.Media3D;
using TextObserver.Bridge;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    // Cloud layers — qualitative imports rendered as inert backgrounds
    private static readonly Color[] LayerPalette = new Color[]
    {
        Color.FromRgb(46, 139, 87),   // sea green
        Color.FromRgb(142, 68, 173),  // purple
        Color.FromRgb(230, 126, 34),  // orange
        Color.FromRgb(22, 160, 133),  // teal
        Color.FromRgb(194, 24, 91),   // crimson
        Color.FromRgb(127, 140, 141), // slate
        Color.FromRgb(44, 62, 80),    // navy
        Color.FromRgb(183, 149, 11),  // mustard
    };
    private static readonly Color AnimRowColor = Colors.RoyalBlue;
    private static readonly Color AnimColColor = Color.FromRgb(192, 57, 43);
    private static readonly string LexicalActiveHeader = "Colonne lexicale";

    // Resonance summary uses the convention displayed in the UI: red = over, blue = under.
    private static readonly Brush OverUsedBrush = new SolidColorBrush(Color.FromRgb(232, 17, 35));
    private static readonly Brush UnderUsedBrush = new SolidColorBrush(Color.FromRgb(45, 108, 223));
    private static readonly Brush PartitionHighlightBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));
    private static readonly Brush DebugBrush = Frozen(Color.FromRgb(138, 147, 166));
    private static readonly Brush InfoBrush = Frozen(Color.FromRgb(214, 221, 234));
    private static readonly Brush SuccessBrush = Frozen(Color.FromRgb(92, 214, 138));
    private static readonly Brush WarnBrush = Frozen(Color.FromRgb(242, 192, 76));
    private static readonly Brush ErrorBrush = Frozen(Color.FromRgb(255, 107, 107));
    private static readonly SolidColorBrush GoldBrush = new(Color.FromRgb(255, 194, 27));

    /// <summary>
    /// One static client is shared by every MainWindow instance, so calls reuse a single
    /// HttpClient.
    /// </summary>
    private static readonly HttpClient CalibrationHttp = new();

    // ---- Built-in lexical filters -------------------------------------------
    /// <summary>The default French stop-word list (articles, pronouns, prepositions,
    /// negations, auxiliaries, frequent verbs), compared case-insensitively.</summary>
    private static readonly HashSet<string> _defaultStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        // définis
        "le","la","les","l'","un","une","des","du","de","d'","au","aux",
        // pronoms & possessifs
        "je","j'","tu","il","elle","on","ils","elles","me","m'","te","t'","se","s'","nous","vous",
        "mon","ma","mes","ton","ta","tes","son","sa","ses","notre","nos","votre","vos","leur","leurs",
        "ce","cet","cette","ces","qui","que","qu'","quoi","dont","où","soi",
        // prépositions & liaisons
        "à","en","dans","sur","sous","avec","sans","pour","par","chez","vers","entre","comme","ou",
        // négations & adverbes fréquents
        "ne","pas","n'","non","si","ainsi","alors","aussi","donc","ni","plus","très","bien","peu",
        // auxiliaires & copules
        "est","sont","être","suis","es","êtes","étaient","était","été","serait","sera","seront","soit","soient",
        "a","ont","avoir","ai","as","avez","avais","avait","avons","avaient","aura","auront","aurait","eu","eue","eus",
        "étant","avant","puis",
        // verbes très fréquents
        "faire","fait","fais","faut","dit","peut","peuvent","veut","vont","va",
    };

    private static readonly Brush CloudLabelBrush = Brushes.Black;

    /// <summary>
    /// Returns 0 when the array is null or the index is past its end. For example, with v = {1.5,
    /// 2.0} and i = 3 the result is 0 and not an exception.
    /// </summary>
    private static double ValueAt(double[]? v, int i)
    {
        if (v == null || i >= v.Length) return 0;
        return v[i];
    }

    /// <summary>
    /// Returns 0 when the point is missing or its row has no entry for the axis. For example, a row
    /// of two coordinates asked for axis 2 gives 0.
    /// </summary>
    private static double CoordinateAt(double[][] coords, int i, int axis)
    {
        if (i >= coords.Length || coords[i].Length <= axis) return 0;
        return coords[i][axis];
    }

    /// <summary>
    /// Adds a dim-gray two-point line segment directly to the given viewport's children.
    /// </summary>
    private void AddGuideLine(Point3D a, Point3D b, HelixViewport3D viewport)
    {
        var line = new LinesVisual3D { Color = Colors.DimGray, Thickness = 1 };
        line.Points.Add(a);
        line.Points.Add(b);
        viewport.Children.Add(line);
    }

    /// <summary>
    /// In 2D mode the conditional never reads c[zIdx], so zIdx need not be a valid index there.
    /// </summary>
    private Point3D ToPoint(double[] c, int xIdx, int yIdx, int zIdx)
        => new(c[xIdx], c[yIdx], _is2DMode ? 0 : c[zIdx]);

    /// <summary>
    /// Adds the stable points first, then the appearing ones. The loops run to the length of the
    /// position arrays, so the label and index arrays must be at least that long.
    /// </summary>
    private void AddTransitionPoints(TransitionFamily fam)
    {
        for (int i = 0; i < fam.StableB.Length; i++)
            _renderedPoints.Add(new RenderedPoint(fam.StableLabels[i], fam.IsRow, fam.StableToIndex[i], fam.StableB[i]));
        for (int i = 0; i < fam.AppearPos.Length; i++)
            _renderedPoints.Add(new RenderedPoint(fam.AppearLabels[i], fam.IsRow, fam.AppearToIndex[i], fam.AppearPos[i]));
    }

    /// <summary>
    /// Skips blank or non-existent paths and drops duplicates case-insensitively, so the first
    /// spelling added is the one kept.
    /// </summary>
    private static void AddExistingDirectory(string d, List<string> dirs)
    {
        if (string.IsNullOrWhiteSpace(d) || !Directory.Exists(d)) return;
        if (!dirs.Any(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase)))
            dirs.Add(d);
    }

    /// <summary>
    /// Looks up the annotation by the match's start and end token span. It falls back to an empty
    /// string when there is no store or TryGet yields null.
    /// </summary>
    private ConcordanceGridRow ToConcordanceRow(ConcordanceLine l)
        => new(l.MatchIndex, l.LeftContext, l.Keyword,
            _annotationStore?.TryGet(BuildAnnotationKey(l.StartTokenIndex, l.EndTokenIndex)) ?? string.Empty,
            l.RightContext, l.StartTokenIndex, l.EndTokenIndex, l.Partition);

    /// <summary>
    /// Returns the default when the key is absent or its value is JSON null. GetString throws for
    /// values that are neither strings nor null.
    /// </summary>
    private static string ReadString(JsonElement root, string key, string def = "")
    {
        if (!root.TryGetProperty(key, out var value)) return def;
        return value.GetString() ?? def;
    }

    /// <summary>
    /// Accepts points up to 120 units outside the canvas on any side. For example, with svgW = 800,
    /// x = 920 passes and x = 921 fails.
    /// </summary>
    private static bool IsNearCanvas(Point p, double svgW, double svgH)
        => p.X >= -120 && p.X <= svgW + 120 && p.Y >= -120 && p.Y <= svgH + 120;

    /// <summary>
    /// Drops the alpha channel. For example, RGB(46, 139, 87) gives "#2E8B57".
    /// </summary>
    private static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// The ampersand is replaced first so the entities added by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string EscapeXml(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");

    /// <summary>
    /// Writes at most two decimals with a dot separator whatever the UI culture. For example,
    /// 3.14159 gives "3.14" and 5.0 gives "5".
    /// </summary>
    private static string FormatNumber(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Compares each coordinate with an absolute tolerance of 1e-9.
    /// </summary>
    private static bool SamePoint(Point3D a, Point3D b)
        => Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9 && Math.Abs(a.Z - b.Z) < 1e-9;

    /// <summary>
    /// Writes one SVG group of either row or column labels, sharing a fill, font size and weight.
    /// The depth value in each projected tuple is ignored.
    /// </summary>
    private void AppendLabelGroup(StringBuilder sb, IEnumerable<(Point Screen, RenderedPoint Point, double Depth)> projected,
        HelixViewport3D viewport, bool rows, string groupId, string hex, int fontSize, string weight)
    {
        sb.AppendLine($"<g id=\"{groupId}\" fill=\"{hex}\" font-size=\"{fontSize}\" font-weight=\"{weight}\">");
        foreach (var (screen, point, _) in projected.Where(p => p.Point.IsRow == rows))
        {
            // Visuals are keyed by label, so points that share a label share one visual. Only the
            // point the visual actually sits on gets a text element.
            if (!_labelVisuals.TryGetValue(point.Label, out var visual) || !SamePoint(visual.Position, point.Pos))
                continue;
            // The position is reprojected from the label visual. If X comes back as NaN or
            // infinite, the point's precomputed screen position is used instead.
            var at = Viewport3DHelper.Point3DtoPoint2D(viewport.Viewport, visual.Position);
            if (double.IsNaN(at.X) || double.IsInfinity(at.X))
                at = screen;
            // Each text is offset 5 units right and 5 units up from its anchor.
            sb.AppendLine($"<text x=\"{FormatNumber(at.X + 5)}\" y=\"{FormatNumber(at.Y - 5)}\">{EscapeXml(visual.Text ?? point.Label)}</text>");
        }
        sb.AppendLine("</g>");
    }

    /// <summary>
    /// After t is clamped to [0, 1], row colours run from (50, 100, 190) to (30, 80, 255) and
    /// column colours from (200, 80, 50) to (220, 30, 30). For example, a row with t = 0.5 gives
    /// (40, 90, 222), because the int cast truncates 222.5.
    /// </summary>
    private static SolidColorBrush LabelBrush(double t, bool isRow)
    {
        t = Math.Clamp(t, 0, 1);
        if (isRow)
        {
            int r = (int)(50 + t * -20);
            int g = (int)(100 + t * -20);
            int b = (int)(190 + t * 65);
            return new SolidColorBrush(Color.FromArgb(255, (byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(b, 0, 255)));
        }
        int cr = (int)(200 + t * 20);
        int cg = (int)(80 + t * -50);
        int cb = (int)(50 + t * -20);
        return new SolidColorBrush(Color.FromArgb(255, (byte)Math.Clamp(cr, 0, 255), (byte)Math.Clamp(cg, 0, 255), (byte)Math.Clamp(cb, 0, 255)));
    }

    /// <summary>
    /// dim is 1-based and reads percents[dim - 1], with 0 % for any out-of-range dim. For example,
    /// dim 2 with percents {40.2, 18.3} gives "Axis 2 (18.3%)", formatted in the current culture.
    /// The French form puts a space before the percent sign.
    /// </summary>
    private string AxisTitle(int dim, double[] percents)
    {
        double pct = dim >= 1 && dim <= percents.Length ? percents[dim - 1] : 0;
        return IsFrenchUi()
            ? $"Axe {dim} ({pct:F1} %)"
            : $"Axis {dim} ({pct:F1}%)";
    }

    /// <summary>
    /// Labels go into FactorialMap3D as billboard text, so they face the camera at every rotation.
    /// </summary>
    private void AddAxisLabel(string text, Point3D at, Brush brush)
    {
        FactorialMap3D.Children.Add(new BillboardTextVisual3D
        {
            Text = text,
            Position = at,
            Foreground = brush,
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
        });
    }

    /// <summary>
    /// A zero angle adds nothing, so the group holds only real rotations, each one about the given
    /// centre.
    /// </summary>
    private static void AddRotation(Vector3D axis, double angle, Point3D centre, Transform3DGroup group)
    {
        if (angle == 0) return;
        group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(axis, angle), centre));
    }

    // ---- Cloud points list row ──────────────────────────────────────────

    private sealed class CloudPointRow : INotifyPropertyChanged
    {
        /// <summary>
        /// A list entry for one cloud point, with its mass and first three axis coordinates.
        /// </summary>
        public required string Label { get; init; }
        public required bool IsRow { get; init; }
        public double Mass { get; init; }
        public double Axis1 { get; init; }
        public double Axis2 { get; init; }
        public double Axis3 { get; init; }
        /// <summary>
        /// Called only from the Visible setter and never from SetVisibleQuiet.
        /// </summary>
        public Action<CloudPointRow>? VisibilityChanged;

        private bool _visible = true;

        public bool Visible
        {
            get => _visible;
            // An unchanged value does nothing. Otherwise the binding is notified first and the
            // visibility callback runs after it.
            set
            {
                if (_visible == value) return;
                _visible = value;
                OnPropertyChanged(nameof(Visible));
                VisibilityChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Updates the bound checkbox state without calling VisibilityChanged.
        /// </summary>
        public void SetVisibleQuiet(bool value)
        {
            if (_visible == value) return;
            _visible = value;
            OnPropertyChanged(nameof(Visible));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // ---- Cloud document ──────────────────────────────────────────────────

    private sealed class CloudDocument
    {
        /// <summary>
        /// Holds the state of one open cloud: its analysis, filters, hidden and marked labels,
        /// rotation, camera and the UI elements that display it.
        /// </summary>
        public required string Name { get; set; }

        public string CorpusPath { get; set; } = "";

        public string WordFilter { get; set; } = "";

        public string ColumnsRemoved { get; set; } = "";

        public required AnalysisResult Result { get; set; }

        public VocabularyTable? Table { get; set; }
        /// <summary>
        /// The hidden row and column sets compare labels case-insensitively, so "Paris" and "paris"
        /// count as the same label.
        /// </summary>
        public HashSet<string> HiddenRows { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> HiddenCols { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Marked { get; set; } = new();

        /// <summary>
        /// The rotation angles are plain fields, so changing them raises no notification.
        /// </summary>
        public double AngleX;
        public double AngleY;
        public double AngleZ;

        public ProjectionCamera? Camera { get; set; }

        /// <summary>
        /// The pane, viewport and title are nullable and stay null until they are assigned.
        /// </summary>
        public Border? Pane { get; set; }
        public HelixViewport3D? Viewport { get; set; }
        public TextBlock? Title { get; set; }
    }

    // ---- Cloud layers ────────────────────────────────────────────────────

    /// <summary>
    /// One cloud layer drawn behind the factorial map.
    /// </summary>
    public sealed class CloudLayer : INotifyPropertyChanged
    {
        public required string Name { get; init; }
        public required string Source { get; init; }
        public required AnalysisResult Result { get; set; }
        public required Color Tint { get; init; }
        public string AlignmentInfo { get; set; } = "";
        /// <summary>
        /// Each read builds a new brush from Tint.
        /// </summary>
        public Brush Swatch => new SolidColorBrush(Tint);

        /// <summary>
        /// Root and Translate are created once per layer and never replaced, so anything holding
        /// them keeps valid references.
        /// </summary>
        public ModelVisual3D Root { get; } = new ModelVisual3D();
        public TranslateTransform3D Translate { get; } = new TranslateTransform3D();
        public string RenderKey { get; set; } = "";

        private bool _visible = true;
        /// <summary>
        /// A new layer starts visible, with labels shown and an opacity of 0.35.
        /// </summary>
        private double _opacity = 0.35;
        private bool _showLabels = true;
        private double _offsetX;
        private double _offsetY;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    OnPropertyChanged(nameof(Visible));
                }
            }
        }

        /// <summary>
        /// Changes of 1e-6 or less are ignored and raise no event.
        /// </summary>
        public double Opacity
        {
            get => _opacity;
            set
            {
                if (Math.Abs(_opacity - value) > 1e-6)
                {
                    _opacity = value;
                    OnPropertyChanged(nameof(Opacity));
                }
            }
        }

        public bool ShowLabels
        {
            get => _showLabels;
            set
            {
                if (_showLabels != value)
                {
                    _showLabels = value;
                    OnPropertyChanged(nameof(ShowLabels));
                }
            }
        }

        /// <summary>
        /// The offset setters only store the value and notify. They do not update Translate
        /// themselves.
        /// </summary>
        public double OffsetX
        {
            get => _offsetX;
            set
            {
                if (Math.Abs(_offsetX - value) > 1e-6)
                {
                    _offsetX = value;
                    OnPropertyChanged(nameof(OffsetX));
                }
            }
        }

        public double OffsetY
        {
            get => _offsetY;
            set
            {
                if (Math.Abs(_offsetY - value) > 1e-6)
                {
                    _offsetY = value;
                    OnPropertyChanged(nameof(OffsetY));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Tokens, types and hapax stay integers, while the share and the diversity indices are kept as
    /// strings ready for display.
    /// </summary>
    public sealed record DiversityGridRow(
        string Part, int Tokens, int Types, int Hapax, string HapaxShare,
        string YuleK, string Ttr, string Guiraud, string Herdan);
}
