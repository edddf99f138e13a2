/*
 * Lets the user pick a corpus directory, lists the cleaning issues a report service finds there,
 * and runs a treatment service over the files. AnalyzeDirectory is the hub: it refills the issue
 * grid, the summary and the details box, and decides whether Treat is allowed, blocking it
 * whenever the report holds an "Encoding line" issue. Treating runs on a worker task, reports
 * progress to the bar, then re-runs the analysis and prepends its own counts and errors to what
 * the analysis wrote. Both steps pass the encoding name read from the combo box.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TextObserver.Core;
using WinForms = System.Windows.Forms;

namespace TextObserver.Wpf
{
    public partial class CleanerWindow : Window
    {
        /// <summary>
        /// Bound to the grid in the constructor, so Clear and Add here directly change the
        /// displayed rows.
        /// </summary>
        private readonly ObservableCollection<CleaningIssueRow> _issues = new();
        private readonly CleanerReportService _reportService = new();
        private readonly CleanerTreatmentService _treatmentService = new();

        /// <summary>
        /// Issue types drawn grey instead of pink; the ordinal comparer means only these exact
        /// lowercase spellings match.
        /// </summary>
        private static readonly HashSet<string> GreyIssueTypes = new(StringComparer.Ordinal)
        {
            "empty file", "empty or invalid file", "directory listing instead of text", "html content instead of text", "utf-8 bom", "encoding line", "opening header tag"
        };

        public CleanerWindow()
        {
            InitializeComponent();
            IssuesGrid.ItemsSource = _issues;
            // Applied once at construction; headers are relabelled only when the grid has at least
            // four columns.
            ApplyLanguage(MainWindow.IsFrenchUiStatic() ? "fr" : "en");
        }

        private void ApplyLanguage(string lang)
        {
            var isFr = lang == "fr";
            Title = isFr ? "Observeur de textes - Nettoyeur" : "Text Observer - Cleaning";
            CorpusDirLabel.Text = isFr ? "Répertoire du corpus :" : "Corpus directory:";
            BrowseButton.Content = isFr ? "Parcourir..." : "Browse...";
            AnalyzeButton.Content = isFr ? "Analyser" : "Analyze";
            EncodingLabel.Text = isFr ? "Encodage :" : "Encoding:";
            TreatButton.Content = isFr ? "Traiter" : "Treat";
            var columns = IssuesGrid.Columns;
            if (columns.Count >= 4)
            {
                columns[0].Header = isFr ? "Fichier" : "File";
                columns[1].Header = isFr ? "Type" : "Type";
                columns[2].Header = isFr ? "Lignes" : "Lines";
                columns[3].Header = isFr ? "Nombre" : "Count";
            }
        }

        /// <summary>
        /// Chaining to this() binds the grid and sets the language before the path is filled in and
        /// analysed immediately.
        /// </summary>
        public CleanerWindow(string directoryPath)
            : this()
        {
            DirectoryTextBox.Text = directoryPath;
            AnalyzeDirectory();
        }

        /// <summary>
        /// Lines is kept as the report's string, not parsed into numbers.
        /// </summary>
        private sealed record CleaningIssueRow(string FileName, string IssueType, string Lines, int Count);

        private void IssuesGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.Item is not CleaningIssueRow row)
                return;

            // A "Suppressed:" prefix matches in any case, while set members must match exactly;
            // every other row gets the pink background.
            if (row.IssueType.StartsWith("Suppressed:", StringComparison.OrdinalIgnoreCase) || GreyIssueTypes.Contains(row.IssueType))
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(235, 235, 235));
                e.Row.Foreground = Brushes.Black;
                e.Row.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                e.Row.Background = new SolidColorBrush(Color.FromRgb(255, 230, 230));
                e.Row.Foreground = Brushes.Black;
                e.Row.FontWeight = FontWeights.Normal;
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Choosing a folder only fills the text box; analysis waits for the Analyze button.
            var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Select the corpus directory",
                UseDescriptionForTitle = true
            };
            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                DirectoryTextBox.Text = dialog.SelectedPath;
            }
        }

        private void AnalyzeButton_Click(object sender, RoutedEventArgs e)
        {
            AnalyzeDirectory();
        }

        private async void TreatButton_Click(object sender, RoutedEventArgs e)
        {
            var fr = MainWindow.IsFrenchUiStatic();
            var dir = DirectoryTextBox.Text;
            // Checked again here because the text box may have been edited since the last
            // analysis.
            if (string.IsNullOrWhiteSpace(dir) || !System.IO.Directory.Exists(dir))
            {
                SummaryTextBlock.Text = fr ? "Choisissez un répertoire valide." : "Please choose a valid directory.";
                return;
            }

            var encoding = GetSelectedEncoding();
            // Buttons are disabled during the run; finally re-enables only Analyze and Browse,
            // because Treat's state is set by AnalyzeDirectory.
            TreatButton.IsEnabled = false;
            AnalyzeButton.IsEnabled = false;
            BrowseButton.IsEnabled = false;
            TreatProgressBar.Value = 0;
            TreatProgressTextBlock.Text = string.Empty;

            try
            {
                SummaryTextBlock.Text = fr ? "Traitement du corpus en cours..." : "Treating corpus...";
                // Progress created on the UI thread posts its callback back to that thread, so
                // controls can be updated; Percent 40, Index 4, Total 10 and file a.txt show "40%
                // - 4/10 - a.txt".
                var progress = new Progress<CleanerTreatmentProgress>(p =>
                {
                    TreatProgressBar.Value = p.Percent;
                    TreatProgressTextBlock.Text = string.IsNullOrWhiteSpace(p.CurrentFile)
                        ? $"{p.Percent}%"
                        : $"{p.Percent}% - {p.Index}/{p.Total} - {p.CurrentFile}";
                });
                // Task.Run keeps the window responsive; with CancellationToken.None the run cannot
                // be stopped from here.
                var result = await System.Threading.Tasks.Task.Run(() => _treatmentService.TreatDirectory(dir, encoding, progress, System.Threading.CancellationToken.None));
                // Re-analysing shows the treated files' remaining issues but rewrites summary and
                // details, which is why the lines below prepend to them.
                AnalyzeDirectory();
                if (result.FilesFailed > 0)
                {
                    DetailsTextBox.Text = string.Join(Environment.NewLine, result.Errors) + Environment.NewLine + DetailsTextBox.Text;
                }
                SummaryTextBlock.Text = (fr
                    ? $"Corpus traité : {result.FilesTreated} fichier(s), {result.FilesFailed} échec(s).\n"
                    : $"Corpus treated: {result.FilesTreated} file(s), {result.FilesFailed} failure(s).\n") + SummaryTextBlock.Text;
            }
            catch (Exception ex)
            {
                // If treatment throws, AnalyzeDirectory is skipped, so Treat stays disabled until
                // the next analysis.
                SummaryTextBlock.Text = ex.Message;
            }
            finally
            {
                AnalyzeButton.IsEnabled = true;
                BrowseButton.IsEnabled = true;
            }
        }

        private void AnalyzeDirectory()
        {
            var fr = MainWindow.IsFrenchUiStatic();
            // Cleared before validation so an invalid path leaves an empty grid rather than the
            // previous directory's rows.
            _issues.Clear();

            var dir = DirectoryTextBox.Text;
            if (string.IsNullOrWhiteSpace(dir) || !System.IO.Directory.Exists(dir))
            {
                SummaryTextBlock.Text = fr ? "Choisissez un répertoire valide." : "Please choose a valid directory.";
                return;
            }

            try
            {
                var report = _reportService.AnalyzeDirectory(dir, GetSelectedEncoding());
                var hasEncodingLine = false;
                foreach (var issue in report.Issues)
                {
                    _issues.Add(new CleaningIssueRow(issue.FileName, issue.IssueType, issue.Lines, issue.Count));
                    // Matched case-insensitively, unlike the grey-type lookup.
                    if (issue.IssueType.Equals("Encoding line", StringComparison.OrdinalIgnoreCase))
                        hasEncodingLine = true;
                }

                SummaryTextBlock.Text = fr
                    ? $"Fichiers analysés : {report.FilesScanned}. Problèmes : {report.TotalIssues}.\n"
                    : $"Files scanned: {report.FilesScanned}. Issues found: {report.TotalIssues}.\n";
                // A single file with an encoding line disables Treat for the whole corpus.
                TreatButton.IsEnabled = !hasEncodingLine;
                if (hasEncodingLine)
                    SummaryTextBlock.Text += fr
                        ? "Le corpus contient un en-tête d'encodage et n'est donc pas nettoyable. Utilisez « Efface en-tête d'encodage » d'abord."
                        : "The corpus contains an encoding header and is therefore not cleanable. Use 'Delete encoding header' first.";
            }
            catch (Exception ex)
            {
                SummaryTextBlock.Text = ex.Message;
            }

            // Runs even after an exception, so details list whatever rows were added, possibly
            // none, as file|type|lines.
            DetailsTextBox.Text = string.Join(
                Environment.NewLine,
                _issues.Select(i => $"{i.FileName}|{i.IssueType}|{i.Lines}"));
        }

        private string GetSelectedEncoding()
        {
            // Falls back to "UTF-8" when nothing is selected, the item is not a ComboBoxItem, or
            // its content is blank.
            if (EncodingComboBox.SelectedItem is ComboBoxItem item)
            {
                var encoding = item.Content?.ToString();
                if (!string.IsNullOrWhiteSpace(encoding))
                    return encoding;
                return "UTF-8";
            }
            return "UTF-8";
        }
    }
}
