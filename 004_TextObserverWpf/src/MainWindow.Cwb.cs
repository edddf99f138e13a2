using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using TextObserver.Core;
using TextObserver.Core.Collaboration;
using TextObserver.Core.Cwb;
using OxyPlot;
using OxyPlot.Series;

namespace TextObserver.Wpf;

public partial class MainWindow : Window
{
    /// <summary>Re-lecture des corpus CWB via Core ; purge les dépendances corpus si CWB est indisponible.</summary>
    private async Task RefreshCwbAsync()
    {
        // Task.Yield makes the method return to its caller at once and run the rest as a
        // continuation; under the WPF dispatcher that continuation resumes on the UI thread, so
        // the control updates below run on the thread that owns the controls.
        await Task.Yield();

        // Only resolving the installation and building the manager are guarded. If either step
        // throws, every CWB control is emptied and disabled so no corpus, structure or part list
        // from before stays usable. Exceptions from ListCorpora further down are not caught here
        // and reach the caller.
        try
        {
            var inst = CwbInstallation.Resolve();
            var manager = new CwbCorpusManager(inst);
            // Both fields are assigned only after both steps succeed; any failure sends control to
            // the catch, which sets both to null together.
            _cwbInstall = inst;
            _cwbMgr = manager;
        }
        catch
        {
            _cwbInstall = null;
            _cwbMgr = null;
            // The open corpus and its structures are cleared too, because LoadCwbAttributesAsync
            // and LoadCwbPartValuesAsync only check _cwbCorpus before working on it.
            _cwbCorpus = null;
            _cwbStructures = Array.Empty<CwbStructureInfo>();
            
            CwbCorpusComboBox.ItemsSource = null;
            LimitStructureComboBox.ItemsSource = null;
            LimitAttributeComboBox.ItemsSource = null;
            LimitValuesListBox.ItemsSource = null;
            
            CwbCorpusComboBox.IsEnabled = false;
            LimitStructureComboBox.IsEnabled = false;
            LimitAttributeComboBox.IsEnabled = false;
            PartFilterTextBox.IsEnabled = false;
            SelectAllPartsButton.IsEnabled = false;
            SelectAllPartsUnfilteredButton.IsEnabled = false;
            ClearPartsSelectionButton.IsEnabled = false;
            InvertPartsSelectionButton.IsEnabled = false;
            CopyPartsSelectionButton.IsEnabled = false;
            CopyVisiblePartsButton.IsEnabled = false;
            ExcludeLimitValuesCheckBox.IsEnabled = false;

            OutputTextBox.Text = IsFrenchUi()
                ? "CWB absent : la liste des corpus/structures a été réinitialisée."
                : "CWB unavailable : corpus/structure lists have been reset.";
            return;
        }

        // Corpus ids are sorted with ordinal case-insensitive rules, so "atlas", "Beta" and
        // "ALPHA" are listed as ALPHA, atlas, Beta.
        var ids = Enumerable.Select(_cwbMgr!.ListCorpora(), c => c.CorpusId)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        CwbCorpusComboBox.ItemsSource = ids;
        CwbCorpusComboBox.IsEnabled = true;
        LimitStructureComboBox.IsEnabled = true;
        LimitAttributeComboBox.IsEnabled = true;
        PartFilterTextBox.IsEnabled = true;
        SelectAllPartsButton.IsEnabled = true;
        SelectAllPartsUnfilteredButton.IsEnabled = true;
        ClearPartsSelectionButton.IsEnabled = true;
        InvertPartsSelectionButton.IsEnabled = true;
        CopyPartsSelectionButton.IsEnabled = true;
        CopyVisiblePartsButton.IsEnabled = true;
        ExcludeLimitValuesCheckBox.IsEnabled = true;

        // A first corpus is chosen only when nothing is selected and the list is not empty.
        // Setting SelectedItem raises SelectionChanged, which CwbCorpusComboBox_SelectionChanged
        // answers by loading that corpus's structures.
        if (CwbCorpusComboBox.SelectedItem == null && ids.Count > 0)
        {
            CwbCorpusComboBox.SelectedItem = ids[0];
        }
    }

