using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TextObserver.Core;
using TextObserver.Core.TreeCloud;

namespace TextObserver.Wpf;

/// <summary>
/// The pop-up of a point of the map, reused from click to click: its frequencies per part (for a column, the
/// part's most frequent forms), its specificities per part, its concordance (with a tree cloud of the contexts)
/// and its co-occurrents. Closing only hides it, until its owner closes.
/// </summary>
public sealed class WordActionWindow : Window
{
    /// <summary>
    /// One grid row. Score and Detail default to 0 and "", so frequency rows give only Name and
    /// Count.
    /// </summary>
    private sealed record Line(string Name, int Count, double Score = 0, string Detail = "");

    private readonly IConcordanceService _concordance;
    private readonly ICooccurrenceService _cooccurrence;
    private readonly IAnalysisService _analysis;
    private readonly ITreeCloudService _treeCloud;
    /// <summary>
    /// Read once, so a window reused across clicks keeps the language it was built in.
    /// </summary>
    private readonly bool _fr = MainWindow.IsFrenchUiStatic();
    private readonly TabControl _tabs = new();
    private readonly DataGrid _frequencies, _specificities, _cooccurrents;
    private readonly ListBox _concordanceLines = new() { FontFamily = new System.Windows.Media.FontFamily("Consolas") };
    private readonly TextBlock _status = new() { Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap };
    private IReadOnlyList<ConcordanceLine> _lines = Array.Empty<ConcordanceLine>();
    private string _label = "";
    /// <summary>
    /// Counts ShowFor calls. Each fill keeps its own call's value and drops its results once a
    /// later click has raised it, so a slow answer for an earlier word never overwrites the current
    /// one.
    /// </summary>
    private int _serial;
    private bool _ownerClosing;

    public WordActionWindow(IConcordanceService concordanceService, ICooccurrenceService cooccurrenceService,
        IAnalysisService analysisService, ITreeCloudService treeCloudService)
    {
        _concordance = concordanceService;
        _cooccurrence = cooccurrenceService;
        _analysis = analysisService;
        _treeCloud = treeCloudService;
        Width = 720;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _frequencies = Grid((_fr ? "Partie / forme" : "Part / form", nameof(Line.Name)), (_fr ? "Fréquence" : "Frequency", nameof(Line.Count)));
        _specificities = Grid((_fr ? "Partie" : "Part", nameof(Line.Name)), (_fr ? "Fréquence" : "Frequency", nameof(Line.Count)), (_fr ? "Spécificité" : "Specificity", nameof(Line.Score)));
        _cooccurrents = Grid((_fr ? "Cooccurrent" : "Co-occurrent", nameof(Line.Name)), (_fr ? "Co-fréquence" : "Co-frequency", nameof(Line.Count)),
            ("Score", nameof(Line.Score)), (_fr ? "Fréquence" : "Frequency", nameof(Line.Detail)));
        var treeCloud = new Button { Content = _fr ? "Nuage arboré des contextes" : "Tree cloud of the contexts", Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        treeCloud.Click += (_, _) => OpenTreeCloud();
        var concordance = new DockPanel();
        DockPanel.SetDock(treeCloud, Dock.Bottom);
        concordance.Children.Add(treeCloud);
        concordance.Children.Add(_concordanceLines);
        // Tab order follows WordActionKind.
        _tabs.Items.Add(new TabItem { Header = _fr ? "Fréquences" : "Frequencies", Content = _frequencies });
        _tabs.Items.Add(new TabItem { Header = _fr ? "Spécificités" : "Specificities", Content = _specificities });
        _tabs.Items.Add(new TabItem { Header = _fr ? "Concordance" : "Concordance", Content = concordance });
        _tabs.Items.Add(new TabItem { Header = _fr ? "Cooccurrences" : "Co-occurrences", Content = _cooccurrents });
        var dock = new DockPanel { Margin = new Thickness(6) };
        DockPanel.SetDock(_status, Dock.Bottom);
        dock.Children.Add(_status);
        dock.Children.Add(_tabs);
        Content = dock;
        // Closing only hides, so the instance is kept for the next click; once the owner is really
        // closing, the close goes through.
        Closing += (_, e) =>
        {
            if (_ownerClosing) return;
            e.Cancel = true;
            Hide();
        };
    }

    private static DataGrid Grid(params (string Header, string Path)[] columns)
    {
        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false };
        foreach (var (header, path) in columns)
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        return grid;
    }

