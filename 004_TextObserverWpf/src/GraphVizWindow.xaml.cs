/*
 * Renders a cooccurrence graph through GraphViz and shows it as a zoomable, pannable image. Data
 * arrives either through SetData, which stores the lines and focus token and waits for the Render
 * button, or through ShowWithDot, which stores a ready DOT string, hides the generation controls
 * and renders at once. Render_Click is the single rendering path: it builds or reuses the DOT,
 * renders SVG and then PNG with the shared GraphVizService, displays the PNG and caches both byte
 * arrays for the export handlers. Zooming goes through SetZoom, which clamps the scale and can
 * keep a mouse point fixed, while panning keeps pointer state between mouse down, move and up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WpfMessageBox    = System.Windows.MessageBox;
using WpfImages        = System.Windows.Media.Imaging.BitmapImage;
using WpfButton        = System.Windows.Controls.Button;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>
/// Coöccurrence-grafiek — twee modi:
/// 1. Interactief: eigen DOT-generatie vanuit cache (op knopknipp)
/// 2. Extern:      DOT van buitenaf → direct renderen
/// </summary>
public partial class GraphVizWindow : Window
{
    private readonly GraphVizService _service = new();
    /// <summary>
    /// Starts empty so that Render_Click's Count check works before SetData has been called.
    /// </summary>
    private IReadOnlyList<CooccurrenceLine> _lines = Array.Empty<CooccurrenceLine>();
    /// <summary>
    /// Used in the title and export file names until SetData or ShowWithDot replaces it.
    /// </summary>
    private string _focusToken = "Pôle";
    /// <summary>
    /// Both caches are set to null at the start of each render, so a failed render leaves nothing
    /// to export; a non-null SVG cache also makes a layout change trigger a re-render.
    /// </summary>
    private byte[]? _lastSvgBytes;
    private byte[]? _lastPngBytes;
    /// <summary>
    /// Once set, Render_Click uses this text instead of building DOT from _lines; nothing in this
    /// class clears it, so every later render of this window reuses it.
    /// </summary>
    private string? _externalDot;     // set when opened from another window

    // ── Zoom/pan state ────────────────────────────────────────────────────────

    private const double MinZoom = 0.05;
    /// <summary>
    /// Scale bounds for SetZoom, from 5% to 800% of the image's natural size.
    /// </summary>
    private const double MaxZoom = 8.0;
    /// <summary>
    /// _panFrom is the last pointer position in GraphScroll coordinates; _panning is true only
    /// between a mouse down and the next mouse up.
    /// </summary>
    private Point _panFrom;
    private bool  _panning;

    // ── Constructor ──────────────────────────────────────────────────────────

    public GraphVizWindow()
    {
        InitializeComponent();
        // The UI language is chosen once, at construction, from MainWindow's static flag.
        ApplyLanguage(MainWindow.IsFrenchUiStatic() ? LanguageHelper.Fr : LanguageHelper.En);
    }

    private void ApplyLanguage(string lang)
    {
        // Any value other than the French code falls back to English texts.
        bool fr = lang == LanguageHelper.Fr;

        Title                         = fr ? "Graphe de coöccurrence" : "Cooccurrence Graph";

        LayoutLabel.Text              = fr ? "Layout :" : "Layout:";
        MaxNodesLabel.Text            = fr ? "Max nœuds :" : "Max nodes:";
        UseScoreCheckBox.Content      = fr ? "Scores (sinon Fréquence)" : "Scores (else Frequency)";
        RenderButton.Content          = fr ? "▶ Render" : "▶ Render";
        ExportSvgButton.Content       = fr ? "💾 SVG" : "💾 SVG";
        ExportPngButton.Content       = fr ? "🖼 PNG" : "🖼 PNG";
        PlaceholderText.Text          = fr
            ? "GraphViz rendu apparaîtra ici..."
            : "GraphViz render will appear here...";
        DotExpander.Header            = fr ? "Source DOT" : "DOT Source";
        ZoomFitButton.Content         = fr ? "Ajuster" : "Fit";
        LegendTitle.Text              = fr ? "Niveaux :" : "Levels:";
        LegendLevel1Text.Text         = fr ? "Pôle" : "Pole";
        LegendLevel2Text.Text         = fr ? "Voisins directs" : "Direct neighbours";
        LegendLevel3Text.Text         = fr ? "Niveau 2+" : "Level 2+";
    }

    // ── Zoom / pan helpers ────────────────────────────────────────────────────

    private void SetZoom(double zoom, Point? anchor = null)
    {
        // Out-of-range requests are clamped rather than rejected, e.g. 10 becomes 8 and 0.01
        // becomes 0.05.
        double z = Math.Clamp(zoom, MinZoom, MaxZoom);

        // Compute content-space point under anchor BEFORE changing scale
        Point contentPoint;
        if (anchor.HasValue)
        {
            // Converts the anchor's viewport position to an unscaled content coordinate using the
            // old scale; e.g. offset 100, anchor X 50 and scale 2 give content X 75.
            contentPoint = new Point(
                (GraphScroll.HorizontalOffset + anchor.Value.X) / GraphScale.ScaleX,
                (GraphScroll.VerticalOffset   + anchor.Value.Y) / GraphScale.ScaleY);
        }
        else
            contentPoint = new Point(0, 0);

        // Both axes share one value, so the image keeps its aspect ratio.
        GraphScale.ScaleX = GraphScale.ScaleY = z;
        ZoomLabel.Text = $"{z * 100:F0}%";

        // Restore scroll so anchor stays fixed on screen after re-layout
        if (anchor.HasValue)
        {
            // Forces a layout pass so the scroll extent reflects the new scale; otherwise the new
            // offsets could be limited to the old, smaller extent.
            GraphScroll.UpdateLayout();
            var a = anchor.Value;
            // Continuing the example, a new zoom of 4 gives offset 75 × 4 − 50 = 250, so the point
            // under the mouse stays at viewport X 50.
            GraphScroll.ScrollToHorizontalOffset(contentPoint.X * z - a.X);
            GraphScroll.ScrollToVerticalOffset(  contentPoint.Y * z - a.Y);
        }
    }

    /// <summary>
    /// Zoom in and out use the same 1.25 factor, so one step each way returns to the previous scale
    /// unless a bound clamped it.
    /// </summary>
    private void ZoomIn_Click(object sender, WpfRoutedEventArgs e)  => SetZoom(GraphScale.ScaleX * 1.25);
    private void ZoomOut_Click(object sender, WpfRoutedEventArgs e) => SetZoom(GraphScale.ScaleX / 1.25);
    private void ZoomOne_Click(object sender, WpfRoutedEventArgs e) => SetZoom(1.0);
    private void ZoomFit_Click(object sender, WpfRoutedEventArgs e) => ZoomToFit();

    /// <summary>
    /// Fits the whole image into the viewport without an anchor, so the scroll position is left
    /// unchanged.
    /// </summary>
    private void ZoomToFit()
    {
        // Does nothing until a bitmap is shown; the fit uses the bitmap's pixel dimensions.
        if (GraphImage.Source is not System.Windows.Media.Imaging.BitmapSource bmp) return;
        if (bmp.PixelWidth == 0 || bmp.PixelHeight == 0) return;

        double vw = GraphScroll.ViewportWidth;
        double vh = GraphScroll.ViewportHeight;
        // The viewport can still be zero-sized before the first layout pass, and dividing by it
        // would yield a useless zoom.
        if (vw <= 0 || vh <= 0) return;

        // The tighter axis wins; e.g. an 800×600 viewport and a 1600×900 image give min(0.5,
        // 0.667) = 0.5.
        double zoom = Math.Min(vw / bmp.PixelWidth, vh / bmp.PixelHeight);
        SetZoom(zoom);
    }

    private void GraphScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the sign of Delta counts, so each wheel notch changes the scale by 15% regardless
        // of its magnitude.
        double factor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
        SetZoom(GraphScale.ScaleX * factor, e.GetPosition(GraphScroll));
        // Marking the event handled stops the ScrollViewer from also scrolling on the same wheel
        // movement.
        e.Handled = true;
    }

    private void GraphScroll_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _panFrom  = e.GetPosition(GraphScroll);
        _panning  = true;
        // Capturing the mouse keeps move and up events arriving even when the pointer leaves the
        // scroll area during a drag.
        GraphScroll.CaptureMouse();
    }

    private void GraphScroll_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        var cur = e.GetPosition(GraphScroll);
        // Subtracting the pointer's movement from the offset makes the content follow the pointer;
        // updating _panFrom afterwards keeps each move's delta incremental.
        GraphScroll.ScrollToHorizontalOffset(GraphScroll.HorizontalOffset - (cur.X - _panFrom.X));
        GraphScroll.ScrollToVerticalOffset(  GraphScroll.VerticalOffset   - (cur.Y - _panFrom.Y));
        _panFrom = cur;
    }

    private void GraphScroll_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _panning = false;
        GraphScroll.ReleaseMouseCapture();
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>Store cooccurrence data; does NOT auto-render.</summary>
    public void SetData(string focusToken, IReadOnlyList<CooccurrenceLine> lines)
    {
        bool fr = MainWindow.IsFrenchUiStatic();
        _focusToken = focusToken;
        // The list is kept as given and only read when Render is clicked.
        _lines      = lines;
        Title       = (fr ? "Graphe de coöccurrence — " : "Cooccurrence Graph — ") + focusToken;
        PlaceholderText.Text = fr
            ? $"Cliquez sur « ▶ Render » pour générer le graphe pour : {focusToken}."
            : $"Click « ▶ Render » to generate the graph for: {focusToken}.";
    }

    /// <summary>Show window with an external DOT source and render immediately.</summary>
    public void ShowWithDot(string dot, string pole)
    {
        bool fr = MainWindow.IsFrenchUiStatic();
        _externalDot = dot;
        _focusToken  = pole;
        Title        = (fr ? "Graphe de coöccurrence — " : "Cooccurrence Graph — ") + pole;

        // The DOT box is filled before rendering, so the source stays visible even if the render
        // fails.
        DotSourceTextBox.Text = dot;

        // Hide interactive controls
        MaxNodesLabel.Visibility    = Visibility.Collapsed;
        MaxNodesTextBox.Visibility  = Visibility.Collapsed;
        UseScoreCheckBox.Visibility = Visibility.Collapsed;
        CoocLabelsCheckBox.Visibility = Visibility.Collapsed;
        RenderButton.Visibility     = Visibility.Collapsed;
        // The legend is always shown here, but each level row appears only if its colour string
        // occurs somewhere in the DOT text, as a plain substring check.
        LevelLegend.Visibility      = Visibility.Visible;

        LegendLevel1.Visibility = dot.Contains(CoocGraphDot.LevelColours[0]) ? Visibility.Visible : Visibility.Collapsed;
        LegendLevel2.Visibility = dot.Contains(CoocGraphDot.LevelColours[1]) ? Visibility.Visible : Visibility.Collapsed;
        LegendLevel3.Visibility = dot.Contains(CoocGraphDot.LevelColours[2]) ? Visibility.Visible : Visibility.Collapsed;

        // The window is shown first; the async Render_Click returns to this caller at its first
        // await, so ShowWithDot does not block on GraphViz.
        Show();
        Render_Click(this, new WpfRoutedEventArgs());
    }

    // ── Render ────────────────────────────────────────────────────────────────

    private async void Render_Click(object sender, WpfRoutedEventArgs e)
    {
        bool fr = MainWindow.IsFrenchUiStatic();
        // Rendering needs either stored lines or an external DOT string; with neither, the user is
        // told how to obtain data.
        if (_lines.Count == 0 && string.IsNullOrWhiteSpace(_externalDot))
        {
            WpfMessageBox.Show(
                fr
                    ? "Aucune donnée de coöccurrence disponible.\n" +
                      "Sélectionnez un pôle dans Search et cliquez sur \uD83D\uDD12 Verrouiller."
                    : "No cooccurrence data available.\n" +
                      "Select a pole in Search and click \uD83D\uDD12 Lock.",
                fr ? "Aucune donnée" : "No data",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The availability check comes before any UI state changes, so a missing GraphViz leaves
        // the window as it was.
        if (!GraphVizService.IsAvailable(null))
        {
            WpfMessageBox.Show(
                fr ? "GraphViz (dot) n'est pas trouvé.\nInstallez-le depuis https://graphviz.org/download/"
                   : "GraphViz (dot) not found.\nInstall it from https://graphviz.org/download/",
                fr ? "GraphViz requis" : "GraphViz required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // LayoutFromComboBox maps indices 0 and 2 to 5 to named layouts, and every other index,
        // including 1 and -1 (no selection), to Sfdp.
        var layout   = LayoutFromComboBox();
        // Unparsable text falls back to 120; parsed values are clamped to 0–1000, e.g. "5000"
        // becomes 1000 and "-3" becomes 0.
        int maxNodes = int.TryParse(MaxNodesTextBox.Text, out var mn)
            ? Math.Clamp(mn, 0, 1000)
            : 120;

        bool useScore    = UseScoreCheckBox.IsChecked ?? false;
        bool showCoocLbl = CoocLabelsCheckBox.IsChecked ?? false;

        // Disabling the button prevents overlapping renders from the button; the finally block
        // re-enables it on every exit path.
        RenderButton.IsEnabled = false;
        StatusTextBlock.Text   = "\u23F3 Computing…";
        PlaceholderText.Visibility = Visibility.Collapsed;
        _lastSvgBytes = null;
        _lastPngBytes = null;
        ExportSvgButton.IsEnabled = false;
        ExportPngButton.IsEnabled = false;

        try
        {
            // Build or use external DOT
            string dot = _externalDot ?? RecursiveCooccurrenceService.ToDot(
                RecursiveCooccurrenceService.GraphFromLines(_focusToken, _lines, maxNodes, useScore),
                showCoFrequencyLabels: showCoocLbl);

            // The legend is refreshed with the same colour-substring rule as ShowWithDot, now for
            // the DOT actually being rendered.
            DotSourceTextBox.Text = dot;
            LevelLegend.Visibility = Visibility.Visible;
            LegendLevel1.Visibility = dot.Contains(CoocGraphDot.LevelColours[0]) ? Visibility.Visible : Visibility.Collapsed;
            LegendLevel2.Visibility = dot.Contains(CoocGraphDot.LevelColours[1]) ? Visibility.Visible : Visibility.Collapsed;
            LegendLevel3.Visibility = dot.Contains(CoocGraphDot.LevelColours[2]) ? Visibility.Visible : Visibility.Collapsed;

            // SVG is rendered and cached first, then PNG in a second GraphViz run;
            // ConfigureAwait(true) keeps each continuation on the UI thread, which the control
            // updates require.
            byte[] svg = await _service.RenderAsync(dot, "svg", layout).ConfigureAwait(true);
            _lastSvgBytes = svg;

            byte[] png = await _service.RenderAsync(dot, "png", layout).ConfigureAwait(true);
            // An empty PNG ends the render with a status message; export buttons stay disabled,
            // but the SVG cache is already set, so a later layout change still re-renders.
            if (png == null || png.Length == 0)
            {
                StatusTextBlock.Text = fr ? "\u26A0\uFE0F GraphViz n'a pas produit d'image." : "\u26A0\uFE0F GraphViz produced no image.";
                return;
            }
            _lastPngBytes = png;

            // With CacheOption OnLoad the stream is fully read during EndInit, so disposing the
            // MemoryStream at the end of the scope is fine; Freeze makes the bitmap immutable.
            using var ms = new MemoryStream(png);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption  = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();

            GraphImage.Source = bmp;

            // Fit the whole graph in the viewport on initial render
            Dispatcher.BeginInvoke(new Action(ZoomToFit),
                System.Windows.Threading.DispatcherPriority.Loaded);

            // The SVG button depends on the SVG result, while the PNG button is enabled because an
            // empty PNG already returned earlier.
            ExportSvgButton.IsEnabled = svg != null;
            ExportPngButton.IsEnabled = true;

            // Counts matches of " -->" followed later on the same line by "[ID="; since "." does
            // not cross newlines, each line yields at most one match.
            int edges = System.Text.RegularExpressions.Regex.Matches(
                dot, @" -->.*\[ID=").Count;

            StatusTextBlock.Text = fr
                ? $"{edges} co\u00F6ccurrences affich\u00E9es"
                : $"\u2705 {edges} cooccurrences shown";
        }
        catch (Exception ex)
        {
            // Errors go both to the status line and to a dialog; the cleared caches keep both
            // exports disabled.
            StatusTextBlock.Text = (fr ? "\u274C Erreur : " : "\u274C Error: ") + ex.Message;
            WpfMessageBox.Show(ex.Message,
                fr
                    ? "Erreur lors de la création du graphe"
                    : "Error creating graph",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            RenderButton.IsEnabled = true;
        }
    }

    // ── Export ────────────────────────────────────────────────────────────────

    private async void ExportSvg_Click(object sender, WpfRoutedEventArgs e)
    {
        // The SVG can only be exported after a render produced it; there is no fallback render as
        // for PNG.
        if (_lastSvgBytes == null) return;
        var dlg = new SaveFileDialog
        {
            Filter   = "SVG (*.svg)|*.svg|All files (*.*)|*.*",
            FileName = $"cooc_{_focusToken}.svg",
        };
        if (dlg.ShowDialog() != true) return;
        // The default file name embeds the focus token, e.g. "Pôle" gives cooc_Pôle.svg.
        await File.WriteAllBytesAsync(dlg.FileName, _lastSvgBytes).ConfigureAwait(true);
        StatusTextBlock.Text = "\uD83D\uDCBE " + Path.GetFileName(dlg.FileName);
    }

    private async void ExportPng_Click(object sender, WpfRoutedEventArgs e)
    {
        // If a frozen render exists, export it; otherwise regenerate from current DOT
        if (_lastPngBytes == null)
        {
            try
            {
                // Without a cached PNG, renders whatever text the DOT box currently holds, using
                // the currently selected layout.
                var dot = DotSourceTextBox.Text;
                if (string.IsNullOrWhiteSpace(dot)) return;
                // The result is cached, so later PNG exports reuse it without running GraphViz
                // again.
                _lastPngBytes = await _service.RenderAsync(dot, "png", LayoutFromComboBox()).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                bool fr2data = MainWindow.IsFrenchUiStatic();
                WpfMessageBox.Show(ex.Message, fr2data ? "Erreur" : "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        // Guards against the render above returning null.
        if (_lastPngBytes == null) return;
        var dlg = new SaveFileDialog
        {
            Filter   = "PNG (*.png)|*.png|All files (*.*)|*.*",
            FileName = $"cooc_{_focusToken}.png",
        };
        if (dlg.ShowDialog() != true) return;
        await File.WriteAllBytesAsync(dlg.FileName, _lastPngBytes).ConfigureAwait(true);
        StatusTextBlock.Text = "\uD83D\uDCBE " + Path.GetFileName(dlg.FileName);
    }

    private void LayoutComboBox_SelectionChanged(object sender,
        System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Re-renders with the new layout only after an earlier render produced SVG; before that,
        // the selection is simply used by the next render.
        if (_lastSvgBytes != null) Render_Click(sender, new WpfRoutedEventArgs());
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private GraphVizLayout LayoutFromComboBox() => LayoutComboBox.SelectedIndex switch
    {
        0 => GraphVizLayout.Dot,
        2 => GraphVizLayout.Neato,
        3 => GraphVizLayout.Fdp,
        4 => GraphVizLayout.Circo,
        5 => GraphVizLayout.Twopi,
        _ => GraphVizLayout.Sfdp,
    };
}
