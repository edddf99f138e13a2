namespace TextObserver.Core;

/// <summary>
/// Width (pixels) of specificity plot PNGs, adapted to the number of categories in the source data
/// (partitions then forms for the specificity step; words then partitions for the AFC step).
/// </summary>
public static class PlotExportSizing
{
    /// <summary>Target width per category.</summary>
    public const int PixelsPerCategory = 34;

    /// <summary>Minimum width, reached below about 47 categories.</summary>
    public const int MinWidth = 1600;

    /// <summary>Fixed PNG height.</summary>
    public const int Height = 900;

    /// <summary>Practical cap for very wide corpora.</summary>
    public const int MaxWidth = 20000;

    /// <summary>
    /// Returns categories times 34 pixels, held between 1600 and 20000; 100 categories give 3400
    /// and 1000 give 20000.
    /// </summary>
    public static int WidthForCategories(int categories)
    {
        if (categories <= 0) return MinWidth;
        // Multiplying as long keeps a very large category count from overflowing int before the
        // cap is applied.
        var width = (long)categories * PixelsPerCategory;
        if (width < MinWidth) return MinWidth;
        if (width > MaxWidth) return MaxWidth;
        return (int)width;
    }
}