    public void ShowFor(string label, bool isRow, string corpusPath, VocabularyRow? row, VocabularyTable? table,
        WordActionKind tab, string? partitionAttribute)
    {
        // Hooked only on the first call, when _serial is 0. If another handler cancels the owner's
        // close, _ownerClosing stays false and this window goes back to hiding.
        if (_serial++ == 0 && Owner is not null) Owner.Closing += (_, e) => _ownerClosing = !e.Cancel;
        int serial = _serial;
        _label = label;
        Title = (isRow ? "" : (_fr ? "Partie : " : "Part: ")) + label;
        // The previous word's results are cleared first, so none of them show while the new
        // queries run.
        _status.Text = "";
        _specificities.ItemsSource = null;
        _cooccurrents.ItemsSource = null;
        _concordanceLines.ItemsSource = null;
        _lines = Array.Empty<ConcordanceLine>();
        int column = table?.ColumnNames.IndexOf(label) ?? -1;
        // For a row: one line per part, 0 where Counts is shorter, then Total. Counts [3, 1] under
        // parts A, B, C gives A 3, B 1, C 0. For a column: the forms counted there, highest first,
        // at most 200. Otherwise the grid is emptied.
        _frequencies.ItemsSource = isRow && row is not null && table is not null
            ? table.ColumnNames.Select((part, j) => new Line(part, j < row.Counts.Length ? row.Counts[j] : 0)).Append(new Line("Total", row.Total)).ToList()
            : !isRow && column >= 0
                ? table!.Rows.Where(r => column < r.Counts.Length && r.Counts[column] > 0).OrderByDescending(r => r.Counts[column]).Take(200)
                    .Select(r => new Line(r.Signature, r.Counts[column])).ToList()
                : null;
        _tabs.SelectedIndex = (int)tab;
        if (!IsVisible) Show();
        Activate();
        // Not awaited. Run catches each query's exception, so this task does not fault.
        _ = FillAsync(serial, label, isRow, corpusPath, table, partitionAttribute);
    }

    private async Task FillAsync(int serial, string label, bool isRow, string corpusPath, VocabularyTable? table, string? partitionAttribute)
    {
        // The Run bodies resume on the UI thread that ShowFor runs on, so this list and the grids
        // are only touched from that thread.
        var errors = new List<string>();
        async Task Run(Func<Task> work)
        {
            try { await work(); }
            catch (Exception ex) { errors.Add(ex.Message); }
        }
        // The three queries run side by side; one failing leaves the others' results in place.
        await Task.WhenAll(
            Run(async () =>
            {
                if (!isRow || table is null) return;
                var analysis = await new SpecificitesAnalyzer(_analysis).AnalyzeAsync(table, [label], SpecificitesMode.Simple);
                if (serial == _serial)
                    _specificities.ItemsSource = analysis.Series.SelectMany(s => s.Rows).Select(r => new Line(r.PartitionLabel, r.Frequency, r.Specificity)).ToList();
            }),
            Run(async () =>
            {
                var result = await _concordance.BuildAsync(new ConcordanceRequest(corpusPath, label, PartitionAttribute: partitionAttribute));
                // The tree cloud button reads _lines, so it is replaced only for the current
                // click.
                if (serial != _serial) return;
                _lines = result.Lines;
                _concordanceLines.ItemsSource = result.Lines.Select(l => (l.Partition.Length > 0 ? "[" + l.Partition + "] " : "")
                    + l.LeftContext + " [" + l.Keyword + "] " + l.RightContext).ToList();
            }),
            Run(async () =>
            {
                var result = await _cooccurrence.ComputeAsync(new CooccurrenceRequest(corpusPath, label, FilterList: CoocFilterListWindow.Active, PartitionAttribute: partitionAttribute));
                if (serial == _serial)
                    _cooccurrents.ItemsSource = result.Lines.Select(l => new Line(l.Token, l.Count, l.Score, l.Frequency.ToString())).ToList();
            }));
        // The same message from several queries is shown once.
        if (serial == _serial && errors.Count > 0) _status.Text = string.Join(Environment.NewLine, errors.Distinct());
    }

    private void OpenTreeCloud()
    {
        // _lines stays empty until the current word's concordance arrives, and also when the
        // concordance finds nothing.
        if (_lines.Count == 0)
        {
            _status.Text = _fr ? "Aucun contexte." : "No contexts.";
            return;
        }
        // One context per line, with the keyword unbracketed, unlike the list.
        var path = CorpusSubsetExtractor.WriteToFile(string.Join(Environment.NewLine, _lines.Select(l => l.LeftContext + " " + l.Keyword + " " + l.RightContext)));
        new TreeCloudWindow(_treeCloud, _fr ? "fr" : "en", path, _label) { Owner = this }.Show();
    }
}
