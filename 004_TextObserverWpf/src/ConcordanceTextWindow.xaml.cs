/*
 * Shows one concordance entry at a time as a run of corpus tokens around that entry's token, with
 * the focal token and other matches of the entry's keyword highlighted, and lets the user step
 * through entries and search inside the shown excerpt. The corpus token stream is resolved and
 * loaded lazily on the first successful LoadCurrent and reused for every later entry. All entry
 * navigation passes through GoTo, which rebuilds the FlowDocument and resets search state. Search
 * results are TextRanges into the current document, so they are discarded whenever LoadCurrent
 * swaps the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Media = System.Windows.Media;
using TextObserver.Core;

namespace TextObserver.Wpf;

public partial class ConcordanceTextWindow : Window
{
    private readonly string _corpusPath;
    /// <summary>
    /// Copied into a list so indexing stays stable; when it is non-empty, _index always lies inside
    /// it.
    /// </summary>
    private readonly List<Entry> _entries;
    private readonly bool _fr;
    private readonly List<TextRange> _searchHits = [];
    /// <summary>
    /// Stays null until a load succeeds, so a later LoadCurrent after a failed resolve or load
    /// tries again.
    /// </summary>
    private CorpusTokenStream? _stream;
    private string? _textPath;
    private int _index;
    /// <summary>
    /// -1 means no hit is selected yet: the first forward step lands on 0 and the first backward
    /// step wraps to the last hit.
    /// </summary>
    private int _searchHitIndex = -1;
    /// <summary>
    /// The needle that built _searchHits, compared case-insensitively, so retyping a search with
    /// only its case changed reuses the existing hits.
    /// </summary>
    private string _lastSearch = string.Empty;

    public ConcordanceTextWindow(string corpusPath, IEnumerable<Entry> entries, int startIndex)
    {
        InitializeComponent();
        _fr = MainWindow.IsFrenchUiStatic();
        _corpusPath = corpusPath;
        _entries = entries.ToList();
        // The upper bound Math.Max(0, count - 1) keeps the clamp range valid for an empty list:
        // startIndex 7 with 5 entries gives 4, and with no entries it gives 0, which LoadCurrent
        // guards before indexing.
        _index = Math.Clamp(startIndex, 0, Math.Max(0, _entries.Count - 1));
        ApplyLanguage();
        // Building the excerpt waits for Loaded; all fields it reads are already set above.
        Loaded += (_, _) => LoadCurrent();
    }

    private void ApplyLanguage()
    {
        Title = _fr ? "Élément d’analyse en contexte" : "Concordance focal text";
        SourceLabel.Text = _fr ? "Source :" : "Source:";
        SearchLabel.Text = _fr ? "Rechercher :" : "Find:";
        SearchButton.Content = _fr ? "Aller" : "Go";
        SearchNextButton.ToolTip = _fr ? "Occurrence suivante" : "Next occurrence";
        SearchPrevButton.ToolTip = _fr ? "Occurrence précédente" : "Previous occurrence";
        FirstButton.ToolTip = _fr ? "Première occurrence" : "First occurrence";
        PrevButton.ToolTip = _fr ? "Occurrence précédente" : "Previous occurrence";
        NextButton.ToolTip = _fr ? "Occurrence suivante" : "Next occurrence";
        LastButton.ToolTip = _fr ? "Dernière occurrence" : "Last occurrence";
    }

    private void LoadCurrent()
    {
        if (_entries.Count == 0)
        {
            ShowMessage(_fr ? "Aucune occurrence à afficher." : "No concordance entries to display.");
            return;
        }

        try
        {
            // Exceptions from Resolve or Load are shown in the viewer and leave _stream null, so
            // the next navigation retries.
            if (_stream is null)
            {
                _textPath = CorpusTextSource.Resolve(_corpusPath);
                if (_textPath is null)
                {
                    ShowMessage(CorpusTextSource.NoTextSourceMessage(_corpusPath, _fr));
                    return;
                }

                _stream = CorpusTokenStream.Load(_textPath);
            }
        }
        catch (Exception ex)
        {
            ShowMessage((_fr ? "Impossible d’ouvrir la source du corpus :\n" : "Could not open corpus text source:\n") + ex.Message);
            return;
        }

        // _stream is non-null here because every path that leaves it null has already returned.
        var entry = _entries[_index];
        var excerpt = _stream.GetWindow(entry.TokenIndex, 250);
        var paragraph = new Paragraph
        {
            LineHeight = 24,
            TextAlignment = TextAlignment.Justify,
        };

        for (var i = 0; i < excerpt.Tokens.Count; i++)
        {
            var token = excerpt.Tokens[i];
            // One Run per token plus a trailing space keeps inline index equal to token index,
            // which ScrollFocusIntoView relies on to find the focal run.
            var run = new Run(token + " ");
            // The focal token takes priority; any other token equal to the keyword ignoring case
            // gets OtherHitBrush, so keyword "house" also marks "House" elsewhere in the excerpt.
            if (i == excerpt.FocusOffset)
            {
                run.FontWeight = FontWeights.Bold;
                run.Background = FocusBrush;
                run.Foreground = Brushes.Black;
            }
            else if (!string.IsNullOrEmpty(entry.Keyword) && string.Equals(token, entry.Keyword, StringComparison.OrdinalIgnoreCase))
            {
                run.Background = OtherHitBrush;
                run.Foreground = Brushes.Black;
            }

            paragraph.Inlines.Add(run);
        }

        var document = new FlowDocument(paragraph)
        {
            FontFamily = new FontFamily("Aptos, Segoe UI"),
            FontSize = 14,
            PagePadding = new Thickness(14),
        };
        TextViewer.Document = document;
        // The old hits point into the replaced document; clearing _lastSearch forces the next
        // search to collect hits afresh.
        _searchHits.Clear();
        _searchHitIndex = -1;
        _lastSearch = string.Empty;

        // The entry's own partition wins, and the excerpt's partition is only the fallback.
        var partition = string.IsNullOrEmpty(entry.Partition) ? excerpt.Partition : entry.Partition;
        var sourcePath = _textPath ?? _corpusPath;
        SourceTextBox.Text = string.IsNullOrEmpty(partition)
            ? $"{sourcePath} - {(_fr ? "occurrence" : "occurrence")} {entry.TokenIndex}"
            : $"{sourcePath} - {(_fr ? "partition" : "partition")} {partition} - {(_fr ? "occurrence" : "occurrence")} {entry.TokenIndex}";
        UpdateNavigationState();
        ScrollFocusIntoView(paragraph, excerpt.FocusOffset);
    }

    private void ShowMessage(string message)
    {
        // Messages replace the whole document, so nothing from a previous excerpt remains visible.
        TextViewer.Document = new FlowDocument(new Paragraph(new Run(message)) { FontSize = 14, LineHeight = 22 })
        {
            PagePadding = new Thickness(16),
        };
        PositionProgress.Value = 0;
    }

    private void ScrollFocusIntoView(Paragraph paragraph, int focusOffset)
    {
        if (paragraph.Inlines.Count == 0)
        {
            return;
        }

        // The clamp keeps an out-of-range focus offset on the first or last run instead of
        // skipping the scroll.
        var target = paragraph.Inlines.ElementAtOrDefault(Math.Clamp(focusOffset, 0, paragraph.Inlines.Count - 1));
        if (target is null)
        {
            return;
        }

        // Queued at Background priority so it runs after the new document has been laid out;
        // errors from BringIntoView are swallowed so a failed scroll never blocks navigation.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                target.BringIntoView();
            }
            catch
            {
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void UpdateNavigationState()
    {
        var count = _entries.Count;
        PositionLabel.Text = _fr ? $"Év. {_index + 1} de {count}" : $"Év. {_index + 1} von {count}";
        // Position maps to 0–100: index 2 of 5 entries gives 2 / 4 * 100 = 50; a single entry
        // shows 100 and avoids dividing by zero.
        PositionProgress.Value = count <= 1 ? 100 : (double)_index / (count - 1) * 100d;
        FirstButton.IsEnabled = PrevButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = LastButton.IsEnabled = _index < count - 1;
    }

    private void GoTo(int index)
    {
        if (_entries.Count == 0)
        {
            return;
        }

        var clamped = Math.Clamp(index, 0, _entries.Count - 1);
        // Staying on the same entry skips the reload, so the current search selection and
        // highlights survive.
        if (clamped == _index)
        {
            return;
        }

        _index = clamped;
        LoadCurrent();
    }

    private void First_Click(object sender, RoutedEventArgs e)
    {
        GoTo(0);
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        GoTo(_index - 1);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        GoTo(_index + 1);
    }

    private void Last_Click(object sender, RoutedEventArgs e)
    {
        GoTo(_entries.Count - 1);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        RunSearch(advance: true);
    }

    private void SearchNext_Click(object sender, RoutedEventArgs e)
    {
        RunSearch(advance: true);
    }

    private void SearchPrev_Click(object sender, RoutedEventArgs e)
    {
        RunSearch(advance: false);
    }

    private void SearchTextBox_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            RunSearch(advance: true);
        }
    }

    private void RunSearch(bool advance)
    {
        var needle = SearchTextBox.Text?.Trim() ?? string.Empty;
        if (needle.Length == 0 || TextViewer.Document is null)
        {
            return;
        }

        // Hits are collected only when the needle changes; repeated Go or Enter presses just step
        // through them.
        if (!string.Equals(needle, _lastSearch, StringComparison.OrdinalIgnoreCase))
        {
            CollectSearchHits(needle);
            _lastSearch = needle;
            _searchHitIndex = -1;
        }

        if (_searchHits.Count == 0)
        {
            PositionLabel.Text = _fr
                ? $"Aucun hit de recherche pour « {needle} »."
                : $"No search hit for \"{needle}\".";
            return;
        }

        // Steps wrap around: with 3 hits, forward from 2 gives 0, and backward from -1 gives (-2 +
        // 3) % 3 = 2, the last hit.
        _searchHitIndex = advance
            ? (_searchHitIndex + 1) % _searchHits.Count
            : (_searchHitIndex - 1 + _searchHits.Count) % _searchHits.Count;
        var range = _searchHits[_searchHitIndex];
        // Selecting the range marks the current hit, and its paragraph is scrolled into view.
        TextViewer.Selection?.Select(range.Start, range.End);
        range.Start.Paragraph?.BringIntoView();
        PositionLabel.Text = _fr
            ? $"Év. {_index + 1} de {_entries.Count} · hit {_searchHitIndex + 1} / {_searchHits.Count}"
            : $"Év. {_index + 1} von {_entries.Count} · hit {_searchHitIndex + 1} / {_searchHits.Count}";
    }

    private void CollectSearchHits(string needle)
    {
        // Only ranges still carrying the shared SearchHitBrush instance (compared by reference)
        // are reset, so other backgrounds are left alone.
        foreach (var hit in _searchHits)
        {
            if (hit.GetPropertyValue(TextElement.BackgroundProperty) as Media.Brush == SearchHitBrush)
            {
                hit.ApplyPropertyValue(TextElement.BackgroundProperty, null);
            }
        }

        _searchHits.Clear();
        if (TextViewer.Document is null)
        {
            return;
        }

        // Walks the document by context positions, skipping element boundaries and scanning each
        // text run's content.
        var pointer = TextViewer.Document.ContentStart;
        while (pointer is not null && pointer.CompareTo(TextViewer.Document.ContentEnd) < 0)
        {
            if (pointer.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text)
            {
                pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                continue;
            }

            var text = pointer.GetTextInRun(LogicalDirection.Forward);
            // The run end is captured before highlighting, because applying a background splits
            // the run into new elements.
            var runEnd = pointer.GetPositionAtOffset(text.Length);
            var runHits = new List<TextRange>();
            var offset = 0;
            while (offset < text.Length)
            {
                // Matches are searched within a single run's text; offset jumps past each match,
                // so "aa" is found once in "aaa".
                var index = text.IndexOf(needle, offset, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    break;
                }

                var start = pointer.GetPositionAtOffset(index);
                var end = start?.GetPositionAtOffset(needle.Length);
                if (start is not null && end is not null)
                {
                    runHits.Add(new TextRange(start, end));
                }

                offset = index + needle.Length;
            }

            // Highlights are applied from the last hit back, so splitting the run never shifts the
            // offsets of hits not yet highlighted.
            for (var i = runHits.Count - 1; i >= 0; i--)
            {
                runHits[i].ApplyPropertyValue(TextElement.BackgroundProperty, SearchHitBrush);
            }

            _searchHits.AddRange(runHits);
            // Scanning resumes after the run just processed, so its own highlighted pieces are not
            // rescanned.
            pointer = (runEnd ?? pointer).GetNextContextPosition(LogicalDirection.Forward);
        }
    }

    /// <summary>
    /// TokenIndex is the entry's position in the corpus token stream; Keyword and Partition may be
    /// empty, which disables keyword highlighting or falls back to the excerpt's partition.
    /// </summary>
    public sealed record Entry(int TokenIndex, string Keyword, string Partition);

    /// <summary>
    /// Static, shared brushes; CollectSearchHits depends on SearchHitBrush being a single instance
    /// for its reference comparison.
    /// </summary>
    private static readonly Media.Brush FocusBrush = new SolidColorBrush(Media.Color.FromRgb(242, 121, 1));
    private static readonly Media.Brush OtherHitBrush = new SolidColorBrush(Media.Color.FromRgb(255, 241, 118));
    private static readonly Media.Brush SearchHitBrush = new SolidColorBrush(Media.Color.FromRgb(155, 209, 255));
}
