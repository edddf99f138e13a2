/*
 * Shows one analysis result as three read-only tables: per-row and per-column positions on the
 * first three axes with mass, distance and inertia, and per-axis values derived from the singular
 * values. The constructor builds all three once and caches them in arrays that feed both the grids
 * and the CSV exports, so a saved file matches what is on screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>
/// Popup window showing the user-coordinate tables for rows, columns and eigenvalues,
/// with CSV export per table.
/// </summary>
public sealed partial class PlotsDataWindow : Window
{
    /// <summary>
    /// Empty until Load runs, so the export handlers always have a sequence to enumerate.
    /// </summary>
    private PlotPointRow[] _rowPoints = [];
    private PlotPointRow[] _colPoints = [];
    private EigenRow[]     _eigenRows = [];

    /// <summary>
    /// InitializeComponent must run first because the later steps write to named controls; Load
    /// then replaces the status text that ApplyLanguage set.
    /// </summary>
    public PlotsDataWindow(AnalysisResult result)
    {
        InitializeComponent();
        ApplyLanguage(MainWindow.IsFrenchUiStatic());
        Load(result);
    }

    private void ApplyLanguage(bool fr)
    {
        Title        = fr ? AppStrings.FrPlotsData : AppStrings.EnPlotsData;
        StatusLabel.Text = fr ? AppStrings.FrAffichageFrequentiel : AppStrings.EnFrequencyDisplay;
    }

    // ── Data loading ─────────────────────────────────────────────────────
    private void Load(AnalysisResult result)
    {
        // Table length follows the label count, and ranks are 1-based. A missing coordinate vector
        // becomes an empty array, so absent axes read as 0. Mass, distance and inertia become NaN
        // only when the whole array is null, while an array that is too short yields 0.
        _rowPoints = Enumerable.Range(0, result.RowLabels.Length).Select(i =>
        {
            var coords = result.RowCoordinates.ElementAtOrDefault(i) ?? Array.Empty<double>();
            return new PlotPointRow(i + 1, result.RowLabels[i],
                coords.ElementAtOrDefault(0), coords.ElementAtOrDefault(1), coords.ElementAtOrDefault(2),
                result.RowMass?.ElementAtOrDefault(i) ?? double.NaN,
                result.RowDistance?.ElementAtOrDefault(i) ?? double.NaN,
                result.RowInertia?.ElementAtOrDefault(i) ?? double.NaN);
        }).ToArray();

        RowsGrid.ItemsSource = _rowPoints;
        RowsCountLabel.Text  = MainWindow.IsFrenchUiStatic()
            ? $"{_rowPoints.Length} ligne(s)"
            : $"{_rowPoints.Length} row(s)";

        _colPoints = Enumerable.Range(0, result.ColumnLabels.Length).Select(i =>
        {
            var coords = result.ColumnCoordinates.ElementAtOrDefault(i) ?? Array.Empty<double>();
            return new PlotPointRow(i + 1, result.ColumnLabels[i],
                coords.ElementAtOrDefault(0), coords.ElementAtOrDefault(1), coords.ElementAtOrDefault(2),
                result.ColumnMass?.ElementAtOrDefault(i) ?? double.NaN,
                result.ColumnDistance?.ElementAtOrDefault(i) ?? double.NaN,
                result.ColumnInertia?.ElementAtOrDefault(i) ?? double.NaN);
        }).ToArray();

        ColsGrid.ItemsSource = _colPoints;
        ColsCountLabel.Text  = MainWindow.IsFrenchUiStatic()
            ? $"{_colPoints.Length} colonne(s)"
            : $"{_colPoints.Length} column(s)";

        // Eigenvalue table
        var totalInertia = result.SingularValues.Sum(v => v * v);
        // With all singular values zero, this keeps every percentage at 0 instead of NaN and shows
        // a total of 1.
        if (totalInertia == 0) totalInertia = 1;
        double cumul = 0;
        // ToArray enumerates once in axis order, so the captured cumul builds a running sum.
        // Singular values 2 and 1 give eigenvalues 4 and 1, a total of 5, percentages 80 and 20,
        // and cumulative values 80 and 100.
        _eigenRows = result.SingularValues.Select((sv, i) =>
        {
            var eig = sv * sv; var pct = eig / totalInertia * 100; cumul += pct;
            return new EigenRow(i + 1, sv, eig, pct, cumul);
        }).ToArray();
        EigenGrid.ItemsSource  = _eigenRows;
        EigenCountLabel.Text   = MainWindow.IsFrenchUiStatic()
            ? $"{_eigenRows.Length} axe(s) d'inertie   —   Total : {totalInertia:F5}"
            : $"{_eigenRows.Length} inertia axis(es)   —   Total : {totalInertia:F5}";

        StatusLabel.Text = MainWindow.IsFrenchUiStatic()
            ? $"{_rowPoints.Length} lignes   ·   {_colPoints.Length} colonnes   ·   {_eigenRows.Length} axes"
            : $"{_rowPoints.Length} rows   ·   {_colPoints.Length} columns   ·   {_eigenRows.Length} axes";
    }

    // ── Export handlers ───────────────────────────────────────────────────
    private void ExportRowsCsv_Click(object sender, RoutedEventArgs e)
        => SaveCsv(AppStrings.FrFileNameRows, AppStrings.FrCsvRowHeader,
            _rowPoints.Select(r => $"{r.Rank};{r.Label};{r.F1};{r.F2};{r.F3};{r.Mass};{r.Distance};{r.Inertia}"));

    /// <summary>
    /// Field order must match the header passed to SaveCsv; interpolation formats the numbers with
    /// the current culture.
    /// </summary>
    private void ExportColsCsv_Click(object sender, RoutedEventArgs e)
        => SaveCsv(AppStrings.FrFileNameCols, AppStrings.FrCsvRowHeader,
            _colPoints.Select(r => $"{r.Rank};{r.Label};{r.F1};{r.F2};{r.F3};{r.Mass};{r.Distance};{r.Inertia}"));

    private void ExportEigenCsv_Click(object sender, RoutedEventArgs e)
        => SaveCsv(AppStrings.FrFileNameEigen, AppStrings.FrCsvEigenHeader,
            _eigenRows.Select(r => $"{r.Axis};{r.SingularValue};{r.EigenValue};{r.VariancePct};{r.Cumulative}"));

    /// <summary>
    /// Cancelling the dialog writes nothing. Otherwise the whole text is built in memory and
    /// written in one call, replacing any existing file, and Encoding.UTF8 adds a byte-order mark.
    /// </summary>
    private void SaveCsv(string defaultName, string header, IEnumerable<string> lines)
    {
        var dlg = new SaveFileDialog
        {
            Filter   = AppStrings.FrCsvFilter,
            FileName = defaultName,
        };
        if (dlg.ShowDialog(this) != true) return;

        var sb = new StringBuilder();
        sb.AppendLine(header);
        foreach (var line in lines)
            sb.AppendLine(line);

        File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
        StatusLabel.Text = MainWindow.IsFrenchUiStatic()
            ? $"{AppStrings.FrCsvExportOk}{dlg.FileName}"
            : $"{AppStrings.EnCsvExportOk}{dlg.FileName}";
    }
}
