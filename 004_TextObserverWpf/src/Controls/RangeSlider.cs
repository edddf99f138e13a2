using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TextObserver.Wpf.Controls;

/// <summary>
/// A range between two values: one slider for the lower bound, one for the upper, each kept on its side of the other.
/// RangeChanged follows every move; RangeCommitted fires when a thumb is released or a value is set by keyboard or click.
/// </summary>
public sealed class RangeSlider : UserControl
{
    private readonly Slider _lower = new() { Margin = new Thickness(0, 0, 0, 2) };
    private readonly Slider _upper = new() { Value = 1, Maximum = 1 };
    private bool _dragging;

    public event EventHandler? RangeChanged;
    public event EventHandler? RangeCommitted;

    public double Minimum { get => _lower.Minimum; set { _lower.Minimum = value; _upper.Minimum = value; } }
    public double Maximum { get => _lower.Maximum; set { _lower.Maximum = value; _upper.Maximum = value; } }
    public double LowerValue { get => _lower.Value; set => _lower.Value = value; }
    public double UpperValue { get => _upper.Value; set => _upper.Value = value; }

    public RangeSlider()
    {
        _lower.Maximum = 1;
        _lower.ValueChanged += (_, e) => OnMoved(_lower, e.NewValue > _upper.Value ? _upper.Value : null);
        _upper.ValueChanged += (_, e) => OnMoved(_upper, e.NewValue < _lower.Value ? _lower.Value : null);
        AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _dragging = true));
        AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { _dragging = false; RangeCommitted?.Invoke(this, EventArgs.Empty); }));
        var panel = new StackPanel();
        panel.Children.Add(_lower);
        panel.Children.Add(_upper);
        Content = panel;
    }

    private void OnMoved(Slider slider, double? clamp)
    {
        if (clamp is double c) { slider.Value = c; return; }
        RangeChanged?.Invoke(this, EventArgs.Empty);
        if (!_dragging && (slider.IsKeyboardFocusWithin || slider.IsMouseOver)) RangeCommitted?.Invoke(this, EventArgs.Empty);
    }
}
