/*
 * Event handlers for the main window that read the plot controls, debounce redraws of the 3D map
 * and document panes, reset the camera, and keep the theme label and viewport background in step
 * with the current theme.
 */
using HelixToolkit.Wpf;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using TextObserver.Core;
using Point = System.Windows.Point;

namespace TextObserver.Wpf;

public partial class MainWindow
{
    // ── 3D Controls ──────────────────────────────────────────────────────────

    private VocabularySortMode ReadSortMode()
    {
        var selected = (SortModeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
        // Any other text, or no selection at all, falls back to Lexicographic.
        return selected == "Lemma A-Z"
            ? VocabularySortMode.LemmatizedAlphabetical
            : selected == "By First Line"
                ? VocabularySortMode.SourceOrder
                : VocabularySortMode.Lexicographic;
    }

    private void PointScaleSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // Update the point scale label
        if (PointScaleValueTextBlock != null)
            PointScaleValueTextBlock.Text = e.NewValue.ToString("0.0") + "max";

        PlotControl_Changed(sender, e);
    }

    /// <summary>
    /// Each call restarts one shared 250 ms timer, so three changes within 100 ms give a single
    /// redraw 250 ms after the last one.
    /// </summary>
    private void PlotControl_Changed(object? sender, RoutedEventArgs? e)
    {
        // With no result there is nothing to draw, and the timer is never created.
        if (_lastResult is null) return;

        if (_plotDebounceTimer is null)
        {
            _plotDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _plotDebounceTimer.Tick += (_, _) =>
            {
                // Stopping first makes the tick fire once per burst, not every 250 ms.
                _plotDebounceTimer.Stop();
                // The result is checked again because it may have been cleared while waiting.
                if (_lastResult != null) RenderFactorialMap3D(_lastResult);
                RefreshDocumentPanes();
            };
        }

        // Stop followed by Start restarts the countdown from zero.
        _plotDebounceTimer.Stop();
        _plotDebounceTimer.Start();
    }

    private void ResetView_Click(object sender, RoutedEventArgs e)
    {
        // Frame the whole model again; an animation time of zero jumps straight there.
        FactorialMap3D.ZoomExtents(0);
    }

    // ── Theme toggle ────────────────────────────────────────────────────────

    private void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        ThemeManager.Toggle();
        ThemeToggleButton.Content = ThemeManager.IsDark ? "Dark" : "Light";
    }

    private void OnThemeChanged()
    {
        // Refresh the plot if its model is set
        if (Chart3DPlot?.Model is not null)
            Chart3DPlot.InvalidatePlot(false);

        // Update the viewport background to match the current theme
        ApplyViewportBackground();
    }

    private void ApplyViewportBackground()
    {
        if (FactorialMap3D == null) return;
        if (_isBarMode) return;

        // A resource reference, not a fixed brush, lets the background follow later changes to
        // "MapBrush".
        FactorialMap3D.SetResourceReference(
            System.Windows.Controls.Control.BackgroundProperty, "MapBrush");
    }

    private static int GetSelectedDimension(System.Windows.Controls.ComboBox comboBox, int fallback)
    {
        var selected = comboBox.SelectedItem as string;
        // A missing or non-numeric selection returns the fallback unchanged, while parsed values
        // below 1 are raised to 1, so "0" gives 1.
        return (selected is not null && int.TryParse(selected, out var value)) ? Math.Max(1, value) : fallback;
    }
}
