using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HelixToolkit.Wpf;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Wpf;

namespace TextObserver.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Marque les mots matchant le regex saisi par un effet heartbeat :
    /// label 3D peint en couleur de marquage, qui pulse en taille et en
    /// couleur (interpolation vers blanc). Les marques précédentes
    /// restent.
    /// </summary>
    private void RegexMark_Click(object sender, RoutedEventArgs e)
    {
        var regex = BuildMarkRegex();
        if (regex is null) return;

        var brush = new SolidColorBrush(_markColor);
        var marked = 0;
        // Labels are deduplicated case-insensitively, so each visual is styled only once. Only the
        // first spelling that appears in _renderedPoints is kept.
        foreach (var label in _renderedPoints.Select(p => p.Label).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            if (!regex.IsMatch(label)) continue;

            // EnsureLabelVisual may create a visual for a label that has none. Unmark later calls
            // DropOnDemandLabels to remove such visuals.
            var labelObj = EnsureLabelVisual(label);
            if (labelObj is null) continue;

            labelObj.Foreground = brush;
            // Taille du marquage = taille par défaut du label × multiplicateur.
            var defaultSize = _labelDefaultFontSize.TryGetValue(label, out var size) && size > 0 ? size : 14d;
            labelObj.FontSize = defaultSize * _markSizeMultiplier;
            // Labels from earlier runs stay in the set, so the marks add up across runs.
            _animatedLabels.Add(label);
            marked++;
        }

        // The overlay is rebuilt from scratch after the set changes. It shows every point whose
        // label is marked, not only the first one.
        ApplyMarkedPointsOverlay();
        if (HeartbeatCheckBox.IsChecked == true)
            StartHeartbeat();

        OutputTextBox.Text = $"AFC 3D : {marked} mots marqués par le regex.";

        // The broadcast is sent after the local state is final, so peers receive the complete set.
        BroadcastMarquage();
    }

    /// <summary>
    /// Démarque les mots matchant le regex courant (restaure la couleur
    /// par défaut des labels concernés). Les autres marques restent.
    /// </summary>
    private void RegexUnmark_Click(object sender, RoutedEventArgs e)
    {
        var regex = BuildMarkRegex();
        if (regex is null) return;

        foreach (var (label, labelObj) in _labelVisuals)
        {
            if (!regex.IsMatch(label)) continue;

            if (_labelDefaultBrush.TryGetValue(label, out var brush))
                labelObj.Foreground = brush;
            if (_labelDefaultFontSize.TryGetValue(label, out var size))
                labelObj.FontSize = size;

            _animatedLabels.Remove(label);
        }

        // The timer is stopped only when no marked label remains. If some marks survive, they keep
        // pulsing.
        if (_animatedLabels.Count == 0)
            StopHeartbeat();

        // Visuals created on demand are dropped only after their labels have left the set, because
        // DropOnDemandLabels is called once the set is already updated.
        DropOnDemandLabels();
        ApplyMarkedPointsOverlay();

        BroadcastMarquage();
    }

    /// <summary>Démarque tous les marquages.</summary>
    private void RegexUnmarkAll_Click(object sender, RoutedEventArgs e)
    {
        // StopHeartbeat is called before the set is cleared, because it repaints every label still
        // in _animatedLabels with the mark colour.
        StopHeartbeat();
        _animatedLabels.Clear();

        foreach (var (label, labelObj) in _labelVisuals)
        {
            if (_labelDefaultBrush.TryGetValue(label, out var brush))
                labelObj.Foreground = brush;
            if (_labelDefaultFontSize.TryGetValue(label, out var size))
                labelObj.FontSize = size;
        }

        DropOnDemandLabels();
        ApplyMarkedPointsOverlay();
        OutputTextBox.Text = "Tous les mots ont été démarqués.";

        BroadcastMarquage();
    }

    /// <summary>
    /// Diffuse aux autres machines le marquage courant (labels
    /// marqués animés + couleur + multiplicateur).
    /// </summary>
    private void BroadcastMarquage()
    {
        // This guard stops a state being applied from a remote machine from being sent back out,
        // which would make peers echo each other endlessly. It also skips sending when there is no
        // connection.
        if (_applyingRemoteMarquage || !_collab.IsConnected) return;
        var state = new TextObserver.Core.Collaboration.MarquageState(
            System.Linq.Enumerable.ToList(_animatedLabels),
            _markColor.ToString(),
            _markSizeMultiplier);
        _ = _collab.BroadcastStateAsync(TextObserver.Core.Collaboration.CollaborationChannels.Marquage, state);
    }

    /// <summary>
    /// Applique un marquage reçu d'une autre machine : démarque tout,
    /// puis remarque les labels indiqués avec la couleur/le niveau
    /// reçus. Même logique visuelle que l'action locale. Les
    /// broadcasts sont suspendus pendant l'application pour ne pas
    /// rebondir.
    /// </summary>
    private void ApplyMarquageState(TextObserver.Core.Collaboration.MarquageState state, bool announce = true)
    {
        // The flag is reset in finally, so a failing colour conversion cannot leave broadcasting
        // switched off for good.
        _applyingRemoteMarquage = true;
        try
        {
            // The state is a full snapshot rather than a diff. Every local mark is cleared before
            // the received labels are applied, so both sides end up with the same set.
            StopHeartbeat();
            _animatedLabels.Clear();

            foreach (var (label, labelObj) in _labelVisuals)
            {
                if (_labelDefaultBrush.TryGetValue(label, out var brush))
                        labelObj.Foreground = brush;
                    else
                        labelObj.Foreground = Brushes.White;
            }

            foreach (var (label, labelObj) in _labelVisuals)
            {
                if (_labelDefaultFontSize.TryGetValue(label, out var size))
                        labelObj.FontSize = size;
            }

            DropOnDemandLabels();

            // An empty label list only clears the marks. The heartbeat is not restarted and the
            // overlay is removed.
            if (state.Labels.Count > 0)
            {
                // The colour arrives as the string produced by Color.ToString() on the sender. A
                // malformed value throws here, and OnRemoteStateReceived swallows that exception.
                var brush = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(state.ColorHex));

                foreach (var label in state.Labels)
                {
                    var labelObj = EnsureLabelVisual(label);
                    if (labelObj is null) continue;

                    labelObj.Foreground = brush;
                    // Labels without a positive stored default size fall back to 14 pt, which
                    // matches the local marking path.
                    var defaultSize = _labelDefaultFontSize.TryGetValue(label, out var size) && size > 0 ? size : 14d;
                    labelObj.FontSize = defaultSize * state.SizeMultiplier;
                    _animatedLabels.Add(label);
                }

                // relance l'animation heartbeat si la case est cochée.
                if (HeartbeatCheckBox.IsChecked == true)
                    StartHeartbeat();
            }

            ApplyMarkedPointsOverlay();
            if (announce) SetStatus($"Marquage reçu : {state.Labels.Count} mot(s).");
        }
        finally
        {
            _applyingRemoteMarquage = false;
        }
    }

    /// <summary>
    /// Channels that are not recognised are ignored. An exception from deserialization, or from
    /// applying the state, drops the message without affecting the UI.
    /// </summary>
    private void OnRemoteStateReceived(string channel, string json)
    {
        try
        {
            if (channel == TextObserver.Core.Collaboration.CollaborationChannels.Marquage)
            {
                var state = System.Text.Json.JsonSerializer.Deserialize<TextObserver.Core.Collaboration.MarquageState>(json);
                if (state != null) ApplyMarquageState(state);
            }
            else if (channel == TextObserver.Core.Collaboration.CollaborationChannels.Concordance)
            {
                var state = System.Text.Json.JsonSerializer.Deserialize<TextObserver.Core.Collaboration.ConcordanceSyncState>(json);
                if (state != null) ApplyRemoteConcordance(state);
            }
            else if (channel == TextObserver.Core.Collaboration.CollaborationChannels.WordFilter)
            {
                var state = System.Text.Json.JsonSerializer.Deserialize<TextObserver.Core.Collaboration.WordFilterState>(json);
                if (state != null) ApplyRemoteWordFilter(state);
            }
        }
        catch
        {
            // un état illisible est ignoré
        }
    }

    /// <summary>
    /// Affiche (ou retire, si la liste est vide) l'overlay des points
    /// marqués dans le nuage 3D : un PointsVisual3D en couleur de
    /// marquage, placé sur tous les points d'un label marqué.
    /// </summary>
    private void ApplyMarkedPointsOverlay()
    {
        // The previous overlay is always removed first, so repeated calls never stack visuals in
        // the viewport.
        if (_markedPointsVisual is not null)
        {
            FactorialMap3D.Children.Remove(_markedPointsVisual);
            _markedPointsVisual = null;
        }

        if (_animatedLabels.Count == 0) return;

        var pointsVisual = new PointsVisual3D
        {
            Color = _markColor,
            Size = 8d * _markPointSizeMultiplier
        };

        foreach (var rp in _renderedPoints)
        {
            // This test is case-sensitive, unlike the case-insensitive dedup in RegexMark_Click.
            // Only points whose label matches a stored spelling exactly are covered.
            if (_animatedLabels.Contains(rp.Label))
                pointsVisual.Points.Add(rp.Pos);
        }

        // If no rendered point carries a marked label, no empty visual is added.
        if (pointsVisual.Points.Count == 0) return;

        _markedPointsVisual = pointsVisual;
        FactorialMap3D.Children.Add(_markedPointsVisual);
    }

    /// <summary>
    /// Démarre l'animation « heartbeat » (timer UI) : taille et couleur
    /// des labels marqués pulsent.
    /// </summary>
    private void StartHeartbeat()
    {
        // A guard prevents starting a second timer, which would double the animation speed.
        if (_heartbeatTimer is not null) return;

        _heartbeatTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        _heartbeatTimer.Tick += HeartbeatTimer_Tick;
        _heartbeatTimer.Start();
    }

    /// <summary>
    /// Arrête l'animation et restaure la couleur/taille de marquage.
    /// </summary>
    private void StopHeartbeat()
    {
        _heartbeatTimer?.Stop();
        _heartbeatTimer = null;
        // Resetting the phase makes the next start begin at the midpoint of the beat.
        _heartbeatPhase = 0d;

        var brush = new SolidColorBrush(_markColor);
        foreach (var label in _animatedLabels)
        {
            if (!_labelVisuals.TryGetValue(label, out var v)) continue;
            v.Foreground = brush;
            var defaultSize = _labelDefaultFontSize.TryGetValue(label, out var size) && size > 0 ? size : 14d;
            v.FontSize = defaultSize * _markSizeMultiplier;
        }

        if (_markedPointsVisual is not null)
        {
            _markedPointsVisual.Size = 8d * _markPointSizeMultiplier;
            _markedPointsVisual.Color = _markColor;
        }
    }

    private void HeartbeatTimer_Tick(object? sender, EventArgs e)
    {
        // 0 = départ, 1 = flash. La valeur du slider donne la durée
        // d'un battement en millisecondes (tick de 40 ms).
        var period = HeartbeatSpeedSlider?.Value ?? 700d;
        const double twoPi = 2 * Math.PI;
        // Each 40 ms tick advances the phase by 2π·40/period, so one beat lasts period
        // milliseconds. With 700, that is 17.5 ticks per beat. The modulo keeps the phase in [0,
        // 2π).
        _heartbeatPhase = (_heartbeatPhase + twoPi * 40d / period) % twoPi;
        // Maps the sine from [-1, 1] into [0, 1]. Phase 0 gives t = 0.5, so a restarted beat
        // begins halfway between the two extremes.
        var t = (1 + Math.Sin(_heartbeatPhase)) / 2; // 0..1 : départ..flash

        // Couleur du départ = couleur de marquage ; le flash est le
        // marquage rapproché du blanc.
        var c = _markColor;
        // This is a linear step towards white. Since 0 ≤ t ≤ 1, each channel stays within [c, 255]
        // and the byte cast cannot overflow. For example, R = 200 at t = 0.5 gives 227.
        var r = (byte)(c.R + (255 - c.R) * t);
        var g = (byte)(c.G + (255 - c.G) * t);
        var b2 = (byte)(c.B + (255 - c.B) * t);
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b2));

        // Respiration marquée : ×0,8 au départ, ×1,2 au flash.
        var sizeLow = _markSizeMultiplier * 0.8;
        var sizeHigh = _markSizeMultiplier * 1.2;

        foreach (var label in _animatedLabels)
        {
            if (!_labelVisuals.TryGetValue(label, out var v)) continue;
            var defaultSize = _labelDefaultFontSize.TryGetValue(label, out var size) && size > 0 ? size : 14d;
            // The size sweeps from 0.8× to 1.2× of the mark size. With a 14 pt default and a ×2
            // multiplier, it runs from 22.4 to 33.6 pt.
            v.FontSize = defaultSize * (sizeLow + (sizeHigh - sizeLow) * t);
            v.Foreground = brush;
        }

        if (_markedPointsVisual is not null)
        {
            // points marqués : pulsation de ×0,7 (départ) à ×1,4 (flash).
            var baseSize = 8d * _markPointSizeMultiplier;
            var sizeLowP = baseSize * 0.7;
            var sizeHighP = baseSize * 1.4;
            // With the default point multiplier of ×1, the base size is 8 and the points pulse
            // between 5.6 and 11.2.
            _markedPointsVisual.Size = sizeLowP + (sizeHighP - sizeLowP) * t;
            _markedPointsVisual.Color = Color.FromRgb(r, g, b2);
        }
    }

    private void HeartbeatCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (_animatedLabels.Count > 0)
            StartHeartbeat();
    }

    private void HeartbeatCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        // This mirrors StopHeartbeat, resetting labels and points to their static mark look while
        // keeping the marks themselves.
        _heartbeatTimer?.Stop();
        _heartbeatTimer = null;
        _heartbeatPhase = 0d;

        // remet les labels animés en couleur de marquage et restaure la taille
        var brush = new SolidColorBrush(_markColor);
        foreach (var label in _animatedLabels)
        {
            if (!_labelVisuals.TryGetValue(label, out var v)) continue;
            v.Foreground = brush;
            var defaultSize = _labelDefaultFontSize.TryGetValue(label, out var size) && size > 0 ? size : 14d;
            v.FontSize = defaultSize * _markSizeMultiplier;
        }

        // remet les points marqués à leur taille/couleur de marquage
        if (_markedPointsVisual is not null)
        {
            _markedPointsVisual.Size = 8d * _markPointSizeMultiplier;
            _markedPointsVisual.Color = _markColor;
        }
    }

    private void HeartbeatSpeedSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (HeartbeatSpeedLabel is not null)
            HeartbeatSpeedLabel.Text = $"{(int)e.NewValue} BPM";
    }

    private void HeartbeatAmplSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (HeartbeatAmplLabel is not null)
            HeartbeatAmplLabel.Text = $"Amplitude ±{e.NewValue:F1}";
    }

    /// <summary>
    /// Conversion pourcentage du slider → multiplicateur (0 % → ×1,
    /// 100 % → ×4).
    /// </summary>
    private static double SliderPctToMultiplier(double pct)
        => 1d + pct / 100d * 3d;

    /// <summary>
    /// Slider de taille du marquage : le multiplicateur s'applique à
    /// la taille de police de chaque label marqué (heartbeat repris au
    /// tick suivant).
    /// </summary>
    private void MarkSizeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _markSizeMultiplier = SliderPctToMultiplier(e.NewValue);

        if (MarkSizeLabel is not null)
            MarkSizeLabel.Text = e.NewValue >= 1
                ? $"+{(int)e.NewValue}"
                : "0";

        // While the heartbeat runs, the next tick overrides these values with the new multiplier.
        if (_animatedLabels.Count == 0) return;

        var markBrush = new SolidColorBrush(_markColor);
        foreach (var label in _animatedLabels)
        {
            if (!_labelVisuals.TryGetValue(label, out var v)) continue;
            var defaultSize = _labelDefaultFontSize.TryGetValue(label, out var size) && size > 0 ? size : 14d;
            v.FontSize = defaultSize * _markSizeMultiplier;
            v.Foreground = markBrush;
        }
    }

    /// <summary>
    /// Slider de taille des points marqués.
    /// </summary>
    private void MarkPointSizeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _markPointSizeMultiplier = SliderPctToMultiplier(e.NewValue);

        if (MarkPointSizeLabel is not null)
            MarkPointSizeLabel.Text = e.NewValue >= 1
                ? $"+{(int)e.NewValue}"
                : "0";

        if (_markedPointsVisual is null) return;

        _markedPointsVisual.Size = 8d * _markPointSizeMultiplier;
        _markedPointsVisual.Color = _markColor;
    }

    // -- Export des onglets graphiques en PNG ----------------------------------

    private void ExportAfc3DPng_Click(object sender, RoutedEventArgs e)
    {
        ExportViewportAsPng(FactorialMap3D, "AFC_3D.png");
    }

    /// <summary>
    /// Exporte un PlotModel en PNG via <see cref="PngExporter"/>, avec
    /// boîte de dialogue d'enregistrement. Le fond est forcé en blanc
    /// pendant l'export.
    /// </summary>
    private void ExportPlotModelAsPng(PlotModel? model, string defaultFileName)
    {
        if (model is null)
        {
            // The "." is concatenated only onto the English string, because the ternary binds
            // after the concatenation.
            OutputTextBox.Text = IsFrenchUi() ? "La carte à exporter est vide (lance d'abord l'analyse)" : "The map to export is empty (run the analysis first)" + ".";
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = defaultFileName,
            Filter = "Image PNG (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true
        };
        if (dialog.ShowDialog() != true) return;

        // fond blanc pour l'export
        var savedBackground = model.Background;
        // The background is changed on the shared model itself and then restored. If the export
        // throws, the model stays white.
        model.Background = OxyColors.White;
        // The height is fixed at 900 px, and only the width depends on the model.
        PngExporter.Export(model, dialog.FileName, PlotExportSize.WidthFor(model), PlotExportSize.Height, 96.0);
        model.Background = savedBackground;

        OutputTextBox.Text = (IsFrenchUi() ? "Onglet exporté : " : "Tab exported: ") + dialog.FileName;
    }

    private void ExportPlotModelAsSvg(PlotModel? model, string defaultFileName)
    {
        if (model is null)
        {
            OutputTextBox.Text = IsFrenchUi() ? "La carte à exporter est vide (lance d'abord l'analyse)" : "The map to export is empty (run the analysis first)" + ".";
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = defaultFileName,
            Filter = "Graphique vectoriel (*.svg)|*.svg",
            DefaultExt = ".svg",
            AddExtension = true
        };
        if (dialog.ShowDialog() != true) return;

        // File.Create overwrites an existing file, which the save dialog has already let the user
        // accept.
        using var stream = File.Create(dialog.FileName);
        var exporter = new OxyPlot.SkiaSharp.SvgExporter { Width = 1600f, Height = 900f };
        exporter.Export(model, stream);

        OutputTextBox.Text = (IsFrenchUi() ? "Onglet exporté : " : "Tab exported: ") + dialog.FileName;
    }

    private void ExportPlotModelAsPdf(PlotModel? model, string defaultFileName)
    {
        if (model is null)
        {
            OutputTextBox.Text = IsFrenchUi() ? "La carte à exporter est vide (lance d'abord l'analyse)" : "The map to export is empty (run the analysis first)" + ".";
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = defaultFileName,
            Filter = "Document PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true
        };
        if (dialog.ShowDialog() != true) return;

        using var stream = File.Create(dialog.FileName);
        OxyPlot.SkiaSharp.PdfExporter.Export(model, stream, 1600f, 900f);

        OutputTextBox.Text = (IsFrenchUi() ? "Onglet exporté : " : "Tab exported: ") + dialog.FileName;
    }

    /// <summary>
    /// Exporte un viewport 3D (caméra, éclairage, labels courants)
    /// en PNG 4× haute résolution via <see cref="Viewport3DHelper"/>,
    /// avec boîte de dialogue d'enregistrement.
    /// </summary>
    private void ExportViewportAsPng(HelixViewport3D? viewport, string defaultFileName)
    {
        if (viewport is null)
        {
            OutputTextBox.Text = IsFrenchUi() ? "La carte à exporter est vide (lance d'abord l'analyse)" : "The map to export is empty (run the analysis first)" + ".";
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = defaultFileName,
            Filter = "Image PNG (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true
        };
        if (dialog.ShowDialog() != true) return;

        var w = viewport.ActualWidth;
        var h = viewport.ActualHeight;
        // A viewport that has never been laid out reports a size of 0, so 1200×800 is used before
        // scaling.
        if (w < 1 || h < 1) { w = 1200; h = 800; }

        // A factor of 4 means a 1200×800 view exports as a 4800×3200 bitmap.
        var pixelWidth = (int)Math.Round(w * 4);   // facteur 4 pour une image haute résolution
        var pixelHeight = (int)Math.Round(h * 4);
        var bitmap = Viewport3DHelper.RenderBitmap(
            viewport.Viewport, pixelWidth, pixelHeight,
            Brushes.White, 1);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(dialog.FileName))
            encoder.Save(stream);

        OutputTextBox.Text = (IsFrenchUi() ? "Onglet exporté : " : "Tab exported: ") + dialog.FileName;
    }
}
