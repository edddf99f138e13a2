/*
 * Handles three actions from the main window: building an index and running the CA on it,
 * computing specificities, and writing lexical tables. The first two read their options from the
 * controls and call _legacyWorkflow.BuildIndex. They store the unfiltered result in
 * _lastBuiltTable, apply the row and column filters, and export the filtered table to a uniquely
 * named temp file for the analysis service. That temp file is deleted in a finally block on every
 * path out. The lexical-table path picks a file runner or a one-by-one build depending on how the
 * corpus was given.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using OxyPlot;
using OxyPlot.Series;
using TextObserver.Core;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// The explicit values fix each preset's integer, so casts to or from int keep their meaning
    /// even if the members are reordered.
    /// </summary>
    private enum CameraPreset
    {
        Foreground = 0,
        Background = 1,
        Front = 2,
        Back = 3,
    }

    /// <summary>
    /// As with the camera presets, the explicit values keep each mode's integer stable.
    /// </summary>
    private enum ViewMode
    {
        ThreeD = 0,
        TwoD = 1,
        Bars = 2,
    }

private async void RunButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // Disabling the button stops a second click from starting an overlapping run during the
        // awaits; the original content is saved because the spinner replaces it.
        btn.IsEnabled = false;
        var content = btn.Content;
        // Pacifier pendant le build d'index (la partie vraiment longue). Arrêt en
        // finally : aucun chemin ne peut laisser l'icone tourner indéfiniment.
        btn.Content = NewSpinner();
        var fr = IsFrenchUi();
        OutputTextBox.Text = fr ? Strings.MainBuildingIndex : Strings.MainBuildingIndexEn;
        SetStatus(fr ? Strings.MainStatusBuild : Strings.MainStatusBuildEn);
        ShowOutputTab();
        ShowLoadingOverlay(fr ? Strings.MainStatusBuild : Strings.MainOverlayBuild);
        PushLoadingStep(fr ? Strings.MainStepPreparing : Strings.MainStepPreparingEn);
        // This is declared outside the try so the finally block can delete the file even when an
        // exception is thrown after it is created.
        string? tempIndex = null;
        try
        {
            var input = InputPathTextBox.Text;
            RegisterRecentCorpus(input);
            var minFreq = ReadMinFrequency();
            var maxTerms = ReadMaxTerms();
            var sortMode = ReadSortMode();
            var reverseSort = ReverseSortCheckBox.IsChecked == true;
            // An input that starts with the corpus-id prefix, compared case-insensitively, is a
            // registered corpus identified by the rest of the string; any other input leaves
            // corpusId null and is treated as a path.
            var corpusId = input.StartsWith(Strings.MainCorpusIdPrefix, StringComparison.OrdinalIgnoreCase)
                ? input[Strings.MainCorpusIdPrefix.Length..]
                : null;
            var pAttr = ReadPAttribute();
            var limitStruct = ReadLimitStructure();
            var indexPartition = IndexPartitionAttribute(corpusId);
            var limitValues = ReadLimitValues();
            var limitExclude = ReadLimitExclude();
            var rowsSelection = ReadRowsSelection();
            var columnsToRemove = ReadColumnsToRemove();
            var excludePunct = ReadExcludePunctuation();

            AppLog.Info(
                $"{Strings.IndexBuildStartedLog}{Path.GetFileName(input)} — freq≥{minFreq}, N≤{maxTerms}",
                $"{Strings.IndexBuildStartedDetailLog}{Path.GetFileName(input)} (freq≥{minFreq}, N≤{maxTerms})", Strings.CatIndex);
            // Every option is read from the controls above, on the UI thread, because only the
            // index build itself runs on the thread pool and it must not touch WPF controls.
            var builtTable = await Task.Run(() => _legacyWorkflow.BuildIndex(
                input, minFreq, maxTerms, sortMode, reverseSort, corpusId, pAttr, limitStruct, indexPartition, limitValues, limitExclude, excludePunct));

            // The table is kept before selection and column filters are applied, so later previews
            // start from the full build.
            _lastBuiltTable = builtTable;   // source fraîche pour l'aperçu PSOC
            RebuildVocabLookup();           // surfaces attestées (lemmatisation)

            PushLoadingStep(fr ? Strings.MainStepBuildingPreview : Strings.MainStepBuildingPreviewEn);
            var fullTable = _legacyWorkflow.ApplySelectionAndColumnFilters(builtTable, rowsSelection, columnsToRemove);
            // The "N" GUID format gives 32 hex digits without hyphens, so repeated runs on the
            // same input never share a temp file.
            tempIndex = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(input)}{Strings.MainIndexTempSuffix}{Guid.NewGuid():N}{Strings.IndexFileExt}");
            _legacyWorkflow.ExportIndex(fullTable, tempIndex);

            PushLoadingStep(fr ? Strings.MainStepComputing : Strings.MainStepComputingEn);
            OutputTextBox.Text = fr
                ? Strings.MainIndexDoneFr(fullTable.Rows.Count(r => r.Selected), fullTable.ColumnNames.Count)
                : Strings.MainIndexDoneEn(fullTable.Rows.Count(r => r.Selected), fullTable.ColumnNames.Count);

            // Only rows marked Selected count as emitted, so a table can have rows and still
            // report zero here.
            int nEmis = fullTable.Rows.Count(r => r.Selected);
            int nCols = fullTable.ColumnNames.Count;
            AppLog.Info(Strings.IndexDoneLog(nEmis, nCols),
                Strings.MainIndexDoneNEmis(nEmis, nCols), Strings.CatIndex);

            // Corpus sans mots (CA impossible) : diagnostic affiché à la place.
            if (nEmis == 0 || nCols == 0)
            {
                // With zero selected rows or zero columns, the diagnostic replaces the output and
                // the method returns before the CA; the finally block still restores the button
                // and removes the temp file.
                var msg = CorpusDiagnostics.Describe(input, CurrentPartitionAttribute, fr);
                OutputTextBox.Text = msg;
                AppLog.Raw(msg, AppLogLevel.Error, Strings.CatIndex);
                HideLoadingOverlay(); ShowOutputTab();
                SetStatus(fr ? Strings.MainStatusNoWords : Strings.MainStatusNoWordsEn); return;
            }

            // Partitionnement inutilisable : on prévient au lieu de laisser
            // la CA s'effondrer sans explication.
            if (!ConfirmPartitioningIsUsable(fullTable, fr)) { HideLoadingOverlay(); SetStatus(fr ? Strings.MainStatusCaAborted : Strings.MainStatusCaAbortedEn); return; }

            // Le pacifier tourne pendant ce calcul, qui est la partie longue sur
            // un gros corpus.
            await RunCaSafeAsync(
                new AnalysisRequest(tempIndex, ReadMaxTerms(), ReadMinFrequency()));
            // This point is reached once the awaited CA call returns. Its request carries the temp
            // index with max terms and min frequency read again from the controls.
            AppLog.Success(Strings.CaDone, Strings.MainStatsUpdated, Strings.CatIndex);

            // Snapshot optionnel dans l'espace de travail si un dossier corpus est ouvert.
            if (_activeWorkspace is not null)
            {
                try
                {
                    // The snapshot is named after the input file, so rerunning the same corpus
                    // overwrites the previous table in the workspace.
                    var target = _activeWorkspace.PathFor(
                        TextObserver.Core.Workspaces.WorkspaceFolder.Tables,
                        $"{Path.GetFileNameWithoutExtension(input)}{Strings.IndexFileExt}");
                    // tempIndex was assigned before the CA call, so it cannot be null here.
                    File.Copy(tempIndex!, target, overwrite: true);
                    PersistWorkspaceSettings(target);   // réglages réutilisables avec l'index
                }
                catch (Exception exCopy)
                {
                    // A failed snapshot is only logged; the analysis result already shown stays
                    // valid.
                    AppLog.Exception(exCopy, Strings.MainWorkspaceSaveFailed, Strings.CatWorkspace, Strings.CatCa);
                }
            }
        }
        catch (Exception ex)
        {
            // The overlay is hidden here because any step, from the build to the CA, can throw
            // while it is still visible.
            HideLoadingOverlay();
            ShowOperationalError(Strings.CaAnalysisFailedTitle, Strings.MainCaAnalysisFailed, ex);
            ShowOutputTab();
        }
        finally
        {
            btn.Content = content;
            btn.IsEnabled = true;
            if (tempIndex is not null && File.Exists(tempIndex))
            {
                // A failed delete is ignored so cleanup never replaces the real outcome with a new
                // exception.
                try { File.Delete(tempIndex); } catch { }
            }
        }
    }

    // ---------- Spécificités ----------
private async void SpecifButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Unlike the index run, this handler builds the index directly on the UI thread, with no
        // Task.Run and no loading overlay.
        var fr = IsFrenchUi();
        SyncSpecifTabBarFromPanel();
        try
        {
            var input = InputPathTextBox.Text;
            var corpusId = input.StartsWith(Strings.MainCorpusIdPrefix, StringComparison.OrdinalIgnoreCase)
                ? input[Strings.MainCorpusIdPrefix.Length..]
                : null;
            var builtTable = _legacyWorkflow.BuildIndex(
                input, ReadMinFrequency(), ReadMaxTerms(), ReadSortMode(), ReverseSortCheckBox.IsChecked == true,
                corpusId, ReadPAttribute(), ReadLimitStructure(), IndexPartitionAttribute(corpusId), ReadLimitValues(), ReadLimitExclude(), ReadExcludePunctuation());

            _lastBuiltTable = builtTable;   // source fraîche pour l'aperçu PSOC
            RebuildVocabLookup();           // surfaces attestées (lemmatisation)

            var fullTable = _legacyWorkflow.ApplySelectionAndColumnFilters(builtTable, ReadRowsSelection(), ReadColumnsToRemove());
            var tempIndex = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(input)}{Strings.SpecifTempIndexSuffix}{Guid.NewGuid():N}{Strings.IndexFileExt}");
            try
            {
                _legacyWorkflow.ExportIndex(fullTable, tempIndex);
                // The service result is stored before the temp file is removed; the inner finally
                // deletes the file whether or not the service throws.
                _lastSpecifResult = await _analysisService.RunSpecificitesAsync(new SpecificitesRequest(tempIndex));
            }
            finally
            {
                try { if (File.Exists(tempIndex)) File.Delete(tempIndex); } catch { }
            }

            // Partitions are refreshed from the new result before the word check, so they update
            // even when no word is entered.
            PopulateFormesSpecifPartitions();

            var raw = SpecifWordTextBox.Text.Trim();
            var modeText = (SpecifModeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? Strings.ModeWord;
            // Splitting on spaces and dropping empty entries means input of only spaces gives zero
            // parts and clears the grid, plot and labels.
            var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                ((ItemsControl)SpecificitesGrid).ItemsSource = null;
                SpecifHistogramPlot.Model = null;
                SpecifFreqValueLabel.Text = Strings.Dash;
                SpecifCountLabel.Text = fr ? Strings.MainSpecifEnterMultipleNone : Strings.MainSpecifEnterMultipleNoneEn;
                ResultsTabControl.SelectedItem = SpecificitesTabItem;
                return;
            }

            // Mode d'analyse selon l'entrée choisie dans la liste.
            var mode = modeText == Strings.ModePartition ? SpecificitesMode.Multiple
                     : (modeText == Strings.ModeFreqMaxPct || modeText == Strings.ModeFreqMaxPctEn) ? SpecificitesMode.Motif
                     : SpecificitesMode.Simple;

            // Mode motif : le calcul est délégué au service, qui produit un
            // résultat spécif complet rendu tel quel.
                if (mode == SpecificitesMode.Motif)
                {
                    // Motif mode passes the whole trimmed text rather than the split words. A null
                    // analysis renders nothing and leaves the current tab in place. The mode comes
                    // from the combo label: the partition label gives Multiple, either the French
                    // or the English freq-max-pct label gives Motif, and anything else, including
                    // the default word label when nothing is selected, gives Simple.
                    var analysis = await ComputePatternSpecificitesAsync(raw, fr, bareTextIsRegex: true);
                    if (analysis is not null)
                    {
                        RenderSpecificitesAnalysis(analysis, fr);
                        ResultsTabControl.SelectedItem = SpecificitesTabItem;
                    }
                    return;
                }

            // Simple and Multiple modes analyse the filtered table with the split word list.
            var result = await new SpecificitesAnalyzer(_analysisService).AnalyzeAsync(fullTable, parts, mode);
            RenderSpecificitesAnalysis(result, fr);
            ResultsTabControl.SelectedItem = SpecificitesTabItem;
        }
        catch (Exception ex)
        {
            ShowOperationalError(Strings.MainSpecifAnalysisFailed, Strings.MainSpecifAnalysisFailedEn, ex);
        }
    }

    // ---------- Tables lexicales ----------
private async Task<bool> ExecuteLexicalTablesAsync(string input, LexicalTablesDialog dlg, bool fr)
    {
        // Duplicates are removed case-insensitively: choices (A, x) and (a, y) give parts [A] and
        // props [x, y].
        var parts = dlg.Choices.Select(c => c.Partition).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var props = dlg.Choices.Select(c => c.Property).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Source texte résolue (archive éventuellement décompressée) ; à défaut,
        // l'entrée telle quelle.
        var textPath = ResolveCorpusTextSource(input, false) ?? input;

        var outDir  = dlg.OutputDirectory;
        // The same prefix rule as in the other handlers decides between a registered corpus and a
        // path.
        var corpusId = input.StartsWith(Strings.MainCorpusIdPrefix, StringComparison.OrdinalIgnoreCase) ? input[Strings.MainCorpusIdPrefix.Length..] : null;
        var sortMode = ReadSortMode();
        var reverse  = ReverseSortCheckBox.IsChecked == true;
        ShowLoadingOverlay(fr ? Strings.MainTablesRunning : Strings.MainTablesRunningEn);

        try
        {
            // Only an XML file given directly by path, not a registered corpus, uses the async
            // file runner; everything else runs the one-by-one build on the thread pool.
            LexicalTableSetBuilder.Report report;
            // An XML corpus file given directly as a path goes through the file runner;
            // registered corpora and every other format go through the one-by-one index build.
            if (corpusId is null && File.Exists(textPath) && CorpusFormatDetector.Detect(textPath) == CorpusFormat.Xml)
                report = await LexicalTableFilesRunner.WriteAsync(textPath, parts, props, outDir);
            else
                report = await Task.Run(() => WriteLexicalTableFilesOneByOne(input, corpusId, parts, props, outDir, sortMode, reverse));
            HideLoadingOverlay();
            LexicalTableFilesRunner.ShowReport(this, report, outDir, fr);
            SetStatus(fr ? Strings.MainTablesDoneFr(report.Files.Count, outDir) : Strings.MainTablesDoneEn(report.Files.Count, outDir));
            // True is returned after the report is shown; any exception hides the overlay, reports
            // the error and returns false.
            return true;
        }
        catch (Exception ex)
        {
            HideLoadingOverlay();
            ShowOperationalError(Strings.MainTablesError, Strings.MainTablesBuildError, ex);
            return false;
        }
    }
}
