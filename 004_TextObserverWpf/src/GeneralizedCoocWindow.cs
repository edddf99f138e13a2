using System.Data;
using System.Windows;
using System.Windows.Controls;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>
/// Detached generalized co-occurrence: the words × words matrix of the main window's tab for a word list
/// (pre-filled with the most frequent forms of the last table); double-clicking a cell lists the concordance
/// lines of the row word whose context holds the column word, with their part under the chosen partition.
/// </summary>
public sealed class GeneralizedCoocWindow : Window
{
    private readonly IConcordanceService _concordance;
    private readonly string _textSource;
    private readonly bool _fr = MainWindow.IsFrenchUiStatic();
    private readonly TextBox _words = new() { AcceptsReturn = true, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox _left = new() { Text = "10", Width = 40, Margin = new Thickness(4, 0, 8, 0) };
    private readonly TextBox _right = new() { Text = "10", Width = 40, Margin = new Thickness(4, 0, 8, 0) };
    private readonly ComboBox _partition = new() { MinWidth = 140, Margin = new Thickness(4, 0, 8, 0) };
    private readonly DataGrid _matrix = new() { IsReadOnly = true, SelectionUnit = DataGridSelectionUnit.Cell };
    private readonly ListBox _lines = new() { Height = 150 };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 4, 0, 4) };

    public GeneralizedCoocWindow(IConcordanceService concordanceService, VocabularyTable? lastTable, string textSource,
        List<string> partitionVariables, string? partitionAttribute)
    {
        _concordance = concordanceService;
        _textSource = textSource;
        Title = _fr ? "Co-occurrences généralisées" : "Generalized co-occurrences";
        Width = 900;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (lastTable is not null)
            _words.Text = string.Join(Environment.NewLine, lastTable.Rows.OrderByDescending(r => r.Total).Take(30).Select(r => r.Signature));
        _partition.Items.Add("");
        foreach (var v in partitionVariables) _partition.Items.Add(v);
        _partition.SelectedItem = partitionAttribute is not null && partitionVariables.Contains(partitionAttribute) ? partitionAttribute : "";

        var compute = new Button { Content = _fr ? "Calculer" : "Compute", MinWidth = 90 };
        compute.Click += async (_, _) => await ComputeAsync();
        _matrix.MouseDoubleClick += async (_, _) => await ShowCellLinesAsync();

        var options = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        options.Children.Add(new TextBlock { Text = _fr ? "Gauche" : "Left", VerticalAlignment = VerticalAlignment.Center });
        options.Children.Add(_left);
        options.Children.Add(new TextBlock { Text = _fr ? "Droite" : "Right", VerticalAlignment = VerticalAlignment.Center });
        options.Children.Add(_right);
        options.Children.Add(new TextBlock { Text = "Partition", VerticalAlignment = VerticalAlignment.Center });
        options.Children.Add(_partition);
        options.Children.Add(compute);

        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = _fr ? "Mots (un par ligne) :" : "Words (one per line):" });
        top.Children.Add(_words);
        top.Children.Add(options);
        top.Children.Add(_status);
        var dock = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_lines, Dock.Bottom);
        dock.Children.Add(top);
        dock.Children.Add(_lines);
        dock.Children.Add(_matrix);
        Content = dock;
    }

    private List<string> Words => _words.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim())
        .Where(w => w.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static int WindowSize(TextBox box) => int.TryParse(box.Text, out int n) && n >= 1 ? n : 10;

    private async Task ComputeAsync()
    {
        var words = Words;
        if (words.Count == 0 || !File.Exists(_textSource))
        {
            _status.Text = words.Count == 0 ? (_fr ? "Liste de mots vide." : "Word list is empty.") : (_fr ? "Fichier source introuvable." : "Source file not found.");
            return;
        }
        int left = WindowSize(_left), right = WindowSize(_right);
        var matrix = await Task.Run(() => MainWindow.ComputeGenCoocMatrix(_textSource, words, left, right));
        var table = new DataTable();
        table.Columns.Add("·", typeof(string));
        foreach (var w in words) table.Columns.Add(w, typeof(int));
        for (int i = 0; i < words.Count; i++)
            table.Rows.Add(new object[] { words[i] }.Concat(words.Select(w => (object)matrix[i][w])).ToArray());
        _matrix.ItemsSource = table.DefaultView;
        _status.Text = $"{words.Count} × {words.Count} — {matrix.Sum(r => r.Values.Sum())} co-occurrences";
    }

    private async Task ShowCellLinesAsync()
    {
        if (_matrix.CurrentCell.Item is not DataRowView row || _matrix.CurrentCell.Column?.Header is not string other || other == "·") return;
        var word = (string)row[0];
        string? partition = _partition.SelectedItem as string is { Length: > 0 } p ? p : null;
        try
        {
            var result = await _concordance.BuildAsync(new ConcordanceRequest(_textSource, word, WindowSize(_left), WindowSize(_right),
                MaxLines: 5000, PartitionAttribute: partition));
            var hits = result.Lines.Where(l => (l.LeftContext + " " + l.RightContext)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(t => string.Equals(t.Trim(',', '.', ';', ':', '!', '?'), other, StringComparison.OrdinalIgnoreCase)))
                .Select(l => (l.Partition.Length > 0 ? "[" + l.Partition + "] " : "") + l.LeftContext + " [" + l.Keyword + "] " + l.RightContext).ToList();
            _lines.ItemsSource = hits;
            _status.Text = $"{word} / {other} : {hits.Count}";
        }
        catch (Exception ex)
        {
            _status.Text = (_fr ? "Erreur : " : "Error: ") + ex.Message;
        }
    }
}
