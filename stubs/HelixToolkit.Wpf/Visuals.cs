// Stand-in for HelixToolkit.Wpf (no registry here serves it), written from its callers in 004_TextObserverWpf:
// points, lines and text whose sizes are screen pixels, rebuilt as plain WPF meshes when the view changes, and the lights.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

/// <summary>The camera of a Viewport3D as needed to place points on the screen (Fov 0: orthographic).</summary>
internal readonly record struct View(Point3D Pos, Vector3D Look, Vector3D Up, Vector3D Right, double Fov, double Width, double W, double H)
{
    public static View? Of(Viewport3D vp)
    {
        if (vp.Camera is not ProjectionCamera c || vp.ActualWidth <= 0 || vp.ActualHeight <= 0) return null;
        var look = c.LookDirection; look.Normalize();
        var right = Vector3D.CrossProduct(look, c.UpDirection); right.Normalize();
        return new View(c.Position, look, Vector3D.CrossProduct(right, look), right, (c as PerspectiveCamera)?.FieldOfView ?? 0,
            (c as OrthographicCamera)?.Width ?? 0, vp.ActualWidth, vp.ActualHeight);
    }

    /// <summary>World units per screen pixel at p (not positive behind the camera).</summary>
    public double PerPixel(Point3D p) => Fov > 0 ? 2 * Vector3D.DotProduct(p - Pos, Look) * Math.Tan(Fov * Math.PI / 360) / W : Width / W;

    public Point Project(Point3D p)
    {
        double s = PerPixel(p);
        if (!(s > 0)) return new Point(double.NaN, double.NaN);
        var v = p - Pos;
        return new Point(W / 2 + Vector3D.DotProduct(v, Right) / s, H / 2 - Vector3D.DotProduct(v, Up) / s);
    }
}

public abstract class ScreenSpaceVisual3D : ModelVisual3D
{
    readonly GeometryModel3D model = new();
    (View, Matrix3D)? built;

    private protected ScreenSpaceVisual3D() => Content = model;
    private protected void Invalidate() => built = null;
    private protected abstract IEnumerable<Point3D> Anchors { get; }
    /// <summary>Adds the quads for this view; toLocal maps world vectors into the visual's space.</summary>
    private protected abstract Material? Build(View v, Matrix3D toWorld, Matrix3D toLocal, Point3DCollection pos, Int32Collection idx, PointCollection tex);

    private protected Point3DCollection Track(Point3DCollection? old, Point3DCollection value)
    {
        if (old is { IsFrozen: false }) old.Changed -= OnPointsChanged;
        if (!value.IsFrozen) value.Changed += OnPointsChanged;
        Invalidate();
        return value;
    }

    void OnPointsChanged(object? sender, EventArgs e) => Invalidate();

    void Update(View v, Matrix3D toWorld)
    {
        if (built == (v, toWorld) || !toWorld.HasInverse) return;
        built = (v, toWorld);
        var toLocal = toWorld;
        toLocal.Invert();
        var (pos, idx, tex) = (new Point3DCollection(), new Int32Collection(), new PointCollection());
        var material = Build(v, toWorld, toLocal, pos, idx, tex);
        model.Geometry = new MeshGeometry3D { Positions = pos, TriangleIndices = idx, TextureCoordinates = tex };
        model.Material = model.BackMaterial = material;
    }

