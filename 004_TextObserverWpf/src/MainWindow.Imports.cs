/*
 * Partial MainWindow event handlers that bring corpora and word lists into the window. Each corpus
 * handler picks a file or folder and builds an output path ending in ".txm.tab.csv" next to the
 * source. It then calls the shared _corpusImportService, puts the generated table path into
 * InputPathTextBox and writes a bilingual summary into OutputTextBox. The XML and Alceste imports
 * first ask the service for partition variables and show a chooser only when there is more than
 * one. The thematic-list handlers move entries between ThematicListTextBox (one per line),
 * RowsSelectTextBox (comma-separated) and RegexMarkTextBox (escaped alternation). The ASTARTEX and
 * LEXICO handlers only check that an importer can parse the chosen file before reporting a pivot
 * path.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Extensions.Options;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TextObserver.Core;
using TextObserver.Core.Auth;
using TextObserver.Core.Importing;
using Microsoft.AspNetCore.SignalR.Client;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using CheckBox = System.Windows.Controls.CheckBox;
using StackPanel = System.Windows.Controls.StackPanel;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace TextObserver.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps a cleaning rule id to its French or English display label; any id without a case
        /// falls through to the default arm and is shown as the raw id, so a new rule still gets a
        /// visible label.
        /// </summary>
        private static string CleaningRuleLabel(string ruleId, bool fr) => ruleId switch
        {
            "trim" => fr ? "Trim des espaces" : "Edge trim",
            "apostrophes" => fr ? "Unification d'apostrophes" : "Quote normalize",
            "dehyphenation" => fr ? "Jonction des mots coupés" : "Dehyphenation",
            "space_normalize" => fr ? "Normalisation des espaces" : "Space normalization",
            "punctuation_ownline" => fr ? "Ponctuation isolée" : "Punctuation own line",
            "pagination_noise" => fr ? "Pagination / bruit" : "Pagination noise",
            "control_characters" => fr ? "Caractères de contrôle" : "Control characters",
            "soft_linebreaks" => fr ? "Sauts de ligne internes" : "Soft line breaks",
            "line_noise" => fr ? "Bruits de lignes" : "Line noise",
            _ => ruleId
        };

        /// <summary>
        /// Imports one text, XML/TEI or Alceste file through the TXT importer; because this is an
        /// async void handler, the outer catch is what keeps a failed import from escaping and
        /// instead writes the message into OutputTextBox.
        /// </summary>
        private async void ImportTxtCorpus_Click(object sender, RoutedEventArgs e)
        {
            var fr = IsFrenchUi();
            try
            {
                // The first filter entry merges the patterns of the specific groups listed after
                // it, so all supported kinds show by default.
                var dlg = new OpenFileDialog
                {
                    Filter = "Text / XML / TEI / Alceste|*.txt;*.text;*.xml;*.tei;*.encs;*.cor;*.alc;*part|TEI/XML (*.xml;*.tei)|*.xml;*.tei|Text/Script (*.txt;*.text)|*.txt;*.text|Alceste segments|*.encs;*.cor;*.alc;*part|All files|*.*",
                    CheckFileExists = true
                };

                if (dlg.ShowDialog(this) != true) return;

                // OfferCleaningIfNeeded may return a path other than the one picked; naming and
                // import use the returned path, while the share metadata below still records the
                // originally picked dlg.FileName.
                var inPath = OfferCleaningIfNeeded(dlg.FileName);

                var baseName = Path.GetFileNameWithoutExtension(inPath);
                // GetDirectoryName yields null for a root path, in which case the table is written
                // under the application base directory instead.
                var outDir = Path.GetDirectoryName(inPath) ?? AppContext.BaseDirectory;
                // Example: C:\data\novel.txt gives C:\data\novel.txm.tab.csv, replacing the source
                // extension rather than appending to it.
                var outPath = Path.Combine(outDir, baseName + ".txm.tab.csv");

                // The fourth request argument carries the partition variable in the XML and
                // Alceste imports; plain TXT passes null, so no partition is selected.
                var result = await _corpusImportService.ImportTxtAsVocabularyTabAsync(
                    new TxtCorpusImportRequest(
                        inPath,
                        outPath,
                        true,
                        null,
                        "corpus/import/txt")
                );

                // The input box is switched from the source file to the generated table, so it now
                // points at the produced output.
                InputPathTextBox.Text = result.OutputTabPath;
                OutputTextBox.Text =
                    (fr ? "Corpus TXT TXM-like importé avec succès." : "TXT TXM-like corpus imported successfully.") + Environment.NewLine +
                    (fr ? "Tab généré : " : "Generated tab: ") + result.OutputTabPath + Environment.NewLine +
                    (fr ? "Unités pivot : " : "Pivot units: ") + result.UniqueTerms + Environment.NewLine +
                    (fr ? "Tokens : " : "Tokens: ") + result.TotalTokens;
                ShowOutputTab();

                // Register share event
                try
                {
                    // Services are resolved from the App host at call time; if the host or any
                    // service is missing, the share event is silently skipped and the import still
                    // counts as successful.
                    var host = (System.Windows.Application.Current as App)?._host;
                    var shareSvc = host?.Services.GetService(typeof(IShareService)) as IShareService;
                    var authOpts = host?.Services.GetService(typeof(AuthOptions)) as AuthOptions;
                    var authState = host?.Services.GetService(typeof(AuthState)) as AuthState;
                    // A share event is recorded only when a share service exists, auth options
                    // enable authentication and a user is signed in.
                    if (shareSvc != null && authOpts != null && authOpts.AuthEnabled && authState?.CurrentUser != null)
                    {
                        var ev = new SharedEvent { OwnerUserId = authState.CurrentUser.Id, PathOrFileId = result.OutputTabPath, Type = "generated-table", Permissions = "read", Metadata = "sourcePath=" + dlg.FileName };
                        // The recording task is started on the thread pool and not awaited, so the
                        // UI does not wait for it and the inner catch does not see failures raised
                        // inside that task.
                        System.Threading.Tasks.Task.Run(() => shareSvc.RecordSharedEventAsync(ev));
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                OutputTextBox.Text = (fr ? "Erreur import TXT/XML/Alceste" : "Error importing TXT/XML/Alceste") + ":" + Environment.NewLine + ex.Message;
            }
        }

        /// <summary>
        /// Imports every file of a chosen folder through the same TXT importer, writing a single
        /// table named after the folder.
        /// </summary>
        private async void ImportTxtFolderCorpus_Click(object sender, RoutedEventArgs e)
        {
            var fr = IsFrenchUi();
            try
            {
                var folderDialog = new WinFormsFolderBrowserDialog
                {
                    Description = fr
                        ? "Sélectionnez le dossier contenant les fichiers .txt du corpus"
                        : "Select the folder containing the corpus .txt files"
                };

                if (folderDialog.ShowDialog() != WinFormsDialogResult.OK)
                    return;

                // OfferFolderCleaningIfNeeded may return a different folder; both the import and
                // the output name use the returned one.
                var inFolder = OfferFolderCleaningIfNeeded(folderDialog.SelectedPath);

                var folderName = new DirectoryInfo(inFolder).Name;
                // Trailing separators are trimmed first so GetDirectoryName returns the parent
                // rather than the folder itself: C:\corpus\texts\ becomes C:\corpus\texts, whose
                // parent is C:\corpus, giving C:\corpus\texts.txm.tab.csv beside the folder, not
                // inside it.
                var parentDir = Path.GetDirectoryName(inFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? AppContext.BaseDirectory;
                var outPath = Path.Combine(parentDir, folderName + ".txm.tab.csv");

                var result = await _corpusImportService.ImportTxtAsVocabularyTabAsync(
                    new TxtCorpusImportRequest(
                        inFolder,
                        outPath,
                        true,
                        null,
                        "corpus/import/txt")
                );

                InputPathTextBox.Text = result.OutputTabPath;
                OutputTextBox.Text =
                    (fr ? "Corpus dossier TXT TXM-like importé avec succès." : "TXT folder TXM-like corpus imported successfully.") + Environment.NewLine +
                    (fr ? "Tab généré : " : "Generated tab: ") + result.OutputTabPath + Environment.NewLine +
                    (fr ? "Unités pivot : " : "Pivot units: ") + result.UniqueTerms + Environment.NewLine +
                    (fr ? "Tokens : " : "Tokens: ") + result.TotalTokens;

                ShowOutputTab();
            }
            catch (Exception ex)
            {
                OutputTextBox.Text = (fr ? "Erreur import dossier TXT" : "Error importing TXT folder") + ":" + Environment.NewLine + ex.Message;
            }
        }

        /// <summary>
        /// Reuses the path already in InputPathTextBox when it names an existing file ending in
        /// .xml; a .tei path or an empty box falls back to the file dialog.
        /// </summary>
        private async void ImportXmlCorpus_Click(object sender, RoutedEventArgs e)
        {
            var fr = IsFrenchUi();
            var xmlPath = InputPathTextBox.Text.Trim();
            if (string.IsNullOrEmpty(xmlPath) || !xmlPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || !File.Exists(xmlPath))
            {
                var dlg = new OpenFileDialog
                {
                    Filter = "TEI/XML (*.xml;*.tei)|*.xml;*.tei|All files|*.*",
                    CheckFileExists = true
                };
                if (dlg.ShowDialog(this) != true) return;
                xmlPath = dlg.FileName;
                // The picked path is written back so the box reflects the file actually imported.
                InputPathTextBox.Text = xmlPath;
            }

            try
            {
                // Cleaning is offered before partition detection, so the variables are read from
                // whatever path the cleaning step returns.
                xmlPath = OfferCleaningIfNeeded(xmlPath);

                string? selectedVariable = null;
                var availableVariables = _corpusImportService.DetectXmlPartitionVariables(xmlPath);
                // The chooser appears only for two or more variables; with zero or one,
                // selectedVariable stays null and the import runs without a partition variable.
                // Cancelling the chooser ends the handler with no output written.
                if (availableVariables.Count > 1)
                {
                    var chooser = new SelectPartitionVariableDialog(availableVariables, fr)
                    {
                        Owner = this
                    };
                    if (chooser.ShowDialog() != true) return;
                    selectedVariable = chooser.SelectedVariable;
                }

                // Example: speeches.xml with variable "author" yields
                // speeches_tei_corpus_author.txm.tab.csv, and without a variable
                // speeches_tei_corpus.txm.tab.csv, so each variable gets its own file.
                var part = string.IsNullOrWhiteSpace(selectedVariable) ? "_tei_corpus" : "_tei_corpus_" + selectedVariable;
                var outPath = Path.Combine(Path.GetDirectoryName(xmlPath) ?? AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(xmlPath) + part + ".txm.tab.csv");

                // A progress message is shown before the await; it is replaced by the summary on
                // success or by the error text on failure.
                OutputTextBox.Text = fr ? "Import XML/TEI en cours..." : "Importing XML/TEI...";
                ShowOutputTab();

                var result = await _corpusImportService.ImportXmlAsVocabularyTabAsync(
                    new TxtCorpusImportRequest(
                        xmlPath,
                        outPath,
                        true,
                        selectedVariable,
                        "corpus/import/txt")
                );

                InputPathTextBox.Text = result.OutputTabPath;
                OutputTextBox.Text =
                    (fr ? "Corpus XML/TEI importé avec succès." : "XML/TEI corpus imported successfully.") + Environment.NewLine +
                    (fr ? "Source : " : "Source: ") + xmlPath + Environment.NewLine +
                    (fr ? "Tab généré : " : "Generated tab: ") + result.OutputTabPath + Environment.NewLine +
                    (fr ? "Unités pivot : " : "Pivot units: ") + result.UniqueTerms + Environment.NewLine +
                    (fr ? "Tokens : " : "Tokens: ") + result.TotalTokens;
            }
            catch (Exception ex)
            {
                OutputTextBox.Text = (fr ? "Erreur import XML/TEI" : "Error importing XML/TEI") + ":" + Environment.NewLine + ex.Message;
                // The output tab is brought forward on failure too, so the error text is visible.
                ShowOutputTab();
            }
        }

        /// <summary>
        /// Alceste files go straight to the importer without a cleaning offer, and partition
        /// handling follows the same rules as the XML import.
        /// </summary>
        private async void ImportAlcesteCorpus_Click(object sender, RoutedEventArgs e)
        {
            var fr = IsFrenchUi();
            try
            {
                var dlg = new OpenFileDialog
                {
                    Filter = "Alceste segments|*.encs;*.cor;*.alc;*part|All files|*.*",
                    CheckFileExists = true
                };
                if (dlg.ShowDialog(this) != true) return;

                string? selectedVariable = null;
                var availableVariables = _corpusImportService.DetectAlcestePartitionVariables(dlg.FileName);
                if (availableVariables.Count > 1)
                {
                    var chooser = new SelectPartitionVariableDialog(availableVariables, fr)
                    {
                        Owner = this
                    };
                    if (chooser.ShowDialog() != true) return;
                    selectedVariable = chooser.SelectedVariable;
                }

                // The same "_tei_corpus" suffix as the XML import is used, so corpus.alc and
                // corpus.xml in one folder would both map to corpus_tei_corpus.txm.tab.csv.
                var part = string.IsNullOrWhiteSpace(selectedVariable) ? "_tei_corpus" : "_tei_corpus_" + selectedVariable;
                var outPath = Path.Combine(Path.GetDirectoryName(dlg.FileName) ?? AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(dlg.FileName) + part + ".txm.tab.csv");

                var result = await _corpusImportService.ImportAlcesteAsVocabularyTabAsync(
                    new TxtCorpusImportRequest(
                        dlg.FileName,
                        outPath,
                        true,
                        selectedVariable,
                        "corpus/import/txt")
                );

                InputPathTextBox.Text = result.OutputTabPath;
                OutputTextBox.Text =
                    (fr ? "Corpus Alceste importé avec succès." : "Alceste corpus imported successfully.") + Environment.NewLine +
                    (fr ? "Tab généré : " : "Generated tab: ") + result.OutputTabPath + Environment.NewLine +
                    (fr ? "Unités pivot : " : "Pivot units: ") + result.UniqueTerms + Environment.NewLine +
                    (fr ? "Tokens : " : "Tokens: ") + result.TotalTokens;
                ShowOutputTab();
            }
            catch (Exception ex)
            {
                OutputTextBox.Text = (fr ? "Erreur import corpus TXM-like" : "Error importing TXM-like corpus") + ":" + Environment.NewLine + ex.Message;
            }
        }

        /// <summary>
        /// Loads a thematic list into ThematicListTextBox for viewing; nothing is copied into the
        /// filters until one of the copy handlers runs.
        /// </summary>
        private void ThematicLoad_Click(object sender, RoutedEventArgs e)
        {
            var fr = IsFrenchUi();
            var dlg = new OpenFileDialog
            {
                Title = fr ? "Ouvrir une liste thématique" : "Open a thematic list",
                Filter = "Text files (*.txt)|*.txt|CSV (*.csv)|*.csv|All files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dlg.ShowDialog(this) != true) return;

            try
            {
                // Each line is trimmed, and blank lines and lines starting with '#' are dropped,
                // so the lines "  chat ", "# animals" and "" leave only "chat".
                var lines = System.IO.File.ReadAllLines(dlg.FileName)
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith('#'))
                    .ToList();

                ThematicListTextBox.Text = string.Join(Environment.NewLine, lines);
                ThematicListNameLabel.Text = System.IO.Path.GetFileName(dlg.FileName);
                // The normal style and dark colour mark the label as holding a loaded list,
                // undoing the italic light-gray state set by ThematicClear_Click.
                ThematicListNameLabel.FontStyle = FontStyles.Normal;
                ThematicListNameLabel.Foreground = System.Windows.Media.Brushes.DarkSlateGray;
                ThematicListsExpander.IsExpanded = true;
            }
            catch (Exception ex)
            {
                ShowOperationalError("Error", "Unable to read file.", ex);
            }
        }

        /// <summary>
        /// Saves the entries currently in RowsSelectTextBox, not the text of ThematicListTextBox,
        /// writing one entry per line.
        /// </summary>
        private void ThematicSave_Click(object sender, RoutedEventArgs e)
        {
            var fr = IsFrenchUi();
            // Splitting on commas, trimming and dropping empties turns "chat, chien,, " into
            // ["chat", "chien"]; if nothing remains, a notice is shown and no dialog opens.
            var lines = RowsSelectTextBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim())
                .Where(w => w.Length > 0)
                .ToList();

            if (lines.Count == 0)
            {
                MessageBox.Show(this, fr ? "Aucune entrée de filtre sélections à verser." : "No filter selection entry to save.", fr ? "Attention" : "Warning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = fr ? "Enregistrer la liste thématique (filtre sélections)" : "Save thematic list (select filter)",
                Filter = "Text files (*.txt)|*.txt|CSV (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".txt",
                FileName = "thematic_list.txt"
            };

            if (dlg.ShowDialog(this) != true) return;

            try
            {
                // The file is written before the list box and label are updated, so a failed write
                // leaves the previously loaded list and label unchanged.
                System.IO.File.WriteAllLines(dlg.FileName, lines);
                ThematicListTextBox.Text = string.Join(Environment.NewLine, lines);
                ThematicListNameLabel.Text = System.IO.Path.GetFileName(dlg.FileName);
                ThematicListNameLabel.FontStyle = FontStyles.Normal;
                ThematicListNameLabel.Foreground = System.Windows.Media.Brushes.DarkSlateGray;
            }
            catch (Exception ex)
            {
                ShowOperationalError("Error", "Unable to write file.", ex);
            }
        }

        /// <summary>
        /// Copies the loaded list into the selection filter as one comma-separated string, the
        /// reverse of the format written by ThematicSave_Click.
        /// </summary>
        private void ThematicCopyToFilter_Click(object sender, RoutedEventArgs e)
        {
            var fr = IsFrenchUi();
            var raw = ThematicListTextBox.Text.Trim();
            if (string.IsNullOrEmpty(raw))
            {
                MessageBox.Show(this, fr ? "La liste thématique chargée est vide." : "The loaded thematic list is empty.", fr ? "Attention" : "Warning", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Splitting on both '\r' and '\n' with empty entries removed handles CRLF and LF text
            // alike; lines "chat" and "chien" become "chat, chien".
            var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim())
                .Where(w => w.Length > 0);

            RowsSelectTextBox.Text = string.Join(", ", lines);
        }

        /// <summary>
        /// Turns the loaded list into one alternation pattern for RegexMarkTextBox and expands that
        /// section.
        /// </summary>
        private void ThematicCopyToRegex_Click(object sender, RoutedEventArgs e)
        {
            var raw = ThematicListTextBox.Text.Trim();
            if (string.IsNullOrEmpty(raw))
            {
                MessageBox.Show(this, "La liste thématique chargée est vide.", "Attention", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim())
                .Where(w => w.Length > 0);

            // Each entry is passed through Regex.Escape so metacharacters match literally: entries
            // "c++" and "a.b" become "c\+\+|a\.b".
            RegexMarkTextBox.Text = string.Join("|", lines.Select(Regex.Escape));
            RegexMarkExpander.IsExpanded = true;
        }

        /// <summary>
        /// Returns the thematic list box and label to the empty italic light-gray state that
        /// ThematicLoad_Click and ThematicSave_Click replace.
        /// </summary>
        private void ThematicClear_Click(object sender, RoutedEventArgs e)
        {
            var fr = IsFrenchUi();
            ThematicListTextBox.Text = string.Empty;
            ThematicListNameLabel.Text = fr ? "Aucune liste chargée" : "No thematic list loaded";
            ThematicListNameLabel.FontStyle = FontStyles.Italic;
            ThematicListNameLabel.Foreground = System.Windows.Media.Brushes.LightGray;
        }

        // ------------------------------------------------------------------
        // IMPORT LEXIQUES (ASTARTEX / LEXICO)
        // ------------------------------------------------------------------
        private void ImportAstartex_Click(object sender, RoutedEventArgs e)
        {
            // Checks that an ASTARTEX file parses; this handler writes no file itself and only
            // sets the input path and reports it.
            var fr = IsFrenchUi();
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = fr ? "Importer un fichier ASTARTEX (TSV)" : "Import an ASTARTEX file (TSV)",
                    Filter = "ASTARTEX / TSV files|*.tsv;*.txt|All files|*.*",
                    CheckFileExists = true
                };
                if (dlg.ShowDialog(this) != true) return;

                var importer = new AstartexLexicalTableImporter();
                // Both a false return and a null Table count as failure: a warning box is shown
                // and the input and output boxes keep their previous text.
                if (!importer.LoadDataFromFile(dlg.FileName) || importer.Table == null)
                {
                    MessageBox.Show(this,
                        fr ? "Échec de l'import du fichier ASTARTEX. Vérifiez les logs." : "ASTARTEX import failed. Check logs.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The suffix is appended to the full file name, keeping its extension: lex.tsv
                // gives lex.tsv.txm.tab.csv.
                var outPath = dlg.FileName + ".txm.tab.csv";
                InputPathTextBox.Text = outPath;

                OutputTextBox.Text = $"{(fr ? "Import ASTARTEX réussi (TSV 2 colonnes)" : "ASTARTEX import succeeded (TSV 2 columns)")}{Environment.NewLine}"
                    + $"{(fr ? "Chemin pivot prêt :" : "Pivot path ready:")} {outPath}";
                ShowOutputTab();
            }
            catch (Exception ex)
            {
                ShowOperationalError("ASTARTEX Import Error", "ASTARTEX import failed.", ex);
            }
        }

        private void ImportLexico_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the ASTARTEX handler, using the LEXICO importer and its own messages.
            var fr = IsFrenchUi();
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = fr ? "Importer un fichier LEXICO (TXT)" : "Import a LEXICO file (TXT)",
                    Filter = "LEXICO / TXT files|*.txt;*.tsv|All files|*.*",
                    CheckFileExists = true
                };
                if (dlg.ShowDialog(this) != true) return;

                var importer = new LexicoLexicalTableImporter();
                // As with ASTARTEX, a false return or a null Table stops the handler after a
                // warning, leaving both text boxes unchanged.
                if (!importer.LoadDataFromFile(dlg.FileName) || importer.Table == null)
                {
                    MessageBox.Show(this,
                        fr ? "Échec de l'import du fichier LEXICO. Vérifiez les logs." : "LEXICO import failed. Check logs.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // As for ASTARTEX, the pivot path keeps the source extension: words.txt gives
                // words.txt.txm.tab.csv.
                var outPath = dlg.FileName + ".txm.tab.csv";
                InputPathTextBox.Text = outPath;

                OutputTextBox.Text = $"{(fr ? "Import LEXICO réussi (colonnes détectées via regex ~~mot~…~~mot~)" : "LEXICO import succeeded (columns detected via ~~word~ regex)")}{Environment.NewLine}"
                    + $"{(fr ? "Chemin pivot prêt :" : "Pivot path ready:")} {outPath}";
                ShowOutputTab();
            }
            catch (Exception ex)
            {
                ShowOperationalError("LEXICO Import Error", "LEXICO import failed.", ex);
            }
        }
    }
}
