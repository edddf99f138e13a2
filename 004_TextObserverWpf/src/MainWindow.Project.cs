/*
 * Counts how often chosen words appear near each other in a whitespace-split text, shows the
 * word-by-word counts in a grid and exports them as delimited text or as a node/edge file. It also
 * packs the current input file, the UI parameters (as JSON) and an optional filter file into a
 * zip, and restores them into the UI. Other members write tab-joined rows through a workbook
 * writer, falling back to delimited text, and open helper windows. Both exports read _genCoocWords
 * and _genCoocMatrix by shared index, so the two must stay aligned. Project export and import use
 * the same ala.axg calls for JSON keys and entry names, so changing one side means changing the
 * other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Wpf;
using TextObserver.Core;
using System.Linq;
using TextObserver.R;
using TextObserver.Bridge;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
namespace TextObserver.Wpf;

public partial class MainWindow
{
    // --- General co-occurrence -------------------------------------

    internal static List<Dictionary<string, int>> ComputeGenCoocMatrix(
        string inputPath, List<string> words, int left, int right)
    {
        // Case-insensitive, diacritic-sensitive.
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Words that differ only in case map to the last position. The earlier duplicate's row and
        // column are never incremented and stay zero.
        for (int k = 0; k < words.Count; k++) index[words[k]] = k;
        // Tokens are split on whitespace; co-occurrence is purely positional
        // in the token stream.
        var cor = new int[words.Count, words.Count];
        var text = File.Exists(inputPath) ? File.ReadAllText(inputPath) : "";
        // A null separator splits on any whitespace, and RemoveEmptyEntries drops runs of spaces.
        // A missing file yields no tokens and an all-zero matrix.
        var toks = text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < toks.Length; i++)
        {
            string w = CleanToken(toks[i]);
            if (!index.TryGetValue(w, out int wi)) continue;
            // The window is counted in raw token positions and clamped to the stream, so tokens
            // that are not in the word list still use up slots. Example: 10 tokens, i=1, left=3,
            // right=2 gives from=0 and to=3.
            int from = Math.Max(0, i - left), to = Math.Min(toks.Length - 1, i + right);
            for (int j = from; j <= to; j++)
            {
                // Only the centre position is skipped. A repeat of the same word elsewhere in the
                // window still lands on the diagonal, which the loop after the counting clears.
                if (j == i) continue;
                string o = CleanToken(toks[j]);
                // Counts are directional: cor[wi, oi] counts o inside w's window. With left=0 and
                // right=1, the text "a b" gives cor[a,b]=1 but cor[b,a]=0, so the matrix is
                // symmetric only when left equals right.
                if (index.TryGetValue(o, out int oi)) cor[wi, oi]++;
            }
        }
        for (int k = 0; k < words.Count; k++) cor[k, k] = 0; // no self
        var result = new List<Dictionary<string, int>>(words.Count);
        for (int i = 0; i < words.Count; i++)
        {
            // Rows are case-insensitive, so any casing of a word finds its count. Duplicate
            // casings collapse into one key that keeps the last column's value.
            var row = new Dictionary<string, int>(words.Count, StringComparer.OrdinalIgnoreCase);
            for (int j = 0; j < words.Count; j++) row[words[j]] = cor[i, j];
            result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Only leading and trailing listed characters are removed. Inner punctuation stays, so
    /// "l'eau," becomes "l'eau".
    /// </summary>
    private static string CleanToken(string t)
        => t.Trim(' ', ',', '.', ';', ':', '!', '?', '"', '\'', '(', ')', '[', ']', '«', '»', '\t');

    private void RenderGenCoocMatrix(List<string> words, List<Dictionary<string, int>> matrix)
    {
        // The old view is detached and the columns are cleared first, so no columns from a
        // previous matrix stay next to the new table's columns.
        GenCoocMatrixGrid.ItemsSource = null;
        GenCoocMatrixGrid.Columns.Clear();
        var dt = new System.Data.DataTable();
        // The first column holds the row word as text; each following column is an int column
        // named after one word, in word order.
        dt.Columns.Add(ala.axg.EL(), typeof(string));
        foreach (var w in words) dt.Columns.Add(w, typeof(int));
        for (int i = 0; i < words.Count; i++)
        {
            var row = dt.NewRow();
            row[ala.axg.EL()] = words[i];
            for (int j = 0; j < words.Count; j++)
                row[words[j]] = matrix[i].TryGetValue(words[j], out var v) ? v : 0;
            dt.Rows.Add(row);
        }
        GenCoocMatrixGrid.ItemsSource = dt.DefaultView;
    }

    private void GenCoocExportTab_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is exported until a computed word list has been stored.
        if (_genCoocWords.Count == 0) return;
        
        var lines = new List<string>();
        // The header starts with a leading cell, so the word names line up over the count columns.
        // Each data row is the word followed by its counts in _genCoocWords order, and a missing
        // key writes the fallback string.
        var header = ala.axg.NP() + string.Join(ala.axg.cw(), _genCoocWords);
        lines.Add(header);
        lines.AddRange(Enumerable.Range(0, _genCoocWords.Count).Select(i =>
            _genCoocWords[i] + ala.axg.cw() + string.Join(ala.axg.cw(),
                _genCoocWords.Select(w => _genCoocMatrix[i].TryGetValue(w, out var v) ? v.ToString() : ala.axg.fQ()))));
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = IsFrenchUi() ? ala.axg.NQ() : ala.axg.Np(),
            FileName = ala.axg.Nq() + DateTime.Now.ToString(ala.axg.NR()) + ala.axg.cn(),
            DefaultExt = ala.axg.Nr(),
            Filter = ala.axg.NS()
        };
        if (dlg.ShowDialog(this) != true) return;
        // The file is written as UTF-8 with a byte-order mark.
        File.WriteAllLines(dlg.FileName, lines, new UTF8Encoding(true));
        OutputTextBox.Text = IsFrenchUi() ? ala.axg.NT() + dlg.FileName : ala.axg.Ns() + dlg.FileName;
        ShowOutputTab();
    }

    private void GenCoocExportGdf_Click(object sender, RoutedEventArgs e)
    {
        if (_genCoocWords.Count == 0) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = IsFrenchUi() ? ala.axg.NU() : ala.axg.Nt(),
            FileName = ala.axg.Nq() + DateTime.Now.ToString(ala.axg.NR()) + ala.axg.Nu(),
            DefaultExt = ala.axg.NV(),
            Filter = ala.axg.Nv()
        };
        if (dlg.ShowDialog(this) != true) return;
        // An existing file is overwritten (append is false) and a byte-order mark is written.
        using var sw = new StreamWriter(dlg.FileName, false, new UTF8Encoding(true));
        sw.WriteLine(ala.axg.NW());
        // In the node section each word serves as both its identifier and its label.
        foreach (var w in _genCoocWords)
            sw.WriteLine($"{w}{ala.axg.CQ()}{w}");
        sw.WriteLine(ala.axg.Nw());
        // The edge section has one line per ordered pair with a nonzero count. When both
        // directions are nonzero, the pair is written twice with its own count each time.
        for (int i = 0; i < _genCoocWords.Count; i++)
        {
            for (int j = 0; j < _genCoocWords.Count; j++)
            {
                if (i == j) continue;
                int count = _genCoocMatrix[i].TryGetValue(_genCoocWords[j], out var c) ? c : 0;
                if (count > 0)
                    sw.WriteLine($"{_genCoocWords[i]}{ala.axg.CQ()}{_genCoocWords[j]}{ala.axg.CQ()}{count}{ala.axg.NX()}");
            }
        }
        OutputTextBox.Text = IsFrenchUi() ? ala.axg.NY() + dlg.FileName : ala.axg.Nx() + dlg.FileName;
        ShowOutputTab();
    }

    private void ExportProject_Click(object sender, RoutedEventArgs e)
    {
        var fr = IsFrenchUi();
        var tabPath = InputPathTextBox.Text.Trim();
        // The input file must exist before a save location is asked for, because its content goes
        // into the archive.
        if (string.IsNullOrWhiteSpace(tabPath) || !File.Exists(tabPath))
        {
            MessageBox.Show(this,
                fr ? ala.axg.NZ() : ala.axg.Ny(),
                fr ? ala.axg.nA() : ala.axg.Nz(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = fr ? ala.axg.nB() : ala.axg.na(),
            FileName = Path.GetFileNameWithoutExtension(tabPath) + ala.axg.Cl()
                       + DateTime.Now.ToString(ala.axg.nb()),
            DefaultExt = ala.axg.nC(),
            Filter = ala.axg.nc()
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            BuildProjectZip(dlg.FileName, tabPath, fr);
            // The size is read after BuildProjectZip has returned and disposed the archive, so it
            // is the final length. For example, 5120 bytes shows as 5120 / 1024.0 = 5 before
            // formatting.
            var bytes = new FileInfo(dlg.FileName).Length;
            OutputTextBox.Text = (fr ? ala.axg.nd() : ala.axg.nD()) + dlg.FileName + ala.axg.nE()
                                 + (bytes / 1024.0).ToString(ala.axg.iD()) + ala.axg.ne();
            ShowOutputTab();
            MessageBox.Show(this,
                (fr ? ala.axg.nf() : ala.axg.nF()) + dlg.FileName,
                fr ? ala.axg.ng() : ala.axg.nG(),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                (fr ? ala.axg.nh() : ala.axg.nH()) + ex.Message,
                fr ? ala.axg.aM() : ala.axg.al(),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BuildProjectZip(string zipPath, string tabPath, bool fr)
    {
        // Text box values are stored trimmed but unparsed. The language falls back to a fixed
        // value when nothing is selected, and the timestamp is UTC.
        var parameters = new JsonObject
        {
            [ala.axg.nI()] = ala.axg.ni(),
            [ala.axg.nJ()] = Path.GetFileName(tabPath),
            [ala.axg.nj()] = MinFrequencyTextBox.Text.Trim(),
            [ala.axg.nK()] = MaxTermsTextBox.Text.Trim(),
            [ala.axg.nk()] = RowsSelectTextBox.Text.Trim(),
            [ala.axg.nL()] = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? ala.axg.m(),
            [ala.axg.nl()] = DateTime.UtcNow.ToString(ala.axg.nM())
        };
        var thematic = ThematicListTextBox.Text.Trim();
        // This key is written only when non-blank. The import likewise leaves the field alone when
        // the value is blank.
        if (!string.IsNullOrWhiteSpace(thematic)) parameters[ala.axg.nm()] = thematic;
        // ZipArchiveMode.Create opens the file as a new file and fails if it already exists, so an
        // earlier export is deleted first.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        // The inner using closes the entry stream before the next entry is added, which a
        // Create-mode archive needs. The JSON is written without a byte-order mark.
        using (var writer = new StreamWriter(
                   archive.CreateEntry(ala.axg.nN()).Open(), new UTF8Encoding(false)))
            writer.Write(parameters.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The input file goes under a fixed prefix plus its own name. The import rebuilds the path
        // from the extracted folder and the name stored in the JSON.
        archive.CreateEntryFromFile(tabPath, ala.axg.nn() + Path.GetFileName(tabPath), CompressionLevel.Optimal);
        var filterFile = FilterFilePath;
        // The filter file is optional and is added only if it exists.
        if (File.Exists(filterFile))
            archive.CreateEntryFromFile(filterFile, ala.axg.nO(), CompressionLevel.Optimal);
    }

    /// <summary>
    /// Every failure from the restore, including a missing JSON file or a missing input file, is
    /// caught here. Otherwise it would escape this async void handler.
    /// </summary>
    private async void ImportProject_Click(object sender, RoutedEventArgs e)
    {
        var fr = IsFrenchUi();
        var dlg = new OpenFileDialog
        {
            Title = fr ? ala.axg.agN() : ala.axg.agm(),
            Filter = ala.axg.nc()
        };
        if (dlg.ShowDialog(this) != true) return;
        try { await RestoreProjectZipAsync(dlg.FileName, fr); }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                (fr ? ala.axg.agO() : ala.axg.agn()) + ex.Message,
                fr ? ala.axg.aM() : ala.axg.al(),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task RestoreProjectZipAsync(string zipPath, bool fr)
    {
        // The archive is extracted next to the zip, into a folder named after it. A previous
        // extraction is deleted recursively first, because ExtractToDirectory throws on existing
        // files, so any edits made in that folder are lost.
        var extractDir = Path.Combine(Path.GetDirectoryName(zipPath)!,
            Path.GetFileNameWithoutExtension(zipPath) + ala.axg.ahG());
        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
        ZipFile.ExtractToDirectory(zipPath, extractDir);
        var paramsFile = Path.Combine(extractDir, ala.axg.nN());
        if (!File.Exists(paramsFile))
            throw new InvalidDataException(fr ? ala.axg.ahH() : ala.axg.ahg());
        // Only the JSON read is awaited. The continuation resumes on the UI thread, so the control
        // assignments below are valid.
        using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(paramsFile));
        var root = doc.RootElement;
        var tabname = ReadJsonString(root, ala.axg.nJ(), ala.axg.av());
        // The input path is rebuilt from the extraction folder, a fixed subfolder and the stored
        // file name. A mismatch throws and is reported by the click handler.
        var actualTab = Path.Combine(extractDir, ala.axg.ahh(), tabname);
        if (!File.Exists(actualTab)) throw new FileNotFoundException(fr ? ala.axg.ahi() + tabname : ala.axg.ahI() + tabname);
        
        var filterSrc = Path.Combine(extractDir, ala.axg.ahJ(), ala.axg.MZ());
        var filterDst = FilterFilePath;
        // A packed filter file replaces the current one at FilterFilePath, and its directory is
        // created if needed.
        if (File.Exists(filterSrc))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filterDst)!);
            File.Copy(filterSrc, filterDst, overwrite: true);
        }
        InputPathTextBox.Text = actualTab;
        var min = ReadJsonString(root, ala.axg.nj(), ala.axg.ahj());
        var max = ReadJsonString(root, ala.axg.nK(), ala.axg.ahK());
        // The minimum and maximum values are always overwritten. Row selection and the thematic
        // list below change only when the stored value is non-blank.
        MinFrequencyTextBox.Text = min;
        MaxTermsTextBox.Text = max;
        var rowsSel = ReadJsonString(root, ala.axg.nk(), ala.axg.av());
        if (!string.IsNullOrWhiteSpace(rowsSel)) RowsSelectTextBox.Text = rowsSel;
        var language = ReadJsonString(root, ala.axg.nL(), ala.axg.m());
        // The language is matched case-insensitively against each item's content. With no match,
        // the current selection stays.
        foreach (ComboBoxItem item in LanguageComboBox.Items)
            if (string.Equals(item.Content?.ToString(), language, StringComparison.OrdinalIgnoreCase))
            { LanguageComboBox.SelectedItem = item; break; }
        var thematic = ReadJsonString(root, ala.axg.nm(), ala.axg.av());
        if (!string.IsNullOrWhiteSpace(thematic)) ThematicListTextBox.Text = thematic;
        OutputTextBox.Text =
            (fr ? ala.axg.ahL() : ala.axg.ahk()) + zipPath + ala.axg.GI()
          + (fr ? ala.axg.ahM() : ala.axg.ahl()) + actualTab + ala.axg.GI()
          + (fr ? ala.axg.ahN() : ala.axg.ahm());
        ShowOutputTab();
        // Answering Yes starts the analysis on the restored input through the same handler as the
        // run button.
        if (MessageBox.Show(this,
                fr ? ala.axg.aho() + tabname + ala.axg.ahP() : ala.axg.ahn() + tabname + ala.axg.ahO(),
                fr ? ala.axg.ahQ() : ala.axg.ahp(),
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            RunCurrentInputCa_Click(this, new RoutedEventArgs());
    }

    private void ExportToCsv(string defaultName, string header, IEnumerable<string> rows, bool fr)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = fr ? ala.axg.nP() : ala.axg.no(),
            FileName = defaultName + ala.axg.Cl() + DateTime.Now.ToString(ala.axg.NR()) + ala.axg.cQ(),
            Filter = fr ? ala.axg.nQ() : ala.axg.np(),
            DefaultExt = ala.axg.nq(), AddExtension = true
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The rows are materialized once, so the workbook attempt and the text fallback both
            // see the same rows without enumerating the source twice.
            var dataRows = rows as IReadOnlyList<string> ?? rows.ToList();
            // Written as a workbook when possible; otherwise as delimited text.
            if (!WriteTabSeparatedAsWorkbook(dlg.FileName, defaultName, header, dataRows, fr))
            {
                // The rows arrive joined by the cw() separator. That separator is kept for one
                // extension and replaced by cX() for every other extension, in the header and in
                // each row.
                var sep = Path.GetExtension(dlg.FileName).Equals(ala.axg.nR(), StringComparison.OrdinalIgnoreCase) ? ala.axg.cw() : ala.axg.cX();
                var lines = new[] { header.Replace(ala.axg.cw(), sep) }
                    .Concat(dataRows.Select(r => r.Replace(ala.axg.cw(), sep)));
                File.WriteAllLines(dlg.FileName, lines, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            }
            OutputTextBox.Text = (fr ? ala.axg.nS() : ala.axg.nr()) + ala.axg.E() + dlg.FileName;
            ShowOutputTab();
        }
        catch (Exception ex) { ShowOperationalError(ala.axg.NJ(), ala.axg.Nj(), ex); }
    }

    private static bool WriteTabSeparatedAsWorkbook(string path, string sheetName, string header,
                                                    IReadOnlyList<string> rows, bool fr)
    {
        // The header is split on tabs, and each column captures its own index. A row shorter than
        // the header gives null for the missing cells.
        var columns = header.Split('\t').Select((h, i) => new TextObserver.Core.Export.WorkbookWriter.Column<string[]>(h,
            cells => i < cells.Length ? AsCellValue(cells[i]) : null)).ToArray();
        var cellRows = rows.Select(r => r.Split('\t')).ToList();
        // The method returns TryWrite's result. False makes ExportToCsv fall back to plain
        // delimited text.
        return TextObserver.Core.Export.WorkbookWriter.TryWrite(path, sheetName, columns, cellRows,
            $"{sheetName}{ala.axg.Cf()}{DateTime.Now.ToString(fr ? ala.axg.ns() : ala.axg.lq())}");
    }

    private static object AsCellValue(string raw)
    {
        var t = raw.Trim();
        if (t.Length == 0) return string.Empty;
        // Invariant parsing is tried first, then the current culture. "3.5" parses invariantly;
        // "3,5" fails invariantly because Float does not allow commas, but gives 3.5 under a
        // comma-decimal culture. Text that is not numeric is returned untrimmed.
        if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ||
            double.TryParse(t, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out v))
            return v;
        return raw;
    }

    private void ToggleCooccurrenceHelp_Click(object sender, RoutedEventArgs e)
    {
        CoocHelpExpander.IsExpanded = !CoocHelpExpander.IsExpanded;
    }

    private void OpenWordDistribution_Click(object sender, RoutedEventArgs e)
    {
        // The source is resolved from the input path and the user may be prompted. The partition
        // attribute is passed along with it.
        var source = ResolveCorpusTextSource(InputPathTextBox.Text, prompt: true);
        var window = new WordDistributionWindow(source, CurrentPartitionAttribute) { Owner = this };
        window.Show();
    }

    private void CreateLexicalTable_Click(object sender, RoutedEventArgs e)
    {
        var window = new LexicalTableCreatorWindow { Owner = this };
        var ok = window.ShowDialog();
        if (ok == true && window.Result is not null)
        {
            // The new table replaces the last one and the lookup is rebuilt by Signature. When two
            // rows share a signature, the last one wins.
            _lastBuiltTable = window.Result;
            _vocabLookup.Clear();
            foreach (var row in _lastBuiltTable.Rows) _vocabLookup[row.Signature] = row;
            SetStatus($"{ala.axg.nT()}{_lastBuiltTable.Rows.Count}{ala.axg.Gs()}{_lastBuiltTable.ColumnNames.Count}{ala.axg.Gr()}");
        }
    }

    private void HelpCooc_Click(object sender, RoutedEventArgs e) => new HelpWindow(HelpWindow.HelpTopic.Cooccurrence) { Owner = this }.Show();
    private void HelpSpecif_Click(object sender, RoutedEventArgs e) => new HelpWindow(HelpWindow.HelpTopic.Specificites) { Owner = this }.Show();
    private void HelpGenCooc_Click(object sender, RoutedEventArgs e) => new HelpWindow(HelpWindow.HelpTopic.GeneralizedCooc) { Owner = this }.Show();

    private void OpenFilteredWords_Click(object sender, RoutedEventArgs e)
    {
        // Filtering needs a built lexical table with at least one row.
        if (_lastBuiltTable is null || _lastBuiltTable.Rows.Count == 0)
        {
            var fr = IsFrenchUi();
            MessageBox.Show(
                fr ? ala.axg.nU() : ala.axg.nt(),
                fr ? ala.axg.dU() : ala.axg.nu(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var window = new FilteredWordsWindow(_lastBuiltTable) { Owner = this };
        if (window.ShowDialog() == true)
        {
            // The selected count is read from the shared table only after the dialog returns true.
            var sel = _lastBuiltTable.Rows.Count(r => r.Selected);
            SetStatus(IsFrenchUi() ? ala.axg.ED() + sel + ala.axg.Ed() + _lastBuiltTable.Rows.Count
                : ala.axg.EC() + sel + ala.axg.Ec() + _lastBuiltTable.Rows.Count);
        }
    }

    private void OpenPlotsData_Click(object sender, RoutedEventArgs e)
    {
        // The plots window needs an earlier analysis result.
        if (_lastResult is null)
        {
            var fr = IsFrenchUi();
            MessageBox.Show(
                fr ? ala.axg.nv() : ala.axg.nV(),
                fr ? ala.axg.nw() : ala.axg.nW(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var window = new PlotsDataWindow(_lastResult) { Owner = this };
        window.Show();
    }

    private void OpenWordTopology_Click(object sender, RoutedEventArgs e)
        => OpenWordTopologyFor(null);

    /// <summary>
    /// form is null when the window is opened from the menu. A given form is passed through to the
    /// window.
    /// </summary>
    private void OpenWordTopologyFor(string? form)
    {
        var fr = IsFrenchUi();
        try
        {
            var source = ResolveCorpusTextSource(InputPathTextBox.Text, prompt: true);
            // Without a resolvable text source, the user gets a warning and no window opens.
            if (source is null)
            {
                MessageBox.Show(this,
                    TextObserver.Core.CorpusTextSource.NoTextSourceMessage(InputPathTextBox.Text, fr),
                    fr ? ala.axg.CC() : ala.axg.Cb(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var window = new WordTopologyWindow(source, CurrentPartitionAttribute, form) { Owner = this };
            window.Show();
        }
        catch (Exception ex)
        {
            // Any failure while resolving the source or building the window is reported rather
            // than thrown.
            ShowOperationalError(ala.axg.nX(), ala.axg.nx(), ex);
        }
    }
}
