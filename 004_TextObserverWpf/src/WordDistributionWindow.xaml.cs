/*
 * Shows how often each word from a user-supplied list occurs in a corpus, either per category of a
 * partition or per fixed-size slice of tokens, and draws one OxyPlot series per word. The corpus
 * is loaded once by StreamAsync and cached in _stream; the partition combo fill and every later
 * calculation reuse that cache. Calculate_Click parses the word list, MatchAllAsync finds match
 * positions off the UI thread, and one of the two Compute methods rebuilds _data, in which every
 * row shares the same X categories. RenderChart turns _data into the plot, and the PNG and
 * workbook/CSV exports read the rendered model and _data.
 */
using System.Windows;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Wpf;
using TextObserver.Core;
using TextObserver.Core.Export;
using TextObserver.Core.Patterns;

namespace TextObserver.Wpf;

/// <summary>
/// Fenêtre « Dispersion de mots ».
///
/// L'utilisateur entre une liste de mots (un par ligne). Pour chaque mot,
/// la fenêtre calcule sa dispersion selon le mode choisi :
///   - par partition : on regarde dans chaque modalité d'une partition
///     précise (Genre, Profession, etc.) ;
///   - par tranches : on coupe le corpus en tranches de N mots et on
///     compte les occurrences par tranche.
/// Le résultat est affiché dans un graphique OxyPlot (barres ou aires)
/// et peut être exporté en PNG / CSV.
/// </summary>
public partial class WordDistributionWindow : Window
{
    // Palette pensée pour rester lisible sur fond sombre.
    private static readonly OxyColor[] Palette =
    {
        OxyColor.FromRgb(0x2D, 0x6C, 0xDF), OxyColor.FromRgb(0xE8, 0x11, 0x23),
        OxyColor.FromRgb(0x10, 0xB9, 0x81), OxyColor.FromRgb(0xF5, 0x9E, 0x0B),
        OxyColor.FromRgb(0x8B, 0x5C, 0xF6), OxyColor.FromRgb(0xEC, 0x48, 0x99),
        OxyColor.FromRgb(0x06, 0xB6, 0xD4), OxyColor.FromRgb(0xFB, 0xBF, 0x24),
    };

    private readonly string _corpusPath;
    private readonly string _partitionAttribute;
    /// <summary>
    /// Null until the first successful StreamAsync call, then reused for the window's lifetime; the
    /// corpus path is readonly, so the cache never has to be invalidated.
    /// </summary>
    private CorpusTokenStream? _stream;
    /// <summary>
    /// One entry per word, in input order; each Points list has the same X labels in the same
    /// order, which RenderChart and ExportCsv_Click rely on when they take the categories from a
    /// single row.
    /// </summary>
    private List<(string Series, List<(string X, int Count)> Points)> _data = new();

    public WordDistributionWindow(string corpusPath, string partitionAttribute)
    {
        // Must run before ApplyLanguage, which writes to controls that InitializeComponent creates
        // from the XAML.
        InitializeComponent();
        _corpusPath = corpusPath;
        _partitionAttribute = partitionAttribute;
        ApplyLanguage(MainWindow.IsFrenchUiStatic());

        // The first corpus load happens here, after the window is shown, so a later Calculate
        // usually finds _stream already filled.
        Loaded += async (_, _) => await PopulatePartitionComboAsync();
    }

    private void ApplyLanguage(bool fr)
    {
        Title = fr ? "Dispersion de mots" : "Word dispersion";
        EmptyHint.Text = fr
            ? "Entrez un ou plusieurs mots à gauche, puis « Calculer »."
            : "Enter one or more words on the left, then « Calculate ».";
        WordInputBox.ToolTip = fr
            ? "Un mot par ligne. Caractères génériques acceptés : *, ?"
            : "One word per line. Wildcards allowed: *, ?";
        FooterLabel.Text = fr ? "Prêt." : "Ready.";
    }

    // ------------------------------------------------------------------
    // Import / export de la liste de mots
    // ------------------------------------------------------------------

