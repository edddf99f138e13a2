// Stand-in for OxyPlot.Wpf (no registry here serves it), written from its callers in 004_TextObserverWpf:
// a WPF control that draws its PlotModel through OxyPlot.SkiaSharp into a bitmap and passes the mouse to
// OxyPlot's own PlotController (pan, zoom, tracker).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using OxyPlot.SkiaSharp;
using SkiaSharp;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf;

public class PlotView : ContentControl, IPlotView
{
    readonly Image image = new() { Stretch = Stretch.Fill };
    readonly Rectangle zoomRect = new() { Stroke = Brushes.Black, StrokeDashArray = [3, 3], Fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 0)), Visibility = Visibility.Collapsed };
    readonly TextBlock trackerText = new();
    readonly Border tracker;
    /// <summary>
    /// The controller is fixed and gets only mouse input here; OxyPlot.Wpf's PlotView also lets a
    /// Controller property replace it and passes key presses to it.
    /// </summary>
    readonly PlotController controller = new();
    PlotModel? model;
    bool pending, pendingUpdate;

    public PlotView()
    {
        tracker = new Border { Background = Brushes.LightYellow, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(4, 2, 4, 2), Child = trackerText, Visibility = Visibility.Collapsed };
        var overlay = new Canvas { IsHitTestVisible = false, Children = { zoomRect, tracker } };
        var grid = new Grid { ClipToBounds = true, Children = { image, overlay } };
        grid.SetBinding(Panel.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        Content = grid;
        Background = Brushes.Transparent;
        SizeChanged += (_, _) => InvalidatePlot(false);
    }

    public PlotModel? Model
    {
        get => model;
        set
        {
            if (ReferenceEquals(model, value)) { InvalidatePlot(true); return; }
            ((IPlotModel?)model)?.AttachPlotView(null);
            model = value;
            ((IPlotModel?)model)?.AttachPlotView(this);
            InvalidatePlot(true);
        }
    }

    public void InvalidatePlot(bool updateData = true)
    {
        pendingUpdate |= updateData;
        if (pending) return;
        pending = true;
        Dispatcher.InvokeAsync(Render, DispatcherPriority.Render);
    }

    void Render()
    {
        pending = false;
        double scale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        int w = (int)(ActualWidth * scale), h = (int)(ActualHeight * scale);
        if (model is null) { image.Source = null; return; }
        if (w <= 0 || h <= 0) return;
        var m = (IPlotModel)model;
        lock (model.SyncRoot)
        {
            m.Update(pendingUpdate);
            pendingUpdate = false;
            using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(bmp);
            using var rc = new SkiaRenderContext { SkCanvas = canvas, RenderTarget = RenderTarget.Screen, DpiScale = (float)scale };
            canvas.Clear(SKColors.Transparent);
            m.Render(rc, new OxyRect(0, 0, ActualWidth, ActualHeight));
            canvas.Flush();
            var wb = new WriteableBitmap(w, h, 96 * scale, 96 * scale, PixelFormats.Pbgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, w, h), bmp.GetPixels(), bmp.ByteCount, bmp.RowBytes);
            image.Source = wb;
        }
    }

    static OxyModifierKeys Keys()
    {
        var k = Keyboard.Modifiers;
        return (k.HasFlag(ModifierKeys.Control) ? OxyModifierKeys.Control : 0) | (k.HasFlag(ModifierKeys.Alt) ? OxyModifierKeys.Alt : 0)
             | (k.HasFlag(ModifierKeys.Shift) ? OxyModifierKeys.Shift : 0) | (k.HasFlag(ModifierKeys.Windows) ? OxyModifierKeys.Windows : 0);
    }

    ScreenPoint At(MouseEventArgs e) { var p = e.GetPosition(this); return new ScreenPoint(p.X, p.Y); }
    OxyMouseEventArgs Args(MouseEventArgs e) => new() { Position = At(e), ModifierKeys = Keys() };

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Handled) return;
        Focus();
        CaptureMouse();
        var button = e.ChangedButton switch
        {
            MouseButton.Left => OxyMouseButton.Left, MouseButton.Middle => OxyMouseButton.Middle, MouseButton.Right => OxyMouseButton.Right,
            MouseButton.XButton1 => OxyMouseButton.XButton1, _ => OxyMouseButton.XButton2
        };
        e.Handled = controller.HandleMouseDown(this, new OxyMouseDownEventArgs { ChangedButton = button, ClickCount = e.ClickCount, Position = At(e), ModifierKeys = Keys() });
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!e.Handled) e.Handled = controller.HandleMouseMove(this, Args(e));
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Handled) return;
        e.Handled = controller.HandleMouseUp(this, Args(e));
        ReleaseMouseCapture();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (!e.Handled) e.Handled = controller.HandleMouseLeave(this, Args(e));
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!e.Handled) e.Handled = controller.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = e.Delta, Position = At(e), ModifierKeys = Keys() });
    }

    Model IView.ActualModel => model!;
    PlotModel IPlotView.ActualModel => model!;
    IController IView.ActualController => controller;
    OxyRect IView.ClientArea => new(0, 0, ActualWidth, ActualHeight);

    void IPlotView.ShowTracker(TrackerHitResult data)
    {
        trackerText.Text = data.Text;
        Canvas.SetLeft(tracker, data.Position.X + 8);
        Canvas.SetTop(tracker, data.Position.Y + 8);
        tracker.Visibility = Visibility.Visible;
    }

    void IPlotView.HideTracker() => tracker.Visibility = Visibility.Collapsed;
    void IPlotView.SetClipboardText(string text) => Clipboard.SetText(text);

    void IView.ShowZoomRectangle(OxyRect r)
    {
        Canvas.SetLeft(zoomRect, r.Left);
        Canvas.SetTop(zoomRect, r.Top);
        zoomRect.Width = r.Width;
        zoomRect.Height = r.Height;
        zoomRect.Visibility = Visibility.Visible;
    }

    void IView.HideZoomRectangle() => zoomRect.Visibility = Visibility.Collapsed;

    void IView.SetCursorType(CursorType type) => Cursor = type switch
    {
        CursorType.Pan => Cursors.Hand, CursorType.ZoomRectangle => Cursors.Cross,
        CursorType.ZoomHorizontal => Cursors.SizeWE, CursorType.ZoomVertical => Cursors.SizeNS, _ => Cursors.Arrow
    };
}
