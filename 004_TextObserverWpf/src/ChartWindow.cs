/*
 * Shows an OxyPlot chart produced by a caller-supplied factory and lets the user rebuild it or
 * save it as PNG or SVG. The factory runs once in the constructor and again on each Refresh click.
 * Whatever it returns becomes the displayed model, and any exception it throws is caught and shown
 * in the status label. Both export handlers take the model currently on screen, ask for a target
 * path, then run the write through Export, which reports success or failure. All user-facing text
 * is picked in French or English from MainWindow's static language flag at the moment it is shown.
 */
#nullable disable
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.SkiaSharp;
using OxyPlot.Wpf;

namespace TextObserver.Wpf
{
    public partial class ChartWindow : Window
    {
        /// <summary>
        /// Called on every rebuild, so each refresh asks the caller for a new model instead of
        /// reusing the old one.
        /// </summary>
        private readonly Func<PlotModel> _build;
        private readonly string _exportBaseName;

        public ChartWindow(string title, Func<PlotModel> build, string subtitle = null, string exportBaseName = null)
        {
            InitializeComponent();

            _build = build ?? throw new ArgumentNullException(nameof(build));
            // A blank or missing base name falls back to "chart", giving default file names
            // chart.png and chart.svg.
            _exportBaseName = string.IsNullOrWhiteSpace(exportBaseName) ? "chart" : exportBaseName;
            Title = title;
            SubtitleLabel.Text = subtitle ?? string.Empty;

            // Building here means the window opens with either a chart or an error message already
            // in place.
            Rebuild();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) { Rebuild(); }

        private void Rebuild()
        {
            // The language is read on each rebuild, so the status text follows the current setting
            // rather than the one at construction.
            var fr = MainWindow.IsFrenchUiStatic();
            try
            {
                var model = _build();
                Plot.Model = model;
                // A null model is reported as "no data" instead of an error; with a model holding
                // two series the English text is "2 series."
                StatusLabel.Text = model != null
                    ? fr ? $"{model.Series.Count} série(s)." : $"{model.Series.Count} series."
                    : fr ? "Aucune donnée pour ce graphique." : "No data for this chart.";
            }
            catch (Exception ex)
            {
                // Clearing the model on failure makes RequireModel refuse exports instead of
                // saving the previous chart.
                Plot.Model = null;
                StatusLabel.Text = (fr ? "Erreur rendu : " : "Render error: ") + ex.Message;
            }
        }

        private void ExportPng_Click(object sender, RoutedEventArgs e)
        {
            var model = RequireModel(); if (model == null) return;
            var dlg = new SaveFileDialog { FileName = _exportBaseName + ".png", Filter = "PNG (*.png)|*.png", DefaultExt = ".png", AddExtension = true };
            if (dlg.ShowDialog(this) != true) return;
            Export(() =>
            {
                // The background is forced to white only for the export and restored in finally,
                // so the on-screen chart keeps its own background even if writing throws.
                var original = model.Background;
                model.Background = OxyColors.White;
                // Width is computed per model by PlotExportSize, height is fixed, and 96 DPI keeps
                // one pixel per device-independent unit.
                try { OxyPlot.Wpf.PngExporter.Export(model, dlg.FileName, PlotExportSize.WidthFor(model), PlotExportSize.Height, 96d); }
                finally { model.Background = original; }
            }, dlg.FileName);
        }

        private void ExportSvg_Click(object sender, RoutedEventArgs e)
        {
            var model = RequireModel(); if (model == null) return;
            var dlg = new SaveFileDialog { FileName = _exportBaseName + ".svg", Filter = "SVG (*.svg)|*.svg", DefaultExt = ".svg", AddExtension = true };
            if (dlg.ShowDialog(this) != true) return;
            Export(() =>
            {
                var original = model.Background;
                model.Background = OxyColors.White;
                try
                {
                    // File.Create overwrites an existing file, and the stream is disposed at the
                    // end of the try, before the background is restored.
                    using var stream = System.IO.File.Create(dlg.FileName);
                    var exporter = new OxyPlot.SkiaSharp.SvgExporter { Width = (float)PlotExportSize.WidthFor(model), Height = PlotExportSize.Height };
                    exporter.Export(model, stream);
                }
                finally { model.Background = original; }
            }, dlg.FileName);
        }

        private PlotModel RequireModel()
        {
            var fr = MainWindow.IsFrenchUiStatic();
            // Returns the displayed model; otherwise it informs the user and returns null, which
            // callers treat as a signal to abort.
            if (Plot.Model != null) return Plot.Model;
            MessageBox.Show(this, fr ? "Affichez un graphique valide avant d'exporter." : "Please display a valid chart before exporting.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        private void Export(Action action, string path)
        {
            var fr = MainWindow.IsFrenchUiStatic();
            // The status shows the path only after the action returns; any exception becomes both
            // a status line and a warning box.
            try { action(); StatusLabel.Text = (fr ? "Exporté : " : "Exported: ") + path; }
            catch (Exception ex)
            {
                StatusLabel.Text = (fr ? "Échec export : " : "Export failed: ") + ex.Message;
                MessageBox.Show(this, (fr ? "Échec export : " : "Export failed: ") + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
