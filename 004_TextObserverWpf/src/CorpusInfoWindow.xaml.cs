/*
 * Shows summary statistics for a corpus along one of two paths, chosen by the input path. A
 * "cwb::" reference is opened through the CWB services and fills the attribute lists and the
 * structures view. Any other path is turned into a vocabulary table on a background thread and
 * summarised per partition. The constructor stores the language, partition attribute and
 * positional attribute before the Loaded handler starts loading. The partition rows and partition
 * variable kept after a file load feed the export button and the grid's menu actions, which
 * re-read the source as a token stream, extract the ticked partitions and show, save or tree-cloud
 * them.
 */
using Microsoft.Win32;
using TextObserver.Core;
using TextObserver.Core.Cwb;
using TextObserver.Core.Export;
using TextObserver.Core.TreeCloud;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace TextObserver.Wpf;

public partial class CorpusInfoWindow : Window
{
    /// <summary>
    /// Holds the path or "cwb::" reference given to the constructor, and is never null because a
    /// null input becomes an empty string. LoadTextStream resolves it again later to find the text
    /// source.
    /// </summary>
    private string _corpusPath = string.Empty;
    /// <summary>
    /// Holds the rows from the last file load and starts empty. Only LoadFileInfoAsync replaces it,
    /// so in CWB mode the export finds no partition rows.
    /// </summary>
    private List<PartitionInfoRow> _partitionRows = new();
    /// <summary>
    /// Holds the table's structural unit property name from the last file load, or null before one
    /// finishes. CandidatePartitionVariables tries it first.
    /// </summary>
    private string? _tablePartitionVariable;
    /// <summary>
    /// True when the language equals LexiconText.French ignoring case. Handlers that run after
    /// construction use it to choose French or English text.
    /// </summary>
    private readonly bool _fr;
    /// <summary>
    /// A blank or whitespace argument is stored as null, so blank and absent values reach the
    /// importer the same way.
    /// </summary>
    private readonly string? _partitionAttribute;
    /// <summary>
    /// Holds the positional attribute for file imports; a blank argument falls back to "word".
    /// </summary>
    private readonly string _pAttribute;

    public CorpusInfoWindow(string inputPath, string language,
        string? partitionAttribute = null, string pAttribute = "word")
    {
        // Must run before ApplyLanguage and the event wiring, because both touch named controls
        // created from the XAML.
        InitializeComponent();
        _fr = language.Equals(LexiconText.French, StringComparison.OrdinalIgnoreCase);
        _corpusPath = inputPath ?? string.Empty;
        _partitionAttribute = string.IsNullOrWhiteSpace(partitionAttribute)
            ? null
            : partitionAttribute;
        _pAttribute = string.IsNullOrWhiteSpace(pAttribute) ? "word" : pAttribute;
        ApplyLanguage(language);
        StructuresGrid.SelectionChanged += StructuresGrid_SelectionChanged;
        // Loading starts only once the window has loaded, so the window can appear before slow
        // work begins. LoadInfoAsync catches its own exceptions, so none escape this async
        // handler.
        Loaded += async (_, _) => await LoadInfoAsync(_corpusPath, language);
    }

