/*
 * Sets a plain-text tooltip on a grid column's header by giving the column a new header style, and
 * does nothing for a null column or blank text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TextObserver.Wpf;

internal static class DataGridColumnTooltipExtensions
{
    public static void HeaderTooltip(this DataGridColumn column, string tooltip)
    {
        if (column is null || string.IsNullOrWhiteSpace(tooltip))
            return;

        var style = new Style(typeof(DataGridColumnHeader));
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, tooltip));
        // This replaces any header style the column already had.
        column.HeaderStyle = style;
    }
}
