/*
 * Shows a fixed text and steps through case-insensitive matches of the search box's string. Enter
 * and Next search forward and Previous searches backward, all through Find. Find keeps its
 * position in _searchFrom between calls and wraps around at either end.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TextObserver.Wpf;

/// <summary>
/// Text browser with find (Enter, Next, Previous).
/// </summary>
public partial class PartitionTextWindow : Window
{
    private readonly string _text;
    /// <summary>
    /// Holds the index just past the last forward match, or the start of the last backward match.
    /// </summary>
    private int _searchFrom;

    public PartitionTextWindow(string title, string text)
    {
        InitializeComponent();

        Title = title;
        _text = text ?? string.Empty;
        BodyTextBox.Text = _text;
        StatusTextBlock.Text = $"{_text.Length:N0} characters";
    }

    private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            Find(forward: true);
    }

    private void Next_Click(object sender, RoutedEventArgs e) => Find(forward: true);

    private void Prev_Click(object sender, RoutedEventArgs e) => Find(forward: false);

    private void Find(bool forward)
    {
        string needle = SearchTextBox.Text;
        if (string.IsNullOrEmpty(needle))
            return;

        int found;
        if (forward)
        {
            // The clamp keeps the start index valid after a match at the end. In "abcab" with
            // "ab", 5 becomes 4, the search fails and it wraps to 0.
            found = _text.IndexOf(needle, Math.Min(_searchFrom, Math.Max(0, _text.Length - 1)), StringComparison.OrdinalIgnoreCase);
            if (found < 0)
                found = _text.IndexOf(needle, 0, StringComparison.OrdinalIgnoreCase);
            _searchFrom = found >= 0 ? found + needle.Length : 0;
        }
        else
        {
            // Subtracting the needle length plus one skips the current match. From a match at 3 of
            // length 2, the backward search begins at index 2.
            int from = Math.Max(0, Math.Min(_searchFrom - needle.Length - 1, _text.Length - 1));
            found = _text.LastIndexOf(needle, from, StringComparison.OrdinalIgnoreCase);
            // The length check keeps the wrap-around start index from going negative on empty
            // text.
            if (found < 0 && _text.Length > 0)
                found = _text.LastIndexOf(needle, _text.Length - 1, StringComparison.OrdinalIgnoreCase);
            _searchFrom = found >= 0 ? found : 0;
        }

        if (found < 0)
        {
            StatusTextBlock.Text = "Not found";
            return;
        }

        BodyTextBox.Focus();
        BodyTextBox.Select(found, needle.Length);
        BodyTextBox.ScrollToLine(BodyTextBox.GetLineIndexFromCharacterIndex(found));
        StatusTextBlock.Text = $"Match at {found:N0} of {_text.Length:N0}";
    }
}