    /// <summary>
    /// Each label takes the same key with "fr" or "en". Any language other than French gets the
    /// English text.
    /// </summary>
    private void ApplyLanguage(string language)
    {
        var fr = language.Equals(LexiconText.French, StringComparison.OrdinalIgnoreCase);
        Title = fr ? LexiconText.T("Corpus_Info", "fr") : LexiconText.T("Corpus_Info", "en");
        HeaderTextBlock.Text = fr ? LexiconText.T("Corpus_Info", "fr") : LexiconText.T("Corpus_Info", "en");
        SummaryTabItem.Header = fr ? LexiconText.T("Corpus_Fichier", "fr") : LexiconText.T("Corpus_Fichier", "en");
        PartitionsTabItem.Header = fr ? LexiconText.T("Corpus_Partitions", "fr") : LexiconText.T("Corpus_Partitions", "en");
        StructuresTabItem.Header = fr ? LexiconText.T("Corpus_Structures", "fr") : LexiconText.T("Corpus_Structures", "en");
        CorpusNameLabelTextBlock.Text = fr ? LexiconText.T("Corpus_NomCorpus", "fr") : LexiconText.T("Corpus_NomCorpus", "en");
        ModeLabelTextBlock.Text = fr ? LexiconText.T("Corpus_Mode", "fr") : LexiconText.T("Corpus_Mode", "en");
        CorpusIdLabelTextBlock.Text = fr ? LexiconText.T("Corpus_IdCorpus", "fr") : LexiconText.T("Corpus_IdCorpus", "en");
        TokenCountLabelTextBlock.Text = fr ? LexiconText.T("Corpus_NbTokens", "fr") : LexiconText.T("Corpus_NbTokens", "en");
        TypeCountLabelTextBlock.Text = fr ? LexiconText.T("Corpus_NbFormesV", "fr") : LexiconText.T("Corpus_NbFormesV", "en");
        PartCountLabelTextBlock.Text = fr ? LexiconText.T("Corpus_NbPartitions", "fr") : LexiconText.T("Corpus_NbPartitions", "en");
        HapaxCountLabelTextBlock.Text = fr ? LexiconText.T("Corpus_HapaxLabel", "fr") : LexiconText.T("Corpus_HapaxLabel", "en");
        PartitionsHintTextBlock.Text = fr ? LexiconText.T("Corpus_HintPartitions", "fr") : LexiconText.T("Corpus_HintPartitions", "en");
        PartColName.Header = fr ? LexiconText.T("Corpus_ColNom", "fr") : LexiconText.T("Corpus_ColNom", "en");
        PartColTokens.Header = fr ? LexiconText.T("Corpus_ColTokens", "fr") : LexiconText.T("Corpus_ColTokens", "en");
        PartColTypes.Header = fr ? LexiconText.T("Corpus_ColForms", "fr") : LexiconText.T("Corpus_ColForms", "en");
        PartColTopWord.Header = fr ? LexiconText.T("Corpus_ColTopword", "fr") : LexiconText.T("Corpus_ColTopword", "en");
        PartColHapax.Header = fr ? LexiconText.T("Corpus_ColHapax", "fr") : LexiconText.T("Corpus_ColHapax", "en");
        PartColPercent.Header = fr ? LexiconText.T("Corpus_ColPercent", "fr") : LexiconText.T("Corpus_ColPercent", "en");
        ExportButton.Content = fr ? LexiconText.T("Corpus_Exporter", "fr") : LexiconText.T("Corpus_Exporter", "en");
        PartShowTextMenuItem.Header = fr ? LexiconText.T("Corpus_PartMenuShowText", "fr") : LexiconText.T("Corpus_PartMenuShowText", "en");
        PartTreeCloudMenuItem.Header = fr ? LexiconText.T("Corpus_PartMenuTreeCloud", "fr") : LexiconText.T("Corpus_PartMenuTreeCloud", "en");
        // This menu entry uses the shared "Bouton_Exporter" key, not a Corpus_ key.
        PartExportMenuItem.Header = fr ? LexiconText.T("Bouton_Exporter", "fr") : LexiconText.T("Bouton_Exporter", "en");
        PartSelectAllMenuItem.Header = fr ? LexiconText.T("Corpus_PartMenuSelectAll", "fr") : LexiconText.T("Corpus_PartMenuSelectAll", "en");
    }