    private protected static void Quad(Point3DCollection pos, Int32Collection idx, PointCollection tex, Point3D bl, Point3D br, Point3D tr, Point3D tl)
    {
        int i = pos.Count;
        foreach (var p in new[] { bl, br, tr, tl }) pos.Add(p);
        foreach (var k in new[] { 0, 1, 2, 0, 2, 3 }) idx.Add(i + k);
        foreach (var t in new[] { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) }) tex.Add(t);
    }

    /// <summary>Shows the brush unlit: black (with the brush's opacity) drawn, then the brush added.</summary>
    internal static Material Unlit(Brush shape, Brush color)
    {
        var m = new MaterialGroup { Children = { new DiffuseMaterial(shape), new EmissiveMaterial(color) } };
        m.Freeze();
        return m;
    }

    internal static Material Unlit(Color c) => Unlit(new SolidColorBrush(Color.FromArgb(c.A, 0, 0, 0)), new SolidColorBrush(c));

    internal static GeometryModel3D Box(Vector3D axis, Color color)
    {
        var (min, max) = ((Point3D)new Vector3D(-0.05, -0.05, -0.05), (Point3D)(axis + new Vector3D(0.05, 0.05, 0.05)));
        var mesh = new MeshGeometry3D();
        for (int i = 0; i < 8; i++)
            mesh.Positions.Add(new Point3D((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z));
        foreach (var f in new[] { 0, 1, 3, 2, 4, 5, 7, 6, 0, 1, 5, 4, 2, 3, 7, 6, 0, 2, 6, 4, 1, 3, 7, 5 }.Chunk(4))
            foreach (var k in new[] { 0, 1, 2, 0, 2, 3 }) mesh.TriangleIndices.Add(f[k]);
        var m = Unlit(color);
        return new GeometryModel3D(mesh, m) { BackMaterial = m };
    }

    static void Walk(Visual3DCollection children, Matrix3D parent, Action<Visual3D, Matrix3D> act)
    {
        foreach (Visual3D c in children)
        {
            var m = c.Transform is { } t ? t.Value * parent : parent;
            act(c, m);
            if (c is ModelVisual3D mv) Walk(mv.Children, m, act);
        }
    }

    internal static void UpdateAll(Viewport3D vp)
    {
        if (View.Of(vp) is { } v) Walk(vp.Children, Matrix3D.Identity, (c, m) => (c as ScreenSpaceVisual3D)?.Update(v, m));
    }

    /// <summary>World bounds of the scene; screen-sized items count by their anchor points.</summary>
    internal static Rect3D Bounds(Viewport3D vp)
    {
        var b = Rect3D.Empty;
        Walk(vp.Children, Matrix3D.Identity, (c, m) =>
        {
            if (c is ScreenSpaceVisual3D s) foreach (var p in s.Anchors) b.Union(m.Transform(p));
            else if (c is ModelVisual3D { Content: { Bounds.IsEmpty: false } content }) b.Union(new MatrixTransform3D(m).TransformBounds(content.Bounds));
        });
        return b;
    }
}

public class PointsVisual3D : ScreenSpaceVisual3D
{
    Point3DCollection points;
    Color color = Colors.Black;
    double size = 2;

    public PointsVisual3D() => points = Track(null, new Point3DCollection());
    public Point3DCollection Points { get => points; set => points = Track(points, value); }
    public Color Color { get => color; set { color = value; Invalidate(); } }
    public double Size { get => size; set { size = value; Invalidate(); } }
    private protected override IEnumerable<Point3D> Anchors => points;

    private protected override Material? Build(View v, Matrix3D toWorld, Matrix3D toLocal, Point3DCollection pos, Int32Collection idx, PointCollection tex)
    {
        foreach (var p in points)
        {
            double s = v.PerPixel(toWorld.Transform(p)) * size / 2;
            if (!(s > 0)) continue;
            Vector3D r = toLocal.Transform(v.Right * s), u = toLocal.Transform(v.Up * s);
            Quad(pos, idx, tex, p - r - u, p + r - u, p + r + u, p - r + u);
        }
        return Unlit(color);
    }
}

public class LinesVisual3D : ScreenSpaceVisual3D
{
    Point3DCollection points;
    Color color = Colors.Black;
    double thickness = 1;

    public LinesVisual3D() => points = Track(null, new Point3DCollection());
    /// <summary>Pairs of points, one segment per pair.</summary>
    public Point3DCollection Points { get => points; set => points = Track(points, value); }
    public Color Color { get => color; set { color = value; Invalidate(); } }
    public double Thickness { get => thickness; set { thickness = value; Invalidate(); } }
    private protected override IEnumerable<Point3D> Anchors => points;

    private protected override Material? Build(View v, Matrix3D toWorld, Matrix3D toLocal, Point3DCollection pos, Int32Collection idx, PointCollection tex)
    {
        for (int i = 0; i + 1 < points.Count; i += 2)
        {
            Point3D a = points[i], b = points[i + 1], aw = toWorld.Transform(a), bw = toWorld.Transform(b);
            double sa = v.PerPixel(aw) * thickness / 2, sb = v.PerPixel(bw) * thickness / 2;
            var eye = v.Fov > 0 ? aw + (bw - aw) / 2 - v.Pos : v.Look;
            var n = Vector3D.CrossProduct(bw - aw, eye);
            if (!(sa > 0 && sb > 0) || n.LengthSquared < 1e-24) continue;
            n.Normalize();
            Vector3D wa = toLocal.Transform(n * sa), wb = toLocal.Transform(n * sb);
            Quad(pos, idx, tex, a - wa, b - wb, b + wb, a + wa);
        }
        return Unlit(color);
    }
}

