// Stand-in for HelixToolkit.Wpf (no registry here serves it), written from its callers in 004_TextObserverWpf:
// a plain viewport over WPF's own Viewport3D with mouse rotate/pan/zoom, ZoomExtents and a small axes view.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf;

/// <summary>
/// Only two modes here; HelixToolkit also has TwoDimensional.
/// </summary>
public enum CameraRotationMode { Turntable, Trackball }

public class HelixViewport3D : ContentControl
{
    readonly Viewport3D axes = new()
    {
        Width = 80, Height = 80, IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
        Camera = new PerspectiveCamera { FieldOfView = 40 },
    };
    MouseButton? dragButton;
    bool dragRotate, dragged;
    Point down, last;
    Point3D center;

    public HelixViewport3D()
    {
        Viewport.Camera = new PerspectiveCamera(new Point3D(0, 0, 5), new Vector3D(0, 0, -5), new Vector3D(0, 1, 0), 45);
        foreach (var (d, c) in new[] { (new Vector3D(1, 0, 0), Colors.Red), (new Vector3D(0, 1, 0), Colors.Green), (new Vector3D(0, 0, 1), Colors.Blue) })
            axes.Children.Add(new ModelVisual3D { Content = ScreenSpaceVisual3D.Box(d, c) });
        var grid = new Grid { ClipToBounds = true, Children = { Viewport, axes } };
        grid.SetBinding(Panel.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        Content = grid;
        Background = Brushes.Transparent;
        Loaded += (_, _) => { CompositionTarget.Rendering += OnRendering; if (ZoomExtentsWhenLoaded) ZoomExtents(); };
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    public Viewport3D Viewport { get; } = new();
    public Visual3DCollection Children => Viewport.Children;
    public ProjectionCamera Camera { get => (ProjectionCamera)Viewport.Camera; set => Viewport.Camera = value; }
    public bool ShowCoordinateSystem { get => axes.Visibility == Visibility.Visible; set => axes.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    /// <summary>
    /// Only stored: this stub draws no view cube, unlike HelixToolkit, which shows one in a corner
    /// when this is true.
    /// </summary>
    public bool ShowViewCube { get; set; }
    public bool ZoomExtentsWhenLoaded { get; set; }
    public MouseGesture RotateGesture { get; set; } = new(MouseAction.RightClick);
    public MouseGesture PanGesture { get; set; } = new(MouseAction.MiddleClick);
    public bool IsRotationEnabled { get; set; } = true;
    public bool IsZoomEnabled { get; set; } = true;
    public bool IsPanEnabled { get; set; } = true;
    public bool RotateAroundMouseDownPoint { get; set; }
    public CameraRotationMode CameraRotationMode { get; set; }

    void OnRendering(object? sender, EventArgs e)
    {
        ScreenSpaceVisual3D.UpdateAll(Viewport);
        if (!ShowCoordinateSystem || axes.Camera is not PerspectiveCamera ac) return;
        var look = Camera.LookDirection;
        look.Normalize();
        if (ac.LookDirection == look && ac.UpDirection == Camera.UpDirection) return;
        ac.Position = (Point3D)(-look * 4);
        ac.LookDirection = look;
        ac.UpDirection = Camera.UpDirection;
    }

    public void ZoomExtents(double animationTime = 0)
    {
        var bounds = ScreenSpaceVisual3D.Bounds(Viewport);
        if (!bounds.IsEmpty) ZoomExtents(bounds, animationTime);
    }

    public void ZoomExtents(Rect3D bounds, double animationTime = 0)
    {
        var cam = Camera;
        var look = cam.LookDirection;
        look.Normalize();
        var mid = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
        double radius = Math.Max(new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2, 1e-3);
        double aspect = ActualWidth > 0 && ActualHeight > 0 ? ActualWidth / ActualHeight : 1, distance = radius * 3;
        if (cam is PerspectiveCamera p)
        {
            double half = p.FieldOfView * Math.PI / 360;
            distance = radius / Math.Sin(Math.Min(half, Math.Atan(Math.Tan(half) / aspect)));
        }
        else if (cam is OrthographicCamera o) o.Width = 2 * radius * Math.Max(1, aspect);
        var from = cam.Position;
        cam.Position = mid - look * distance;
        cam.LookDirection = look * distance;
        if (animationTime > 0)
            cam.BeginAnimation(ProjectionCamera.PositionProperty, new Point3DAnimation(from, cam.Position, TimeSpan.FromMilliseconds(animationTime)) { FillBehavior = FillBehavior.Stop });
    }

    static bool Matches(MouseGesture g, MouseButton b) => Keyboard.Modifiers == g.Modifiers && g.MouseAction == b switch
    {
        MouseButton.Left => MouseAction.LeftClick, MouseButton.Right => MouseAction.RightClick, MouseButton.Middle => MouseAction.MiddleClick, _ => MouseAction.None
    };

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        dragRotate = IsRotationEnabled && Matches(RotateGesture, e.ChangedButton);
        if (!dragRotate && !(IsPanEnabled && Matches(PanGesture, e.ChangedButton))) return;
        dragButton = e.ChangedButton;
        dragged = false;
        down = last = e.GetPosition(this);
        center = Camera.Position + Camera.LookDirection;
        if (dragRotate && RotateAroundMouseDownPoint && VisualTreeHelper.HitTest(Viewport, e.GetPosition(Viewport)) is RayMeshGeometry3DHitTestResult hit)
            center = hit.PointHit;
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragButton is null) return;
        var p = e.GetPosition(this);
        var d = p - last;
        last = p;
        dragged |= (p - down).Length >= 4;
        var cam = Camera;
        var up = cam.UpDirection;
        var right = Vector3D.CrossProduct(cam.LookDirection, up);
        if (right.LengthSquared < 1e-18) return;
        right.Normalize();
        if (dragRotate)
        {
            var m = Matrix3D.Identity;
            m.RotateAt(new Quaternion(up, -d.X * 0.5), center);
            m.RotateAt(new Quaternion(right, -d.Y * 0.5), center);
            cam.Position = m.Transform(cam.Position);
            cam.LookDirection = m.Transform(cam.LookDirection);
            if (CameraRotationMode == CameraRotationMode.Trackball) cam.UpDirection = m.Transform(up);
        }
        else
        {
            up = Vector3D.CrossProduct(right, cam.LookDirection);
            up.Normalize();
            double perPixel = cam is OrthographicCamera o ? o.Width / ActualWidth
                : 2 * cam.LookDirection.Length * Math.Tan(((PerspectiveCamera)cam).FieldOfView * Math.PI / 360) / ActualWidth;
            cam.Position += (up * d.Y - right * d.X) * perPixel;
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.ChangedButton != dragButton) return;
        dragButton = null;
        ReleaseMouseCapture();
    }

    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        if (dragged) e.Handled = true; // a rotate/pan drag with the right button opens no menu
        dragged = false;
        base.OnContextMenuOpening(e);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!IsZoomEnabled || e.Handled) return;
        double f = Math.Pow(0.9, e.Delta / 120.0);
        var cam = Camera;
        if (cam is OrthographicCamera o) o.Width *= f;
        else
        {
            var target = cam.Position + cam.LookDirection;
            cam.LookDirection *= f;
            cam.Position = target - cam.LookDirection;
        }
        e.Handled = true;
    }
}
