/*
 * A window for tagging transcripts with TreeTagger: it inspects a file or folder through
 * TreeTaggerPipeline.Inspect, lists each found file in a grid with an include checkbox, and runs
 * TreeTaggerPipeline.RunAsync on the checked paths with progress and cancellation. Every scan
 * rebuilds both the grid rows and the partition-attribute list from the previews, and the
 * `_scanning` flag keeps that rebuild from triggering another scan. A run uses its own
 * cancellation source, shared with the Cancel button. When a run finishes, the window offers to
 * compute lexical tables for the output, or else opens the output folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using TextObserver.Core;
using WinForms = System.Windows.Forms;

namespace TextObserver.Wpf;

public partial class TreeTaggerWindow : Window
{
    /// <summary>
    /// The order matters: the grid is bound before any scan fills `_rows`, and a passed attribute
    /// is added and selected first so the initial scan partitions by it. Selecting it here does not
    /// rescan, because the window is not loaded yet.
    /// </summary>
    public TreeTaggerWindow(string? initialInput = null, string? partitionAttribute = null)
    {
        InitializeComponent();
        ApplyLanguage(MainWindow.IsFrenchUiStatic());
        FilesGrid.ItemsSource = _rows;

        if (!string.IsNullOrWhiteSpace(initialInput))
        {
            InputBox.Text = initialInput;
        }

        if (!string.IsNullOrWhiteSpace(partitionAttribute))
        {
            VariableCombo.Items.Add(partitionAttribute);
            VariableCombo.SelectedIndex = 0;
        }

        // The default output folder sits under the user's Documents folder.
        OutputBox.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TextObserver", "Tagged nProtoTypes");

        // An initial scan runs only when an input was supplied.
        if (!string.IsNullOrWhiteSpace(InputBox.Text))
        {
            Rescan();
        }
    }

    /// <summary>
    /// Grid rows, replaced on every scan, so include choices made by the user are lost when a
    /// rescan happens.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<Row> _rows = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set while a scan runs; refilling VariableCombo raises SelectionChanged, and this flag stops
    /// that event from starting a nested scan.
    /// </summary>
    private bool _scanning;

    /// <summary>
    /// Read on each use, so status and dialog texts follow the main window's current language,
    /// while ApplyLanguage sets the labels only once, in the constructor.
    /// </summary>
    private bool Fr => MainWindow.IsFrenchUiStatic();

    private void ApplyLanguage(bool fr)
    {
        Title = fr ? "Étiqueter avec TreeTagger" : "Tag with TreeTagger";
        InputLabel.Text = fr ? "Dossier ou fichier à étiqueter :" : "Folder or file to tag:";
        OutputLabel.Text = fr ? "Dossier de sortie :" : "Output folder:";
        LanguageLabel.Text = fr ? "Langue :" : "Language:";
        VariableLabel.Text = fr ? "Partitionner selon un attribut :" : "Partition by attribute:";
        BrowseFolderButton.Content = fr ? "Dossier…" : "Folder…";
        BrowseFileButton.Content = fr ? "Fichier…" : "File…";
        BrowseOutputButton.Content = fr ? "Parcourir…" : "Browse…";
        RecursiveCheck.Content = fr ? "Inclure les sous-dossiers" : "Include subfolders";
        ReTagCheck.Content = fr ? "Réétiqueter les textes déjà balisés" : "Re-tag texts already tagged";
        RescanButton.Content = fr ? "Re-scanner" : "Re-scan";
        CheckAllButton.Content = fr ? "Tout cocher" : "Check all";
        UncheckAllButton.Content = fr ? "Tout décocher" : "Uncheck all";
        FilesHeader.Text = fr ? "Fichiers à étiqueter (le partitionnement n'apparaît que si un attribut est choisi) :" : "Files to tag (the partition columns only appear when an attribute is chosen):";
        RunButton.Content = fr ? "Lancer le balisage" : "Start tagging";
        CancelButton.Content = fr ? "Annuler" : "Cancel";
        ColFile.Header = fr ? "Fichier" : "File";
        ColFormat.Header = fr ? "Format" : "Format";
        ColParts.Header = fr ? "Prototypes" : "Prototypes";
        ColPartNames.Header = fr ? "Prototypes produits" : "Prototypes generated";
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = Fr ? "Dossier de transcriptions à étiqueter" : "Transcription folder to tag",
                UseDescriptionForTitle = true
            };
            // Only an OK result changes the input and rescans; errors from the dialog end up in
            // the status label instead.
            if (dialog.ShowDialog() != WinForms.DialogResult.OK) { return; }

            InputBox.Text = dialog.SelectedPath;
            Rescan();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = (Fr ? "Sélection annulée : " : "Selection cancelled: ") + ex.Message;
        }
    }

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Fr ? "Transcription à étiqueter" : "Transcription to tag",
            Filter = Fr ? "Transcriptions (*.txt)|*.txt|Tous (*.*)|*.*" : "Transcripts (*.txt)|*.txt|All (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool, so anything but true (cancel or null) leaves the
        // input unchanged.
        if (dialog.ShowDialog(this) != true) { return; }

        InputBox.Text = dialog.FileName;
        Rescan();
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = Fr ? "Dossier de sortie pour les corpora balisés" : "Output folder for the tagged corpora",
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            OutputBox.Text = dialog.SelectedPath;
        }
    }

    private void Rescan_Click(object sender, RoutedEventArgs e) => Rescan();

    private void Variable_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // IsLoaded is false while the constructor selects the initial attribute, and `_scanning`
        // is true while RescanCore rebuilds the list, so only a selection made by the user
        // triggers a rescan.
        if (IsLoaded && !_scanning) { Rescan(); }
    }

    private string? SelectedVariable()
    {
        var value = VariableCombo.SelectedItem?.ToString();
        // The "(none)" entry, an empty selection and whitespace all map to null, meaning no
        // partitioning.
        return string.IsNullOrWhiteSpace(value) || value == "(none)" ? null : value;
    }

    private void Rescan()
    {
        // Re-entry is ignored rather than queued.
        if (_scanning) { return; }
        _scanning = true;
        try
        {
            RescanCore();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = (Fr ? "Scan impossible : " : "Scan failed: ") + ex.Message;
        }
        finally
        {
            _scanning = false;
        }
    }

    private void RescanCore()
    {
        var path = (InputBox.Text ?? string.Empty).Trim();
        // Rows are cleared before validation, so an invalid path leaves an empty grid.
        _rows.Clear();

        if (path.Length == 0 || (!File.Exists(path) && !Directory.Exists(path)))
        {
            StatusLabel.Text = Fr ? "Indiquez un dossier ou un fichier existant." : "Choose an of existing folder or file.";
            return;
        }

        try
        {
            // The recursive flag and the chosen attribute both shape the previews, including how
            // many parts each file yields.
            var previews = TreeTaggerPipeline.Inspect(path, RecursiveCheck.IsChecked == true, SelectedVariable());

            foreach (var preview in previews)
            {
                // Part names are shortened to four. For six names A to F the cell reads "A · B · C
                // · D · … (+2)".
                _rows.Add(new Row
                {
                    Include = true,
                    Path = preview.Path,
                    Name = Path.GetFileName(preview.Path),
                    Format = preview.AlreadyTagged ? (Fr ? "déjà balisé" : "already tagged") : preview.Format,
                    Parts = preview.Parts,
                    PartNames = preview.PartNames.Count > 4
                                    ? $"{string.Join(" · ", preview.PartNames.Take(4))}{(Fr ? $" · … (+{preview.PartNames.Count - 4})" : $" · … (+{preview.PartNames.Count - 4})")}"
                                    : string.Join(" · ", preview.PartNames)
                });
            }

            // Rebuild the attribute list from everything detected, keeping the current choice when it still exists.
            var variables = previews.SelectMany(p => p.Variables)
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                                    .ToList();

            // The current choice is read before Items.Clear, because clearing drops the selection.
            var current = SelectedVariable();
            VariableCombo.Items.Clear();
            VariableCombo.Items.Add("(none)");
            foreach (var variable in variables) { VariableCombo.Items.Add(variable); }
            // The comparison ignores case, and the detected spelling is the item selected,
            // so a choice typed as "Speaker" stays selected as "speaker" if that is the
            // detected attribute.
            VariableCombo.SelectedItem = (current is null ? null : variables.FirstOrDefault(v => string.Equals(v, current, StringComparison.OrdinalIgnoreCase)))
                ?? "(none)";

            // With three files where one already-tagged file has 2 parts and the others have 4 and
            // 1, the status reads 3 files, 5 prototypes, 1 already tagged.
            var alreadyTagged = previews.Count(p => p.AlreadyTagged);
            var prototypes = previews.Where(p => !p.AlreadyTagged).Sum(p => p.Parts);
            StatusLabel.Text = string.Format(Fr ? "{0} fichier(s) trouvé(s) — {1} prototype(s) à produire, {2} déjà balisé(s)" : "{0} file(s) found — {1} prototype(s) to produce, {2} already tagged", previews.Count, prototypes, alreadyTagged);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = (Fr ? "Scan impossible : " : "Scan failed: ") + ex.Message;
        }
    }

    private void CheckAll_Click(object sender, RoutedEventArgs e) => SetAll(true);
    private void UncheckAll_Click(object sender, RoutedEventArgs e) => SetAll(false);

    private void SetAll(bool include)
    {
        // Committing first keeps a pending checkbox edit from being written back over the new
        // value; the Refresh is needed because Row raises no change notifications.
        FilesGrid.CommitEdit();
        foreach (var row in _rows) { row.Include = include; }
        FilesGrid.Items.Refresh();
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // Commits a checkbox still in edit mode so the last click is counted in the selection.
        FilesGrid.CommitEdit();

        var selected = _rows.Where(r => r.Include).Select(r => r.Path).ToList();

        if (selected.Count == 0)
        {
            MessageBox.Show(this, Fr ? "Aucun fichier à étiqueter." : "No file to tag.", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var output = (OutputBox.Text ?? string.Empty).Trim();
        if (output.Length == 0)
        {
            MessageBox.Show(this, Fr ? "Indiquez le dossier de sortie." : "Choose an output folder.", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Each run gets a fresh token source; the previous one is disposed here rather than at the
        // end of its run.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        RunButton.IsEnabled = false;
        CancelButton.IsEnabled = true;

        // Progress<int> created on the UI thread posts its reports back to that thread, so the bar
        // is updated there.
        var progress = new Progress<int>(p => Progress.Value = p);

        try
        {
            StatusLabel.Text = Fr ? "Étiquetage en cours…" : "Tagging in progress…";

            var service = new TreeTaggerService(TreeTaggerService.ResolveTreeTaggerDirectory(null));
            // Language index 1 selects English and any other index selects French; only the
            // checked paths are passed as the files to process.
            var report = await TreeTaggerPipeline.RunAsync(new TreeTaggerPipeline.Request(
                                                            (InputBox.Text ?? string.Empty).Trim(), output,
                                                            LanguageCombo.SelectedIndex == 1 ? TreeTaggerLanguage.English : TreeTaggerLanguage.French,
                                                            RecursiveCheck.IsChecked == true, SelectedVariable(),
                                                            ReTagCheck.IsChecked == true, selected),
                                                          service, progress, _cts.Token);

            StatusLabel.Text = string.Format(Fr ? "Terminé — {0} prototype(s) produit(s), {1} déjà balisé(s) laissé(s), {2} forme(s) inconnue(s) résolue(s)" : "Done — {0} prototype(s) produced, {1} already-tagged left, {2} unknown form(s) resolved", report.Partitions, report.FilesAlreadyTagged, report.UnknownsResolved);
            AppLog.Success(
                $"Tagged {report.Partitions} prototype(s) → {report.OutputPath}",
                $"Balisage : {report.Partitions} prototype(s) produit(s) dans {report.OutputPath}",
                "Ready to run the lexical tables");

            var answer = MessageBox.Show(this,
                (Fr ? "Balisage terminé, prototypes dans :" : "Tagging done, prototypes in:") + Environment.NewLine + report.OutputPath + Environment.NewLine + Environment.NewLine
                + (Fr ? "Calculer les tables lexicales de ces corpora maintenant ?" : "Compute the lexical tables of these corpora now?"),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Information);

            if (answer == MessageBoxResult.Yes)
            {
                // The tables folder is a sibling of the output path: for an output of "D:\Out\Run"
                // it is "D:\Out\Tables lexicales". The typed output folder is used when that path
                // has no parent.
                var tableDir = Path.Combine(Path.GetDirectoryName(report.OutputPath) ?? output, "Tables lexicales");
                // The corpus name is derived from the input text when there is any, otherwise from
                // the output path.
                await LexicalTableFilesRunner.OfferAsync(this, report.OutputPath, tableDir, Fr,
                    corpusName: LexicalTableSetBuilder.CorpusNameOf(
                        (InputBox.Text ?? string.Empty).Trim().Length > 0
                            ? InputBox.Text
                            : report.OutputPath));
            }
            else
            {
                // The path is quoted so Explorer receives a folder containing spaces as one
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + report.OutputPath + "\"",
                    UseShellExecute = true
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the pipeline observes the token cancelled by Cancel_Click; this catch
            // precedes the general one, since OperationCanceledException is also an Exception.
            StatusLabel.Text = Fr ? "Annulé." : "Cancelled.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = Fr ? "Échec du balisage." : "Tagging failed.";
            MessageBox.Show(this, (Fr ? "Impossible d'étiqueter :" : "Could not tag:") + Environment.NewLine + ex.Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success, cancellation or failure, so the window is always ready for
            // another run.
            RunButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            Progress.Value = 0;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling twice is skipped; when no run has started there is no source and nothing
        // happens.
        if (_cts is not null && !_cts.IsCancellationRequested) { _cts.Cancel(); }
    }

    /// <summary>
    /// A grid row. Only Include changes after creation, through the grid checkbox and SetAll;
    /// having no change notification is why SetAll refreshes the grid.
    /// </summary>
    public sealed class Row
    {
        public bool Include { get; set; } = true;
        public string Path { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Format { get; init; } = string.Empty;
        public int Parts { get; init; }
        /// <summary>
        /// The display string, already shortened to four names by RescanCore.
        /// </summary>
        public string PartNames { get; init; } = string.Empty;
    }
}
