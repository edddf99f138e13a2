/*
 * Implements the handlers behind the result tabs of the main window: exports, partition filtering
 * of concordances, specificity display by partition, and building a co-occurrence matrix for a
 * chosen word list. The export handlers read the rows already shown or cached, refuse with a
 * notice when there are none, and hand a tab-separated header and row lines to ExportToCsv or
 * WorkbookWriter. The concordance partition combo shares the _suspendConcordancePartEvents flag
 * with its handler so that programmatic refills do not refilter the grid. The co-occurrence
 * generation fills a word list from the last built table or result, then runs the matrix
 * computation off the UI thread and keeps the words and matrix in fields.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TextObserver.Core;
using TextObserver.Core.Export;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    /// <summary>Exporte les cooccurrences (MI) vers un classeur Excel en 5 colonnes.</summary>
    private void ExportCooccurrence_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        // The check reads the cached filtered lines, not the grid, so what is exported matches the
        // last query's filtered result.
        if (_cooccurrenceFilteredLines.Count == 0)
        {
            MessageBox.Show(this, fr ? "Exécutez d'abord une requête." : "Perform a query first.", fr ? "Export" : "Export",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = fr ? "Exporter la cooccurrence" : "Export cooccurrence",
            Filter = WorkbookWriter.FileDialogFilter(fr),
            FileName = "Cooccurrences",
            DefaultExt = ".xlsx",
            AddExtension = true
        };
        // Cancelling the dialog, or closing it, gives false or null, and nothing is written.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // A false return from TryWrite means no workbook was written, and control falls to the
            // tab-separated fallback under the same chosen file name.
            var wrote = WorkbookWriter.TryWrite(
                dlg.FileName,
                sheetName: fr ? "Cooccurrences" : "Cooccurrences",
                columns: new[]
                {
                    new WorkbookWriter.Column<CooccurrenceLine>(fr ? "Forme associée" : "Forme associée", l => l.Token),
                    new WorkbookWriter.Column<CooccurrenceLine>(fr ? "Fréq. cooccurrence" : "Cooccurr. freq.", l => l.Count),
                    new WorkbookWriter.Column<CooccurrenceLine>(fr ? "Fréq. dans le corpus" : "Corpus freq.", l => l.Frequency),
                    new WorkbookWriter.Column<CooccurrenceLine>(fr ? "Mutual Information (MI)" : "Mutual Information (MI)", l => l.Score),
                    new WorkbookWriter.Column<CooccurrenceLine>(fr ? "Distance moyenne (tokens)" : "Avg distance (tokens)", l => l.AverageDistance)
                },
                _cooccurrenceFilteredLines,
                metadata: fr
                    ? $"Cooccurrences : « {CoocQueryTextBox.Text?.Trim()} »"
                    : $"Cooccurrences: « {CoocQueryTextBox.Text?.Trim()} »");
            if (wrote) SetStatus(fr ? $"Exporté : {System.IO.Path.GetFileName(dlg.FileName)}" : $"Exported: {System.IO.Path.GetFileName(dlg.FileName)}");
            else
            {
                // repli TSV
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(fr ? "Forme associée\tFréq. cooccurrence\tFréq. corpus\tMutual Information\tDist. moy. (tokens)"
                                  : "Associated token\tCooccurr. freq.\tCorpus freq.\tMutual Information\tAvg distance (tokens)");
                foreach (var line in _cooccurrenceFilteredLines)
                    sb.AppendLine($"{line.Token}\t{line.Count}\t{line.Frequency}\t{line.Score.ToString("F4")}\t{line.AverageDistance.ToString("F2")}");
                // The UTF8Encoding(true) argument makes the file start with a UTF-8 byte order
                // mark.
                File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
                SetStatus(fr ? $"Exporté : {System.IO.Path.GetFileName(dlg.FileName)}" : $"Exported: {System.IO.Path.GetFileName(dlg.FileName)}");
            }
        }
        catch (Exception ex)
        {
            ShowOperationalError("Erreur export", "Export impossible.", ex);
        }
    }

    /// <summary>Exporte les concordances (tableau affiché) en CSV.</summary>
    private void ExportConcordance_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        // If ItemsSource is null or not this row type, the list is empty and the user gets the
        // notice instead of an empty file.
        var rows = (ConcordanceGrid.ItemsSource as IEnumerable<ConcordanceGridRow> ?? Array.Empty<ConcordanceGridRow>()).ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show(this, fr ? "Exécutez d'abord une requête." : "Perform a query first.", fr ? "Export" : "Export",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var headers = "#\tcStart\tcEnd\tContexte gauche\tPivot\tDonnées projetées\tContexte droit";
        var lines = rows.Select(r => $"{r.MatchIndex}\t{r.StartTokenIndex}\t{r.EndTokenIndex}\t{r.LeftContext}\t{r.Keyword}\t{r.Annotation}\t{r.RightContext}");
        ExportToCsv("Concordances", headers, lines, fr);
    }

    /// <summary>Exporte les spécificités du corpus en CSV.</summary>
    private void ExportSpecificites_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        var rows = (SpecificitesGrid.ItemsSource as IEnumerable<SpecificitesGridRow> ?? Array.Empty<SpecificitesGridRow>()).ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show(this, fr ? "Exécutez d'abord une requête." : "Perform a query first.", fr ? "Export" : "Export",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var headers = "Terme	Fréq.	Spécificité	|Spécificité|";
        var lines = rows.Select(r => $"{r.Term}	{r.Frequency}	{r.Score.ToString("F4")}	{r.AbsScore.ToString("F4")}");
        // The file name follows the UI language, while the header line stays the same in both
        // languages.
        ExportToCsv(fr ? "spécificités_corpus" : "corpus_specificities", headers, lines, fr);
    }

    // ── Concordances tab ──────────────────────────────────────────────────────

    private void PopulateConcordancePartCombo(string[] columnLabels)
    {
        bool fr = IsFrenchUi();
        var items = new List<string> { fr ? "Toutes" : "All" };
        items.AddRange(columnLabels);
        // Setting ItemsSource and SelectedIndex raises SelectionChanged, and the flag makes that
        // handler return early. The finally block clears the flag even if the assignment throws.
        _suspendConcordancePartEvents = true;
        try
        {
            ConcordancePartCombo.ItemsSource = items;
            ConcordancePartCombo.SelectedIndex = 0;
        }
        finally
        {
            _suspendConcordancePartEvents = false;
        }
    }

    /// <summary>Caller owns <paramref name="rows"/>; returns a list that may be the same instance when no filter applies.</summary>
    private static List<ConcordanceGridRow> FilterConcordanceRowsByPart(List<ConcordanceGridRow> rows, string partFilter)
    {
        // The reserved labels "All" and "Toutes" and an empty selection all mean no filter, and
        // the caller's own list is returned as is.
        if (partFilter.Length == 0 || partFilter == "All" || partFilter == "Toutes")
            return rows;
        // Partition names match without regard to case, so "Part1" selects rows tagged "PART1".
        return rows.Where(r => string.Equals(r.Partition, partFilter, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void ConcordancePartCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The early return skips refills done by code and the case where no query has produced
        // rows yet.
        if (_suspendConcordancePartEvents || _concordanceAllRows.Count == 0)
            return;
        bool fr = IsFrenchUi();
        // A null selection becomes an empty string, which FilterConcordanceRowsByPart treats as no
        // filter.
        var selected = ConcordancePartCombo.SelectedItem as string ?? string.Empty;
        var filtered = FilterConcordanceRowsByPart(_concordanceAllRows, selected);
        ConcordanceGrid.ItemsSource = filtered;
        ConcordanceCountLabel.Text = fr ? $"{filtered.Count} ligne(s)" : $"{filtered.Count} row(s)";
        SetStatus(fr ? $"Concordance : {filtered.Count} ligne(s)" : $"Concordance: {filtered.Count} row(s)");
    }

    private void SyncConcordancePartCombo(IEnumerable<string> linePartitions)
    {
        bool fr = IsFrenchUi();
        // The set removes duplicates by exact ordinal match and keeps the first-seen order. For
        // example, partitions A, B, A, C give the entries A, B, C. Null and empty names are
        // dropped.
        var ordered = new HashSet<string>(StringComparer.Ordinal);
        var fromData = new List<string>();
        foreach (string p in linePartitions)
        {
            if (!string.IsNullOrEmpty(p) && ordered.Add(p))
                fromData.Add(p);
        }
        if (fromData.Count == 0)
            return;

        string? current = ConcordancePartCombo.SelectedItem as string;
        // Skip(1) drops the leading All/Toutes entry so that only the data partitions are
        // compared.
        var existing = (ConcordancePartCombo.ItemsSource as IEnumerable<string>)?
            .Skip(1)
            .ToList();
        // When the partitions have not changed, the combo is left alone and the user's current
        // selection stays in place.
        if (existing is not null && existing.SequenceEqual(fromData, StringComparer.Ordinal))
            return;

        var items = new List<string> { fr ? "Toutes" : "All" };
        items.AddRange(fromData);

        _suspendConcordancePartEvents = true;
        try
        {
            ConcordancePartCombo.ItemsSource = items;
            // The previous selection is kept if it still exists in the new list, and otherwise the
            // selection falls back to the All entry.
            ConcordancePartCombo.SelectedItem = current != null && items.Contains(current, StringComparer.Ordinal)
                ? items.First(i => string.Equals(i, current, StringComparison.Ordinal))
                : items[0];
        }
        finally
        {
            _suspendConcordancePartEvents = false;
        }
    }

    // ── Spécificités tab ──────────────────────────────────────────────────────

    private void PopulateFormesSpecifPartitions()
    {
        // Column labels of the last result take priority. Without them, names are made from the
        // width of the first specificity row, so three columns give "Part 1", "Part 2", "Part 3".
        var names = _lastResult?.ColumnLabels
            ?? Enumerable.Range(1, _lastSpecifResult?.SpecificitesIndex.FirstOrDefault()?.Length ?? 0)
                .Select(i => $"Part {i}")
                .ToArray();
        FormesSpecifPartCombo.ItemsSource = names;
        // Selecting index 0 raises FormesSpecifPartCombo_SelectionChanged, which renders the first
        // column. An empty list leaves no selection.
        FormesSpecifPartCombo.SelectedIndex = names.Length > 0 ? 0 : -1;
    }

    private void FormesSpecifPartCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_lastSpecifResult is null || FormesSpecifPartCombo.SelectedIndex < 0) return;
        RenderFormesSpecif(FormesSpecifPartCombo.SelectedIndex);
    }

    private void RenderFormesSpecif(int colIdx)
    {
        if (_lastSpecifResult is null) return;
        bool fr = IsFrenchUi();
        var rows = Enumerable.Range(0, _lastSpecifResult.TypeNames.Length)
            .Select(i =>
            {
                // Missing rows or columns score 0.0, which the |score| > 2 filter below then
                // removes.
                var score = _lastSpecifResult.SpecificitesIndex.Length > i && _lastSpecifResult.SpecificitesIndex[i].Length > colIdx
                    ? _lastSpecifResult.SpecificitesIndex[i][colIdx] : 0.0;
                var freq = i < _lastSpecifResult.FormFrequencies.Length ? _lastSpecifResult.FormFrequencies[i] : 0;
                // The label uses a threshold of 2 on each side, so 3.2 is labelled over-used and
                // -2.5 under-used.
                var sign = score > 2 ? "Sur-employé" : score < -2 ? "Sous-employé" : "Normal";
                return new FormesSpecifRow(_lastSpecifResult.TypeNames[i], freq, Math.Round(score, 4), sign);
            })
            .Where(row => Math.Abs(row.Score) > 2)
            .OrderByDescending(row => Math.Abs(row.Score))
            .ToList();
        FormesSpecifGrid.ItemsSource = rows;
        FormesSpecifCountLabel.Text = fr ? $"{rows.Count} forme(s) spécifique(s)" : $"{rows.Count} specific form(s)";
    }

    private void FormesSpecifExport_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        var rows = (FormesSpecifGrid.ItemsSource as IEnumerable<FormesSpecifRow> ?? Array.Empty<FormesSpecifRow>()).ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show(this, fr ? "Exécutez d'abord une requête." : "Perform a query first.", fr ? "Export" : "Export",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The selected partition name goes into the export file name, with "part" used when
        // nothing is selected.
        var col = FormesSpecifPartCombo.SelectedItem?.ToString() ?? "part";
        var headers = fr ? "Forme\tFréquence\tSpécificité\tSens" : "Word\tFrequency\tSpecificity\tSign";
        var lines = rows.Select(r => $"{r.Term}\t{r.Frequency}\t{r.Score.ToString("F4")}\t{r.Sign}");
        ExportToCsv($"formes_specifiques_{col}", headers, lines, fr);
    }

    // ── Génération co-occurrences ─────────────────────────────────────────────

    private void PopulateGenCoocWordList()
    {
        bool filterOn = GenCoocFilterCheck.IsChecked == true;
        // Unparsable or non-positive entries fall back to 50 words and a minimum frequency of 1.
        if (!int.TryParse(GenCoocNbMotsTextBox.Text, out int nbMots) || nbMots < 1) nbMots = 50;
        if (!int.TryParse(GenCoocFreqMinTextBox.Text, out int freqMin) || freqMin < 1) freqMin = 1;

        // The filter set holds the default stop words plus every whitespace-separated word in the
        // filter file, all compared without regard to case.
        var filterSet = new HashSet<string>(_defaultStopWords, StringComparer.OrdinalIgnoreCase);
        var filePath = FilterFilePath;
        if (File.Exists(filePath))
            foreach (var w in File.ReadAllText(filePath).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                filterSet.Add(w.Trim());

        IEnumerable<string>? candidates = null;
        if (_lastBuiltTable is not null)
        {
            // Rows of the built table are kept when their total is at least freqMin, most frequent
            // first. The row labels of the last result are used only when no table exists, and
            // they take no frequency filter or reordering.
            candidates = _lastBuiltTable.Rows
                .Where(r => r.Total >= freqMin)
                .OrderByDescending(r => r.Total)
                .Select(r => r.Signature);
        }
        else
        {
            var labels = _lastResult?.RowLabels;
            if (labels is not null && labels.Length > 0)
                candidates = labels.AsEnumerable();
        }

        // With no table and no labels, the text box keeps its current content.
        if (candidates is null) return;

        if (filterOn)
        {
            // Filtering happens before Take, so nbMots counts only surviving words. If some of the
            // top 50 are stop words, further candidates fill the list.
            candidates = candidates.Where(w => !filterSet.Contains(w) && IsGenCoocValidWord(w));
        }

        var result = candidates.Take(nbMots).ToList();
        GenCoocWordListTextBox.Text = string.Join(Environment.NewLine, result);
    }

    private static bool IsGenCoocValidWord(string w)
    {
        // The rule rejects single characters, words with a leading or trailing hyphen such as
        // "-t", and strings without a letter such as "42", while "l'eau" passes.
        if (string.IsNullOrWhiteSpace(w) || w.Length < 2) return false;
        if (w.StartsWith('-') || w.EndsWith('-')) return false;
        if (w.All(c => !char.IsLetter(c))) return false;
        return true;
    }

    private async void GenCoocCalculer_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        // An empty list is filled automatically, so the first click works without a separate
        // populate step.
        if (string.IsNullOrWhiteSpace(GenCoocWordListTextBox.Text))
            PopulateGenCoocWordList();

        // The list is joined with Environment.NewLine, so splitting on '\n' and trimming removes
        // any trailing '\r'. Words differing only in case are kept once.
        var words = GenCoocWordListTextBox.Text
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim())
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (words.Count == 0)
        {
            MessageBox.Show(this, fr ? "Liste de mots vide." : "Word list is empty.",
                fr ? "Génération co-occurrences" : "Cooccurrence generation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Non-positive or unparsable window sizes default to 10 tokens on each side.
        if (!int.TryParse(GenCoocGaucheTextBox.Text, out int left) || left < 1) left = 10;
        if (!int.TryParse(GenCoocDroiteTextBox.Text, out int right) || right < 1) right = 10;
        var inputPath = InputPathTextBox.Text.Trim();
        // The source path is checked before any button is disabled, so an early return leaves the
        // UI usable.
        if (!File.Exists(inputPath))
        {
            GenCoocStatusLabel.Text = fr ? "Fichier source introuvable." : "Source file not found.";
            return;
        }

        GenCoocStatusLabel.Text = fr ? "Calcul en cours…" : "Computing…";
        GenCoocCalculerButton.IsEnabled = false;
        GenCoocExportTabButton.IsEnabled = false;
        GenCoocExportGdfButton.IsEnabled = false;
        _genCoocWords = words;

        try
        {
            // The computation runs on a pool thread, and the await resumes on the UI thread, which
            // is what allows the controls to be updated below.
            var matrix = await Task.Run(() => ComputeGenCoocMatrix(inputPath, words, left, right));
            _genCoocMatrix = matrix;
            RenderGenCoocMatrix(words, matrix);
            // The total adds the values of every matrix row.
            var totalCount = matrix.Sum(row => row.Values.Sum());
            GenCoocStatusLabel.Text = fr ? $"Matrice : {words.Count} × {words.Count} — {totalCount} co-occurrences" : $"Matrix: {words.Count} × {words.Count} — {totalCount} co-occurrences";
            GenCoocExportTabButton.IsEnabled = true;
            GenCoocExportGdfButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            GenCoocStatusLabel.Text = (fr ? "Erreur : " : "Error: ") + ex.Message;
        }
        finally
        {
            // Only the compute button is re-enabled on failure. The export buttons are turned back
            // on only after a successful run, so they never export a matrix from a failed run.
            GenCoocCalculerButton.IsEnabled = true;
        }
    }
}
