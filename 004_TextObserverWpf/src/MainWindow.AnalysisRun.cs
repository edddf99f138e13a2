/*
 * Runs the two long-running actions behind the main window's buttons: the corpus analysis and the
 * recursive co-occurrence graph. Each handler reads its settings from the UI controls on the UI
 * thread, shows the loading overlay, awaits the work, and then updates the window or opens a
 * result window. Errors go to ShowOperationalError. A finally block always hides the overlay, and
 * for the graph it also re-enables the button.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TextObserver.Core;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    private async void RunAnalysisButton_Click(object sender, RoutedEventArgs e)
    {
        // The UI language is read once, so every status message in this run uses the same
        // language.
        var frUi = IsFrenchUi();
        ShowLoadingOverlay(frUi ? "Analyse en cours..." : "Running analysis...");
        PushLoadingStep(frUi ? "Lecture des paramètres..." : "Reading parameters...");

        // The inner try reports the failure and pushes an error step. The outer finally then hides
        // the overlay on both success and failure.
        try
        {
            try
            {
                var input = InputPathTextBox.Text;
                RegisterRecentCorpus(input);
                var minFrequency = ReadMinFrequency();
                var maxTerms = ReadMaxTerms();
                var sortMode = ReadSortMode();
                var reverseSort = ReverseSortCheckBox.IsChecked == true;
                // A "corpus:" prefix, matched in any case, marks a corpus identifier. For example,
                // "Corpus:ABC" gives corpusId "ABC", while a plain file path gives null.
                var corpusId = input.StartsWith("corpus:", StringComparison.OrdinalIgnoreCase)
                    ? input["corpus:".Length..]
                    : null;
                var pAttribute = ReadPAttribute();
                var partitionStructure = ReadLimitStructure();
                var partitionAttribute = IndexPartitionAttribute(corpusId);
                var partitionValuesToKeep = ReadLimitValues();
                var partitionExcludeValues = ReadLimitExclude();
                var rowsSelection = ReadRowsSelection();
                var columnsToRemove = ReadColumnsToRemove();
                var excludePunctuation = ReadExcludePunctuation();

                // All control values are read above, on the UI thread, so only plain values cross
                // into Task.Run. The analysis itself runs off the UI thread.
                var (primaryTable, wordTable, tsvPath) = await Task.Run(() => AnalysisService.Analyze(
                    new AnalysisRequest(
                        input,
                        minFrequency,
                        maxTerms,
                        sortMode,
                        reverseSort,
                        corpusId,
                        pAttribute,
                        partitionStructure,
                        string.IsNullOrWhiteSpace(partitionStructure) ? null : partitionAttribute,
                        partitionValuesToKeep,
                        partitionExcludeValues,
                        rowsSelection,
                        columnsToRemove,
                        !excludePunctuation)));

                // The new primary table is stored before the vocabulary lookup and the word-filter
                // tab are rebuilt.
                _lastBuiltTable = primaryTable;
                RebuildVocabLookup();
                RefreshWordFilterTab();
                OutputTextBox.Text =
                    $"Analysis complete.{Environment.NewLine}" +
                    $"Checked words: {wordTable.Rows.Count(r => r.Selected)} (rows: {wordTable.Rows.Count}){Environment.NewLine}" +
                    $"Columns: {wordTable.ColumnNames.Count}{Environment.NewLine}" +
                    $"Total: {wordTable.GetTotal()}{Environment.NewLine}" +
                    $"TSV result: {tsvPath}";
                PushLoadingStep(frUi ? "Résultats d'analyse terminée — génération des panneaux de droite..." : "Analysis finished — generating right-side panes...");
            }
            catch (Exception ex)
            {
                ShowOperationalError("Analysis failed.", "TextObserver WPF", ex);
                PushLoadingStep(frUi ? "Erreur(s) pendant run Analysis." : "Error(s) during Analysis run.");
            }
        }
        finally
        {
            // Pauses for MaxDocumentPaneLabels milliseconds before hiding the overlay, whether the
            // run succeeded or failed.
            await Task.Delay(MaxDocumentPaneLabels);
            HideLoadingOverlay();
        }
    }

    private async void CoocRecGraphButton_Click(object sender, RoutedEventArgs e)
    {
        var frUi = IsFrenchUi();
        var query = (CoocQueryTextBox.Text ?? string.Empty).Trim();
        // An empty query returns before the button is disabled or the overlay is shown, so there
        // is nothing to undo.
        if (string.IsNullOrWhiteSpace(query))
        {
            MessageBox.Show(
                frUi
                    ? "Saisissez un mot dans le champ Mot d'entrée pour générer un Graph."
                    : "Type a word in Input word to generate a Graph.",
                frUi ? "Graph manquant" : "Missing Graph",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var recursivity = ReadCoocRecursivity();
        var minFreq = ReadCoocMinFrequency();
        // Both window sizes are parsed from their text boxes, with 10 as the fallback value passed
        // in.
        var leftWindow = ReadWindowSize(LeftWindowTextBox.Text, 10);
        var rightWindow = ReadWindowSize(RightWindowTextBox.Text, 10);
        var scaleByMi = CoocLinkWidthCheckBox.IsChecked == true;
        var partitionAttribute = CurrentPartitionAttribute;
        var partitionFilter = ReadCoocPartFilter();
        var input = InputPathTextBox.Text;

        // The button stays disabled for the whole awaited build so it can't be clicked again. The
        // finally block re-enables it on every exit path, including the early returns below.
        CoocRecGraphButton.IsEnabled = false;
        ShowLoadingOverlay(frUi ? "Graph en cours..." : "Building Graph...");

        try
        {
            // With prompt set to true, the user may be asked to pick a source. A null result means
            // no text source is available, and the graph is abandoned.
            var textSource = ResolveCorpusTextSource(input, prompt: true);
            if (textSource is null)
            {
                MessageBox.Show(
                    CorpusTextSource.NoTextSourceMessage(input, frUi),
                    frUi ? "TextObserver" : "TextObserver",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A new service is created on each click and wraps the window's shared concordance and
            // co-occurrence services.
            var service = new RecursiveCooccurrenceService(_concordanceService, _cooccurrenceService);
            // Each level keeps at most 40 terms and runs at most 8 tasks in parallel. Excluded
            // words come from the active filter-list window and are null when none is open.
            var result = await service.BuildAsync(
                new RecursiveCooccurrenceService.Request(
                    InputPath: textSource,
                    Pole: query,
                    Depth: recursivity,
                    LeftWindow: leftWindow,
                    RightWindow: rightWindow,
                    MinCoFrequency: minFreq,
                    PartitionAttribute: partitionAttribute,
                    ExcludedWords: CoocFilterListWindow.Active?.Words,
                    MaxPerLevel: 40,
                    MaxParallelism: 8,
                    PartFilter: partitionFilter));

            // A graph with no edges is reported as not found rather than shown as a lone node.
            if (result.Edges.Count == 0)
            {
                MessageBox.Show(
                    frUi
                        ? $"Aucun lien avec '{query}' n'a été trouvé dans la zone Graph avec la fréquence minimale {minFreq}."
                        : $"No link with '{query}' found in the Graph area with minimum frequency {minFreq}.",
                    frUi ? "Graph manquant" : "Missing Graph",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Link width follows edge weight only when the MI scaling option is off.
            var dot = RecursiveCooccurrenceService.ToDot(result, uniformLinkWidth: scaleByMi);
            AppLog.Success(
                $"Graph imbriqué depuis '{query}'. Nœuds : {result.Nodes.Count}. Liens : {result.Edges.Count}. Niveau : {recursivity}.",
                $"Nested Graph built from '{query}'. Nodes: {result.Nodes.Count}. Links: {result.Edges.Count}. Level: {recursivity}.",
                "Recursive Graph");
            // Setting Owner ties the graph window to this main window.
            var vizWin = new GraphVizWindow { Owner = this };
            vizWin.ShowWithDot(dot, query);
        }
        catch (Exception ex)
        {
            ShowOperationalError("Graph failed.", "TextObserver WPF", ex);
        }
        finally
        {
            HideLoadingOverlay();
            CoocRecGraphButton.IsEnabled = true;
        }
    }
}
