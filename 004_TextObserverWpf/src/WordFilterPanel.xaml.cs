/*
 * A WPF panel that lists vocabulary rows, each with a check box. The user can narrow the visible
 * rows by substring or regex search, and can change which rows are checked by frequency range, by
 * select, deselect or invert over the visible rows, or by a regex selector. LoadTable must run
 * first: it builds the row collection, its filtered view and the baseline selection. Every
 * checked-state change on a row restarts a 150 ms debounce, and the preview then raises
 * SelectionChanged only if the checked set differs from the one last sent. Apply raises it at
 * once, and Revert restores the load-time filter and raises it with null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using TextObserver.Core;

namespace TextObserver.Wpf;

public partial class WordFilterPanel : UserControl
{
    /// <summary>
    /// Replaced as a whole by each LoadTable call; only the rows created there are subscribed for
    /// change notification.
    /// </summary>
    private ObservableCollection<WordItem> _allItems = new();
    /// <summary>
    /// Largest Total in the loaded table, never below 1. It is the divisor for bar widths and the
    /// default upper bound shown in MaxFreqBox.
    /// </summary>
    private int _corpusMaxFreq = 1;
    private ICollectionView? _view;
    /// <summary>
    /// Comma-separated filter given to LoadTable, parsed again by Revert to restore the checks.
    /// </summary>
    private string _originalFilter = "";
    /// <summary>
    /// Selection last passed out by Apply. It is null after a load or revert, and an empty array
    /// when every row or no row was checked.
    /// </summary>
    private IReadOnlyList<string>? _appliedSelection;
    private readonly DispatcherTimer _previewDebounceTimer;
    /// <summary>
    /// Set of words last sent or seeded, compared ordinally, so FirePreview can skip an unchanged
    /// selection.
    /// </summary>
    private HashSet<string>? _lastFiredSelection;
    private bool _isFrench;

    /// <summary>
    /// Receives null on revert, an empty list when all or none are checked, and otherwise the
    /// checked words.
    /// </summary>
    public Action<IReadOnlyList<string>?>? SelectionChanged;
    public Action<IReadOnlyList<string>>? RecalculateRequested;
    public Action<IReadOnlyList<string>>? RecalculateAnimatedRequested;

    public WordFilterPanel()
    {
        InitializeComponent();
        // SchedulePreview restarts this timer on every change, so the preview runs 150 ms after
        // the last change; the tick stops the timer so it fires once.
        _previewDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _previewDebounceTimer.Tick += (_, _) => { _previewDebounceTimer.Stop(); FirePreview(); };
    }

    /// <summary>
    /// Only the texts set here switch at once; other messages read _isFrench when they are next
    /// shown.
    /// </summary>
    public void ApplyLanguage(bool fr)
    {
        _isFrench = fr;
        EmptyStateText.Text = fr ? Strings.WfPanelEmpty.Fr : Strings.WfPanelEmpty.En;
        RecalculateBtn.Content = fr ? Strings.WfPanelBtnRecalc.Fr : Strings.WfPanelBtnRecalc.En;
        RecalculateBtn.ToolTip = fr ? Strings.WfPanelBtnRecalcTip.Fr : Strings.WfPanelBtnRecalcTip.En;
        RecalculateAnimBtn.Content = fr ? Strings.WfPanelBtnRecalcAnim.Fr : Strings.WfPanelBtnRecalcAnim.En;
        RecalculateAnimBtn.ToolTip = fr ? Strings.WfPanelBtnRecalcAnimTip.Fr : Strings.WfPanelBtnRecalcAnimTip.En;
    }

    // ── Load ─────────────────────────────────────────────────────────────────

    public void LoadTable(VocabularyTable table, string currentFilter)
    {
        // A debounce tick still armed from edits made to the previously loaded
        // table would otherwise fire FirePreview with that table's selection.
        // Drop pending edits on rebind.
        _previewDebounceTimer.Stop();

        _originalFilter = currentFilter;

        // Matching is case-insensitive, so "Foo" in the filter checks the row "foo". An empty or
        // blank filter checks every row.
        var preChecked = new HashSet<string>(
            currentFilter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
        bool anyPreChecked = preChecked.Count > 0;

        // Example: totals 5, 20 and 40 give a maximum of 40, so the row with 20 gets a bar 20 / 40
        // × 62 = 31 wide. Math.Max keeps the divisor at 1 when every total is zero or less.
        _corpusMaxFreq = table.Rows.Count > 0
            ? table.Rows.Max(r => r.Total)
            : 1;
        _corpusMaxFreq = Math.Max(_corpusMaxFreq, 1);

        _allItems = new ObservableCollection<WordItem>(
            table.Rows.Select(r => new WordItem
            {
                Word            = r.Signature,
                TotalFrequency  = r.Total,
                FreqBarWidth    = (double)r.Total / _corpusMaxFreq * 62.0,
                IsSelected      = anyPreChecked ? preChecked.Contains(r.Signature) : true
            }));

        // Bulk changes from the buttons raise one event per row, but the debounce restart
        // collapses them into a single preview.
        foreach (var item in _allItems)
            item.PropertyChanged += (_, _) => { UpdateStatus(); SchedulePreview(); };

        // The default view of the new collection has no sort descriptions, so a sort chosen for
        // the previous table is not kept.
        _view = CollectionViewSource.GetDefaultView(_allItems);
        // This predicate re-runs for every row on every search-box keystroke
        // (SearchBox_TextChanged → _view.Refresh()).
        _view.Filter = FilterPredicate;
        WordList.ItemsSource = _view;

        // Only the box texts are reset; the range is applied to the checks only by the apply-range
        // button.
        MinFreqBox.Text = Strings.WfPanelFreqMinDefault;
        MaxFreqBox.Text = _corpusMaxFreq.ToString();
        _appliedSelection = null;

        // Seed the debounce baseline with the initial selection so that a
        // preview of that same selection is not fired again.
        // _lastFiredSelection is only advanced when FirePreview or Apply actually fires.
        _lastFiredSelection = new HashSet<string>(
            _allItems.Where(i => i.IsSelected).Select(i => i.Word), StringComparer.Ordinal);

        EmptyStateText.Visibility = Visibility.Collapsed;
        UpdateStatus();
    }

    // ── Preview debounce ──────────────────────────────────────────────────────

    private void SchedulePreview()
    {
        _previewDebounceTimer.Stop();
        _previewDebounceTimer.Start();
    }

    private void FirePreview()
    {
        // Reads every row, including rows hidden by the search box.
        var checkedList = _allItems.Where(i => i.IsSelected).Select(i => i.Word).ToList();
        var incoming    = new HashSet<string>(checkedList, StringComparer.Ordinal);

        // Skip if nothing changed since last fire (e.g. toggled and toggled back within the window)
        if (_lastFiredSelection is not null && incoming.SetEquals(_lastFiredSelection))
            return;

        _lastFiredSelection = incoming;
        // All-or-none collapses to an empty array. Example: with 3 of 3 rows checked, an empty
        // array is sent.
        SelectionChanged?.Invoke(
            checkedList.Count == _allItems.Count || checkedList.Count == 0
                ? Array.Empty<string>()
                : checkedList);
    }

    // ── Filter ───────────────────────────────────────────────────────────────

    private bool FilterPredicate(object obj)
    {
        if (obj is not WordItem item) return false;
        string query = SearchBox.Text.Trim();
        // An empty query shows every row.
        if (string.IsNullOrEmpty(query)) return true;

        if (RegexToggle.IsChecked == true)
        {
            try { return Regex.IsMatch(item.Word, query, RegexOptions.IgnoreCase); }
            catch { return true; }   // invalid pattern → don't hide anything
        }
        // Plain mode is a case-insensitive substring test on the word.
        return item.Word.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    { _view?.Refresh(); UpdateStatus(); }

    private void RegexToggle_Changed(object sender, RoutedEventArgs e)
    {
        _view?.Refresh(); UpdateStatus();
        // A blue border marks regex mode in the search box.
        SearchBox.BorderBrush = RegexToggle.IsChecked == true
            ? Brushes.SteelBlue
            : SystemColors.ControlDarkBrush;
    }

    // ── Frequency range ───────────────────────────────────────────────────────

    private void ApplyFreqRange_Click(object sender, RoutedEventArgs e)
    {
        // A blank box leaves its bound open: min 1, max int.MaxValue.
        int min = 1, max = int.MaxValue;

        if (!string.IsNullOrWhiteSpace(MinFreqBox.Text))
        {
            // Text that does not parse, or a value below 1, marks the box red and leaves the
            // checks unchanged. The max box is not checked in that case.
            if (!int.TryParse(MinFreqBox.Text.Trim(), out min) || min < 1)
            { MinFreqBox.BorderBrush = Brushes.Red; return; }
        }
        MinFreqBox.ClearValue(Control.BorderBrushProperty);

        if (!string.IsNullOrWhiteSpace(MaxFreqBox.Text))
        {
            if (!int.TryParse(MaxFreqBox.Text.Trim(), out max) || max < 1)
            { MaxFreqBox.BorderBrush = Brushes.Red; return; }
        }
        MaxFreqBox.ClearValue(Control.BorderBrushProperty);

        // If min is greater than max, min drops to max. Example: min 50 and max 10 select only
        // rows whose total is exactly 10.
        if (min > max) min = max;
        // The range applies to all rows, visible or not, and unchecks every row outside it.
        foreach (var item in _allItems)
            item.IsSelected = item.TotalFrequency >= min && item.TotalFrequency <= max;

        UpdateStatus();
    }

    private void ResetFreqRange_Click(object sender, RoutedEventArgs e)
    {
        // Only restores the box texts and borders; the current checks stay as they are.
        MinFreqBox.Text = Strings.WfPanelFreqMinDefault;
        MaxFreqBox.Text = _corpusMaxFreq.ToString();
        MinFreqBox.ClearValue(Control.BorderBrushProperty);
        MaxFreqBox.ClearValue(Control.BorderBrushProperty);
    }

    // ── Sort ──────────────────────────────────────────────────────────────────

    private void SortAsc_Click(object sender, RoutedEventArgs e)  => ApplySort(ListSortDirection.Ascending);
    private void SortDesc_Click(object sender, RoutedEventArgs e) => ApplySort(ListSortDirection.Descending);

    private void ApplySort(ListSortDirection dir)
    {
        if (_view is null) return;
        _view.SortDescriptions.Clear();
        // The view sorts by the WordItem property whose name is this string, then redraws.
        _view.SortDescriptions.Add(new SortDescription(Strings.WfPanelColFreq, dir));
        _view.Refresh();
    }

    // ── Select / Deselect / Invert ────────────────────────────────────────────

    private void SelectAll_Click(object sender, RoutedEventArgs e)   => SetVisibleSelection(true);
    private void DeselectAll_Click(object sender, RoutedEventArgs e) => SetVisibleSelection(false);
    private void InvertAll_Click(object sender, RoutedEventArgs e)   => SetVisibleSelection(null);

    /// <summary>
    /// true checks, false unchecks, null inverts. Only rows passing the current search filter are
    /// touched.
    /// </summary>
    private void SetVisibleSelection(bool? value)
    {
        if (_view is null) return;
        // Enumerating the view yields only the filtered items, in the view's order.
        foreach (WordItem item in _view.Cast<object>().Cast<WordItem>())
            item.IsSelected = value ?? !item.IsSelected;
        UpdateStatus();
    }

    // ── Regex select / deselect ───────────────────────────────────────────────

    private void RegexAdd_Click(object sender, RoutedEventArgs e) => ApplyRegexSelector(select: true);
    private void RegexRemove_Click(object sender, RoutedEventArgs e) => ApplyRegexSelector(select: false);

    /// <summary>
    /// Unlike the search filter, this acts on all rows, hidden ones included, and counts only rows
    /// whose state really changes.
    /// </summary>
    private void ApplyRegexSelector(bool select)
    {
        string pattern = RegexSelectorBox.Text.Trim();
        if (string.IsNullOrEmpty(pattern))
        {
            RegexFeedbackText.Text = _isFrench ? Strings.WfPanelRegexEnterPattern.Fr : Strings.WfPanelRegexEnterPattern.En;
            RegexFeedbackText.Foreground = Brushes.OrangeRed;
            return;
        }

        Regex re;
        try
        {
            re = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            RegexSelectorBox.ClearValue(Control.BorderBrushProperty);
        }
        catch (ArgumentException)
        {
            RegexSelectorBox.BorderBrush = Brushes.Red;
            RegexFeedbackText.Text = _isFrench ? Strings.WfPanelRegexInvalid.Fr : Strings.WfPanelRegexInvalid.En;
            RegexFeedbackText.Foreground = Brushes.Red;
            return;
        }

        // Example: select mode with a pattern that matches 3 rows, one of them already checked,
        // gives changed = 2.
        int changed = 0;
        foreach (var item in _allItems)
        {
            if (re.IsMatch(item.Word) && item.IsSelected != select)
            {
                item.IsSelected = select;
                changed++;
            }
        }

        // Gray signals that the pattern matched nothing that needed changing.
        RegexFeedbackText.Foreground = changed > 0 ? Brushes.SteelBlue : Brushes.Gray;
        RegexFeedbackText.Text = select
            ? $"{(_isFrench ? Strings.TfvPanelRegexMatchSelectedFr.Fr : Strings.TfvPanelRegexMatchSelected.En)}{changed}"
              + (_isFrench ? Strings.TfvPanelRegexMatchSelectedFr.Word : Strings.TfvPanelRegexMatchSelected.Word)
            : $"{(_isFrench ? Strings.TfvPanelRegexMatchDeselectedFr.Fr : Strings.TfvPanelRegexMatchDeselected.En)}{changed}"
              + (_isFrench ? Strings.TfvPanelRegexMatchDeselectedFr.Word : Strings.TfvPanelRegexMatchDeselected.Word);
        UpdateStatus();
    }

    // ── Status ────────────────────────────────────────────────────────────────

    private void UpdateStatus()
    {
        // Returns early while StatusText is still unassigned, as can happen while
        // InitializeComponent is running.
        if (StatusText is null) return;
        int total   = _allItems.Count;
        int selected = _allItems.Count(i => i.IsSelected);
        // Visible counts only the rows that pass the current search filter.
        int visible  = _view?.Cast<object>().Cast<WordItem>().Count() ?? 0;
        bool filtered = !string.IsNullOrWhiteSpace(SearchBox?.Text);
        bool useRegex = RegexToggle?.IsChecked == true;

        string hiddenNote = filtered
            ? $" — {visible} visible for "
              + (useRegex ? "regex" : "\"")
              + SearchBox!.Text.Trim()
              + (useRegex ? "" : "\"")
            : "";

        // Example: "12 / 40 selected — 5 visible for "ab"".
        StatusText.Text = $"{selected} / {total} selected{hiddenNote}";
    }

    // ── Recalculate ──────────────────────────────────────────────────────────

    private void Recalculate_Click(object sender, RoutedEventArgs e)
    {
        var words = CheckedWordsOrWarn();
        if (words is not null) RecalculateRequested?.Invoke(words);
    }

    private void RecalculateAnimated_Click(object sender, RoutedEventArgs e)
    {
        var words = CheckedWordsOrWarn();
        if (words is not null) RecalculateAnimatedRequested?.Invoke(words);
    }

    /// <summary>
    /// Shared by both recalculate buttons. When nothing is checked, it shows a warning and returns
    /// null, so no request is raised.
    /// </summary>
    private List<string>? CheckedWordsOrWarn()
    {
        var words = _allItems.Where(i => i.IsSelected).Select(i => i.Word).ToList();
        if (words.Count == 0)
        {
            RegexFeedbackText.Text = _isFrench ? Strings.WfPanelNothingChecked.Fr : Strings.WfPanelNothingChecked.En;
            RegexFeedbackText.Foreground = Brushes.OrangeRed;
            return null;
        }
        return words;
    }

    // ── Apply ─────────────────────────────────────────────────────────────────

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Stops a pending preview so it cannot fire after this explicit apply.
        _previewDebounceTimer.Stop();

        var checkedList = _allItems.Where(i => i.IsSelected).Select(i => i.Word).ToList();
        // Advances the baseline so a later preview of the same set is skipped.
        _lastFiredSelection = new HashSet<string>(checkedList, StringComparer.Ordinal);

        _appliedSelection   = checkedList.Count == _allItems.Count || checkedList.Count == 0
            ? Array.Empty<string>()
            : checkedList;

        // Brief visual confirmation then back to normal
        ApplyBtn.Content = _isFrench ? Strings.WfPanelBtnApplied.Fr : Strings.WfPanelBtnApplied.En;
        // Each click creates its own timer; its tick restores the button label after 900 ms and
        // stops the timer.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        timer.Tick += (_, _) =>
        {
            ApplyBtn.Content = _isFrench ? Strings.WfPanelBtnApply.Fr : Strings.WfPanelBtnApply.En;
            timer.Stop();
        };
        timer.Start();

        SelectionChanged?.Invoke(_appliedSelection);
    }

    private void Revert_Click(object sender, RoutedEventArgs e)
    {
        // Parses the filter the same way LoadTable does, so the same rows end up checked.
        var originalSet = new HashSet<string>(
            _originalFilter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
        bool anyFiltered = originalSet.Count > 0;

        foreach (var item in _allItems)
            item.IsSelected = anyFiltered ? originalSet.Contains(item.Word) : true;

        _appliedSelection = null;
        // The loop above may have scheduled a preview. Stopping the timer and reseeding the
        // baseline cancels it, leaving the null event below as the only notification.
        _previewDebounceTimer.Stop();
        _lastFiredSelection = new HashSet<string>(
            _allItems.Where(i => i.IsSelected).Select(i => i.Word), StringComparer.Ordinal);

        UpdateStatus();
        SelectionChanged?.Invoke(null);
    }

    // ── Row model ─────────────────────────────────────────────────────────────

    public sealed class WordItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Word, frequency and bar width are fixed at creation; only IsSelected changes afterward.
        /// </summary>
        public string Word { get; init; } = "";
        public int    TotalFrequency { get; init; }
        public double FreqBarWidth   { get; init; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the current value raises no event, so it neither updates the status
                // nor schedules a preview.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