public class BillboardTextVisual3D : ScreenSpaceVisual3D
{
    string text = "";
    Point3D position;
    Brush foreground = Brushes.Black;
    double fontSize = 12;
    FontWeight fontWeight = FontWeights.Normal;
    HorizontalAlignment horizontalAlignment = HorizontalAlignment.Center;
    VerticalAlignment verticalAlignment = VerticalAlignment.Center;
    (Material Material, double W, double H)? face;

    void Set<T>(ref T field, T value) { field = value; face = null; Invalidate(); }

    public string Text { get => text; set => Set(ref text, value); }
    public Point3D Position { get => position; set { position = value; Invalidate(); } }
    public Brush Foreground { get => foreground; set => Set(ref foreground, value); }
    public double FontSize { get => fontSize; set => Set(ref fontSize, value); }
    public FontWeight FontWeight { get => fontWeight; set => Set(ref fontWeight, value); }
    /// <summary>Where the text lies against Position: Left puts its left edge there, and so on.</summary>
    public HorizontalAlignment HorizontalAlignment { get => horizontalAlignment; set { horizontalAlignment = value; Invalidate(); } }
    public VerticalAlignment VerticalAlignment { get => verticalAlignment; set { verticalAlignment = value; Invalidate(); } }
    private protected override IEnumerable<Point3D> Anchors => [position];

    private protected override Material? Build(View v, Matrix3D toWorld, Matrix3D toLocal, Point3DCollection pos, Int32Collection idx, PointCollection tex)
    {
        face ??= Face();
        var (material, w, h) = face.Value;
        double s = v.PerPixel(toWorld.Transform(position));
        if (!(s > 0) || w <= 0) return null;
        double x0 = horizontalAlignment switch { HorizontalAlignment.Left => 0, HorizontalAlignment.Right => -w, _ => -w / 2 };
        double y0 = verticalAlignment switch { VerticalAlignment.Bottom => 0, VerticalAlignment.Top => -h, _ => -h / 2 };
        Vector3D r = toLocal.Transform(v.Right * s), u = toLocal.Transform(v.Up * s);
        Point3D At(double x, double y) => position + r * x + u * y;
        Quad(pos, idx, tex, At(x0, y0), At(x0 + w, y0), At(x0 + w, y0 + h), At(x0, y0 + h));
        return material;
    }

    (Material, double, double) Face()
    {
        // The font family is fixed to the system message font here; HelixToolkit's
        // BillboardTextVisual3D takes it from its FontFamily property.
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, fontWeight, FontStretches.Normal), fontSize, foreground, 1.0);
        var geometry = ft.BuildGeometry(new Point(0, 0));
        var box = new Rect(0, 0, ft.WidthIncludingTrailingWhitespace, ft.Height);
        Brush Paint(Brush fill) => new DrawingBrush(new GeometryDrawing(fill, null, geometry)) { Viewbox = box, ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
        byte alpha = foreground is SolidColorBrush sc ? (byte)(sc.Color.A * sc.Opacity) : (byte)255;
        return (Unlit(Paint(new SolidColorBrush(Color.FromArgb(alpha, 0, 0, 0))), Paint(foreground)), box.Width, box.Height);
    }
}

/// <summary>A visual that holds only lights.</summary>
public abstract class LightSetup : ModelVisual3D { }

public class SunLight : LightSetup
{
    /// <summary>
    /// The colours and direction are fixed here, unlike HelixToolkit's SunLight, which sets them
    /// from its Altitude, Azimuth and Brightness properties.
    /// </summary>
    public SunLight() => Content = new Model3DGroup
    {
        Children = { new AmbientLight(Color.FromRgb(90, 90, 90)), new DirectionalLight(Color.FromRgb(210, 210, 210), new Vector3D(-1, -1.5, -2)) }
    };
}