    private async Task LoadInfoAsync(string inputPath, string language)
    {
        // Recomputes the French flag from the argument rather than reading _fr; both come from the
        // same comparison.
        var fr = language.Equals(LexiconText.French, StringComparison.OrdinalIgnoreCase);
        SourceTextBlock.Text = inputPath;

        // For example "cwb:: mycorpus " gives the reference "mycorpus", and "CWB::X" also matches
        // because case is ignored. A prefix followed only by spaces gives an empty reference, so
        // the text goes to the file branch, where it fails the existence check.
        const string cwbPrefix = "cwb::";
        var cwbRef = inputPath.StartsWith(cwbPrefix, StringComparison.OrdinalIgnoreCase)
            ? inputPath[cwbPrefix.Length..].Trim()
            : null;

        try
        {
            // LoadCwbInfo is synchronous and runs on the UI thread, and it catches its own errors.
            // The catches below therefore mostly serve the file path.
            if (!string.IsNullOrWhiteSpace(cwbRef))
                LoadCwbInfo(cwbRef.Trim(), fr);
            else
                await LoadFileInfoAsync(inputPath, fr);
        }
        catch (OutOfMemoryException)
        {
            // Running out of memory gets its own message advising a split. This catch must stay
            // before the general one, which would otherwise take it.
            ShowLoadError(fr
                ? "Le corpus est trop volumineux pour être chargé en mémoire. Découpez-le en plusieurs fichiers."
                : "The corpus is too large to load into memory. Split it into several files.", fr);
        }
        catch (Exception ex)
        {
            // Logs with both French and English context before showing the raw exception message.
            AppLog.Exception(ex, "Chargement des infos corpus", "Loading corpus info");
            ShowLoadError(ex.Message, fr);
        }
    }

