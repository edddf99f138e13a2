using System.Windows;
using System.Windows.Interop;
using WFScreen = System.Windows.Forms.Screen;

namespace TextObserver.Wpf;

/// <summary>
/// Keeps every new window on its screen. A window that is larger than the work area of its
/// screen is shrunk to fit. A dialog is centred over its visible owner, and any other window is
/// centred on the screen. The result is then kept inside the work area.<br/>
/// WPF positions windows in DIPs, while the screen's work area comes back in device pixels, so
/// the work area is converted into the window's DIP space first.
/// </summary>
internal static class WindowPlacement
{
    /// <summary>
    /// Applied on every side, so a fitted window is at most the work area minus 24 DIPs in each
    /// direction.
    /// </summary>
    private const double Margin = 12;                              // breathing room off the edges

    public static void Fit(Window w)
    {
        try
        {
            if (w.WindowState != WindowState.Normal)                  // min/max windows place themselves
                return;
            // Fit is installed for every Window, so the main window has to be excluded here
            // explicitly.
            if (ReferenceEquals(w, Application.Current?.MainWindow))  // the main window keeps its own placement
                return;
            var handle = new WindowInteropHelper(w).Handle;
            if (handle == IntPtr.Zero)
                return;                                          // no native window — nothing to fit

            var owner = w.Owner;
            // The owner's screen is preferred so a dialog appears on the monitor of its parent,
            // not wherever WPF first created it.
            var screen  = WFScreen.FromHandle(owner is { IsVisible: true }
                ? new WindowInteropHelper(owner).Handle : handle);
            var area    = ToDips(w, screen.WorkingArea);           // work area in the window's DIPs

            // a window taller/wider than that has to shrink, else some of it is unreachable
            double maxWidth  = Math.Max(200d, area.Width  - 2 * Margin);
            // Floors of 200 by 150 keep a window usable on a tiny work area even if it then
            // overhangs the edges.
            double maxHeight = Math.Max(150d, area.Height - 2 * Margin);
            // Before layout ActualWidth can be zero or NaN, so the requested Width is used
            // instead.
            double actualWidth  = double.IsNaN(w.ActualWidth)  || w.ActualWidth  <= 0 ? w.Width  : w.ActualWidth;
            double actualHeight = double.IsNaN(w.ActualHeight) || w.ActualHeight <= 0 ? w.Height : w.ActualHeight;
            bool sized = false;
            if (actualWidth > maxWidth)
            {
                // SizeToContent has to be switched off, otherwise setting Width is overridden by
                // the next content measure.
                if (w.SizeToContent != SizeToContent.Manual) w.SizeToContent = SizeToContent.Manual;
                // MinWidth above the new width would make WPF clamp the size back up.
                if (w.MinWidth > maxWidth) w.MinWidth = maxWidth;
                w.Width = maxWidth;
                actualWidth = maxWidth;
                sized = true;
            }
            if (actualHeight > maxHeight)
            {
                if (w.SizeToContent != SizeToContent.Manual) w.SizeToContent = SizeToContent.Manual;
                if (w.MinHeight > maxHeight) w.MinHeight = maxHeight;
                w.Height = maxHeight;
                actualHeight = maxHeight;
                sized = true;
            }
            if (sized && w.ResizeMode == ResizeMode.NoResize)
                w.ResizeMode = ResizeMode.CanResize;         // a shrunk window can be resized by the user

            // centre on the owner window for a dialog, on the screen otherwise
            double centerX, centerY;
            // A minimized owner has no useful bounds, so the window is centred on its screen
            // instead.
            if (w.Owner is { IsVisible: true } win && win.WindowState != WindowState.Minimized)
            {
                var parent  = OwnerBounds(win);                    // DIPs
                centerX = parent.Left + (parent.Width  - actualWidth)  / 2;
                centerY = parent.Top  + (parent.Height - actualHeight) / 2;
            }
            else
            {
                centerX = area.Left + (area.Width  - actualWidth)  / 2;
                centerY = area.Top  + (area.Height - actualHeight) / 2;
            }

            // ...then pulled entirely inside its screen
            centerX = Math.Max(area.Left + Margin, Math.Min(centerX, area.Right  - actualWidth  - Margin));
            centerY = Math.Max(area.Top  + Margin, Math.Min(centerY, area.Bottom - actualHeight - Margin));

            // move only when the position actually changes
            if (Math.Abs(w.Left - centerX) > 0.5 || Math.Abs(w.Top - centerY) > 0.5)
            {
                // Manual is set first so WPF's startup location does not move the window back
                // after Left and Top change.
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = centerX;
                w.Top  = centerY;
            }
        }
        catch
        {
            /* an unmeasurable window stays where WPF put it */
        }
    }

    /// <summary>Left/Top/Width/Height of an owner window, in owner DIPs — a maximized one is its
    /// *monitor* (its own Width/Height still describe the restore size).</summary>
    static Rect OwnerBounds(Window owner)
    {
        if (owner.WindowState == WindowState.Maximized)
            return ToDips(owner, WFScreen.FromHandle(new WindowInteropHelper(owner).Handle).WorkingArea);
        // ActualWidth and ActualHeight give the rendered size, which can differ from the requested
        // Width and Height.
        return new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
    }

    /// <summary>A device-pixel rect in the given window's DIP space.</summary>
    static Rect ToDips(Window w, System.Drawing.Rectangle px)
    {
        // device pixels → DIPs through the window's composition target
        var transform = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformFromDevice
                        ?? System.Windows.Media.Matrix.Identity;
        // Converting both corners, not the size, keeps the offset of a monitor that sits left of
        // or above the primary one.
        var min = transform.Transform(new Point(px.Left,  px.Top));
        var max = transform.Transform(new Point(px.Right, px.Bottom));
        return new Rect(min, max);
    }

    /// <summary>A single switch for the whole app. Every Window that is created anywhere is
    /// fitted to its screen when it has loaded.</summary>
    public static void Install()
    {
        // A class handler fires for every Window instance, including dialogs created later, so it
        // only needs registering once at startup.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window w)
                    Fit(w);
            }));
    }
}
