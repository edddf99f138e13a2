/*
 * Lets the user narrow a vocabulary table's words by frequency, length, rank cutoff and regex
 * pattern, tick the ones to use, and write those ticks back to the table. The constructor ranks
 * the table rows by descending total, sizes the sliders from that ranking, then runs the first
 * filter pass. Sliders, text boxes and buttons all end in ApplyFilters, which rebuilds the visible
 * list and the labels. A shared _suppressEvents flag keeps programmatic value changes from
 * re-entering the change handlers. Apply copies the visible rows' ticks onto the table and closes
 * with a true result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TextObserver.Core;

namespace TextObserver.Wpf;

public sealed partial class FilteredWordsWindow : Window
{
    private readonly VocabularyTable _table;
    /// <summary>
    /// Every table row ranked by descending total; _viewRows is the subset left by the current
    /// filters, and only that subset is touched by select, deselect, apply and export.
    /// </summary>
    private List<FilterWordRow> _allRows = [];
    private List<FilterWordRow> _viewRows = [];
    /// <summary>
    /// Set while code itself changes a slider or box, so the change handlers skip their work
    /// instead of recursing or filtering half-updated inputs.
    /// </summary>
    private bool _suppressEvents;

    public FilteredWordsWindow(VocabularyTable table)
    {
        _table = table;
        InitializeComponent();
        ApplyLanguage(MainWindow.IsFrenchUiStatic());
        // BuildRows must run before UpdateSliderMaxima, because the slider maxima are read from
        // _allRows.
        BuildRows();
        UpdateSliderMaxima();
        ApplyFilters();
    }

    private void ApplyLanguage(bool fr)
    {
        Title       = fr ? "Mots filtrés" : "Filtered Words";
        ActionHint.Text = fr ? "Cochez les mots à utiliser. Seuls les mots cochés seront sélectionnés dans la recherche."
                             : "Check the words to use. Only checked words will be selected in the search.";
        StatusLabel.Text = fr ? "Réglez les filtres pour trouver les mots à cocher." : "Set filters to find words to check.";
    }

    private void BuildRows()
    {
        if (_table.Rows.Count == 0) return;
        // The floor of 1 avoids dividing by zero when every total is 0. For example, a total of 30
        // against a maximum of 120 gives a bar 30/120*120 = 30 wide, and the floor of 2 keeps very
        // rare words visible.
        double maxFreq = Math.Max(1, _table.Rows.Max(r => r.Total));
        _allRows = _table.Rows.OrderByDescending(r => r.Total).Select((r, i) => new FilterWordRow
        {
            Rank         = i + 1,
            Signature    = r.Signature,
            Total        = r.Total,
            FreqBarWidth = Math.Max(2, r.Total / maxFreq * 120),
            IsSelected   = r.Selected,
            VocabRow     = r
        }).ToList();
    }

    private void UpdateSliderMaxima()
    {
        if (_allRows.Count == 0) return;
        int maxFreq = _allRows.Max(r => r.Total);
        _suppressEvents = true;
        MinFreqSlider.Maximum = maxFreq;
        MaxFreqSlider.Maximum = maxFreq;
        // The maximum slider and the top-N slider start at their full values so that the first
        // view shows every word.
        MaxFreqSlider.Value   = maxFreq;
        TopNSlider.Maximum    = _allRows.Count;
        TopNSlider.Value      = _allRows.Count;
        _suppressEvents       = false;
    }

    private void ApplyFilters()
    {
        // Text that does not parse, such as "∞", means no limit. Lower bounds are clamped to at
        // least 1, so "0" in the top-N box yields a single row.
        int minFreq = int.TryParse(MinFreqBox.Text, out int mf) ? Math.Max(1, mf) : 1;
        int maxFreq = int.TryParse(MaxFreqBox.Text, out int Mf) ? Mf : int.MaxValue;
        int topN    = int.TryParse(TopNBox.Text,    out int tn) ? Math.Max(1, tn) : int.MaxValue;
        int minLen  = int.TryParse(MinLenBox.Text,  out int ml) ? Math.Max(1, ml) : 1;
        int maxLen  = int.TryParse(MaxLenBox.Text,  out int Ml) ? Ml : int.MaxValue;

        Regex? patternRx = null;
        if (!string.IsNullOrWhiteSpace(PatternBox.Text))
        {
            // An invalid pattern, which is common while it is still being typed, leaves patternRx
            // null, so no pattern filtering happens.
            try { patternRx = new Regex(PatternBox.Text, RegexOptions.IgnoreCase); } catch { }
        }

        // Take runs after the other filters, so topN counts matching rows in rank order. For
        // example, a minimum length of 5 with top 10 gives the ten highest-ranked words of at
        // least five letters.
        _viewRows = _allRows
            .Where(r => r.Total >= minFreq && r.Total <= maxFreq)
            .Where(r => r.Length >= minLen && r.Length <= maxLen)
            .Where(r => patternRx is null || patternRx.IsMatch(r.Signature))
            .Take(topN)
            .ToList();

        // A new list is assigned each time, so the grid rebinds and shows changed ticks.
        WordGrid.ItemsSource = _viewRows;

        bool fr = MainWindow.IsFrenchUiStatic();
        int sel = _viewRows.Count(r => r.IsSelected);
        CountLabel.Text = fr
            ? $"{_viewRows.Count} mots correspondent  ·  {sel} cochés  /  {_allRows.Count} total"
            : $"{_viewRows.Count} words match  ·  {sel} checked  /  {_allRows.Count} total";
        StatusLabel.Text = fr
            ? $"Filtres : fréq {minFreq}–{(maxFreq == int.MaxValue ? "∞" : maxFreq.ToString())}, longueur {minLen}–{(maxLen == int.MaxValue ? "∞" : maxLen.ToString())}, {(topN >= int.MaxValue ? "∞" : $"top {topN}")}"
            : $"Filters: freq {minFreq}–{(maxFreq == int.MaxValue ? "∞" : maxFreq.ToString())}, len {minLen}–{(maxLen == int.MaxValue ? "∞" : maxLen.ToString())}, {(topN >= int.MaxValue ? "∞" : $"top {topN}")}";
    }

    private void Filter_Changed(object? sender, TextChangedEventArgs e)
    {
        // Also returns during InitializeComponent, because _allRows stays empty until BuildRows
        // runs.
        if (_suppressEvents || _allRows.Count == 0) return;
        ApplyFilters();
    }

    private void MinFreqSlider_Changed(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressEvents) return;
        _suppressEvents = true;
        // The flag stops Filter_Changed from filtering on this box edit, so ApplyFilters runs
        // once, below.
        MinFreqBox.Text = ((int)MinFreqSlider.Value).ToString();
        _suppressEvents = false;
        ApplyFilters();
    }

    private void MaxFreqSlider_Changed(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressEvents) return;
        _suppressEvents = true;
        MaxFreqBox.Text = ((int)MaxFreqSlider.Value).ToString();
        _suppressEvents = false;
        ApplyFilters();
    }

    private void TopNSlider_Changed(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressEvents) return;
        _suppressEvents = true;
        int v = (int)TopNSlider.Value;
        // At its maximum the slider writes "∞", which fails to parse in ApplyFilters and so means
        // no cutoff.
        TopNBox.Text = v >= _allRows.Count ? "∞" : v.ToString();
        _suppressEvents = false;
        ApplyFilters();
    }

    private void SelectAll_Click(object? sender, RoutedEventArgs e)
    {
        // Only the visible rows change; rerunning the filters refreshes the checked count.
        foreach (var r in _viewRows) r.IsSelected = true;
        ApplyFilters();
    }

    private void DeselectAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var r in _viewRows) r.IsSelected = false;
        ApplyFilters();
    }

    private void Reset_Click(object? sender, RoutedEventArgs e)
    {
        // The "∞" entries parse as unbounded limits, and the flag keeps each edit from triggering
        // its own filter pass.
        _suppressEvents = true;
        MinFreqBox.Text  = "1";
        MaxFreqBox.Text  = "∞";
        TopNBox.Text     = "∞";
        MinLenBox.Text   = "1";
        MaxLenBox.Text   = "∞";
        PatternBox.Text  = "";
        MinFreqSlider.Value = 1;
        MaxFreqSlider.Value = MaxFreqSlider.Maximum;
        TopNSlider.Value    = TopNSlider.Maximum;
        _suppressEvents     = false;

        // Every row is ticked again, including rows the old filters hid.
        foreach (var r in _allRows) r.IsSelected = true;
        ApplyFilters();
    }

    private void Apply_Click(object? sender, RoutedEventArgs e)
    {
        // Matching ignores case, so a table row whose signature differs only in case takes the
        // tick of the visible row.
        var selectedSigs = _viewRows.ToDictionary(r => r.Signature, r => r.IsSelected, StringComparer.OrdinalIgnoreCase);
        foreach (var row in _table.Rows)
        {
            if (selectedSigs.TryGetValue(row.Signature, out bool chosen))
                row.Selected = chosen;
            else
                row.Selected = false;   // word not in filtered view → deselect
        }
        int selected = _table.Rows.Count(r => r.Selected);
        bool fr = MainWindow.IsFrenchUiStatic();
        StatusLabel.Text = fr
            ? $"{selected} mots sélectionnés sur {_table.Rows.Count}"
            : $"{selected} words selected of {_table.Rows.Count}";
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ExportCsv_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter   = "CSV|*.csv",
            FileName = "filtered_words.csv"
        };
        // ShowDialog returns a nullable bool, and anything but true means the user cancelled.
        if (dlg.ShowDialog(this) != true) return;

        var sb = new StringBuilder();
        sb.AppendLine("rank,signature,freq,selected");
        // Writes only the current view in rank order, with 1 or 0 for the tick.
        foreach (var r in _viewRows)
            sb.AppendLine($"{r.Rank},{r.Signature},{r.Total},{(r.IsSelected ? 1 : 0)}");
        File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
        StatusLabel.Text = MainWindow.IsFrenchUiStatic() ? $"Exporté → {dlg.FileName}" : $"Exported → {dlg.FileName}";
    }
}
