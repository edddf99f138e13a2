/*
 * Computes a plot's export width from the largest label count among its category axes, which is
 * zero when there is no model or no such axis.
 */
using System.Linq;
using OxyPlot;
using OxyPlot.Axes;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>Widen export when many category labels are present.</summary>
public static class PlotExportSize
{
    public const int Height = 900;
    public const int MinWidth = 1600;

    public static int CategoryCount(PlotModel? model)
    {
        if (model is null)
            return 0;

        return model.Axes
            .OfType<CategoryAxis>()
            .Select(a => a.ActualLabels?.Count ?? a.Labels?.Count ?? 0)
            .DefaultIfEmpty(0)
            .Max();
    }

    public static int WidthFor(PlotModel? model) =>
        PlotExportSizing.WidthForCategories(CategoryCount(model));
}
