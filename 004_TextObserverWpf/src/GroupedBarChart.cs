using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace TextObserver.Wpf;

// Grouped-bar chart plot model: categories along the x axis, each category
// rendering one bar per group side by side.
internal static class GroupedBarChart
{
    // Fraction of a category band occupied by all its bars.
    private const double GroupWidth = 0.8;

    /// <summary>
    /// Category i sits at x = i, so the axis spans -0.5 to Count - 0.5; with no categories the
    /// maximum stays at 0.5 so the range is never empty.
    /// </summary>
    internal static LinearAxis CategoryAxis(IReadOnlyList<string> categories, bool rotateLabels) {
        var names = new List<string>(categories);
        return new LinearAxis {
            Position = AxisPosition.Bottom,
            Minimum = -0.5,
            Maximum = Math.Max(0.5, names.Count - 0.5),
            MajorStep = 1,
            MinorStep = 1,
            MinorTickSize = 0,
            MinimumPadding = 0,
            MaximumPadding = 0,
            IsZoomEnabled = false,
            IsPanEnabled = false,
            Angle = rotateLabels ? -35 : 0,
            LabelFormatter = v => {
                // Only ticks within 1e-6 of an integer index get a name; any fractional or
                // out-of-range tick is left blank.
                var i = (int)Math.Round(v);
                return Math.Abs(v - i) < 1e-6 && i >= 0 && i < names.Count ? names[i] : string.Empty;
            }
        };
    }

    // One bar group: a title, one value per category and a base colour.
    internal sealed record Group(string Title, IReadOnlyList<double> Values, OxyColor Color);

    // Side-by-side (grouped) bars: one RectangleBarSeries per group. Each bar
    // is placed explicitly within its category band, with a small gap on each
    // side. Bars run from 0 to value so negative bars hang below the axis;
    // positive and negative bars use their own alpha, and the outline is
    // optional.
    internal static void AddGroups(PlotModel model, int categoryCount, IReadOnlyList<Group> groups,
        double positiveAlpha = 220.0, double negativeAlpha = 130.0, bool outline = true) {
        if (groups.Count == 0 || categoryCount == 0) return;
        // Example: three groups give slot = 0.8 / 3 ≈ 0.267 and gap = min(0.032, 0.03) = 0.03, so
        // each bar is about 0.207 wide.
        var slot = GroupWidth / groups.Count;
        var gap = Math.Min(slot * 0.12, 0.03);
        for (var g = 0; g < groups.Count; g++) {
            var group = groups[g];
            // The alpha doubles are cast to byte, so they must lie in 0 to 255.
            var fill = OxyColor.FromAColor((byte)positiveAlpha, group.Color);
            var negFill = OxyColor.FromAColor((byte)negativeAlpha, group.Color);
            var series = new RectangleBarSeries {
                Title = group.Title,
                FillColor = fill,
                StrokeColor = outline ? group.Color : OxyColors.Transparent,
                StrokeThickness = outline ? 1.0 : 0.0,
                LabelFormatString = string.Empty
            };
            for (var c = 0; c < categoryCount; c++) {
                var value = c < group.Values.Count ? group.Values[c] : 0.0;
                // Zero, NaN and infinite values add no bar, and a missing value counts as zero.
                if (double.IsNaN(value) || double.IsInfinity(value) || value == 0) continue;
                // Left edge of the bar: the band starts at c - 0.4 and group g takes the g-th
                // slot, inset by the gap.
                var center = c - GroupWidth / 2.0 + g * slot + gap;
                var right = center + slot - 2 * gap;
                var lo = Math.Min(0.0, value);
                var hi = Math.Max(0.0, value);
                series.Items.Add(new RectangleBarItem(center, lo, right, hi) {
                    Color = value < 0.0 ? negFill : fill
                });
            }
            model.Series.Add(series);
        }
    }
}
