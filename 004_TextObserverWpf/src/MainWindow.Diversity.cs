/*
 * Runs the vocabulary diversity analysis on the last built contingency table away from the UI
 * thread, shows the per-part results in a grid with a summary and an optional note, exports them
 * as CSV and sets the tab's text in French or English. DiversityRun_Click stores the service
 * result in _lastDiversity, which RenderDiversity and DiversityCsv_Click both read, so export only
 * works after a run has produced data. Grid rows format numbers with the current culture and CSV
 * cells with the invariant culture. The whole-corpus point, when present, comes after the parts in
 * both the grid and the export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using TextObserver.Core;

namespace TextObserver.Wpf;

public partial class MainWindow
{
    // ═══════════════════════════════════════════════════════════════════
    //   Vocabulary diversity — handlers
    // ═══════════════════════════════════════════════════════════════════

    private async void DiversityRun_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        // Checked before the button is disabled, so an early return leaves the UI untouched.
        if (_lastBuiltTable is null || _lastBuiltTable.Rows.Count == 0)
        {
            SetStatus(fr ? "Construisez d'abord le tableau de contingence (Analyser), puis réessayez." : "Build the contingency table first (Analyze), then try again.");
            return;
        }
        // The request captures the table and the whole-corpus checkbox at click time, so changing
        // the checkbox during a run has no effect on that run.
        var request = new VocabularyDiversityRequest(_lastBuiltTable, DiversityWholeCheckBox.IsChecked == true);

        // Disabling the button stops a second click from starting a concurrent run; the finally
        // block re-enables it whether the analysis succeeds or throws.
        DiversityRunButton.IsEnabled = false;
        ShowLoadingOverlay(fr ? "Mesure de la diversité lexicale…" : "Measuring vocabulary diversity…");
        try
        {
            // Analyse runs on a thread-pool thread, and the code after await resumes on the UI
            // thread, where RenderDiversity can touch controls. If Analyse throws, the assignment
            // never happens and the previous result stays in place.
            _lastDiversity = await System.Threading.Tasks.Task.Run(() =>
                new VocabularyDiversityService().Analyse(request));
            RenderDiversity(fr);
        }
        catch (Exception ex)
        {
            ShowOperationalError("Vocabulary diversity", "Échec de l'analyse.", ex);
        }
        finally
        {
            HideLoadingOverlay();
            DiversityRunButton.IsEnabled = true;
        }
    }

    private void RenderDiversity(bool fr)
    {
        // Nothing to show until a run has succeeded.
        if (_lastDiversity is null) return;

        var rows = _lastDiversity.Parts.Select(Format).ToList();
        var whole = _lastDiversity.WholeCorpus;
        // The whole-corpus point is added last, so it is the final grid row: for example, three
        // parts plus the whole corpus give four rows.
        if (whole is not null) rows.Add(Format(whole));
        DiversityGrid.ItemsSource = rows;

        DiversitySummaryLabel.Text = fr
            ? $"{_lastDiversity.Parts.Count:N0} parties — de {_lastDiversity.SmallestPart:N0} à {_lastDiversity.LargestPart:N0} tokens. Euphonie et Caroll : intervalle indicatif ±1,96 écart-type par constante fixe sur K = 10 catégories de fréquence ; mesures propres, hors échelle ; Shannon non recommandée ici."
            : $"{_lastDiversity.Parts.Count:N0} parts — {_lastDiversity.SmallestPart:N0} to {_lastDiversity.LargestPart:N0} tokens. Euphony and Caroll's: ±1.96-SD indicator interval per fixed constant over K = 10 frequency classes; raw measures, out of scale; Shannon not recommended here.";

        // Status notes from the service, displayed when present; the grid
        // always stays readable.
        if (_lastDiversity.Note is { Length: > 0 } note)
        {
            DiversityNoteText.Text = note;
            DiversityNoteBorder.Visibility = Visibility.Visible;
        }
        else
        {
            // Collapsing the border hides a note left over from an earlier run.
            DiversityNoteBorder.Visibility = Visibility.Collapsed;
        }

        // The count is zero only when there are no parts and no whole-corpus point; the grid is
        // still bound to the empty list.
        if (rows.Count == 0)
            SetStatus(fr
                ? "Aucune partie exploitable : chaque partie doit être de longueur suffisante."
                : "No usable parts: each part must be long enough.");
    }

    /// <summary>
    /// Formats one diversity point as an already-formatted grid row, using
    /// the *current culture* — the UI language — for the numbers. The CSV
    /// export below pins its own invariant culture for a machine-stable file.
    /// </summary>
    private static DiversityGridRow Format(VocabularyDiversityPoint p) => new(
        p.Part, p.Tokens, p.Types, p.Hapax,
        p.HapaxShare.ToString("0.0"),
        p.YuleK.ToString("0.00"),
        p.TypeTokenRatio.ToString("0.000"),
        p.Guiraud.ToString("0.0"),
        p.Herdan.ToString("0.000"));

    private void DiversityCsv_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        // HasData is checked as well as null, so a run that produced no data cannot be exported.
        if (_lastDiversity is null || !_lastDiversity.HasData)
        {
            SetStatus(fr ? "Calculez d'abord la diversité (Calculer), puis réessayez." : "Compute diversity first (Compute), then try again.");
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV|*.csv",
            FileName = "lexical_diversity.csv",
        };
        // Cancelling the dialog returns without writing a file or changing the status.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The header has nine fixed columns followed by Spectrum_1+ to Spectrum_10+, giving
            // nineteen semicolon-separated columns.
            var lines = new List<string>
            {
                "Part;Tokens;Types;Hapax;Hapax_pct;Euphony_k;TTR;Guiraud_R;Herdan_C;"
                + string.Join(';', Enumerable.Range(1, 10).Select(i => "Spectrum_" + i + "+")),
            };
            var points = _lastDiversity.Parts.ToList();
            var whole = _lastDiversity.WholeCorpus;
            if (whole is not null) points.Add(whole);
            foreach (var p in points)
            {
                // The part name is wrapped in quotes with each inner quote doubled, so a semicolon
                // or quote in the name stays in one cell: a"b is written as "a""b".
                var cells = new List<string>
                {
                    "\"" + p.Part.Replace("\"", "\"\"") + "\"",
                    p.Tokens.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    p.Types.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    p.Hapax.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    // InvariantCulture pinned on every ratio cell: the
                    // export must read the same decimal marker whatever
                    // language the app is running in.
                    p.HapaxShare.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                    p.YuleK.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    p.TypeTokenRatio.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                    p.Guiraud.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                    p.Herdan.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                };
                // The spectrum always fills exactly ten cells, padded with zeros and cut off after
                // the tenth entry, so every row lines up with the header. For example, a
                // four-value spectrum gives those four values then six zeros.
                cells.AddRange(Enumerable.Range(0, 10).Select(i =>
                    (i < p.Spectrum.Count ? p.Spectrum[i] : 0)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture)));
                lines.Add(string.Join(';', cells));
            }
            if (_lastDiversity.Note is { Length: > 0 } note)
            {
                // The note follows a blank line as a single quoted cell, quoted the same way as
                // part names.
                lines.Add("");
                lines.Add("\"" + note.Replace("\"", "\"\"") + "\"");
            }
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            System.IO.File.WriteAllLines(dialog.FileName, lines, new System.Text.UTF8Encoding(true));
            SetStatus(fr ? "Diversité exportée : " + dialog.FileName : "Diversity exported: " + dialog.FileName);
        }
        catch (Exception ex)
        {
            ShowOperationalError(
                "Diversity export",
                "Échec de l'export CSV.",
                ex);
        }
    }

    /// <summary>
    /// UI text for the diversity tab: the service's neutral
    /// <see cref="VocabularyDiversityService.DiversityIndexes"/> keys select
    /// the column each explanatory tooltip goes to.
    /// </summary>
    private void ApplyDiversityLanguage(bool fr)
    {
        DiversityRunButton.Content = fr ? "Calculer la diversité" : "Compute diversity";
        DiversityWholeCheckBox.Content = fr ? "Corpus entier" : "Whole corpus";
        DiversityWholeCheckBox.ToolTip = fr
            ? "Ajoute une ligne « Corpus entier » calculée sur tout le corpus, sans découpage."
            : "Adds a « Whole corpus » row computed on the whole corpus, no splitting.";
        DivPartColumn.Header = fr ? "Partie" : "Part";
        DivTokensColumn.Header = fr ? "Tokens (N)" : "Tokens (N)";
        DivTypesColumn.Header = fr ? "Types (V)" : "Types (V)";
        DivHapaxColumn.Header = "Hapax";
        DivHapaxPctColumn.Header = fr ? "% hapax" : "% hapax";
        DivYuleColumn.Header = fr ? "K (Euphonie)" : "K (Euphony)";
        DivTtrColumn.Header = "TTR";
        DivGuiraudColumn.Header = "R (Guiraud)";
        DivHerdanColumn.Header = "C (Herdan)";

        // Explanatory tooltips on every diversity measure — the column name
        // says what the figure is, the tooltip says why and how to read it.
        foreach (var index in VocabularyDiversityService.DiversityIndexes)
        {
            // Only these five keys map to a column; any other index is skipped and gets no
            // tooltip.
            var column = index.Key switch
            {
                "hapax_share" => DivHapaxPctColumn,
                "type_token_ratio" => DivTtrColumn,
                "euphony_k" => DivYuleColumn,
                "guiraud_r" => DivGuiraudColumn,
                "herdan_c" => DivHerdanColumn,
                _ => null,
            };
            if (column is null) continue;
            // Indexes flagged as length-sensitive get a sentence appended to their explanation;
            // the others get an empty suffix.
            string suffix = index.LengthSensitive
                ? (fr ? " Mesure sensible à la longueur du texte." : " Measure is length-sensitive.")
                : "";
            column.HeaderTooltip(index.Explanation + suffix);
        }
    }
}
