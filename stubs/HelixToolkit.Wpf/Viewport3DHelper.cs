// Stand-in for HelixToolkit.Wpf (no registry here serves it), written from its callers in 004_TextObserverWpf:
// projecting a world point to the viewport's screen and rendering the viewport to a bitmap.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HelixToolkit.Wpf;

public static class Viewport3DHelper
{
    /// <summary>The point in the viewport's own coordinates; NaN where it can't be projected (behind the camera).</summary>
    public static Point Point3DtoPoint2D(Viewport3D viewport, System.Windows.Media.Media3D.Point3D point) =>
        View.Of(viewport)?.Project(point) ?? new Point(double.NaN, double.NaN);

    /// <summary>The viewport drawn at width x height pixels over background, rendered m times larger and scaled down.</summary>
    public static BitmapSource RenderBitmap(Viewport3D view, double width, double height, Brush background, int m)
    {
        ScreenSpaceVisual3D.UpdateAll(view);
        int w = (int)(width * m), h = (int)(height * m);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(background, null, new Rect(0, 0, w, h));
            dc.DrawRectangle(new VisualBrush(view) { Stretch = Stretch.Uniform }, null, new Rect(0, 0, w, h));
        }
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return m == 1 ? bitmap : new TransformedBitmap(bitmap, new ScaleTransform(1.0 / m, 1.0 / m));
    }
}
