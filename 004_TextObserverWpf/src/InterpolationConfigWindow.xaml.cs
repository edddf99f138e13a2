/*
 * Keeps a grid of checkbox rows in step with an InterpolationSequence, one row per step. When the
 * user ticks a box, that step's active flag is pushed into the sequence. Bulk buttons set the rows
 * quietly and then update the sequence in one call. After every change the summary label and the
 * Play button are refreshed. Playback and jumps go through the PlayFrom and JumpTo callbacks,
 * which the owner sets.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>
/// Lets the user decide, per recorded interpolation step, which corpus
/// versions form the animated timeline. The checkboxes drive the same
/// <see cref="InterpolationSequence"/> the animation player reads at play
/// time.
/// </summary>
public partial class InterpolationConfigWindow : Window
{
    private readonly InterpolationSequence _sequence;
    private readonly ObservableCollection<StepRow> _rows = new();

    /// <summary>Plays the selection starting at the given full-sequence index.</summary>
    public Action<int>? PlayFrom { get; set; }

    /// <summary>Called with the nearest active index before a version that was unticked.</summary>
    public Action<int>? JumpTo { get; set; }

    public InterpolationConfigWindow(InterpolationSequence sequence, IReadOnlyList<string> names)
    {
        InitializeComponent();
        _sequence = sequence;
        for (int i = 0; i < sequence.Count; i++)
        {
            // If names is shorter than the sequence, a fallback name is built from the index, so
            // index 2 becomes "v3".
            var row = new StepRow { Name = i < names.Count ? names[i] : $"v{i + 1}", Index = i };
            // The initial state is set quietly, so filling the grid does not write back into the
            // sequence.
            row.SetActiveQuiet(sequence.IsActive(i));
            row.ActiveChanged += OnRowActiveChanged;
            _rows.Add(row);
        }
        StepsGrid.ItemsSource = _rows;
        UpdateSummary();
    }

    private void OnRowActiveChanged(StepRow row)
    {
        _sequence.SetActive(row.Index, row.Active);
        // After unticking a step, the owner is moved to the nearest active step before it; a
        // negative result means there is none, so no jump happens.
        if (!row.Active)
        {
            var before = _sequence.ActiveBefore(row.Index);
            if (before >= 0) JumpTo?.Invoke(before);
        }
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        int active = _sequence.ActiveCount;
        SummaryLabel.Text = $"{active} active sur {_sequence.Count}";
        // Animating needs at least two active steps; with exactly one a hint is added, and with
        // zero only the count is shown.
        bool canPlay = active >= 2;
        PlaySelectionButton.IsEnabled = canPlay;
        if (!canPlay && active == 1)
            SummaryLabel.Text += " — en sélectionner au moins deux pour animer.";
    }

    private void PlaySelection_Click(object sender, RoutedEventArgs e)
    {
        int first = _sequence.FirstActive();
        // A negative index means no step is active, so nothing plays.
        if (first >= 0) PlayFrom?.Invoke(first);
    }

    private void PlayAll_Click(object sender, RoutedEventArgs e)
    {
        SetAll(true);
        PlayFrom?.Invoke(0);
    }

    private void CheckAll_Click(object sender, RoutedEventArgs e) => SetAll(true);

    private void FirstOnly_Click(object sender, RoutedEventArgs e)
    {
        // Rows change quietly here so their handlers do not write each step into the sequence; the
        // sequence is updated once below.
        foreach (var row in _rows)
            row.SetActiveQuiet(row.Index == 0);
        _sequence.ActivateFirstOnly();
        UpdateSummary();
    }

    private void SetAll(bool active)
    {
        foreach (var row in _rows) row.SetActiveQuiet(active);
        if (active) _sequence.ActivateAll();
        UpdateSummary();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    public sealed class StepRow : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _active;
        public Action<StepRow>? ActiveChanged;
        public required string Name { get; init; }
        public required int Index { get; init; }
        public bool Active
        {
            get => _active;
            set
            {
                // The early return skips redundant notifications and keeps ActiveChanged from
                // firing when the value did not change.
                if (_active == value) return;
                _active = value;
                OnPropertyChanged();
                ActiveChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// This raises PropertyChanged for Active so the grid refreshes, but it does not invoke
        /// ActiveChanged.
        /// </summary>
        public void SetActiveQuiet(bool value)
        {
            if (_active == value) return;
            _active = value;
            OnPropertyChanged(nameof(Active));
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