    /// <summary>
    /// Clears the four count fields and the partitions grid, then shows the message under the
    /// window heading.
    /// </summary>
    private void ShowLoadError(string message, bool fr)
    {
        TokenCountValueTextBlock.Text = LexiconText.NotAvailable;
        TypeCountValueTextBlock.Text = LexiconText.NotAvailable;
        PartCountValueTextBlock.Text = LexiconText.NotAvailable;
        HapaxCountValueTextBlock.Text = LexiconText.NotAvailable;
        PartitionsGrid.ItemsSource = null;
        MessageBox.Show(message,
            fr ? LexiconText.T("Corpus_Info", "fr") : LexiconText.T("Corpus_Info", "en"),
            MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private async Task LoadFileInfoAsync(string inputPath, bool fr)
    {
        // File mode has no corpus id and hides the CWB-only attribute and structure views.
        ModeValueTextBlock.Text = fr ? "Fichier" : "File";
        CorpusIdValueTextBlock.Text = LexiconText.NotAvailable;
        AttributesGrid.Visibility = Visibility.Collapsed;
        StructuresTabItem.Visibility = Visibility.Collapsed;
        PartitionsTabItem.Visibility = Visibility.Visible;

        // A blank or missing path shows "not available" counts without any message box.
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
        {
            TokenCountValueTextBlock.Text = LexiconText.NotAvailable;
            TypeCountValueTextBlock.Text = LexiconText.NotAvailable;
            PartCountValueTextBlock.Text = LexiconText.NotAvailable;
            HapaxCountValueTextBlock.Text = LexiconText.NotAvailable;
            PartitionsGrid.ItemsSource = null;
            return;
        }

        try
        {
            // The wait cursor stays until the background build ends. The finally block resets it
            // if the build throws, and the exception then reaches LoadInfoAsync.
            Cursor = Cursors.Wait;
            // Build on a background thread: large corpora would otherwise freeze the UI.
            var partition = _partitionAttribute;
            // The fields are copied to locals so the background lambda captures plain values
            // instead of reading the window.
            var pAttr = _pAttribute;
            // The await resumes on the UI thread through WPF's synchronization context, which is
            // why the control updates below can follow directly.
            var info = await Task.Run(() => BuildFileInfo(inputPath, partition, pAttr));
            Cursor = null;
            CorpusNameValueTextBlock.Text = info.CorpusName;
            // "N0" adds the current culture's group separators, e.g. 12345 becomes "12,345" in
            // en-US.
            TokenCountValueTextBlock.Text = info.TotalTokens.ToString("N0");
            TypeCountValueTextBlock.Text = info.FormCount.ToString("N0");
            PartCountValueTextBlock.Text = info.PartCount.ToString();
            HapaxCountValueTextBlock.Text = info.Hapax.ToString("N0");
            // Kept for the export button and for the partition names used by the menu actions.
            _partitionRows = info.Partitions;
            _tablePartitionVariable = info.PartitionVariable;
            PartitionsGrid.ItemsSource = info.Partitions;
        }
        finally
        {
            Cursor = null;
        }
    }

    /// <summary>
    /// Every value is a preformatted string, so the grid shows it as is. ToNumber turns the numeric
    /// columns back into numbers for the workbook.
    /// </summary>
    private sealed record PartitionInfoRow(string Name, string Tokens, string Types, string TopWord, string Hapax, string Percent);

    /// <summary>
    /// Carries the results from the background thread to the UI thread. FormCount is the number of
    /// table rows.
    /// </summary>
    private sealed record FileInfoSnapshot(string CorpusName, long TotalTokens, int FormCount, int PartCount, int Hapax,
        List<PartitionInfoRow> Partitions, string? PartitionVariable);

    /// <summary>
    /// Runs off the UI thread and touches no controls. Each table row is one form with a count per
    /// column, and each column is one partition, so one pass over the rows fills per-partition
    /// totals, type counts, hapax counts and top words.
    /// </summary>
    private static FileInfoSnapshot BuildFileInfo(string inputPath, string? partitionAttribute, string pAttribute)
    {
        var table = LoadAnyCorpusAsTable(inputPath, partitionAttribute, pAttribute);
        long totalTokens = 0;
        int hapax = 0;
        int partCount = table.ColumnNames.Count;
        var partTokens = new long[partCount];
        var partTypes = new int[partCount];
        var partHapax = new int[partCount];
        var topCounts = new int[partCount];
        var topWords = new string?[partCount];

        foreach (var row in table.Rows)
        {
            var counts = row.Counts;
            long rowTotal = 0;
            // Counts beyond the column count are ignored, and a row with fewer counts than columns
            // only adds to the partitions it covers.
            for (int index = 0; index < partCount && index < counts.Length; index++)
            {
                int count = counts[index];
                // Zero or negative counts are skipped, so they never add a type or a hapax to that
                // partition.
                if (count <= 0) continue;
                rowTotal += count;
                partTokens[index] += count;
                partTypes[index]++;
                // Counts forms that occur exactly once in that partition, so one form can be a
                // hapax in several partitions.
                if (count == 1) partHapax[index]++;
                // The check is strictly greater, so ties keep the earlier row. For example, "the"
                // with 3 followed by "cat" with 3 keeps "the". Only signatures that pass
                // TokenClass.IsWord qualify, so a partition with no word shows "not available".
                if (count > topCounts[index] && TokenClass.IsWord(row.Signature))
                {
                    topCounts[index] = count;
                    topWords[index] = row.Signature;
                }
            }
            totalTokens += rowTotal;
            // The corpus hapax uses the row total. A form with counts [1, 1] totals 2, so it is
            // not a corpus hapax even though it is a hapax in each partition.
            if (rowTotal == 1) hapax++;
        }

        var partitions = new List<PartitionInfoRow>(partCount);
        for (int index = 0; index < partCount; index++)
        {
            // For example, 250 tokens out of 1000 gives "25.0 %". A zero total gives 0 instead of
            // dividing by zero.
            double percent = totalTokens > 0 ? (double)partTokens[index] / totalTokens * 100d : 0d;
            partitions.Add(new PartitionInfoRow(
                table.ColumnNames[index],
                partTokens[index].ToString("N0"),
                partTypes[index].ToString("N0"),
                topWords[index] ?? LexiconText.NotAvailable,
                partHapax[index].ToString("N0"),
                percent.ToString("F1") + " %"));
        }

        // When the table carries no name, the file name without its extension is used.
        var corpusName = string.IsNullOrWhiteSpace(table.CorpusName)
            ? Path.GetFileNameWithoutExtension(inputPath)
            : table.CorpusName;
        // FormCount counts every table row, including any with no positive count and any that is
        // not a word.
        return new FileInfoSnapshot(corpusName, totalTokens, table.Rows.Count, partCount, hapax,
            partitions, table.StructuralUnitPropertyName);
    }

    /// <summary>Partition variables to try: the table's own variable first,
    /// then those detected in the source, then the default.</summary>
    private IEnumerable<string?> CandidatePartitionVariables(string source)
    {
        // Names are compared ignoring case, so "Text" and "text" are tried only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(_tablePartitionVariable) && seen.Add(_tablePartitionVariable))
            yield return _tablePartitionVariable;
        // The method is a lazy iterator, so format detection runs only if the caller asks for more
        // than the table's own variable.
        var importer = new CorpusImportService();
        IReadOnlyList<string> detected;
        try
        {
            // Detection uses the resolved text source; formats with no detector add no names.
            detected = CorpusFormatDetector.Detect(source) switch
            {
                CorpusFormat.Xml => importer.DetectXmlPartitionVariables(source),
                CorpusFormat.Alceste => importer.DetectAlcestePartitionVariables(source),
                CorpusFormat.Lexico => importer.DetectLexicoPartitionVariables(source),
                _ => Array.Empty<string>(),
            };
        }
        catch (Exception)
        {
            // Detection failures fall back to the default partition.
            detected = Array.Empty<string>();
        }
        // Detected names follow the table's variable, skipping any already yielded, and null comes
        // after all of them.
        foreach (var name in detected)
            if (seen.Add(name)) yield return name;
        // The default partition comes last.
        yield return null;
    }

    /// <summary>Partition names currently ticked in the partitions grid.</summary>
    private IReadOnlyList<string> SelectedPartitions() =>
        PartitionsGrid.SelectedItems.OfType<PartitionInfoRow>().Select(r => r.Name).ToList();

    /// <summary>
    /// Once every row is selected, the menu actions list every partition by name instead of taking
    /// the whole-corpus path used for an empty selection.
    /// </summary>
    private void PartitionSelectAll_Click(object sender, RoutedEventArgs e) => PartitionsGrid.SelectAll();

    /// <summary>Loads the token stream for the selection, trying each partition
    /// variable from <see cref="CandidatePartitionVariables"/> in turn.</summary>
    private CorpusTokenStream? LoadTextStream()
    {
        // A null result means there is no text to read, so the user is warned and nothing is
        // loaded.
        var source = CorpusTextSource.Resolve(_corpusPath);
        if (source is null)
        {
            MessageBox.Show(CorpusTextSource.NoTextSourceMessage(_corpusPath, _fr),
                _fr ? LexiconText.T("Corpus_Info", "fr") : LexiconText.T("Corpus_Info", "en"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        try
        {
            // With nothing ticked, the first candidate's stream is returned as it is.
            var wanted = SelectedPartitions();
            foreach (var candidate in CandidatePartitionVariables(source))
            {
                // Each candidate loads the full stream. For example, if "A" is ticked and the
                // first candidate's segments are X and Y, the next candidate is tried.
                var stream = CorpusTokenStream.Load(source, candidate);
                if (wanted.Count == 0) return stream;
                // Prefer the first candidate that can actually serve the
                // ticked partitions.
                var available = stream.SegmentNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // One matching ticked name is enough; the stream does not need to offer every
                // ticked name.
                if (wanted.Any(available.Contains)) return stream;
            }
            // When no candidate offers any ticked name, a final load without a partition argument
            // is returned.
            return CorpusTokenStream.Load(source);
        }
        catch (Exception ex)
        {
            // Any load error, including one from that final load, is shown, and null stops the
            // calling action.
            MessageBox.Show($"{ex.Message}",
                _fr ? LexiconText.T("Corpus_Erreur", "fr") : LexiconText.T("Corpus_Erreur", "en"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    private string? ExtractSelection(out IReadOnlyList<string> parts)
    {
        // Sets the out value before loading, so callers always get the selection, even when null
        // is returned.
        parts = SelectedPartitions();
        var stream = LoadTextStream();
        if (stream is null) return null;

        // An empty selection is passed on too, and the callers label it as the whole corpus.
        var text = CorpusSubsetExtractor.ExtractPartitions(stream, parts);
        // A result that is only whitespace counts as no content.
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show(_fr ? "Aucun contenu textuel disponible pour cette sélection."
                : "No text content available for this selection.",
                _fr ? "Information" : "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        return text;
    }

    private void PartitionShowText_Click(object sender, RoutedEventArgs e)
    {
        var text = ExtractSelection(out var parts);
        if (text is null) return;
        // For example, ticking "A" and "B" gives "Text — A, B".
        var title = parts.Count == 0
            ? (_fr ? "Texte — corpus entier" : "Text — whole corpus")
            : (_fr ? "Texte" : "Text") + " — " + string.Join(", ", parts);
        // The window is owned by this one and is not modal, so several text windows can be open at
        // once.
        new PartitionTextWindow(title, text) { Owner = this }.Show();
    }

    private void PartitionExportText_Click(object sender, RoutedEventArgs e)
    {
        var text = ExtractSelection(out var parts);
        if (text is null) return;
        // Uses at most the first three names. For example, A, B, C and D give "A-B-C", which is
        // sanitised and given ".txt".
        var suggested = parts.Count == 0
            ? "corpus.txt"
            : SafeName(string.Join("-", parts.Take(3))) + ".txt";
        var dialog = new SaveFileDialog
        {
            Title = _fr ? "Exporter la sélection" : "Export selection",
            Filter = _fr ? "Fichiers texte (*.txt)|*.txt" : "Text files (*.txt)|*.txt",
            FileName = suggested,
        };
        // Cancelling the dialog returns before anything is written.
        if (dialog.ShowDialog() != true) return;
        CorpusSubsetExtractor.WriteToFile(text, dialog.FileName);
        AppLog.Success("Export texte : " + dialog.FileName, "Text export: " + dialog.FileName);
    }

    private void PartitionTreeCloud_Click(object sender, RoutedEventArgs e)
    {
        var text = ExtractSelection(out var parts);
        if (text is null) return;
        // The base name names the temp file and is also passed to the tree window.
        var baseName = parts.Count == 0
            ? "Corpus"
            : SafeName(string.Join("-", parts.Take(3)));
        // The GUID suffix keeps temp files from repeated runs apart.
        var tempFile = CorpusSubsetExtractor.WriteToFile(text,
            Path.Combine(Path.GetTempPath(), $"{baseName}_{Guid.NewGuid():N}.txt"));
        // Logs the French and English text together with a detail line.
        AppLog.Info("Corpus → partition(s) : " + (parts.Count == 0 ? "(corpus entier)" : string.Join(", ", parts)),
            "Corpus → partition(s): " + (parts.Count == 0 ? "(whole corpus)" : string.Join(", ", parts)),
            "Fichier temporaire pour Diagramme d'arbres.");
        // Errors from creating the tree window are shown under a fixed English "Error" title.
        try
        {
            var window = new TreeCloudWindow(new TreeCloudService(), _fr ? "fr" : "en", tempFile, baseName)
            { Owner = this };
            window.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Passes the name to WorkspaceService.Sanitise so it can be used as a file name.
    /// </summary>
    private static string SafeName(string raw) => Core.Workspaces.WorkspaceService.Sanitise(raw);

    /// <summary>
    /// Removes spaces, no-break spaces (U+00A0), narrow no-break spaces (U+202F) and commas, the
    /// group separators that "N0" may produce. For example, "12 345" becomes 12345. Text that does
    /// not parse, such as the not-available marker, is returned unchanged.
    /// </summary>
    private static object ToNumber(string formatted)
    {
        if (long.TryParse(formatted.Replace(" ", string.Empty).Replace("\u00A0", string.Empty)
            .Replace(",", string.Empty).Replace("\u202F", string.Empty), out var n))
            return n;
        return formatted;
    }

    private static VocabularyTable LoadAnyCorpusAsTable(string inputPath, string? partitionAttribute, string pAttribute)
    {
        // Tab files load directly. Every other format is first imported into a temporary tab file.
        var format = CorpusFormatDetector.Detect(inputPath);
        if (format == CorpusFormat.Tab)
            return VocabularyTable.LoadFromTabFile(inputPath);
        var temp = Path.Combine(Path.GetTempPath(), $"textobserver-corpus-{Guid.NewGuid():N}.txt");
        try
        {
            var importer = new CorpusImportService();
            var request = new TxtCorpusImportRequest(inputPath, temp, true, partitionAttribute, pAttribute);
            // Formats without their own branch are imported as plain text.
            var task = format switch
            {
                CorpusFormat.Xml => importer.ImportXmlAsVocabularyTabAsync(request),
                CorpusFormat.Alceste => importer.ImportAlcesteAsVocabularyTabAsync(request),
                CorpusFormat.Lexico => importer.ImportLexicoAsVocabularyTabAsync(request),
                _ => importer.ImportTxtAsVocabularyTabAsync(request),
            };
            // This wait blocks the background thread started by LoadFileInfoAsync, not the UI
            // thread.
            task.GetAwaiter().GetResult();
            return VocabularyTable.LoadFromTabFile(temp);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    private void LoadCwbInfo(string corpusId, bool fr)
    {
        ModeValueTextBlock.Text = "CWB Workbench";
        // The upper-cased id is shown both as the id and as the name.
        CorpusIdValueTextBlock.Text = corpusId.ToUpperInvariant();
        CorpusNameValueTextBlock.Text = corpusId.ToUpperInvariant();
        AttributesGrid.Visibility = Visibility.Visible;
        StructuresTabItem.Visibility = Visibility.Visible;
        // CWB mode hides the partitions tab, so _partitionRows stays as it was.
        PartitionsTabItem.Visibility = Visibility.Collapsed;

        try
        {
            var installation = CwbInstallation.Resolve();
            var manager = new CwbCorpusManager(installation);
            var corpus = manager.OpenCorpus(corpusId);
            var lexiconService = new CwbLexiconService();
            var structureService = new CwbStructureService();

            var size = lexiconService.GetCorpusSize(corpus.Entry, installation.WorkingDirectory);
            TokenCountValueTextBlock.Text = size.ToString();

            // Uses the first positional attribute, or "word" when the entry lists none.
            var pAttr = corpus.Entry.PAttributes.FirstOrDefault() ?? "word";
            var lexicon = lexiconService.LoadLexicon(corpus.Entry, installation.WorkingDirectory, pAttr);
            // The type count is the number of lexicon entries, and the hapax count is the number
            // of entries with frequency 1.
            TypeCountValueTextBlock.Text = lexicon.Count.ToString();
            HapaxCountValueTextBlock.Text = lexicon.Count(e => e.Frequency == 1).ToString("N0");

            var structures = structureService.GetStructures(corpus.Entry);
            // Partitions are not counted in CWB mode; the structures grid is shown instead.
            PartCountValueTextBlock.Text = LexiconText.NotAvailable;

            PAttributesListBox.ItemsSource = corpus.Entry.PAttributes;
            SAttributesListBox.ItemsSource = corpus.Entry.SAttributes;

            StructuresGrid.ItemsSource = structures;
            // The attributes grid stays empty until a structure is selected, which is handled by
            // StructuresGrid_SelectionChanged.
            StructureAttributesGrid.ItemsSource = null;
        }
        catch (Exception ex)
        {
            // Any failure clears every CWB field and list before the error is shown.
            TokenCountValueTextBlock.Text = LexiconText.NotAvailable;
            TypeCountValueTextBlock.Text = LexiconText.NotAvailable;
            PartCountValueTextBlock.Text = LexiconText.NotAvailable;
            HapaxCountValueTextBlock.Text = LexiconText.NotAvailable;
            PAttributesListBox.ItemsSource = null;
            SAttributesListBox.ItemsSource = null;
            StructuresGrid.ItemsSource = null;
            StructureAttributesGrid.ItemsSource = null;
            MessageBox.Show(ex.Message, fr ? LexiconText.T("Corpus_Erreur", "fr") : LexiconText.T("Corpus_Erreur", "en"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = _fr ? "Classeur Excel (*.xlsx)|*.xlsx|Documents texte (*.txt)|*.txt"
                         : "Excel workbook (*.xlsx)|*.xlsx|Text Files (*.txt)|*.txt",
            FileName = (CorpusNameValueTextBlock.Text is { Length: > 0 } n && n != LexiconText.NotAvailable ? n : "corpus") + ".xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true,
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            var selectedParts = PartitionsGrid.SelectedItems.OfType<PartitionInfoRow>().ToList();
            // Exports the selected rows if any are selected, otherwise all stored rows.
            var exportRows = selectedParts.Count > 0 ? selectedParts : _partitionRows;

            // The numeric columns go through ToNumber so their cells hold numbers, while the
            // percent stays text such as "25.0 %".
            var columns = new[]
            {
                new WorkbookWriter.Column<PartitionInfoRow>(_fr ? "Partition" : "Partition", r => r.Name),
                new WorkbookWriter.Column<PartitionInfoRow>(_fr ? "Volume (tokens)" : "Tokens", r => ToNumber(r.Tokens)),
                new WorkbookWriter.Column<PartitionInfoRow>(_fr ? "Vocabulaire (types)" : "Types", r => ToNumber(r.Types)),
                new WorkbookWriter.Column<PartitionInfoRow>(_fr ? "Terme le plus fréquent" : "Top word", r => r.TopWord),
                new WorkbookWriter.Column<PartitionInfoRow>(_fr ? "Hapax" : "Hapax", r => ToNumber(r.Hapax)),
                new WorkbookWriter.Column<PartitionInfoRow>("%", r => r.Percent),
            };

            var notice = (_fr ? "Informations sur le corpus" : "Corpus information") + " — " + CorpusNameValueTextBlock.Text
                + (selectedParts.Count > 0 ? (_fr ? $" ({selectedParts.Count} partition(s) sélectionnée(s))" : $" ({selectedParts.Count} partition(s) selected)") : string.Empty);

            // When TryWrite returns false, the code falls through to delimited text under the same
            // file name.
            if (WorkbookWriter.TryWrite(dialog.FileName, _fr ? "Partitions" : "Partitions", columns, exportRows, notice))
            {
                AppLog.Success("Export Excel : " + dialog.FileName, "Excel export: " + dialog.FileName);
                return;
            }

            // Uses a tab when the chosen name ends in .txt and a comma for any other extension.
            var sep = Path.GetExtension(dialog.FileName).Equals(".txt", StringComparison.OrdinalIgnoreCase) ? "\t" : ",";
            var sb = new StringBuilder();
            // The summary lines copy the displayed texts, so the numbers keep their culture
            // formatting.
            sb.AppendLine((_fr ? "Corpus" : "Corpus") + sep + CorpusNameValueTextBlock.Text);
            sb.AppendLine((_fr ? "Volume (tokens)" : "Tokens") + sep + TokenCountValueTextBlock.Text);
            sb.AppendLine((_fr ? "Vocabulaire (types)" : "Types") + sep + TypeCountValueTextBlock.Text);
            sb.AppendLine((_fr ? "Hapax" : "Hapax") + sep + HapaxCountValueTextBlock.Text);
            sb.AppendLine();
            sb.AppendLine(string.Join(sep, _fr ? new[] { "Partition", "Volume (tokens)", "Vocabulaire (types)", "Terme le plus fréquent", "Hapax", "%" }
                : new[] { "Partition", "Tokens", "Types", "Top word", "Hapax", "%" }));
            // This text path writes every stored row, not only the selected ones.
            foreach (var row in _partitionRows)
                sb.AppendLine(string.Join(sep, row.Name, row.Tokens, row.Types, row.TopWord, row.Hapax, row.Percent));
            // Writes UTF-8 without a byte order mark.
            File.WriteAllText(dialog.FileName, sb.ToString(), new System.Text.UTF8Encoding(false));
            MessageBox.Show((_fr ? "Fichier enregistré :\n" : "File saved:\n") + dialog.FileName,
                _fr ? "Export" : "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, _fr ? "Erreur d'export" : "Export error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void StructuresGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Clears the attributes grid when nothing is selected or the item is not a
        // CwbStructureInfo.
        var selected = StructuresGrid.SelectedItem as CwbStructureInfo;
        if (selected is null)
        {
            StructureAttributesGrid.ItemsSource = null;
            return;
        }
        StructureAttributesGrid.ItemsSource = selected.Attributes;
    }
}
