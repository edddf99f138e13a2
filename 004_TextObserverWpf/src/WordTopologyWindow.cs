/*
 * Shows how matches of a form list or query are spread over a corpus, or over one named segment of
 * it, as a grid of fixed-size token blocks. Apply_Click loads the corpus and runs the match pass
 * on a worker thread. It then stores the stream, map, scope view and highlighted positions in
 * fields that ShowCluster, the CSV export and the PNG export read later. Positions inside a scope
 * are local indexes into _view, which maps each one back to a global token position; with no scope
 * the two coincide. The segment list is built only when the scope drop-down opens, and the form
 * list can be loaded from or saved to a plain text file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using TextObserver.Core;
using static TextObserver.Core.WordTopology;

namespace TextObserver.Wpf;

/// <summary>Word topology: where the matching tokens fall across the corpus or one of its parts.</summary>
public partial class WordTopologyWindow : Window
{
    /// <summary>
    /// ReadScope treats either label as the whole corpus, so the check does not depend on which UI
    /// language produced the entry.
    /// </summary>
    private const string ScopeAllFr = "(Tout le corpus)";
    private const string ScopeAllEn = "(Whole corpus)";

    private readonly string _corpusPath;
    private readonly string? _partitionAttribute;
    // Last loaded corpus + map + the chunk of the active scope, kept so a cell's tokens can be
    // shown without re-reading the file.
    private CorpusTokenStream? _stream;
    /// <summary>
    /// _map and _stream stay null until a compute succeeds. ShowCluster does nothing while either
    /// is null, and the exports do nothing while _map is null or has no cells.
    /// </summary>
    private Map? _map;
    private int[]? _view;                 // global token positions of the active scope; null = all
    private HashSet<int> _hitTokens = new();   // global token positions that match the query

    /// <summary>
    /// initialForm only pre-fills the box; nothing is computed until Compute is pressed. The cell
    /// click handler is wired once here and reads whatever the last successful compute left in the
    /// fields.
    /// </summary>
    public WordTopologyWindow(string corpusPath, string? partitionAttribute = null, string? initialForm = null)
    {
        InitializeComponent();
        _corpusPath = corpusPath;
        _partitionAttribute = partitionAttribute;
        ApplyLanguage(MainWindow.IsFrenchUiStatic());
        if (!string.IsNullOrWhiteSpace(initialForm))
            FormsBox.Text = initialForm.Trim();
        MapView.CellClicked += (_, cell) => ShowCluster(cell);
    }

    /// <summary>
    /// Read on every use rather than cached, so message texts follow the main window's language at
    /// the moment they are shown.
    /// </summary>
    private bool Fr => MainWindow.IsFrenchUiStatic();

    private void ApplyLanguage(bool fr)
    {
        Title = fr ? "Topologie lexicale" : "Word topology";
        TitleLabel.Text = fr ? "Répartition d'une forme dans le corpus" : "Where a form falls across the corpus";
        FormsPromptLabel.Text = fr ? "Forme(s) ou requête :" : "Form(s) or query:";
        FormsBox.ToolTip = fr ? "Une forme par ligne (insensible à la casse) ou une requête complète — voir le careprofil, F1"
                              : "One form per line (case-insensitive) or a full query — see the keymatic, F1";
        ScopePromptLabel.Text = fr ? "Portion de corpus :" : "Portion:";
        ScopeCombo.ToolTip = fr ? "Le corpus, ou l'un de ses parties (segments)" : "The whole corpus, or one of its parts (segments)";
        // Seeds the list only when nothing is selected, so a later call does not wipe a segment
        // the user already picked.
        if (ScopeCombo.SelectedItem is null)
        {
            ScopeCombo.ItemsSource = new List<string> { fr ? ScopeAllFr : ScopeAllEn };
            ScopeCombo.SelectedIndex = 0;
        }
        ClusterPromptLabel.Text = fr ? "Taille (mots par bloc) :" : "Block size (words):";
        ColourScaleCheck.Content = fr ? "Échelle de couleur P13" : "P13 colour scale";
        ApplyButton.Content = fr ? "Calculer" : "Compute";
        ImportButton.Content = fr ? "Importer…" : "Import…";
        ExportButton.Content = fr ? "Exporter…" : "Export…";
        ImportButton.ToolTip = fr ? "Lit une liste de formes, une par ligne, depuis un fichier texte" : "Reads a word list, one form per line, from a text file";
        ExportButton.ToolTip = fr ? "Enregistre les formes saisies dans un fichier texte, une par ligne" : "Saves the entered forms to a text file, one per line";
        EmptyHint.Text = fr ? "Aucune occurrence pour cette requête dans l'étendue choisie."
                            : "No match for this query in the chosen portion.";
        ClusterHeader.Text = fr ? "Cliquer une case affiche ses tokens ici." : "Click a cell to read its tokens here.";
        FooterLabel.Text = fr ? "Saisir une forme (ou une requête) et choisir Calculer."
                              : "Type a form (or a query) and choose Compute.";
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        string forms = (FormsBox.Text ?? string.Empty).Trim();
        if (forms.Length == 0)
        {
            MessageBox.Show(this, Fr ? "Saisissez une forme (ou une requête)." : "Enter a form (or a query).", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The corpus may be a single file or a directory. It must exist now, because the load
        // itself runs later on a worker thread.
        if (string.IsNullOrWhiteSpace(_corpusPath) || (!File.Exists(_corpusPath) && !Directory.Exists(_corpusPath)))
        {
            MessageBox.Show(this, Fr ? "Aucun corpus sélectionné dans le Minipulator." : "No corpus selected in the main window.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Zero, negative or unparsable input falls back to blocks of 500 tokens; for example "0"
        // and "abc" both give 500.
        int clusterSize = int.TryParse(ClusterBox.Text, out int c) && c > 0 ? c : 500;
        bool colourScale = ColourScaleCheck.IsChecked == true;
        // Disabled for the whole run so a second click cannot start a parallel compute. The
        // finally block re-enables it on every path, including errors.
        ApplyButton.IsEnabled = false;
        FooterLabel.Text = Fr ? "Calcul…" : "Computing…";

        try
        {
            // Copied into locals before Task.Run because ReadScope touches ScopeCombo, which may
            // only be read on the UI thread.
            string path = _corpusPath;
            string? partition = _partitionAttribute;
            string? scope = ReadScope();

            // Off the UI thread: the corpus load plus the match pass.
            (CorpusTokenStream stream, Map map, int[]? view, HashSet<int> hit) = await Task.Run(() =>
            {
                CorpusTokenStream loaded = CorpusTokenStream.Load(path, partition);
                var global = WordTopology.MatchSpans(loaded, forms);
                int[]? active = scope is null ? null : WordTopology.ViewOf(loaded, scope);

                // The block layout is sized on the token count of the active scope, not of the
                // whole corpus.
                int total = active?.Length ?? loaded.Tokens.Count;
                // A hit positioned outside the active scope simply does not count.
                var hitTokens = new HashSet<int>();
                var localHits = new List<int>(global.Count);
                foreach (var (gs, ge) in global)
                {
                    // BinarySearch relies on active being sorted ascending, and a negative result
                    // means the global start is not in the scope. For example, with active = [100,
                    // 101, 102, 250], a match starting at 102 maps to local index 2, while one
                    // starting at 200 is skipped.
                    int ls = active is null ? gs : Array.BinarySearch(active, gs);
                    if (ls < 0) continue;
                    localHits.Add(ls);
                    // Highlighting stores global positions because ShowCluster looks tokens up
                    // after mapping a local index through _view. A span (start, length) is marked
                    // whole even if only its first token falls in the scope.
                    for (int t = gs; t < gs + ge; t++) hitTokens.Add(t);
                }
                // Build receives one scope-local start per kept span, in the order MatchSpans
                // returned the spans.
                Map m = WordTopology.Build(total, localHits, clusterSize, forms, colourScale);
                return (loaded, m, active, hitTokens);
            });

            // The await resumes on the UI thread, so fields and controls are set here. All four
            // fields are replaced together, so ShowCluster never pairs a new map with an old view.
            _stream = stream;
            _map = map;
            _view = view;
            _hitTokens = hit;

            MapView.Map = map;
            EmptyHint.Visibility = map.Cells.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TitleLabel.Text = (Fr ? "Répartition de " : "Distribution of ") + Path.GetFileNameWithoutExtension(path)
                              + (scope is null ? string.Empty : " › " + scope);
            // Line breaks from the form box and " | " separators are flattened to single spaces
            // for the one-line label.
            FormsLabel.Text = (Fr ? "Forme : " : "Form: ") + forms.Replace('\n', ' ').Replace(" | ", " ");
            FooterLabel.Text = string.Format(CultureInfo.CurrentCulture,
                Fr ? "{0} occurrences, {1} blocs de {2} mots ({3} lignes × {4} colonnes). Cellule la plus chargée : {5}."
                   : "{0} matches, {1} blocks of {2} words ({3} rows × {4} columns). Heaviest cell: {5}.",
                map.TotalMatches, map.Cells.Count, map.ClusterSize, map.Rows, map.Columns, map.MaxCount);
            ClusterHeader.Text = map.TotalMatches == 0
                ? (Fr ? "Aucune occurrence." : "No match.")
                : (Fr ? "Cliquer une case affiche ses tokens ici." : "Click a cell to read its tokens here.");
            // Clears the previous cell's tokens, since they belong to the old map.
            ClusterText.Document = new FlowDocument();
            string s = $"{forms} — {map.TotalMatches} matches, {map.Cells.Count} cells.";
            AppLog.Info(s, $"Word topology: '{forms}' — {map.TotalMatches} matches across a grid of {map.Cells.Count} cells.", "word_topology");
        }
        catch (Core.Patterns.CorpusPatternException pex)
        {
            // A malformed query is reported as a warning rather than a failure. The fields still
            // hold the previous result, because they are only assigned after a successful run.
            MessageBox.Show(this, pex.Message, Fr ? "Erreur de requête" : "Query error", MessageBoxButton.OK, MessageBoxImage.Warning);
            FooterLabel.Text = Fr ? "Requête invalide." : "Invalid query.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, (Fr ? "Impossible de calculer la répartition :" : "Could not compute the topology:") + Environment.NewLine + ex.Message,
                Title, MessageBoxButton.OK, MessageBoxImage.Error);
            FooterLabel.Text = Fr ? "Échec du calcul." : "Computation failed.";
        }
        finally
        {
            ApplyButton.IsEnabled = true;
        }
    }

    /// <summary>The selected segment, or <c>null</c> for the whole corpus.</summary>
    private string? ReadScope() =>
        ScopeCombo.SelectedItem is string s && !string.IsNullOrWhiteSpace(s) && s != ScopeAllFr && s != ScopeAllEn ? s : null;

    /// <summary>
    /// Rebuilt on every open. It reuses the stream of the last compute if there is one; otherwise
    /// it loads the corpus synchronously on the UI thread just to read its segment names.
    /// </summary>
    private void ScopeCombo_DropDownOpened(object? sender, EventArgs e)
    {
        // Filled on demand from the corpus's segments, in their own order.
        var items = new List<string> { Fr ? ScopeAllFr : ScopeAllEn };
        try
        {
            if (!string.IsNullOrWhiteSpace(_corpusPath) && (File.Exists(_corpusPath) || Directory.Exists(_corpusPath)))
            {
                CorpusTokenStream s = _stream ?? CorpusTokenStream.Load(_corpusPath, _partitionAttribute);
                // Ordinal de-duplication keeps the first occurrence of each name and drops empty
                // names, so segments that differ only in case stay separate entries.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string name in s.SegmentNames)
                    if (!string.IsNullOrEmpty(name) && seen.Add(name)) items.Add(name);
            }
        }
        catch (Exception ex)
        {
            // A failed listing is only logged, and the drop-down still offers the whole-corpus
            // entry.
            AppLog.Exception(ex, "Scope list", "Could not list the corpus segments.", "word_topology");
        }

        string? current = ScopeCombo.SelectedItem as string;
        // Skip the reset when nothing changed: rebuilding the list on every open collapses the
        // selection or keeps it open, since the list is already (re)opening.
        if (ScopeCombo.ItemsSource is List<string> existing
            && existing.SequenceEqual(items, StringComparer.Ordinal)) return;

        ScopeCombo.ItemsSource = items;
        // The previous choice is kept if the new list still contains it; otherwise the selection
        // falls back to the whole-corpus entry.
        ScopeCombo.SelectedItem = current is not null && items.Contains(current, StringComparer.Ordinal)
            ? items.First(i => string.Equals(i, current, StringComparison.Ordinal)) : items[0];
    }

    /// <summary>Shows a cell's tokens with the hit tokens highlighted.</summary>
    private void ShowCluster(Cell cell)
    {
        if (_stream is null || _map is null) return;
        ClusterHeader.Text = string.Format(CultureInfo.CurrentCulture,
            Fr ? "Bloc {0} — tokens {1}–{2} ({3} occurrence(s)) :" : "Block {0} — tokens {1}–{2} ({3} match(es)):",
            cell.Index + 1, cell.Start, cell.End, cell.Count);
        var para = new Paragraph { Margin = new Thickness(0) };
        var run = new StringBuilder();

        // Plain tokens are batched into one Run and flushed before each highlighted token. This
        // keeps the number of inlines small while preserving token order.
        void FlushPlain()
        {
            if (run.Length == 0) return;
            para.Inlines.Add(new Run(run.ToString()));
            run.Clear();
        }

        // Cell.Start and Cell.End are scope-local; End is treated as exclusive and is clamped to
        // the scope length. With _view = [10, 11, 15, 20] and a cell from 1 to 3, the loop reads
        // global tokens 11 and 15.
        int last = Math.Min(cell.End, _view?.Length ?? _stream.Tokens.Count);
        for (int t = cell.Start; t < last; t++)
        {
            int g = _view is null ? t : _view[t];
            // Stops at a view entry past the end of the loaded token list, and the rest of the
            // cell is dropped.
            if (g >= _stream.Tokens.Count) break;
            if (_hitTokens.Contains(g))
            {
                FlushPlain();
                var hit = new Run(_stream.Tokens[g])
                {
                    Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xE9, 0x4D)),
                    Foreground = Brushes.Black,
                    FontWeight = FontWeights.Bold
                };
                para.Inlines.Add(hit);
                // The space after a hit is a separate unstyled Run, so the highlight covers only
                // the token itself.
                para.Inlines.Add(new Run(" "));
            }
            else
            {
                run.Append(_stream.Tokens[g]).Append(' ');
            }
        }
        FlushPlain();

        ClusterText.Document = new FlowDocument(para)
        {
            FontFamily = new FontFamily(TextObserver.Core.Typography.CorpusFontFamily),
            FontSize = 13,
            PagePadding = new Thickness(8)
        };
    }

    // ------------------------------------------------------------------ import / export forms

    /// <summary>Loads a word list, one form per line, over the current forms.</summary>
    private void ImportWords_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Fr ? "Liste de formes à importer" : "Word list to import",
            Filter = Fr ? "Listes de mots (*.txt)|*.txt|Tous les fichiers (*.*)|*.*"
                : "Word lists (*.txt)|*.txt|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Lines are trimmed, and blank lines and lines starting with '#' are dropped.
            // Duplicates are removed without regard to case, keeping the first spelling. The
            // result replaces the box text rather than being appended to it.
            var forms = File.ReadAllLines(dlg.FileName)
                .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            FormsBox.Text = string.Join(Environment.NewLine, forms);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Saves the entered forms, one per line.</summary>
    private void ExportWords_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = Fr ? "Exporter les formes" : "Export the forms",
            Filter = "Word lists (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = "forms"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Each plain line is split on spaces and tabs into one form per output line, so "le
            // chat" exports as two lines.
            var forms = (FormsBox.Text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0)
                // A structured query is one item, even when it holds words of several tokens.
                .SelectMany(l => Core.Patterns.FormQueries.IsStructuredQuery(l)
                    ? new[] { l } : l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            // Written as UTF-8 without a byte order mark.
            File.WriteAllLines(dlg.FileName, forms, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ------------------------------------------------------------------ export

    /// <summary>Exports the per-block counts as a CSV — one row per cell, ready for any plotting tool.</summary>
    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to export before a successful compute, or when the map has no cells.
        if (_map is null || _map.Cells.Count == 0) return;
        var dlg = new SaveFileDialog
        {
            Filter = Loc.CsvFilter,
            FileName = "word_topology"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("cell,row,column,start_token,end_token,count");
            foreach (Cell cell in _map.Cells)
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"{cell.Index + 1},{cell.Row},{cell.Column},{cell.Start},{cell.End},{cell.Count}"));
            // Written with a UTF-8 byte order mark, unlike the form list export.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            FooterLabel.Text = Fr ? "Carte exportée en CSV." : "Map exported to CSV.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Exports the rendered map as a PNG image (the chart colours, at twice the screen resolution).</summary>
    private void ExportPng_Click(object sender, RoutedEventArgs e)
    {
        if (_map is null || _map.Cells.Count == 0) return;
        var dlg = new SaveFileDialog
        {
            Filter = Loc.PngFilter,
            FileName = "word_topology"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Renders at twice the on-screen size and 192 DPI, so the image keeps the control's
            // layout at double pixel density. Math.Max keeps a collapsed control from producing a
            // zero-size bitmap.
            int w = (int)Math.Max(1, MapView.ActualWidth * 2);
            int h = (int)Math.Max(1, MapView.ActualHeight * 2);
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(MapView);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using var fs = File.Create(dlg.FileName);
            encoder.Save(fs);
            FooterLabel.Text = Fr ? "Image de la carte exportée." : "Map image exported.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