    private async void RefreshCwb_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The status message is written after RefreshCwbAsync returns. An exception it lets
            // through, such as one from listing corpora, is reported here rather than escaping an
            // async void handler.
            await RefreshCwbAsync();
            OutputTextBox.Text = "Liste des corpus CWB actualisée.";
        }
        catch (Exception ex)
        {
            OutputTextBox.Text = $"Impossible d'actualiser CWB :{Environment.NewLine}{ex.Message}";
        }
    }

    private void UseCwbAsInput_Click(object sender, RoutedEventArgs e)
    {
        // The id arrives trimmed and upper-cased. The input becomes "corpus:ID", the form that
        // RunCurrentInputCa_Click and EnsureAnnotationStoreLoaded recognise by its prefix.
        var id = ReadSelectedCorpusId();
        if (string.IsNullOrWhiteSpace(id))
        {
            OutputTextBox.Text = "Sélectionnez un corpus CQP à utiliser comme entrée courante.";
            return;
        }

        InputPathTextBox.Text = $"corpus:{id}";
    }

    private void BrowseCwbImportFolder_Click(object sender, RoutedEventArgs e)
    {
        // FolderBrowserDialog comes from Windows Forms. The chosen path is copied only on OK, so
        // cancelling keeps the previous folder text.
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Sélectionnez le dossier d'import CWB.",
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            CwbImportFolderTextBox.Text = dialog.SelectedPath;
        }
    }

    private async void CwbImport_Click(object sender, RoutedEventArgs e)
    {
        var fr = IsFrenchUi();
        // _currentRun acts as a busy flag: a second import started while one is running is
        // refused. The finally block clears the flag on every outcome, including the early return
        // for a blank folder.
        if (_currentRun != null)
        {
            OutputTextBox.Text = fr
                ? "Une opération est déjà en cours. Veuillez patienter."
                : "An operation is already running. Please wait.";
            return;
        }

        // This source's token is passed to ImportFolderAsync. If it is cancelled during the
        // import, the resulting OperationCanceledException is handled by the cancellation branch
        // below.
        var cancel = new CancellationTokenSource();
        _currentRun = cancel;

        try
        {
            var install = GetOrResolveInstallation();
            // Only blank text is refused here; the trimmed value is handed on as the import root
            // without checking that the folder exists.
            if (string.IsNullOrWhiteSpace(CwbImportFolderTextBox.Text))
            {
                OutputTextBox.Text = fr
                    ? "Renseignez un dossier d'import CWB."
                    : "Please provide a CWB import folder.";
                return;
            }

            var importRoot = CwbImportFolderTextBox.Text.Trim();
            // This import builds a new manager instead of using _cwbMgr, and SaveChanges persists
            // that manager's changes afterwards; RefreshCwbAsync later replaces _cwbMgr with yet
            // another manager.
            var manager = new CwbCorpusManager(install);
            ShowLoadingOverlay(fr ? "Import CWB…" : "Importing CWB…");
            PushLoadingStep(fr ? "Import fichiers en cours…" : "Importing files…");
            var outcome = await V2Ingest.ImportFolderAsync(manager, install, importRoot, cancel.Token);
            // Progress jumps to 80 once the files are imported; the remaining steps are building
            // the summary and saving the registry.
            SetLoadingProgress(80, fr ? "Import terminé, finalisation…" : "Import complete, finalizing…");
            var built = outcome.Built;
            var failed = outcome.Failed;
            var cl = outcome.CleaningReport;

            // An empty list is shown as a fixed phrase instead of an empty join; otherwise the
            // built corpus ids are joined with ", ".
            var fileLines = built.Count == 0
                ? (fr ? "aucun fichier texte enregistré" : "no text file registered")
                : string.Join(", ", built.Select(b => b.CorpusId));
            var failLines = failed.Count == 0
                ? (fr ? "aucun" : "none")
                : string.Join(
                    ", ",
                    failed.Select(f =>
                    {
                        var message = f.Message;
                        // A long failure message is shortened: a 200-character message keeps its
                        // first 157 characters plus "…", 158 in all, while a message of exactly
                        // 160 characters is kept whole.
                        if (message.Length > 160)
                        {
                            message = message[..157] + "…";
                        }
                        return $"{f.RelativePath} ({message})";
                    }));

            var registryNote = default(string);
            // A registry write failure is caught separately so a finished import is still
            // reported; only the note at the end of the summary changes.
            try
            {
                manager.SaveChanges();
                registryNote = $"{Environment.NewLine} Registre {Path.GetFullPath(install.RegistryPath)} enregistre.";
            }
            catch
            {
                registryNote = fr
                    ? $"{Environment.NewLine} Impossible d'ecrire les registres (droits ou chemin) ; la ligne ci-dessus confirme l'import."
                    : $"{Environment.NewLine} Could not update the registry files ; the line above still confirms the import.";
            }

            // The summary lists the built corpora, the registered files, the failed files with
            // their shortened reasons, the cleaning report formatted for the UI language, and the
            // registry note.
            OutputTextBox.Text = fr
                ? $"Import CWB termine.{Environment.NewLine}Corpus : {string.Join(", ", built.Select(b => b.CorpusId))}.{Environment.NewLine} {fileLines}.{Environment.NewLine}Fichiers NON integres : {failLines}.{Environment.NewLine}{ FormatCwbImportCleaningSummaryFr(cl)}{registryNote}"
                : $"CWB import finished.{Environment.NewLine}Corpora: {string.Join(", ", built.Select(b => b.CorpusId))}.{Environment.NewLine} {fileLines}.{Environment.NewLine}Files NOT added: {failLines}.{Environment.NewLine}{ FormatCwbImportCleaningSummaryEn(cl)}{registryNote}";
            // The reload runs inside the try, so an error while listing corpora goes to the
            // general failure branch and replaces the summary just written.
            await RefreshCwbAsync();
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException is caught before the general Exception clause it derives
            // from; in the opposite order the general clause would take it.
            OutputTextBox.Text = fr
                ? "Import CWB interrompu.\nLe registre corpora.json est retrouve dans son etat precedent pour eviter un etat partiel.\nCote CQP : les fichiers texte reposent dans le texte/ ; ils ne deviennent une archive CQP exploitee qu'apres l'enregistrement."
                : "CWB import cancelled.\nCorpora registry restored to its previous state to avoid partial updates.\nCWB side : cleaned text files remain under texte/; they only become a queryable CQP archive once the registry entry is saved.";
        }
        catch (Exception ex)
        {
            OutputTextBox.Text = fr
                ? $"Erreur d'import CWB.{Environment.NewLine}Le registre n'a pas ete modifie en cas d'echec.{Environment.NewLine}{Environment.NewLine}{ex.Message}"
                : $"CWB import failed.{Environment.NewLine}Registry was not modified on failure.{Environment.NewLine}{Environment.NewLine}{ex.Message}";
        }
        finally
        {
            // Clearing the busy flag and hiding the overlay in finally allows the next import
            // after success, failure, cancellation or an early return.
            _currentRun = null;
            HideLoadingOverlay();
        }
    }

    private async void CwbCorpusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Errors are shown in the output box because an exception escaping an async void
            // handler cannot be observed by any caller.
            await LoadCwbCorpusAsync();
        }
        catch (Exception ex)
        {
            OutputTextBox.Text = $"Erreur lors du chargement des structures du corpus :{Environment.NewLine}{ex.Message}";
        }
    }

    private async Task LoadCwbCorpusAsync()
    {
        // As in RefreshCwbAsync, yielding lets the selection change complete before the corpus is
        // opened.
        await Task.Yield();

        // With no resolved installation or manager nothing is touched, and the lists keep what
        // RefreshCwbAsync last set.
        if (_cwbInstall is null || _cwbMgr is null)
        {
            return;
        }

        var id = ReadSelectedCorpusId();
        // With no corpus chosen, the open corpus, its structures and the three dependent lists are
        // all cleared, so nothing from the previous corpus stays selectable.
        if (string.IsNullOrWhiteSpace(id))
        {
            _cwbCorpus = null;
            _cwbStructures = Array.Empty<CwbStructureInfo>();
            LimitStructureComboBox.ItemsSource = null;
            LimitAttributeComboBox.ItemsSource = null;
            LimitValuesListBox.ItemsSource = null;
            return;
        }

        var corpus = _cwbMgr.OpenCorpus(id);
        var structures = corpus.GetStructures();

        _cwbCorpus = corpus;
        _cwbStructures = structures;
        // Positional attribute names are trimmed, blanks are dropped and duplicates are removed
        // ignoring case, keeping the first spelling. For example, [" word", "Word", "lemma", ""]
        // gives ["word", "lemma"].
        var p_choices = _cwbCorpus.Entry.PAttributes
            .Select(a => a.Trim())
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A corpus that declares no usable positional attribute still gets "word". This means the
        // list is never empty, so p_choices[0] below always exists.
        if (p_choices.Count == 0)
        {
            p_choices.Add("word");
        }

        PAttributeComboBox.ItemsSource = p_choices;
        // "word" is preferred in any letter case; otherwise the first attribute is selected, so
        // ["lemma", "pos"] selects "lemma".
        PAttributeComboBox.SelectedItem = p_choices.FirstOrDefault(a =>
                string.Equals(a, "word", StringComparison.OrdinalIgnoreCase))
            ?? p_choices[0];

        // Only structure names are listed. The attribute and value lists are emptied because they
        // belonged to the previous corpus; they fill again as a structure and then an attribute
        // are picked.
        LimitStructureComboBox.ItemsSource = _cwbStructures.Select(s => s.Name).ToList();
        LimitAttributeComboBox.ItemsSource = null;
        LimitValuesListBox.ItemsSource = null;
    }

    private async void LimitStructureComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            await LoadCwbAttributesAsync();
        }
        catch (Exception ex)
        {
            OutputTextBox.Text = $"Erreur lors du chargement des attributs de structure :{Environment.NewLine}{ex.Message}";
        }
    }

    private async Task LoadCwbAttributesAsync()
    {
        await Task.Yield();

        if (_cwbCorpus is null)
        {
            return;
        }

        var structName = ReadLimitStructure();
        if (string.IsNullOrWhiteSpace(structName))
        {
            LimitAttributeComboBox.ItemsSource = null;
            LimitValuesListBox.ItemsSource = null;
            return;
        }

        // The name is matched ignoring case against _cwbStructures, which was read when the corpus
        // was opened, so no new query is made. A name not found empties both dependent lists.
        var structInfo = _cwbStructures.FirstOrDefault(s =>
            string.Equals(s.Name, structName, StringComparison.OrdinalIgnoreCase));
        if (structInfo is null)
        {
            LimitAttributeComboBox.ItemsSource = null;
            LimitValuesListBox.ItemsSource = null;
            return;
        }

        // A new structure always empties the value list, since values depend on both the structure
        // and the attribute.
        LimitAttributeComboBox.ItemsSource = structInfo.Attributes.ToList();
        LimitValuesListBox.ItemsSource = null;
    }

    private async void LimitAttributeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            await LoadCwbPartValuesAsync();
        }
        catch (Exception ex)
        {
            OutputTextBox.Text = $"Erreur lors du chargement des valeurs de partition :{Environment.NewLine}{ex.Message}";
        }
    }

    private async Task LoadCwbPartValuesAsync()
    {
        // Unlike the other loaders this one does not yield first; its first await is the
        // GetPartsAsync call.
        if (_cwbCorpus is null)
        {
            return;
        }

        var limitStruct = ReadLimitStructure();
        var limitAttr = ReadLimitAttribute();
        // A missing structure or attribute resets the list, the backing rows and the view
        // together, so any later count reads zero visible and zero total.
        if (string.IsNullOrWhiteSpace(limitStruct) || string.IsNullOrWhiteSpace(limitAttr))
        {
            LimitValuesListBox.ItemsSource = null;
            _cwbPartValues = [];
            _cwbPartValuesView = null;
            return;
        }

        var parts = await _cwbCorpus.GetPartsAsync(limitStruct, limitAttr);
        // Values are trimmed and blanks dropped. Rows that differ only in case collapse to the
        // first one met, keeping that row's segment and token counts: "Paris" with 3 segments
        // followed by "paris " with 1 leaves only "Paris" with 3. The survivors are then sorted
        // ignoring case.
        _cwbPartValues = parts
            .Where(p => !string.IsNullOrWhiteSpace(p.Value))
            .Select(p => new CwbPartValueRow(p.Value.Trim(), p.SegmentCount, p.TokenCount))
            .GroupBy(p => p.Value, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(p => p.Value, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A new list gets its own default view. The filter is set before the view becomes
        // ItemsSource, so the box shows only rows matching the current filter text, and Refresh
        // applies that text at once.
        _cwbPartValuesView = CollectionViewSource.GetDefaultView(_cwbPartValues);
        _cwbPartValuesView.Filter = o => FilterPartValue(o as CwbPartValueRow);
        LimitValuesListBox.ItemsSource = _cwbPartValuesView;
        _cwbPartValuesView.Refresh();
        UpdatePartsCount();
    }

    private bool FilterPartValue(CwbPartValueRow? value)
    {
        // A null row, which is also what the view's filter passes for an item that is not a
        // CwbPartValueRow, is hidden, and so is a row with a blank value.
        if (value is null || string.IsNullOrWhiteSpace(value.Value))
        {
            return false;
        }

        // Matching is a case-insensitive substring test on the trimmed filter text: "ar" keeps
        // "Paris" and "Arles" but not "Lyon". A blank filter keeps every row.
        var needle = (PartFilterTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(needle))
        {
            return true;
        }

        return value.Value.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    private void PartFilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The null-conditional covers typing before any attribute has loaded values. The count is
        // refreshed afterwards because the number of visible rows may have changed.
        _cwbPartValuesView?.Refresh();
        UpdatePartsCount();
    }

    private void SelectAllParts_Click(object sender, RoutedEventArgs e)
    {
        if (_cwbPartValuesView is null)
        {
            return;
        }

        // Only rows that pass the filter are selected; rows hidden by the filter end up unselected
        // because the selection is cleared first.
        LimitValuesListBox.SelectedItems.Clear();
        foreach (var item in _cwbPartValuesView.Cast<object>())
        {
            LimitValuesListBox.SelectedItems.Add(item);
        }

        UpdatePartsCount();
    }

    private void ClearPartsSelection_Click(object sender, RoutedEventArgs e)
    {
        LimitValuesListBox.SelectedItems.Clear();
        UpdatePartsCount();
    }

    private void CopyPartsSelection_Click(object sender, RoutedEventArgs e)
    {
        // ReadLimitValues supplies the picked values, which are copied one per line. A null or
        // empty result only writes a message and leaves the clipboard as it was.
        var picked = ReadLimitValues();
        if (picked is null || picked.Count == 0)
        {
            OutputTextBox.Text = IsFrenchUi()
                ? "Aucune partie sélectionnée à copier."
                : "No partition value selected to copy.";
            return;
        }

        Clipboard.SetText(string.Join(Environment.NewLine, picked));
        OutputTextBox.Text = IsFrenchUi()
            ? $"{picked.Count} partie(s) copiée(s) dans le presse-papiers."
            : $"{picked.Count} partition value(s) copied to clipboard.";
    }

    private void InvertPartsSelection_Click(object sender, RoutedEventArgs e)
    {
        if (_cwbPartValuesView is null)
        {
            return;
        }

        var allVisible = _cwbPartValuesView.Cast<object>().ToList();
        // A set of the current selection keeps each membership test cheap. Inversion covers
        // visible rows only: with A, B and C visible, A selected and a hidden D selected, the
        // result is B and C selected, and D is dropped by the Clear.
        var currentlySelected = new HashSet<object>(LimitValuesListBox.SelectedItems.Cast<object>());

        LimitValuesListBox.SelectedItems.Clear();
        foreach (var item in allVisible)
        {
            if (!currentlySelected.Contains(item))
            {
                LimitValuesListBox.SelectedItems.Add(item);
            }
        }

        UpdatePartsCount();
    }

    private void LimitValuesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePartsCount();
    }

    private void UpdatePartsCount()
    {
        // Selected counts SelectedItems, visible enumerates the filtered view, and total is the
        // whole deduplicated list. For example, 40 values with the filter matching 12 and 3
        // selected reads "3 selected / 12 visible / 40 total".
        var selected = LimitValuesListBox.SelectedItems.Count;
        var visible = _cwbPartValuesView is null ? 0 : _cwbPartValuesView.Cast<object>().Count();
        var total = _cwbPartValues.Count;

        PartsCountTextBlock.Text = IsFrenchUi()
            ? $"{selected} sélectionnée(s) / {visible} visible(s) / {total} total"
            : $"{selected} selected / {visible} visible / {total} total";
    }

    private string? ReadSelectedCorpusId()
    {
        // The selected item is preferred, with the typed text of an editable box as the fallback.
        // Both are trimmed and upper-cased, so " atlas " yields "ATLAS", and blank input yields
        // null.
        var item = CwbCorpusComboBox.SelectedItem as string;
        if (item is not null && !string.IsNullOrWhiteSpace(item))
        {
            return item.Trim().ToUpperInvariant();
        }

        return string.IsNullOrWhiteSpace(CwbCorpusComboBox.Text)
            ? null
            : CwbCorpusComboBox.Text.Trim().ToUpperInvariant();
    }

    private string ReadPAttribute()
    {
        // Falls back from the selected item to the typed text, and then to "word" when both are
        // blank.
        var raw = (PAttributeComboBox.SelectedItem as string) ?? PAttributeComboBox.Text;
        var trimmed = (raw ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? "word" : trimmed;
    }

    private void ImportTreeTaggerDirectory_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var initial = (InputPathTextBox.Text ?? string.Empty).Trim();
            // The input path seeds the TreeTagger window only when it names an existing file or
            // folder; otherwise null is passed.
            var dir = File.Exists(initial) || Directory.Exists(initial) ? initial : null;
            // The window opens modeless with Show and is owned by this window, so it stays above
            // it and closes with it.
            new TreeTaggerWindow(dir, CurrentPartitionAttribute) { Owner = this }.Show();
        }
        catch (Exception ex)
        {
            ShowOperationalError(
                "TreeTagger",
                "Impossible d'ouvrir la boîte de dialogue TreeTagger.",
                ex);
        }
    }

    private void CancelTreeTagger_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling happens only while a source exists and has not yet been cancelled, so the
        // message is not written for an idle or already cancelled run.
        if (_treeTaggerCts is not null && !_treeTaggerCts.IsCancellationRequested)
        {
            _treeTaggerCts.Cancel();
            OutputTextBox.Text = "Import TQL annulé.";
        }
    }

    private void OpenCleaner_Click(object sender, RoutedEventArgs e)
    {
        var folderDialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Sélectionnez le dossier de textes à nettoyer.",
            UseDescriptionForTitle = true
        };
        // Nothing opens if the folder dialog is not confirmed with OK.
        if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        new CleanerWindow(folderDialog.SelectedPath) { Owner = this }.Show();
    }

    private void RunTreeCloud_Click(object sender, RoutedEventArgs e)
    {
        // The language is the content text of the selected ComboBoxItem, and "fra" is used when
        // nothing is selected or the item is not a ComboBoxItem.
        var lang = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "fra";
        new TreeCloudWindow(_treeCloudService, lang) { Owner = this }.Show();
    }

    private bool ShouldShowLabels()
    {
        return ShowLabelsCheckBox.IsChecked == true;
    }

    private double GetPointScale()
    {
        // The slider value is bounded to 0.5–3.0, so 4.2 becomes 3.0 and 0.1 becomes 0.5.
        return Math.Clamp(PointScaleSlider.Value, 0.5, 3.0);
    }

    private async void RunDemoCa_Click(object sender, RoutedEventArgs e)
    {
        var fr = IsFrenchUi();
        ShowLoadingOverlay(fr ? "AFC V2 en cours…" : "V2 CA in progress…");
        PushLoadingStep(fr ? "Chargement des demos…" : "Loading demo files…");
        // The fixed demo file under the application folder is analysed with 2000 and 5 in the
        // positions that RunCurrentInputCa_Click fills from ReadMaxTerms and ReadMinFrequency.
        var req = new AnalysisRequest(Path.Combine(AppContext.BaseDirectory, "exemples", "atlas_mots.tsv"), 2000, 5);
        await RunCaSafeAsync(req);
    }

    private async void RunMergedDemoCa_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The two demo TSV files are merged into one analysis using the user's max-term and
            // min-frequency settings; unlike RunDemoCa_Click, this handler shows no loading
            // overlay.
            var examplesDir = Path.Combine(AppContext.BaseDirectory, "exemples");
            var request = new MultiAnalysisRequest(
                new[]
                {
                    Path.Combine(examplesDir, "atlas_mots.tsv"),
                    Path.Combine(examplesDir, "atlas_par.tsv")
                },
                ReadMaxTerms(),
                ReadMinFrequency());

            var result = await _analysisService.RunMergedCorrespondenceAnalysisAsync(request);
            OutputTextBox.Text = $"AFC fusionnee terminee.{Environment.NewLine}" +
                                 $"Valeurs singulieres: {string.Join("; ", result.SingularValues)}{Environment.NewLine}" +
                                 $"Formes lignes: {result.RowLabels.Length}{Environment.NewLine}" +
                                 $"Modalites colonnes: {result.ColumnLabels.Length}";
            // _preEditResult is cleared here before _lastResult takes the merged result, which the
            // corpus CA paths below do not do. The map, tables and concordance part list are then
            // all filled from that one result.
            _preEditResult = null;
            _lastResult = result;
            RenderFactorialMap3D(result);
            PopulateEnrichedCaTables(result);
            PopulateConcordancePartCombo(result.ColumnLabels);
            // The broadcast call is not awaited, so the handler finishes without waiting for it.
            // The name sent is the file name taken from the current input path.
            _collab.BroadcastAnalysisResultAsync(System.IO.Path.GetFileName(InputPathTextBox.Text), _lastResult);
        }
        catch (Exception ex)
        {
            ShowOperationalError(
                "AFC fusionnee",
                "Impossible d'executer l'AFC fusionnee.",
                ex);
        }
    }

    private async void RunCurrentInputCa_Click(object sender, RoutedEventArgs e)
    {
        var fr = IsFrenchUi();
        var input = (InputPathTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            OutputTextBox.Text = fr ? "Aucune source courante. Importez d'abord des fichiers CWB." : "No current source. Import CWB files first.";
            return;
        }

        // Input without the "corpus:" prefix is treated as a TSV path and handed to
        // RunCaSafeAsync; only corpus input goes through the partition checks below.
        if (!input.StartsWith("corpus:", StringComparison.OrdinalIgnoreCase))
        {
            ShowLoadingOverlay(fr ? "AFC V2 en cours…" : "V2 CA in progress…");
            PushLoadingStep(fr ? "Chargement des fichiers TSV…" : "Loading TSV files…");
            await RunCaSafeAsync(new AnalysisRequest(input, ReadMaxTerms(), ReadMinFrequency()));
            return;
        }

        if (string.IsNullOrWhiteSpace(PartitionAttributeComboBox.Text))
        {
            OutputTextBox.Text = fr
                ? "Sélectionnez d'abord un attribut de partition pour le corpus en cours."
                : "Select a partition attribute for the current corpus first.";
            return;
        }

        // After the blank-text check, the selected item must also be a non-blank string, so a
        // typed attribute that matches no list entry is refused with its own message.
        if (PartitionAttributeComboBox.SelectedItem is not string attr || string.IsNullOrWhiteSpace(attr))
        {
            OutputTextBox.Text = fr
                ? "Sélectionnez un attribut de partition valide (panel AFC)."
                : "Select a valid partition attribute (CA panel).";
            return;
        }

        // The selected partition values limit which parts are counted. Pre- or post-intervention
        // is read only when _ucizDataset is loaded, and is used later for the single-corpus
        // message suffix.
        var partitionValues = ReadLimitValues();
        _partitionInterrupted = null;
        var isPreIntervention = _ucizDataset is not null && ReadUcizIsPre();

        try
        {
            ShowLoadingOverlay(fr ? "AFC V2 en cours…" : "V2 CA in progress…");
            PushLoadingStep(fr ? "Chargement des partitions CWB…" : "Loading CWB partitions…");
            // The corpus id is the text after "corpus:", trimmed, so "corpus: ATLAS" gives
            // "ATLAS".
            var corpusId = input["corpus:".Length..].Trim();
            // When _uci2Dataset is loaded, corpusId is not used. One frequency matrix is built for
            // each distinct row entry, each with its own corpus and positional attribute, and the
            // builds run concurrently through Task.WhenAll.
            if (_uci2Dataset is not null)
            {
                var tasks = new List<Task<(List<string> order, Dictionary<string, Dictionary<string, int>> matrix, AnalysisResult result, string pAttr)>>();
                foreach (var (rowCorpusId, rowPAttr) in BuildUci2DistinctRowEntries(_uci2Dataset))
                {
                    tasks.Add(_analysisService.BuildPartitionFrequencyMatrixAsync(_cwbInstall!, rowCorpusId, attr, partitionValues, rowPAttr));
                }

                var built = await Task.WhenAll(tasks);
                // Partition names from all builds are merged ignoring case, keeping first-seen
                // order and spelling; if no partition exists at all, the run ends with a message.
                var mergedOrder = built.SelectMany(b => b.order).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (mergedOrder.Count == 0)
                {
                    OutputTextBox.Text = IsFrenchUi()
                        ? $"Aucune parité trouvée pour l'attribut d'UCI sur les corpus de ligne."
                        : "No values found for the UCI partition attribute across row corpora.";
                    return;
                }

                // Counts from every build are summed per partition and form, ignoring case on
                // both: "P1"/"chat" = 3 in one corpus and "p1"/"Chat" = 2 in another give
                // merged["P1"]["chat"] = 5. Matrix keys absent from mergedOrder are skipped.
                var merged = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in mergedOrder)
                {
                    merged[p] = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                }

                foreach (var b in built)
                {
                    foreach (var (p, row) in b.matrix)
                    {
                        if (!merged.TryGetValue(p, out var target))
                        {
                            continue;
                        }

                        foreach (var (f, n) in row)
                        {
                            target.TryGetValue(f, out var prev);
                            target[f] = prev + n;
                        }
                    }
                }

                // TopFormsAcrossPartitions chooses the row forms from the merged counts using the
                // max-term and min-frequency settings. CA needs at least two partitions and two
                // forms, so a single partition is refused here, the empty case having been handled
                // above.
                var forms = AnalysisService.TopFormsAcrossPartitions(mergedOrder, merged, ReadMaxTerms(), ReadMinFrequency());

                if (mergedOrder.Count < 2 || forms.Count < 2)
                {
                    OutputTextBox.Text = IsFrenchUi()
                        ? $"Données insuffisantes (partitions≥2 et formes≥2 requis). Partitions: {mergedOrder.Count}, formes: {forms.Count}."
                        : $"Insufficient data (at least 2 partitions and 2 forms required). Partitions: {mergedOrder.Count}, forms: {forms.Count}.";
                    return;
                }

                // The cell function returns the merged count, or 0 when the partition or the form
                // has no entry, so a sparse matrix needs no filling.
                var ucizAfc = AnalysisService.RunCaBackend(
                    AnalysisBackendKey.V2Internal,
                    mergedOrder,
                    forms,
                    (p, f) => merged.TryGetValue(p, out var row) && row.TryGetValue(f, out var v) ? v : 0);

                // Morphology lookup for the kept forms is started without waiting for it, before
                // the result is displayed.
                ScheduleCogitoMorphologyForFormsFireAndForget(forms);

                OutputTextBox.Text = fr
                    ? $"AFC UCI terminée (pré/post, fusion des {built.Length} corpus d'UCI)."
                    : $"UCI CI completed (pre/post, merged {built.Length} UCI corpora).";
                _lastResult = ucizAfc;
                RenderFactorialMap3D(ucizAfc);
                PopulateEnrichedCaTables(ucizAfc);
                PopulateConcordancePartCombo(ucizAfc.ColumnLabels);
                _collab.BroadcastAnalysisResultAsync(System.IO.Path.GetFileName(InputPathTextBox.Text), _lastResult);
                return;
            }

            // With _ucizDataset loaded, the token attribute is forced to "word"; otherwise
            // ReadPAttribute supplies it, itself defaulting to "word".
            var pAttr = (_ucizDataset is null ? ReadPAttribute() : "word").Trim();

            var build = await _analysisService.BuildPartitionFrequencyMatrixAsync(_cwbInstall!, corpusId, attr, partitionValues, pAttr);

            var order = build.order;
            var matrix = build.matrix;
            var result = build.result;
            if (order.Count == 0)
            {
                OutputTextBox.Text = fr
                    ? $"Aucune parité « {attr} » trouvée sur {corpusId} (vérifie que le corpus est bien structuré pour cette attribut)."
                    : $"No values found for « {attr} » in {corpusId} (check that this attribute is declared on the corpus).";
                return;
            }

            // Zero partitions were handled above. Here a single partition, or fewer than two row
            // forms or column parts in the result, is refused because CA needs at least two of
            // each.
            if (order.Count < 2 || result.RowLabels.Length < 2 || result.ColumnLabels.Length < 2)
            {
                OutputTextBox.Text = IsFrenchUi()
                    ? $"Données insuffisantes sur « {attr} » ({order.Count} parties, {result.RowLabels.Length} formes, {result.ColumnLabels.Length} parties). Pour une AFC il faut au moins 2 de chaque."
                    : $"Insufficient data on « {attr} » ({order.Count} parts, {result.RowLabels.Length} forms, {result.ColumnLabels.Length} parts). For CA you need at least 2 of each.";
                return;
            }

            ScheduleCogitoMorphologyForFormsFireAndForget(result.RowLabels);

            // The suffix is empty unless _ucizDataset is loaded; in that case it names pre- or
            // post-intervention from the value read before the try.
            var prePostSuffix = _ucizDataset is null ? string.Empty : (fr ? (isPreIntervention ? " — pré-intervention" : " — post-intervention") : (isPreIntervention ? " — pre-intervention" : " — post-intervention"));

            OutputTextBox.Text = fr
                ? $"AFC Out-Browser terminée sur {corpusId}{prePostSuffix}.{Environment.NewLine}" +
                  $"Attribut de structure : « {attr} » ({order.Count} partie(s) internes utilisées).{Environment.NewLine}" +
                  $"Attribut de mot : « {pAttr} ».{Environment.NewLine}" +
                  $"Cliquez sur une ligne dans le tableau pour obtenir des infos sur la forme de mot ({pAttr} pour l'instant)."
                : $"CA completed on {corpusId}{prePostSuffix}.{Environment.NewLine}" +
                  $"Structure attribute: « {attr} » ({order.Count} internal part(s) used).{Environment.NewLine}" +
                  $"Token attribute: « {pAttr} ».{Environment.NewLine}" +
                  $"Click a row in the table to get info about the word form ({pAttr} for now).";
            _lastResult = result;
            RenderFactorialMap3D(result);
            PopulateEnrichedCaTables(result);
            PopulateConcordancePartCombo(result.ColumnLabels);
            _collab.BroadcastAnalysisResultAsync(System.IO.Path.GetFileName(InputPathTextBox.Text), _lastResult);
        }
        catch (Exception ex)
        {
            ShowOperationalError(
                IsFrenchUi() ? "AFC (corpus)" : "CA (corpus)",
                IsFrenchUi() ? "Échec de l'AFC sur le corpus." : "CA on corpus failed.",
                ex);
        }
        finally
        {
            // Every path inside the try, early returns included, hides the overlay here; the TSV
            // branch returns before the try and does not reach this block.
            HideLoadingOverlay();
        }
    }

    private async void RunConcordance_Click(object sender, RoutedEventArgs e)
    {
        var fr = IsFrenchUi();
        try
        {
            ShowLoadingOverlay(fr ? "Concordancier CWB en cours…" : "CWB concordance in progress…");
            PushLoadingStep(fr ? "Construction de la requête CQP…" : "Building CQP query…");

            // The query, window sizes and part filter are read once, so the same values feed both
            // the query and the state broadcast at the end.
            ReadConcordanceControls(out var query, out var left, out var right, out var partFilter);
            var input = (InputPathTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                OutputTextBox.Text = fr ? "Aucune source courante. Importez d'abord des fichiers CWB ou sélectionnez un corpus." : "No current source. Import CWB files or select a corpus first.";
                return;
            }

            // RunConcordanceAsync receives the raw input string, so both "corpus:ID" and file
            // inputs are passed through unchanged.
            var rows = await _analysisService.RunConcordanceAsync(_cwbInstall!, input, query, left, right, partFilter);
            var langItem = LanguageComboBox.SelectedItem as ComboBoxItem;
            var lang = langItem?.Content?.ToString() ?? "fra";

            // The distinct non-blank centre forms, compared ignoring case, go out in one batch,
            // and each non-blank "pos_cogito" value returned goes into populatedPosCache. A
            // failure of that batch is logged as a warning and does not stop the concordance from
            // being shown.
            var allDistinctForms = rows.Select(r => r.CenterForm).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var populatedPosCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var tx = await _cogito.FetchAnalysesBatchAsync(allDistinctForms, lang);
                foreach (var kvp in tx)
                {
                    if (kvp.Value != null && kvp.Value.TryGetValue("pos_cogito", out var dv))
                    {
                        var s = dv?.ToString();
                        if (!string.IsNullOrWhiteSpace(s)) populatedPosCache[kvp.Key] = s!;
                    }
                }
            }
            catch (Exception exc) { Serilog.Log.Warning(exc, "Concordance sync batch POS lookup skipped"); }

            var grid = rows.Select(r =>
            {
                // The match id comes from an int "match_id" metadata entry and is 0 when that
                // entry is absent or of another type. The annotation is looked up under
                // BuildAnnotationKey and is empty when no store is loaded or the key has no entry.
                var mi = r.Metadata.TryGetValue("match_id", out var mv) && mv is int idMi ? idMi : 0;
                var key = BuildAnnotationKey(r.StartTokenIndex, r.EndTokenIndex);
                var ann = _annotationStore != null && _annotationStore.Annotations.TryGetValue(key, out var a) ? a : string.Empty;
                return new ConcordanceGridRow(mi, r.LeftContext, r.CenterForm, ann, r.RightContext, r.StartTokenIndex, r.EndTokenIndex, r.Partition);
            }).ToList();
            ConcordanceGrid.ItemsSource = grid;
            OutputTextBox.Text = fr
                ? $"Concordances chargées : {grid.Count}."
                : $"Loaded concordances: {grid.Count}.";
            CapturePreEditIfNeeded("concordances");
            // Both export buttons are enabled only when at least one row was found, and disabled
            // otherwise.
            ExportConcordanceCsvButton.IsEnabled = grid.Count > 0;
            ExportCorpusMetadataCsvButton.IsEnabled = grid.Count > 0;

            // When _applyingRemoteConcordance is set, as ApplyRemoteConcordance does before
            // running a query, the broadcast is skipped and the flag cleared, so the next local
            // query is broadcast again.
            if (!_applyingRemoteConcordance)
            {
                // The discard shows that the broadcast task is deliberately not awaited.
                _ = _collab.BroadcastStateAsync(TextObserver.Core.Collaboration.CollaborationChannels.Concordance, new TextObserver.Core.Collaboration.ConcordanceSyncState(query, left, right, partFilter));
            }
            else
            {
                _applyingRemoteConcordance = false;
            }
        }
        catch (Exception ex)
        {
            ShowOperationalError(
                IsFrenchUi() ? "Concordancier" : "Concordancer",
                IsFrenchUi() ? "Échec du concordancier CWB." : "CWB concordance failed.",
                ex);
        }
        finally
        {
            HideLoadingOverlay();
        }
    }

    private void ApplyRemoteConcordance(ConcordanceSyncState state)
    {
        ConcordanceQueryTextBox.Text = state.Query;
        LeftWindowTextBox.Text = state.Left.ToString();
        RightWindowTextBox.Text = state.Right.ToString();
        // The part filter is applied only when the combo box already holds that value; otherwise
        // the current selection stays as it is.
        if (ConcordancePartCombo.Items.Contains(state.PartFilter))
        {
            ConcordancePartCombo.SelectedItem = state.PartFilter;
        }

        // The flag must be set before the call so ConcordanceGo_Click skips the broadcast. That
        // handler is async void and is not awaited, so the status text below is set before the
        // query finishes.
        _applyingRemoteConcordance = true;
        ConcordanceGo_Click(this, new RoutedEventArgs());
        SetStatus("Requête partagée appliquée : " + state.Query + ".");
    }

    private void EnsureAnnotationStoreLoaded()
    {
        // Null text counts as an empty path. Corpus input gets a "CWB:" scope, and any other input
        // gets a scope computed from the file path.
        var input = InputPathTextBox.Text ?? string.Empty;
        var corpus = input.StartsWith("corpus:", StringComparison.OrdinalIgnoreCase);
        string scopeId;
        if (corpus)
        {
            // The scope id uses the same trimmed, upper-case id form that ReadSelectedCorpusId
            // produces. input[SyntheticPrefix.Length..] removes the "corpus:" prefix.
            scopeId = "CWB:" + input[SyntheticPrefix.Length..].Trim().ToUpperInvariant();
        }
        else
        {
            scopeId = AnnotationStore.ComputeStableScopeIdForFile(input);
        }

        // The store is reopened only when the scope changes; an ordinal comparison is enough
        // because corpus ids are upper-cased when the scope is built.
        if (_annotationStore is not null && string.Equals(_annotationScopeId, scopeId, StringComparison.Ordinal))
        {
            return;
        }

        _annotationScopeId = scopeId;
        // A legacy comments file is looked for only for corpus input.
        var legacy = corpus ? TryResolveLegacyTxmCommentsFilePath() : null;
        _annotationStore = AnnotationStore.OpenForScope(scopeId, legacy);
    }

    private string? TryResolveLegacyTxmCommentsFilePath()
    {
        try
        {
            // The legacy file is the first file in the "comments" folder under the open corpus's
            // home, resolved against the installation's working directory. With no open corpus, no
            // such folder or any exception, the result is null.
            if (_cwbCorpus is null || _cwbInstall is null)
            {
                return null;
            }

            var txm = Path.Combine(_cwbCorpus.Entry.ResolveHomePath(_cwbInstall.WorkingDirectory), "comments");
            if (!Directory.Exists(txm))
            {
                return null;
            }

            return Directory.GetFiles(txm).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A match from token 120 to 122 is stored under "120-122", the same key RunConcordance_Click
    /// reads when filling the grid.
    /// </summary>
    private static string BuildAnnotationKey(int startTokenIndex, int endTokenIndex) => $"{startTokenIndex}-{endTokenIndex}";

    private ConcordanceGridRow? GetSelectedConcordanceRow() =>
        ConcordanceGrid.SelectedItem as ConcordanceGridRow;

    private void EditConcordanceAnnotation_Click(object sender, RoutedEventArgs e)
    {
        var row = GetSelectedConcordanceRow();
        if (row is null)
        {
            return;
        }

        // The store is loaded for the current input's scope before editing, so the annotation is
        // saved under that scope.
        EnsureAnnotationStoreLoaded();
        if (_annotationStore is null)
        {
            return;
        }

        var lang = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "fra";
        var dlg = new EditAnnotationWindow(lang) { Owner = this, AnnotationText = row.Annotation };
        // Cancelling or closing the dialog without a true result leaves the store untouched.
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        var key = BuildAnnotationKey(row.StartTokenIndex, row.EndTokenIndex);
        // The text is trimmed before Set, and Save is called straight afterwards, so the store is
        // written before the grid is rebuilt.
        var newText = dlg.AnnotationText.Trim();
        _annotationStore.Set(key, newText);
        _annotationStore.Save();
        // Matching rows are replaced with with-copies rather than changed in place. Every row with
        // the same start and end indexes gets the new annotation, and a new list is assigned so
        // the grid shows the change.
        if (ConcordanceGrid.ItemsSource is IEnumerable<ConcordanceGridRow> old)
        {
            ConcordanceGrid.ItemsSource = old.Select(x =>
                    x.StartTokenIndex == row.StartTokenIndex && x.EndTokenIndex == row.EndTokenIndex
                        ? x with { Annotation = newText }
                        : x)
                .ToList();
        }
    }
}
