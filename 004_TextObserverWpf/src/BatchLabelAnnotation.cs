using System.Collections.Generic;
using OxyPlot;
using OxyPlot.Annotations;

namespace TextObserver.Wpf;

// Custom OxyPlot annotation that holds many (point, text, color) entries and
// draws them all in a single render pass instead of using one annotation per
// label.
//
// Positions are stored in *data* coordinates (like every other OxyPlot
// annotation) so the labels zoom and pan along with the axes. No hit-testing
// is done for these labels.
internal sealed class BatchLabelAnnotation : Annotation
{
    public double FontSize { get; set; } = 10.0;

    private readonly List<LabelEntry> _entries = new();

    public int Count => _entries.Count;

    /// <summary>
    /// Duplicates are kept and drawn on top of each other; nothing is drawn until the plot is next
    /// rendered.
    /// </summary>
    public void Add(DataPoint position, string text, OxyColor color)
    {
        _entries.Add(new LabelEntry(position, text, color));
    }

    public void Clear() => _entries.Clear();

    /// <summary>
    /// Each entry is transformed at render time, so labels follow zoom and pan; text is
    /// left-aligned and vertically centred on its point.
    /// </summary>
    public override void Render(IRenderContext rc)
    {
        base.Render(rc);
        foreach (var entry in _entries)
        {
            var sp = Transform(entry.Position);
            rc.DrawText(sp, entry.Text, entry.Color,
                        fontSize: FontSize,
                        fontWeight: 400,
                        horizontalAlignment: OxyPlot.HorizontalAlignment.Left,
                        verticalAlignment: OxyPlot.VerticalAlignment.Middle);
        }
    }

    private readonly record struct LabelEntry(DataPoint Position, string Text, OxyColor Color);
}