    private void ImportWords_Click(object sender, RoutedEventArgs e)
    {
        var fr = MainWindow.IsFrenchUiStatic();
        var dlg = new OpenFileDialog
        {
            Title = fr ? "Importer une liste de mots" : "Import word list",
            Filter = fr ? "Fichiers texte (*.txt)|*.txt|Tous les fichiers|*.*"
                        : "Text files (*.txt)|*.txt|All files|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // Trims each line, drops blank lines and lines starting with '#', and removes
            // duplicates ignoring case while keeping the first spelling, so "Chat", "chat", "#
            // note" becomes just "Chat".
            var lines = File.ReadAllLines(dlg.FileName)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith('#'))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            WordInputBox.Text = string.Join(Environment.NewLine, lines);
            FooterLabel.Text = fr
                ? "Liste importée depuis " + Path.GetFileName(dlg.FileName)
                : "List imported from " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex)
        {
            // ReadAllLines fails before the text box is assigned, so on any error the current word
            // list stays untouched.
            MessageBox.Show(this, ex.Message, fr ? "Erreur" : "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportWords_Click(object sender, RoutedEventArgs e)
    {
        var fr = MainWindow.IsFrenchUiStatic();
        var dlg = new SaveFileDialog
        {
            Title = fr ? "Exporter la liste de mots" : "Export word list",
            Filter = fr ? "Fichiers texte (*.txt)|*.txt|Tous les fichiers|*.*"
                        : "Text files (*.txt)|*.txt|All files|*.*",
            FileName = "liste_mots.txt"
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // Writes the box verbatim, so '#' lines and duplicates are kept here even though
            // import would drop them.
            File.WriteAllText(dlg.FileName, WordInputBox.Text, System.Text.Encoding.UTF8);
            FooterLabel.Text = fr
                ? "Liste exportée vers " + Path.GetFileName(dlg.FileName)
                : "List exported to " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, fr ? "Erreur" : "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Accepts a single file or a directory, and is re-evaluated on every access.
    /// </summary>
    private bool HasCorpus =>
        !string.IsNullOrWhiteSpace(_corpusPath)
        && (File.Exists(_corpusPath) || Directory.Exists(_corpusPath));

    /// <summary>
    /// Without a corpus this returns null instead of throwing. Load runs on the thread pool, and
    /// ??= stores its result so later calls return the cached stream; if Load throws, nothing is
    /// assigned and the next call tries again.
    /// </summary>
    private async Task<CorpusTokenStream?> StreamAsync()
    {
        if (!HasCorpus) return null;
        var path = _corpusPath;
        var partition = _partitionAttribute;
        return _stream ??= await Task.Run(()
            => CorpusTokenStream.Load(path, partition));
    }

    // ------------------------------------------------------------------
    // Remplissage du combo de partitions
    // ------------------------------------------------------------------

    private async Task PopulatePartitionComboAsync()
    {
        try
        {
            var stream = await StreamAsync();
            if (stream is null) return;

            // SegmentNames can contain empty names and repeats; the ordinal set keeps one combo
            // entry per exact name, so names differing only in case each get their own entry.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in stream.SegmentNames)
            {
                if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                PartitionCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = name });
            }
            // Selects whatever item ends up first in the combo.
            PartitionCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            // Failures are only logged; the window stays usable and the combo keeps whatever items
            // it already had.
            AppLog.Exception(ex, "WordDistributionWindow.PopulatePartitionCombo");
        }
    }

    // ------------------------------------------------------------------
    // Calcul selon le mode choisi
    // ------------------------------------------------------------------

    private async void Calculate_Click(object sender, RoutedEventArgs e)
    {
        var fr = MainWindow.IsFrenchUiStatic();

        // Splitting on both CR and LF with RemoveEmptyEntries keeps CRLF line ends from producing
        // empty words. Duplicates are removed ignoring case, but unlike the import, lines starting
        // with '#' are kept and searched as words.
        var lines = WordInputBox.Text
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim())
            .Where(w => w.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (lines.Count == 0)
        {
            MessageBox.Show(
                fr ? "Veuillez entrer au moins un mot." : "Please enter at least one word.",
                fr ? "Info" : "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Checked here because the compute calls below pass stream! and depend on StreamAsync not
        // returning null.
        if (!HasCorpus)
        {
            MessageBox.Show(
                fr ? "Aucun fichier .Cor / .TrmCore sélectionné." : "No .Cor / .TrmCore file selected.",
                fr ? "Info" : "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        StatusLabel.Text = fr ? "Calcul en cours…" : "Computing…";
        EmptyHint.Visibility = Visibility.Collapsed;

        try
        {
            // Tout le travail lourd (chargement du corpus + parcours des
            // tokens segment par segment) se fait en arrière-plan ; le
            // thread UI reste libre pour pomper la boucle de messages.
            var stream = await StreamAsync();

            // Any state other than a checked partition radio, including null, falls through to
            // tranche mode.
            if (ModePartition.IsChecked == true)
            {
                await ComputeByPartitionAsync(stream!, lines, fr);
            }
            else
            {
                await ComputeByTrancheAsync(stream!, lines, fr);
            }
        }
        catch (CorpusPatternException ex)
        {
            MessageBox.Show(ex.Message, fr ? "Erreur corpus" : "Corpus error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusLabel.Text = fr ? "Calcul annulé." : "Cancelled.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = fr ? $"Erreur : {ex.Message}" : $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Fait correspondre chaque mot aux positions où il apparaît, dans un
    /// calcul pur (pas d'UI) hors du thread d'affichage.
    /// </summary>
    private static Task<List<(string Line, List<int> Positions)>> MatchAllAsync(
        CorpusTokenStream stream, List<string> lines)
        => Task.Run(() => lines
            .Select(line => (line, FormQueries.MatchSpans(stream, line, true)
                .Select(s => s.Start).ToList()))
            .ToList());

    private async Task ComputeByPartitionAsync(CorpusTokenStream stream, List<string> lines, bool fr)
    {
        // The X categories are the corpus's distinct non-empty segment names; the "corpus"
        // fallback guarantees at least one category.
        var partitionNames = stream.SegmentNames
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (partitionNames.Count == 0) partitionNames.Add("corpus");

        var selectedItem = (PartitionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
        var active = partitionNames;
        // Either placeholder label, in French or English, means all categories. Any other label
        // narrows the list to the names equal to it ignoring case; if none match, every row gets
        // an empty Points list and RenderChart draws nothing.
        if (!string.IsNullOrEmpty(selectedItem)
            && selectedItem != "(aucun segment)"
            && selectedItem != "(no segment)")
        {
            active = partitionNames.Where(p => string.Equals(p, selectedItem, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var matches = await MatchAllAsync(stream, lines);
        _data.Clear();
        foreach (var (line, positions) in matches)
        {
            // Every match is counted under its segment, but only the active categories are read
            // back. With hits at positions 10 and 250 in "Femme" and 400 in "Homme", and "Femme"
            // selected, the row becomes [("Femme", 2)].
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var p in positions)
            {
                var segName = stream.PartitionOf(p);
                counts[segName] = counts.TryGetValue(segName, out var c) ? c + 1 : 1;
            }

            var points = active
                .Select(p => (X: p, Count: counts.TryGetValue(p, out var c) ? c : 0))
                .ToList();
            _data.Add((line, points));
        }

        StatusLabel.Text = fr
            ? $"{lines.Count} mot(s) · {active.Count} modalité(s)."
            : $"{lines.Count} word(s) · {active.Count} category(ies).";

        // The same fixed title is passed by ChartType_Changed, so re-rendering keeps it.
        RenderChart("Modalité");
    }

    private async Task ComputeByTrancheAsync(CorpusTokenStream stream, List<string> lines, bool fr)
    {
        // A non-numeric value or a value below 1 falls back to 500 tokens.
        if (!int.TryParse(TrancheBox.Text, out var tranche) || tranche < 1) tranche = 500;

        var corpusSize = stream.Tokens.Count;
        // Ceiling division, so 1,200 tokens in 500-token slices gives 3 buckets, labeled "0–500",
        // "500–1000" and "1000–1200". Max(1, …) keeps one bucket for an empty corpus.
        var nBuckets = Math.Max(1, (int)Math.Ceiling(corpusSize / (double)tranche));

        var matches = await MatchAllAsync(stream, lines);
        _data.Clear();
        foreach (var (line, positions) in matches)
        {
            var counts = new int[nBuckets];
            foreach (var p in positions)
            {
                // The bucket is the integer quotient, so position 1,199 falls in bucket 1199/500 =
                // 2. Min clamps any position past the last full slice into the final bucket rather
                // than indexing out of range.
                counts[Math.Min(p / tranche, nBuckets - 1)]++;
            }

            var points = counts
                .Select((cnt, i) => ($"{i * tranche}–{Math.Min((i + 1) * tranche, corpusSize)}", cnt))
                .ToList();
            _data.Add((line, points));
        }

        StatusLabel.Text = fr
            ? $"{lines.Count} mot(s) · tranches de {tranche} tokens."
            : $"{lines.Count} word(s) · {tranche}-token tranches.";

        // The title includes the slice size, but ChartType_Changed re-renders with a plain
        // "Tranche" title.
        RenderChart(fr ? $"Tranche de {tranche} tokens" : $"{tranche}-token tranche");
    }

    private void RenderChart(string xTitle)
    {
        // An early return leaves DistPlot.Model as it was, so an empty result keeps the previous
        // chart on screen.
        if (_data.Count == 0 || _data.All(d => d.Points.Count == 0)) return;

        var axisColor = OxyColor.FromRgb(0xA0, 0xAA, 0xD2);
        var gridColor = OxyColor.FromRgb(0x28, 0x2D, 0x41);

        var model = new PlotModel
        {
            Background = OxyColor.FromRgb(0x12, 0x14, 0x1F),
            PlotAreaBorderColor = OxyColor.FromRgb(0x2E, 0x33, 0x49),
            TextColor = OxyColor.FromRgb(0xC0, 0xCC, 0xEE),
            TitleColor = OxyColor.FromRgb(0xC0, 0xCC, 0xEE),
            IsLegendVisible = _data.Count > 1
        };
        model.Legends.Add(new Legend { LegendTextColor = OxyColor.FromRgb(0xC0, 0xCC, 0xEE), LegendBackground = OxyColor.FromRgb(0x16, 0x18, 0x28), LegendBorder = OxyColor.FromRgb(0x2E, 0x33, 0x49) });

        // Catégories communes à toutes les séries (l'axe X est partagé).
        var categories = _data.FirstOrDefault(d => d.Points.Count > 0).Points.Select(p => p.X).ToList();

        model.Axes.Add(new CategoryAxis
        {
            Position = AxisPosition.Bottom,
            Title = xTitle,
            TitleColor = axisColor, TextColor = axisColor,
            TicklineColor = OxyColor.FromRgb(0x2E, 0x33, 0x49),
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MajorGridlineColor = gridColor,
            ItemsSource = categories,
            Angle = categories.Count > 6 ? -35 : 0,
            FontSize = 10
        });
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = MainWindow.IsFrenchUiStatic() ? "Occurrences" : "Count",
            TitleColor = axisColor, TextColor = axisColor,
            TicklineColor = OxyColor.FromRgb(0x2E, 0x33, 0x49), MajorGridlineStyle = OxyPlot.LineStyle.Solid, MajorGridlineColor = gridColor,
            Minimum = 0
        });

        // Index 2 draws bars; index 0 draws filled areas; any other index draws areas with a
        // transparent fill, that is, plain lines. The null check covers calls made before the
        // combo exists.
        var chartType = ChartTypeCombo?.SelectedIndex ?? 0;

        for (var i = 0; i < _data.Count; i++)
        {
            var (seriesName, points) = _data[i];
            if (points.Count == 0) continue;

            // The 8 colors cycle, so the 9th word reuses the first word's color.
            var color = Palette[i % Palette.Length];

            if (chartType == 2)
            {
                // Points are placed at x = 0, 1, 2… so they line up with the category axis slots.
                var bar = new LinearBarSeries
                {
                    Title = seriesName,
                    FillColor = OxyColor.FromAColor(180, color), StrokeColor = color, StrokeThickness = 1,
                    BarWidth = Math.Max(4, Math.Min(30, 600.0 / Math.Max(1, points.Count))),
                };
                for (var p = 0; p < points.Count; p++)
                    bar.Points.Add(new DataPoint(p, points[p].Count));
                model.Series.Add(bar);
            }
            else
            {
                var area = new AreaSeries
                {
                    Title = seriesName,
                    Color = color,
                    Fill = chartType == 0 ? OxyColor.FromAColor(55, color) : OxyColors.Transparent,
                    StrokeThickness = 2,
                    MarkerType = points.Count <= 25 ? MarkerType.Circle : MarkerType.None,
                    MarkerSize = 4, MarkerFill = color
                };
                for (var p = 0; p < points.Count; p++)
                    area.Points.Add(new DataPoint(p, points[p].Count));
                model.Series.Add(area);
            }
        }

        DistPlot.Model = model;
        // The footer mirrors the summary the compute method wrote to the status label.
        FooterLabel.Text = StatusLabel.Text;
    }

    private void ChartType_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // With no computed data there is nothing to redraw, so a type change before the first
        // calculation is ignored.
        if (_data.Count > 0)
        {
            RenderChart(ModePartition.IsChecked == true ? "Modalité" : "Tranche");
        }
    }

    private void ExportPng_Click(object sender, RoutedEventArgs e)
    {
        if (DistPlot.Model is null) return;

        var dlg = new SaveFileDialog
        {
            Filter = "Image PNG (*.png)|*.png",
            FileName = "dispersion.png"
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // The target file is created before exporting, so a failing export can still leave a
            // file behind.
            using var stream = File.Create(dlg.FileName);
            var exporter = new PngExporter
            {
                Width = PlotExportSize.WidthFor(DistPlot.Model),
                Height = PlotExportSize.Height
            };
            exporter.Export(DistPlot.Model, stream);
            FooterLabel.Text = MainWindow.IsFrenchUiStatic() ? "Graphique exporté : " + dlg.FileName : "Chart exported: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, MainWindow.IsFrenchUiStatic() ? "Erreur" : "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_data.Count == 0) return;

        var fr = MainWindow.IsFrenchUiStatic();
        var dlg = new SaveFileDialog
        {
            Filter = WorkbookWriter.FileDialogFilter(fr),
            FileName = "dispersion",
            DefaultExt = ".xlsx",
            AddExtension = true,
        };
        if (dlg.ShowDialog(this) != true) return;

        // The first row's labels serve as column headers for every row, which holds because all
        // rows share the same X labels.
        var categories = _data[0].Points.Select(p => p.X).ToList();
        var columns = new List<WorkbookWriter.Column<(string Series, List<(string X, int Count)> Points)>>
        {
            new(fr ? "Mot" : "Word", d => d.Series),
        };
        for (var i = 0; i < categories.Count; i++)
        {
            // Copies the loop index so each column lambda keeps its own position; capturing i
            // directly would give every lambda the final value categories.Count.
            var idx = i;
            columns.Add(new WorkbookWriter.Column<(string Series, List<(string X, int Count)> Points)>(
                categories[i],
                d => idx < d.Points.Count ? d.Points[idx].Count : 0));
        }

        // When the workbook cannot be written, the CSV fallback below is written to the same
        // chosen file name, whatever its extension.
        if (WorkbookWriter.TryWrite(dlg.FileName,
            fr ? "Dispersion" : "Distribution",
            columns,
            _data.Select(d => (d.Series, d.Points.Select(p => (p.X, p.Count)).ToList())).ToList(),
            fr ? "Dispersion" : "Distribution"))
        {
            FooterLabel.Text = (fr ? "Exporté : " : "Exported: ") + dlg.FileName;
            return;
        }

        // CSV fallback, from the same cells the workbook used.
        var sb = new System.Text.StringBuilder();
        // The layout is semicolon-separated: a header with the quoted category labels, then one
        // line per word with its counts in category order.
        sb.Append(fr ? "Mot" : "Word");
        foreach (var cat in categories) sb.Append($";\"{cat}\"");
        sb.AppendLine();
        foreach (var (word, points) in _data)
        {
            sb.Append($"\"{word}\"");
            foreach (var (_, c) in points) sb.Append($";{c}");
            sb.AppendLine();
        }

        try
        {
            // UTF8Encoding(true) writes a byte-order mark, which helps spreadsheet programs detect
            // UTF-8 and keep accented labels intact.
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            FooterLabel.Text = MainWindow.IsFrenchUiStatic() ? "Exporté : " + dlg.FileName : "Exported: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, fr ? "Erreur" : "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
