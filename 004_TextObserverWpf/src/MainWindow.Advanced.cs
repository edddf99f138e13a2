/*
 * Turns correspondence-analysis results into 3D cloud layers that sit over the displayed cloud,
 * and manages those layers. Imported index tables, and the lexical tables built from a study
 * corpus, are each analysed and added as an aligned layer. Layers can also be swapped with the
 * displayed cloud, realigned, mirrored, removed or cleared. Shared state is `_lastResult`, the
 * displayed cloud, and `_cloudLayers`, the overlays. Each layer in that collection is subscribed
 * to `CloudLayer_PropertyChanged` and unsubscribed when it leaves. Alignment and rendering both
 * read the axes through `DisplayedDimensionIndices`, so a layer must be re-rendered after it is
 * realigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using TextObserver.Core;
using TextObserver.R;

namespace TextObserver.Wpf;

public partial class MainWindow
{
    // -----------------------------------------------------------------
    // Lexical table set (a study corpus = folder OR bundle) × dimensions
    // Legacy batch: a "study corpus" (a folder of texts, OR an IMS TIGRE README bundle
    // that is itself a .zip) × dimensions {partition, title, author, property}
    // (Lecture 2, slide 10). Partition/title/author/property are independent dimensions,
    // so every combination (partition, title, author, property) is a distinct table.
    // Each combination used to require manually re-running the flat technosophy pipeline;
    // here the COMPLETE table set of one study corpus is built in a single pass, each
    // combination becoming its own open-able 3D cloud (own title bar, remove button,
    // section in the nested Open System menu).
    // -----------------------------------------------------------------

    // ===== Open system : add / remove / clear layers =====

    private async void AddCloudFromFiles_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        // Multi-selection imports "into Document Panes": each file is rebuilt as a
        // structural-unit index (document-pane enrichment) and landed on the cloud of the
        // currently displayed point set.
        if (_lastResult is null)
        {
            // Imported layers are aligned on the displayed result, so without one there is nothing
            // to align to and the import stops before any dialog opens.
            SetStatus(fr
                ? "Ouvrez d’abord une ou plusieurs tables indexes (données principales)."
                : "Open one or more index tables first (main data).");
            return;
        }

        // Multiselect lets several tables be imported in one run; each selected file becomes its
        // own layer, and a failure on one file does not stop the others.
        var dlg = new OpenFileDialog
        {
            Title = fr ? "Importer une ou plusieurs tables indexes" : "Import one or more index tables",
            Multiselect = true,
            Filter = fr
                ? "Tables indexes (*.A1 ; *.tab ; *.txt ; *.corrcoef.csv)|*.A1;*.tab;*.txt;*.csv|Tous les fichiers|*.*"
                : "Index tables (*.A1 ; *.tab ; *.txt ; *.corrcoef.csv)|*.A1;*.tab;*.txt;*.csv|All files|*.*"
        };
        // A cancelled dialog or an empty selection returns before the loading overlay is shown, so
        // there is nothing to hide.
        if (dlg.ShowDialog(this) != true || dlg.FileNames.Length == 0) return;

        // The session settings are read once on the UI thread, before the loop, so every file in
        // the batch is indexed with the same minimum frequency, term cap, sort order and
        // punctuation rule.
        int minFreq = ReadMinFrequency();
        int maxTerms = ReadMaxTerms();
        VocabularySortMode sortMode = ReadSortMode();
        bool reverse = ReverseSortCheckBox.IsChecked == true;
        bool excludePunct = ReadExcludePunctuation();
        ShowLoadingOverlay(fr ? "Import des tables indexes…" : "Importing index tables...");
        // These counters feed only the final status line; a file counts as failed on any exception
        // thrown while building, exporting, analysing or adding it.
        int added = 0, failed = 0;
        try
        {
            foreach (var file in dlg.FileNames)
            {
                string name = Path.GetFileNameWithoutExtension(file);
                PushLoadingStep(fr ? $"{name} : index de document-pane…" : $"{name}: building structural-unit table...");
                string? prepared = null;
                try
                {
                    // The file is treated as an index table: rebuild its table exactly as the
                    // source corpus would produce it, then align the PROPERTY matching the
                    // displayed 2D factorial map
                    var table = await Task.Run(() =>
                        _legacyWorkflow.BuildIndex(file, minFreq, maxTerms, sortMode, reverse, excludePunctuation: excludePunct));
                    // The index was built on a worker thread, and the filters are applied here
                    // with null arguments. A table with fewer than three selected rows, or fewer
                    // than three columns, is rejected. For example, two selected rows throws,
                    // which the catch below counts as a failure.
                    table = _legacyWorkflow.ApplySelectionAndColumnFilters(table, null, null);
                    if (table.Rows.Count(r => r.Selected) < 3 || table.ColumnNames.Count < 3)
                        throw new InvalidOperationException(fr
                            ? "La table ne contient pas assez de points pour l’analyse."
                            : "The table does not contain enough points for analysis.");

                    // Correspondence analysis runs on an export of the selected table (the
                    // backend re-frames raw whole-corpus files itself, but receives the session
                    // filters). The temporary export never leaves the machine.
                    prepared = Path.Combine(Path.GetTempPath(), $"{name}-import-{Guid.NewGuid():N}.A1");
                    // The GUID in the temporary name keeps repeated imports of same-named files
                    // from colliding. The export writes the filtered table, so the analysis works
                    // on the selected rows only.
                    _legacyWorkflow.ExportIndex(table, prepared);
                    // The analysis is awaited with no way to cancel it. Its result carries the row
                    // and column labels and coordinates used for the layer and for the log line
                    // below.
                    var loaded = await _analysisService.RunCorrespondenceAnalysisAsync(
                        new AnalysisRequest(prepared, maxTerms, minFreq),
                        CancellationToken.None);

                    // Layer name example: file "corpus.A1" whose table reports property "Author"
                    // becomes "corpus · Author"; with no property name it is just "corpus".
                    var cloudName = string.IsNullOrWhiteSpace(table.StructuralUnitPropertyName)
                        ? name
                        : name + " · " + table.StructuralUnitPropertyName;
                    // With align set, the new result is rotated or mirrored onto the displayed
                    // cloud before it is drawn.
                    AddCloudLayer(loaded, cloudName, source: file, align: true);
                    added++;
                    AppLog.Info("Imported index layer '" + cloudName + "' (" + loaded.RowLabels.Length + " x " + loaded.ColumnLabels.Length + ")",
                        "Imported index layer '" + cloudName + "' (" + loaded.RowLabels.Length + " rows x " + loaded.ColumnLabels.Length + " columns)");
                }
                catch (Exception ex)
                {
                    // The error is logged and shown as a loading step, and the loop moves on to
                    // the next file.
                    failed++;
                    AppLog.Exception(ex, "Import layer failed: " + name, "Import layer failed: " + name);
                    PushLoadingStep(fr ? $"{name} : échec — {ex.Message}" : $"{name}: failed — {ex.Message}");
                }
                finally
                {
                    // The temporary export is deleted whether the analysis succeeded or failed. If
                    // the failure came before the path was assigned, prepared is still null and
                    // nothing is deleted; a failed delete is ignored.
                    if (prepared is not null && File.Exists(prepared))
                    {
                        try { File.Delete(prepared); } catch { /* best effort */ }
                    }
                }
            }
            // This marks the end of the batch inside the overlay's step list, before the overlay
            // is hidden.
            PushLoadingStep(fr ? "Import terminé" : "Import finished");
        }
        finally
        {
            // The pause lasts MaxDocumentPaneLabels milliseconds, and the overlay is hidden in a
            // finally so it also goes away if the loop throws.
            await Task.Delay(MaxDocumentPaneLabels);
            HideLoadingOverlay();
        }
        // Status example: three added and one failed gives "3 index layer(s) imported, 1 failed.";
        // with no failure the suffix is left out.
        SetStatus(fr
            ? $"{added} nuage(s) de tables indexes importé(s)" + (failed > 0 ? $", {failed} échoué(s)" : "") + "."
            : $"{added} index layer(s) imported" + (failed > 0 ? $", {failed} failed" : "") + ".");
    }

    /// <summary>
    /// Prepares the complete table set of the imported study corpus: EVERY combination
    /// (partition, title, author, property) in its own open-able 3D cloud, in one pass.
    /// The study corpus is a folder of texts OR an IMS TIGRE README bundle that is itself a .zip.
    /// Each combination goes through TextObserver's own domain core: structural-unit
    /// segmentation → disjunctive query (split spaces/parts) per property → correspondence
    /// analysis → 3D cloud.
    /// </summary>
    private async void CreateLexicalTables_Click(object sender, RoutedEventArgs e)
    {
        bool fr = IsFrenchUi();
        // The filter also accepts any file, because for a folder corpus the user picks a text file
        // inside it.
        var dlgFile = new OpenFileDialog
        {
            Title = fr ? "Sélectionner le corpus d’étude (dossier de textes ou bundle IMS TIGRE .zip)" : "Select the study corpus (texts folder or IMS TIGRE .zip bundle)",
            Filter = fr ? "Corpus d’étude (*.zip ; README.tig.xml ; *.tig.xml ; *.*)|*.zip;README.tig.xml;*.tig.xml;*.*" : "Study corpus (*.zip; README.tig.xml; *.tig.xml; *.*)|*.zip;README.tig.xml;*.tig.xml;*.*"
        };
        // A cancelled pick returns before anything is read from disk.
        if (dlgFile.ShowDialog(this) != true) return;
        string input = dlgFile.FileName;

        // A recognised bundle yields its dimensions here; any other input yields null and falls
        // through to the folder path below.
        var dimensions = IndexStudyBundle.Read(input);
        // The dialog returns files only, so a picked text file stands for its folder.
        if (dimensions is null && File.Exists(input)) input = Path.GetDirectoryName(Path.GetFullPath(input))!;
        if (dimensions is null && Directory.Exists(input))
        {
            // Every .txt file under the folder, including subfolders, is read fully into memory
            // together with its path; the title, author, part and other-column readers below all
            // work from this one list.
            var files = Directory.EnumerateFiles(input, "*.txt", SearchOption.AllDirectories)
                .Select(path => new IndexStudyBundle.TextFile(path, File.ReadAllText(path)))
                .ToList();
            var titles = TextObserver.R.RBridge.ReadTitles(files);
            var authors = TextObserver.R.RBridge.ReadAuthors(files);
            var parts = TextObserver.R.RBridge.ReadParts(files);
            var othercols = TextObserver.R.RBridge.ReadOtherCols(files);
            // Corpus gets one "Titles" entry per file. Authors and Parts are kept only if at least
            // one value is not unknown, otherwise null. OtherCol is null when no columns were
            // found.
            var attr = new Attr(
                Corpus: files.Select(_ => "Titles").ToArray(),
                Titles: titles,
                Authors: authors.Any(a => !IndexStudyBundle.IsUnknown(a)) ? authors : null,
                Collections: null,
                Parts: parts.Any(p => !IndexStudyBundle.IsUnknown(p)) ? parts : null,
                PartsSet: null,
                OtherCol: othercols.Count > 0 ? othercols : null);
            
            // A dimension is offered only when it has more than one distinct value; if all files
            // share one author, Authors is false. OtherCol is true only when there are two or more
            // property keys, and OtherColValues lists those keys, or is empty.
            dimensions = new Dimensions(
                Corpus: true,
                Titles: attr.Titles != null && attr.Titles.Distinct().Count() > 1,
                Authors: attr.Authors != null && attr.Authors.Distinct().Count() > 1,
                Collections: false,
                Parts: attr.Parts != null && attr.Parts.Distinct().Count() > 1,
                PartsSet: false,
                OtherCol: attr.OtherCol?.Count > 1,
                OtherColValues: attr.OtherCol?.Keys.ToList() ?? new(),
                DateStart: null,
                DateEnd: null,
                Attributes: attr);
        }
        // A lexical table crosses spaces or parts with properties, so a corpus with no property
        // values stops here. This also covers input that is neither a bundle nor an existing
        // folder, because dimensions is then still null.
        if (dimensions is null || dimensions.OtherColValues.Count == 0)
        {
            MessageBox.Show(this,
                fr ? "Le corpus d’étude ne porte aucune propriété (<PropertyList>/<NomPropriete>).\n" +
                     "La table lexicale est une structure [espaces ou parties] × propriété ;\n" +
                     "choisissez ou créez une autre base de données."
                   : "The study corpus carries no property (<PropertyList>/<NomPropriete>).\n" +
                     "The lexical table is a [spaces or parts] × property structure;\n" +
                     "choose or create another database.",
                PageTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The dialog gets this window as owner so it stays modal and centred on it; a cancel
        // returns before any output folder is created.
        var dlg = new LexicalTablesDialog(dimensions, fr) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        var partitions = dlg.SelectedPartitions;
        var titleDim = dlg.SelectedTitles;
        var authorDim = dlg.SelectedAuthors;
        var properties = dlg.SelectedProperties;
        // The count of live combinations is derived from the four selection sizes only; it is used
        // only in the summary messages, not to drive the build.
        int liveCombos = LexicalTableSetBuilder.LiveCombinationCount(
            partitions.Count, titleDim.Count, authorDim.Count, properties.Count);

        // Whichever branch runs sets the output folder and the report; they stay null if that
        // branch returns early.
        string? outDir = null;
        LexicalTableSetBuilder.Report? report = null;
        // The wait cursor is cleared in the finally below, so it is reset even when a build
        // throws.
        System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            bool fullMode = dlg.UseFullModeBuild;

            // Full mode asks whether the R calculations should run in parallel. Answering No falls
            // back to the same sequential builder the normal path uses, with the dialog's sort and
            // reverse settings passed as they are.
            if (fullMode)
            {
                // Invoke TextObserver R library for large corpora, evaluating only one pair per core
                if (Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                        fr ? "Le corpus est volumineux.\n\nVoulez-vous accélérer le processus en exécutant les calculs R en parallèle ?\n\n(Oui = Exécution parallèle R, Non = Exécution séquentielle un par un)"
                           : "This corpus is very large.\n\nDo you want to speed up the process by executing R calculations in parallel?\n\n(Yes = Fast parallel R execution, No = Sequential one-by-one execution)",
                        PageTitle,
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes))
                {
                    // Sequential one-by-one fallback
                    outDir = dlg.OutputDirectory ?? await Task.Run(() =>
                        Directory.CreateTempSubdirectory("textobserver-lexical-tables-").FullName);
                    // The folder is created if missing; when a temporary subfolder was just made,
                    // the call does nothing.
                    Directory.CreateDirectory(outDir);
                    // The sequential build runs on a worker thread; its report lists every created
                    // file and every skipped combination.
                    report = await Task.Run(() => WriteLexicalTableFilesOneByOne(
                        input, dlg.CorpusId, partitions, properties, outDir, dlg.Sort, dlg.Reverse));
                }
                else
                {
                    // Invoke TextObserver R library with parallel calculation
                    outDir = dlg.OutputDirectory ?? await Task.Run(() =>
                        Directory.CreateTempSubdirectory("textobserver-lexical-tables-").FullName);
                    Directory.CreateDirectory(outDir);

                    // The request collects the dialog options; each progress message is sent onto
                    // the UI thread through the Dispatcher before it updates the loading text.
                    var request = new TextObserver.R.IndexStudy.IndexStudyRequest(
                        CorpusPath: input,
                        OutputDir: outDir,
                        SplitPartition: dlg.SplitPartition,
                        Form: dlg.Form,
                        SortAlphabetically: dlg.Sort == VocabularySortMode.Lexicographic,
                        Reverse: dlg.Reverse,
                        CorpusId: dlg.CorpusId,
                        ExcludePunctuation: dlg.ExcludePunctuation,
                        Parallel: dlg.ParallelModeRequested,
                        OnProgress: msg => Dispatcher.Invoke(() => SetLoadingText(msg)));

                    // The R build is run through RUnitHost with no cancellation. It reports
                    // success as a bool and receives the request fields one by one, plus the
                    // request's descriptor.
                    bool succeeded = await RUnitHost.InvokeWithCancellationAsync(
                        CancellationToken.None, () => RBridge.BuildFullIndexStudy(
                            request.CorpusPath,
                            request.OutputDir,
                            request.SplitPartition,
                            request.Form,
                            request.SortAlphabetically,
                            request.Reverse,
                            request.CorpusId,
                            request.ExcludePunctuation,
                            request.Parallel,
                            request.ToDescriptor()));

                    // A false result is raised as an exception; it is not caught in this method,
                    // but the finally still restores the cursor.
                    if (!succeeded)
                    {
                        throw new InvalidOperationException(fr
                            ? "Échec de la compilation R en mode complet (fonction introuvable ou erreur de bibliothèque)."
                            : "R index study compilation failed (function not found in DLL or runtime execution error).");
                    }

                    // The report is rebuilt from every *.re file in the output folder. Each file
                    // name without its extension becomes the property, the partition is "Titles",
                    // row and column counts are 0, and no combination is listed as skipped.
                    string resultDir = outDir;
                    report = new LexicalTableSetBuilder.Report(
                        await Task.Run(() => new DirectoryInfo(resultDir).EnumerateFiles("*.re").Select(f => new LexicalTableSetBuilder.Created(
                            f.FullName,
                            Path.GetFileNameWithoutExtension(f.Name),
                            "Titles",
                            0,
                            0)).ToList()),
                        new List<LexicalTableSetBuilder.Ignored>(),
                        dlg.Form == TextObserver.R.Enumerations.Form.Parts ? "Parts" : "Titles",
                        0,
                        0);
                }
            }
            else
            {
                // The normal path shows and hides its own overlay and reports its own errors.
                // False means an error box was already shown, so the method just returns.
                bool success = await WriteLexicalTableFilesAsync(dlg, input, fr);
                if (!success) return;
                // On success the report comes from `_lastIndexStudyReport`, which the helper fills
                // before returning true; the output folder is taken from the dialog as non-null.
                outDir = dlg.OutputDirectory!;
                report = _lastIndexStudyReport;
            }

            if (report is null) return;

            // An empty result gets its own message, with the counts of evaluated and ignored
            // combinations, and no layer is added.
            if (report.Files.Count == 0)
            {
                MessageBox.Show(this,
                    fr ? $"Aucune table lexicale n’a pu être construite ({liveCombos} combinaison(s) évaluée(s), {report.Skipped.Count} ignorée(s)).\n" +
                         "Le corpus d’étude contient probablement trop peu de propriétés indexées ; choisissez une autre base de données."
                       : $"No lexical table could be built ({liveCombos} combination(s) evaluated, {report.Skipped.Count} ignored).\n" +
                         "The study corpus probably has too few indexed properties; choose another database.",
                    PageTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each exported table is read back from disk and added as a layer aligned on the
            // displayed cloud, so the layers share its orientation.
            foreach (var created in report.Files)
            {
                var analysis = AnalysisExchange.ReadAlik(created.Path);
                // The label uses "Parts" only when there is no corpus id and the dialog's form is
                // Parts; otherwise it uses "Titles".
                var attribute = dlg.CorpusId is null
                    ? dlg.Form == TextObserver.R.Enumerations.Form.Parts ? "Parts" : "Titles"
                    : "Titles";
                // Layer name example: corpus id "C1", property "Author", partition "Titles" gives
                // "C1 · Titles × Author · Titles"; without a corpus id the name is derived from
                // the input path.
                AddCloudLayer(analysis, $"{dlg.CorpusId ?? IndexStudyBundle.CorpusNameOf(input)} · {attribute} × {created.Property} · {created.Partition}", created.Path, align: true);
            }
        }
        finally
        {
            // Clearing the override gives each control back its own cursor.
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        // first cloud is 3D, hence we reset the interface accordingly
        Set2DMode(false);

        // The pause lasts MaxDocumentPaneLabels milliseconds before the overlay is hidden.
        await Task.Delay(MaxDocumentPaneLabels);
        HideLoadingOverlay();

        // The report is non-null here, because the null case returned inside the try. The note
        // appears only when unknown values were grouped; both builders in this code report 0.
        string unknownNote = report!.UnknownValuesEncoded == 0
            ? ""
            : (fr ? $", {report.UnknownValuesEncoded} métadonnées inconnues collectées dans L1"
                  : $", {report.UnknownValuesEncoded} unknown values grouped into L1");
        // The placeholders are, in order: combinations evaluated, clouds exported, combinations
        // ignored, the unknown-values note, and the output folder.
        string statusText = string.Format(
            fr ? "Construction terminée ({0} combinaisonation(s) testée(s), {1} nuage(s) exporté(s), {2} ignorée(s)){3} — nuages prêts dans « Document panes ».\nRésultats dans {4}"
               : "Build complete ({0} combination(s) evaluated, {1} cloud(s) exported, {2} ignored){3} — clouds ready in \"Document panes\".\nResults in {4}",
            liveCombos,
            report.Files.Count,
            report.Skipped.Count,
            unknownNote,
            outDir);

        SetStatus(statusText);
        // The closing box repeats the exported count and the output folder, so the result stays
        // visible after the status line changes.
        string resultMessage = fr
            ? $"Construction des nuages terminée.\n\n{report.Files.Count} nuage(s) 3D prêts dans « Database > Open system ».\nRésultats exportés dans :\n{outDir}"
            : $"Cloud build complete.\n\n{report.Files.Count} 3D cloud(s) ready in \"Database > Open system\".\nExported to:\n{outDir}";
        MessageBox.Show(this, resultMessage, PageTitle, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // -----------------------------------------------------------------
    // Clouds : control panel (open system), alignment, semantic zoom
    // -----------------------------------------------------------------

    private async System.Threading.Tasks.Task<bool> WriteLexicalTableFilesAsync(LexicalTablesDialog dlg, string input, bool fr)
    {
        // Any sort mode other than Lexicographic is treated as Frequency, so only these two modes
        // reach the builder.
        var sortMode = dlg.Sort == VocabularySortMode.Lexicographic
            ? VocabularySortMode.Lexicographic
            : VocabularySortMode.Frequency;
        bool reverse = dlg.Reverse;

        // The overlay shown here is hidden in the finally on success and on failure alike.
        ShowLoadingOverlay(fr ? "Export des tables lexicales…" : "Exporting lexical tables...");
        try
        {
            // The build runs on a worker thread; the dialog's output folder is passed as non-null,
            // and the builder creates it if it does not exist.
            var report = await Task.Run(() => WriteLexicalTableFilesOneByOne(
                input, dlg.CorpusId, dlg.SelectedPartitions, dlg.SelectedProperties,
                dlg.OutputDirectory!, sortMode, reverse));
            // The report is handed back through this field rather than returned; the caller reads
            // it right after a true result.
            _lastIndexStudyReport = report;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is shown to the user and turned into false, so the caller stops
            // without a second message.
            MessageBox.Show(this, ex.Message, PageTitle, MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
        finally
        {
            HideLoadingOverlay();
        }
    }

    /// <summary>
    /// Legacy one-by-one sequential build: iterates sub-dimensions sequentially and
    /// exports one lexical table per (partition, property) combination.
    /// </summary>
    private LexicalTableSetBuilder.Report WriteLexicalTableFilesOneByOne(
        string input,
        string? corpusId,
        IReadOnlyList<string> partitions,
        IReadOnlyList<string> properties,
        string outputDirectory,
        VocabularySortMode sortMode,
        bool reverse)
    {
        // The elapsed time is stored in the report as its last field.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        Directory.CreateDirectory(outputDirectory);
        // Trailing slashes and backslashes are trimmed before a corpus name is derived from the
        // path; a given corpus id takes precedence.
        string corpus = corpusId ?? LexicalTableSetBuilder.CorpusNameOf(input.TrimEnd('\\', '/'));
        var created = new List<LexicalTableSetBuilder.Created>();
        var ignored = new List<LexicalTableSetBuilder.Ignored>();
        // The structural name starts as "Titles" and takes the name reported by each later table
        // that gives one, so the report holds the last such name.
        string structural = "Titles";
        // Every partition is crossed with every property, so 2 partitions and 3 properties give 6
        // builds, each kept or skipped on its own.
        foreach (var partition in partitions)
            foreach (var property in properties)
            {
                try
                {
                    // Minimum frequency 1 and an unlimited term cap keep the whole vocabulary. The
                    // partition is passed as the partition attribute only when there is no corpus
                    // id.
                    var table = _legacyWorkflow.BuildIndex(input, 1, int.MaxValue, sortMode, reverse, corpusId,
                        property, partitionAttribute: corpusId is null ? partition : null);
                    // A table with fewer than three columns is skipped with its count as the
                    // reason; two columns gives "2 occurrence(s), il en faut au moins 3".
                    if (table.ColumnNames.Count < 3)
                    {
                        ignored.Add(new(partition, property, $"{table.ColumnNames.Count} occurrence(s), il en faut au moins {3}"));
                        continue;
                    }
                    structural = table.StructuralUnitName ?? structural;
                    // The file name is built from the corpus, the structural name, the table's own
                    // property name (or the partition when it has none) and the property.
                    var file = Path.Combine(outputDirectory,
                        LexicalTableSetBuilder.FileNameFor(corpus, structural, table.StructuralUnitPropertyName ?? partition, property));
                    _legacyWorkflow.ExportIndex(table, file);
                    created.Add(new(file, partition, property, table.Rows.Count, table.ColumnNames.Count));
                }
                catch (Exception ex)
                {
                    // Any failure is recorded as a skipped combination with its message, and the
                    // loop goes on to the next pair.
                    ignored.Add(new(partition, property, ex.Message));
                }
            }
        stopwatch.Stop();
        // The unknown-values count is always 0 for this builder.
        return new LexicalTableSetBuilder.Report(created, ignored, structural, 0, stopwatch.ElapsedMilliseconds);
    }

    private void ActivateCloudLayer_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the layer bound to that row of the panel.
        if ((sender as FrameworkElement)?.DataContext is not CloudLayer layer) return;
        bool fr = IsFrenchUi();
        // A swap needs a displayed cloud to push into the overlays.
        if (_lastResult is null) return;

        // Swap : the displayed cloud becomes a 3D overlay (translatable, removable), while the
        // clicked layer becomes the displayed cloud. The two clouds are inter-aligned on their
        // common first three (or two, in 2D mode) dimensions (slide 6: the C.A. results could be
        // superimposed in a single 3D cloud, the common dimensions providing anchor points).
        var outgoing = CloudAlignment.Copy(_lastResult);
        // The name is taken before the displayed result is replaced, because the overlay made from
        // the old cloud carries it.
        string outgoingName = CurrentCloudName();

        // The old cloud takes the clicked layer's slot. The handler is detached before removal so
        // the removed layer no longer updates the view.
        int layerIndex = _cloudLayers.IndexOf(layer);
        layer.PropertyChanged -= CloudLayer_PropertyChanged;
        _cloudLayers.Remove(layer);

        // The clicked layer's result becomes the displayed one; the map, the enriched tables and
        // the concordance part list are then refreshed from it.
        _lastResult = CloudAlignment.Copy(layer.Result);
        RenderFactorialMap3D(_lastResult);
        PopulateEnrichedCaTables(_lastResult);
        PopulateConcordancePartCombo(_lastResult.ColumnLabels);
        CloudNameLabel.Text = (fr ? "Source des données principales : " : "Main data source: ") + layer.Name;

        // The old cloud is aligned on the new displayed cloud using the current axes, and keeps
        // the clicked layer's tint and opacity.
        var (ix, iy, iz) = DisplayedDimensionIndices();
        var incoming = new CloudLayer
        {
            Name = outgoingName,
            Source = InputPathTextBox.Text ?? string.Empty,
            Result = CloudAlignment.Align(_lastResult, outgoing, ix, iy, iz, out _),
            Tint = layer.Tint,
            Opacity = layer.Opacity
        };
        // Binding the root transform to Translate lets later offset edits move the overlay without
        // rebuilding it.
        incoming.Root.Transform = incoming.Translate;
        incoming.PropertyChanged += CloudLayer_PropertyChanged;
        // The count shrank after removal, so the clamp keeps the index in range: a layer that was
        // last is appended, and an index of -1 becomes 0.
        _cloudLayers.Insert(Math.Clamp(layerIndex, 0, _cloudLayers.Count), incoming);
        RenderCloudLayer(incoming);
        ReattachCloudLayers();
        UpdateCloudLayersHeader();
        SetStatus((fr ? "Nuage « " : "Cloud “") + layer.Name + (fr ? " » ouvert." : "” open.")
                  + (fr ? " Nuage précédent « " : " Previous cloud “") + outgoingName + (fr ? " » conservé en superposition." : "” kept as an overlay."));
    }

    private void SetPartitionSelectors(string partition)
    {
        // The flag lets the partition handlers ignore the selection changes made here; the finally
        // clears it even if a step throws.
        _suspendPartitionEvents = true;
        try
        {
            // Only switch the dimension selectors to partitions already offered by the
            // control panel (Create study dialog); it never manufactures new choices.
            if (PartitionVarComboBox.Items.Contains(partition))
            {
                PartitionVarComboBox.SelectedItem = partition;
            }
            // The attribute and its mirrors are set even when the combo does not offer the
            // partition, so only the combo's visible choice is left unchanged.
            _partitionAttribute = partition;
            SyncPartitionMirrors(partition);
            ResetPartitionPartsCombo();
        }
        finally
        {
            _suspendPartitionEvents = false;
        }
    }

    private CloudLayer AddCloudLayer(AnalysisResult result, string name, string source, bool align)
    {
        // The tint cycles through the palette by layer count; with a six-colour palette, the
        // seventh layer reuses the first colour.
        var layer = new CloudLayer
        {
            Name = name,
            Source = source,
            Result = result,
            Tint = LayerPalette[_cloudLayers.Count % LayerPalette.Length]
        };
        // Alignment comes before rendering, so the drawn coordinates are the aligned ones.
        if (align) AlignLayer(layer, announce: false);
        layer.Root.Transform = layer.Translate;
        // The subscription made here is removed on remove, clear or swap.
        layer.PropertyChanged += CloudLayer_PropertyChanged;
        _cloudLayers.Add(layer);
        RenderCloudLayer(layer);
        ReattachCloudLayers();

        // The panel is shown and its toggle checked so a new layer is visible at once.
        CloudLayersPanel.Visibility = Visibility.Visible;
        CloudLayersToggle.IsChecked = true;
        UpdateCloudLayersHeader();
        return layer;
    }

    private void CloudLayer_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only layer events are handled; any other property change is ignored.
        if (sender is not CloudLayer layer) return;
        switch (e.PropertyName)
        {
            // A rename only reattaches the layers; the geometry is left as it is.
            case nameof(CloudLayer.Name):
                ReattachCloudLayers();
                break;
            // Opacity is applied to the existing visuals without rebuilding them.
            case nameof(CloudLayer.Opacity):
                ApplyLayerOpacity(layer);
                break;
            // Showing or hiding labels changes which visuals exist, so the whole layer is rebuilt.
            case nameof(CloudLayer.ShowLabels):
                RenderCloudLayer(layer);
                break;
            // Both offsets are copied into the shared transform whichever one changed; only the
            // transform moves, and the points are not rebuilt.
            case nameof(CloudLayer.OffsetX):
            case nameof(CloudLayer.OffsetY):
                layer.Translate.OffsetX = layer.OffsetX;
                layer.Translate.OffsetY = layer.OffsetY;
                break;
        }
    }

    private void RemoveCloudLayer_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CloudLayer layer) return;
        // The handler is detached before removal, so later edits to the removed layer no longer
        // reach this window.
        layer.PropertyChanged -= CloudLayer_PropertyChanged;
        _cloudLayers.Remove(layer);
        ReattachCloudLayers();
        UpdateCloudLayersHeader();
        // The status line changes only when the last layer is removed.
        if (_cloudLayers.Count == 0)
            SetStatus(IsFrenchUi() ? "Plus aucun nuage superposé." : "No overlaid cloud left.");
    }

    private void ClearCloudLayers_Click(object sender, RoutedEventArgs e)
    {
        // Every layer is unsubscribed before the collection is emptied, matching the single
        // removal path.
        foreach (var layer in _cloudLayers)
            layer.PropertyChanged -= CloudLayer_PropertyChanged;
        _cloudLayers.Clear();
        ReattachCloudLayers();
        UpdateCloudLayersHeader();
        SetStatus(IsFrenchUi() ? "Tous les nuages superposés ont été retirés." : "All overlaid clouds removed.");
    }

    private void AlignCloudLayer_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CloudLayer layer) return;
        // Announcing puts the alignment summary in the status line; the re-render then redraws the
        // rotated coordinates.
        AlignLayer(layer, announce: true);
        RenderCloudLayer(layer);
        ReattachCloudLayers(); // re-seat translations after the rebuilt coordinate arrays
    }

    private void AlignAllCloudLayers_Click(object sender, RoutedEventArgs e)
    {
        // Every layer is realigned on the displayed cloud without per-layer status, and a single
        // summary follows.
        foreach (var layer in _cloudLayers)
        {
            AlignLayer(layer, announce: false);
            RenderCloudLayer(layer);
        }
        ReattachCloudLayers();
        SetStatus((IsFrenchUi() ? $"{_cloudLayers.Count} nuage(s) réaligné(s) sur le nuage courant." : $"{_cloudLayers.Count} cloud(s) realigned on the current cloud."));
    }

    private void CloudLayersToggle_Click(object sender, RoutedEventArgs e)
    {
        // Panel visibility follows the toggle's checked state.
        CloudLayersPanel.Visibility = CloudLayersToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseCloudLayersPanel_Click(object sender, RoutedEventArgs e)
    {
        // Unchecking the toggle from code does not raise its Click, so the visibility is set here
        // as well.
        CloudLayersToggle.IsChecked = false;
        CloudLayersPanel.Visibility = Visibility.Collapsed;
    }

    private void AutoAlignLayersToNewCloud(AnalysisResult reference)
    {
        // Semantic zoom (slide 6): clouds stay inter-aligned. A freshly rendered cloud
        // re-aligns every overlaid cloud on its common dimensions — but only while the
        // displayed level carries those dimensions: restricted clouds hold fewer
        // components and must not be stripped of their own.
        if (_cloudLayers.Count == 0 || _semanticZoom.Level > 0) return;
        // Every layer is aligned on the given reference rather than on `_lastResult`, then
        // redrawn.
        foreach (var layer in _cloudLayers)
        {
            AlignLayer(layer, announce: false, reference: reference);
            RenderCloudLayer(layer);
        }
        SetStatus((IsFrenchUi() ? $"{_cloudLayers.Count} nuage(s) superposé(s) réaligné(s) sur les axes communs du nouveau nuage." : $"{_cloudLayers.Count} overlaid cloud(s) realigned on the common axes of the new cloud."));
    }

    private void AlignLayer(CloudLayer layer, bool announce, AnalysisResult? reference = null)
    {
        bool fr = IsFrenchUi();
        // With no reference given the displayed result is used. If there is none, the layer is
        // left unaligned and nothing is logged.
        reference ??= _lastResult;
        if (reference is null) return;

        var (ix, iy, iz) = DisplayedDimensionIndices();
        // Align returns the transformed result plus a summary of the sign flips, rotation and
        // common points used.
        layer.Result = CloudAlignment.Align(reference, layer.Result, ix, iy, iz, out var adjustment);

        // With no points in common the message says so and lists no flips or rotation.
        if (adjustment.CommonPoints == 0)
        {
            layer.AlignmentInfo = fr ? "Aucun point commun avec le nuage courant." : "No points in common with the baseline cloud.";
        }
        else
        {
            // Example: X and Z flipped, a 12.34° rotation and 40 common points give "Change of
            // signs: X mirror, Z mirror ; Rotation 12.3° (40 points in common)."
            var parts = new List<string>();
            if (adjustment.FlipX) parts.Add("X mirror");
            if (adjustment.FlipY) parts.Add("Y mirror");
            if (adjustment.FlipZ) parts.Add("Z mirror");
            var changes = new List<string>();
            if (parts.Count > 0) changes.Add((fr ? "Changement de signes : " : "Change of signs: ") + string.Join(", ", parts));
            if (adjustment.RotationDegrees != 0) changes.Add($"Rotation {adjustment.RotationDegrees:0.#}°");
            // A zero rotation with no flips still reports "already aligned", so the info text is
            // never just the point count.
            if (changes.Count == 0) changes.Add(fr ? "Déjà aligné (aucun changement nécessaire)." : "Already aligned (no changes needed).");
            layer.AlignmentInfo = $"{string.Join(" ; ", changes)} ({adjustment.CommonPoints} {(fr ? "points communs" : "points in common")}).";
        }
        // Only explicit requests change the status line, but every alignment is logged.
        if (announce)
            SetStatus("Cloud “" + layer.Name + "”: " + layer.AlignmentInfo);
        AppLog.Info($"Aligned layer '{layer.Name}': {layer.AlignmentInfo}.", $"Aligned layer '{layer.Name}': {layer.AlignmentInfo}.");
    }

    /// <summary>Mirrors every overlaid cloud about a displayed dimension (coherent semantic-zoom step).</summary>
    private void MirrorCloudLayers(int dimIdx)
    {
        // Each layer is mirrored on the same dimension and redrawn, so it stays consistent with
        // the displayed cloud.
        foreach (var layer in _cloudLayers)
        {
            layer.Result = CloudAlignment.MirrorDimension(layer.Result, dimIdx);
            RenderCloudLayer(layer);
        }
    }

    private (int X, int Y, int Z) DisplayedDimensionIndices()
    {
        // The combo boxes are 1-based, with 1, 2 and 3 as defaults.
        int x = GetSelectedDimension(XDimComboBox, 1);
        int y = GetSelectedDimension(YDimComboBox, 2);
        int z = GetSelectedDimension(ZDimComboBox, 3);
        // Duplicate axes are separated: x=2, y=2 gives y=1, and x=1, y=1 gives y=2.
        if (x == y) y = x == 1 ? 2 : 1;
        // A z that repeats x or y is reset to 3; x=1, y=2, z=2 gives z=3.
        if (z == x || z == y) z = 3;
        // The indices are converted to 0-based for the coordinate arrays.
        return (x - 1, y - 1, z - 1);
    }

    private string LayerRenderKey()
    {
        // Example key: axes 0, 1, 2 in 3D at point scale 1.5 give "0|1|2|3D|1.5", which captures
        // everything the rendered geometry depends on.
        var (x, y, z) = DisplayedDimensionIndices();
        return $"{x}|{y}|{z}|{(_is2DMode ? "2D" : "3D")}|{GetPointScale():0.##}";
    }

    private void RenderCloudLayer(CloudLayer layer)
    {
        // maxDim is the highest coordinate index read; in 2D, z is ignored and every point is
        // flattened to z = 0.
        var (ix, iy, iz) = DisplayedDimensionIndices();
        int maxDim = _is2DMode ? Math.Max(ix, iy) : Math.Max(ix, Math.Max(iy, iz));
        double pointScale = GetPointScale();
        var result = layer.Result;

        // Old visuals are cleared so a re-render replaces the geometry instead of adding a second
        // copy.
        layer.Root.Children.Clear();
        var (rowColor, columnColor, labelBrush) = LayerColors(layer);

        // Column points are drawn twice the size of row points (9 against 4.5), both scaled by the
        // current point scale.
        var rows = new PointsVisual3D { Color = rowColor, Size = 4.5 * pointScale };
        var columns = new PointsVisual3D { Color = columnColor, Size = 9 * pointScale };
        var labels = new ModelVisual3D();
        var columnLabels = new ModelVisual3D();

        // Rows (documents in a lexical table)
        var rowBudget = layer.ShowLabels ? RowLabelBudget(result, maxDim) : null;
        // Rows without enough dimensions are skipped. With maxDim 2, a row needs at least three
        // coordinates.
        for (int i = 0; i < result.RowCoordinates.Length; i++)
        {
            var c = result.RowCoordinates[i];
            if (c.Length <= maxDim) continue;
            var point = new Point3D(c[ix], c[iy], _is2DMode ? 0 : c[iz]);
            rows.Points.Add(point);
            // A row gets a label only when labels are on, its index falls in the budget, and a
            // label exists at that index.
            if (rowBudget is not null && i < result.RowLabels.Length && rowBudget.Contains(i))
                labels.Children.Add(MakeLayerLabel(result.RowLabels[i], point, labelBrush, 12, false));
        }
        // Only non-empty visuals are added to the root.
        if (rows.Points.Count > 0) layer.Root.Children.Add(rows);

        // Columns (properties), drawn in the layer's column colour
        for (int i = 0; i < result.ColumnCoordinates.Length; i++)
        {
            var c = result.ColumnCoordinates[i];
            // Columns follow the same dimension rule as rows.
            if (c.Length <= maxDim) continue;
            var point = new Point3D(c[ix], c[iy], _is2DMode ? 0 : c[iz]);
            columns.Points.Add(point);
            // Every displayed property is captioned: properties number in the dozens at most,
            // and labelling them all keeps the 3D cloud readable
            if (layer.ShowLabels && i < result.ColumnLabels.Length)
                columnLabels.Children.Add(MakeLayerLabel(result.ColumnLabels[i], point, labelBrush, 13, true));
        }
        // Points are added first, then row labels, then column labels.
        if (columns.Points.Count > 0) layer.Root.Children.Add(columns);
        if (labels.Children.Count > 0) layer.Root.Children.Add(labels);
        if (columnLabels.Children.Count > 0) layer.Root.Children.Add(columnLabels);

        // The key records the axes, mode and scale this geometry was built with.
        layer.RenderKey = LayerRenderKey();
    }

    private static HashSet<int> RowLabelBudget(AnalysisResult result, int maxDim)
    {
        // Only rows that have coordinates on every displayed axis are candidates for a label.
        var candidates = Enumerable.Range(0, result.RowCoordinates.Length)
            .Where(i => result.RowCoordinates[i].Length > maxDim);
        // When the total row count fits within MaxLayerRowLabels, every candidate is labelled.
        if (result.RowCoordinates.Length <= MaxLayerRowLabels)
            return candidates.ToHashSet();

        // Too many documents for one readable cloud: keep the
        // most prominent ones — highest mass, i.e. the documents driving the map.
        var mass = result.RowMass;
        // Rows are ranked by mass, with a missing mass counted as 0, and only the
        // MaxLayerRowLabels heaviest are kept.
        return candidates
            .OrderByDescending(i => (mass is not null && i < mass.Length) ? mass[i] : 0d)
            .Take(MaxLayerRowLabels)
            .ToHashSet();
    }
}
