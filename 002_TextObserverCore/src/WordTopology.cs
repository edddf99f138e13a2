using System.Globalization;
using TextObserver.Core.Patterns;

namespace TextObserver.Core;

/// <summary>
/// Where one word occurs in a corpus, shown as a density grid.
///
/// The corpus is divided into <see cref="Map.ClusterSize"/>-word clusters. These are laid
/// out on a near-square grid of `Rows x Columns` cells, reading left to right down the
/// page. Each cell holds the number of times the word occurs inside that cluster. A blank
/// cell is a cluster in which the word never occurs.
///
/// When the colour scale is on, each count is read against the word's own largest cluster
/// count (<see cref="Colour"/>). A cluster is warm when it is dense compared with that
/// word's other clusters. When the scale is off, every count renders as 0 or 1.
/// </summary>
public static class WordTopology
{
    /// <summary>
    /// The default number of words in one cluster.
    /// </summary>
    public const int DefaultClusterSize = 500;

    /// <summary>
    /// The grid's shape: `Floor(sqrt(n))` columns (at least one) by `Ceiling(n / columns)`
    /// rows. When n is a perfect square, the grid is square. For example, 12 clusters make
    /// a grid of 4 rows by 3 columns, and 20 clusters make 5 by 4.
    /// </summary>
    public static (int Rows, int Columns) Grid(int clusterCount)
    {
        if (clusterCount <= 0)
        {
            // An empty corpus has no grid, and Build returns an empty map before reaching this.
            return (0, 0);
        }

        int columns = (int)Math.Sqrt(clusterCount);

        if (columns < 1)
        {
            columns = 1;
        }

        // A perfect square returns early as a square grid, for example 16 clusters as 4 by 4.
        if (columns * columns == clusterCount)
        {
            return (columns, columns);
        }

        return ((int)Math.Ceiling(clusterCount / (double)columns), columns);
    }

    /// <summary>
    /// Builds the topology grid for one word's occurrences.
    ///
    /// Positions outside the corpus are ignored. A cluster size below 1 falls back to
    /// <see cref="DefaultClusterSize"/>, and a negative corpus size counts as empty.
    /// <paramref name="forms"/> is stored on the map as given. When
    /// <paramref name="colourScale"/> is on, counts are kept as they are. When it is off,
    /// every count, and the maximum, is capped at 1.
    /// </summary>
    public static Map Build(
        int corpusSize,
        IEnumerable<int> matchPositions,
        int clusterSize = DefaultClusterSize,
        string forms = "",
        bool colourScale = true)
    {
        ArgumentNullException.ThrowIfNull(matchPositions);

        if (clusterSize < 1)
        {
            clusterSize = DefaultClusterSize;
        }

        if (corpusSize < 0)
        {
            corpusSize = 0;
        }

        // Rounding up gives a partial last cluster its own cell. For example, 1200 words in
        // clusters of 500 make 3 clusters, the last holding 200 words.
        int clusters = (int)Math.Ceiling(corpusSize / (double)clusterSize);

        if (clusters <= 0)
        {
            return new Map(forms, clusterSize, corpusSize, 0, 0, Array.Empty<Cell>(), 0, colourScale);
        }

        int[] counts = new int[clusters];

        foreach (int position in matchPositions)
        {
            // Dropping out-of-range positions keeps position / clusterSize inside counts. A
            // duplicate position is counted once for each time it appears.
            if (position < 0 || position >= corpusSize)
            {
                continue;
            }

            counts[position / clusterSize]++;
        }

        (int rows, int columns) = Grid(clusters);

        int maximum = counts.Length == 0 ? 0 : counts.Max();

        List<Cell> cells = new List<Cell>(clusters);

        for (int index = 0; index < clusters; index++)
        {
            int start = index * clusterSize;
            // Only the last cluster can be shorter than clusterSize. In the 1200-word example, its
            // size is 1200 - 1000 = 200.
            int end = Math.Min(clusterSize, corpusSize - start);

            // Cells fill the grid row by row, so with 3 columns, index 7 sits at row 2, column 1.
            // When the scale is off, each count is capped at 1 here as well as in the maximum, so
            // cells and domain stay consistent.
            cells.Add(new Cell(index, index / columns, index % columns, start, end, colourScale ? counts[index] : Math.Min(1, counts[index])));
        }

        return new Map(forms, clusterSize, corpusSize, rows, columns, cells, colourScale ? maximum : Math.Min(1, maximum), colourScale);
    }

    /// <summary>
    /// The token positions of every segment named <paramref name="part"/>. Names are
    /// compared without regard to case. Positions are limited to the stream's tokens.
    /// </summary>
    public static int[] ViewOf(CorpusTokenStream stream, string part)
    {
        IReadOnlyList<string> segmentNames = stream.SegmentNames;
        List<int> positions = new List<int>();

        for (int index = 0; index < segmentNames.Count; index++)
        {
            // Segments that share a name all contribute, in segment order.
            if (!string.Equals(segmentNames[index], part, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            (int first, int last) = stream.SegmentRange(index);

            // The segment range is inclusive at both ends. It is cut at the token count, so a
            // range that runs past the stream adds no positions.
            for (int position = first; position <= last && position < stream.Tokens.Count; position++)
            {
                positions.Add(position);
            }
        }

        return positions.ToArray();
    }

    /// <summary>
    /// The occurrences of <paramref name="forms"/> in the stream, as position and length.
    /// </summary>
    public static List<(int Position, int Length)> MatchSpans(CorpusTokenStream stream, string forms)
    {
        return FormQueries.MatchSpans(stream, forms, true);
    }

    /// <summary>
    /// The colour scale's domain.
    ///
    /// The domain is [0] when there are no matches. It is [0, 1] when the colour scale is
    /// off or the maximum is 1. Up to a maximum of 4, it holds every count from 0 to the
    /// maximum. Above 4, it holds five multiples (0 to 4) of the maximum divided by five
    /// and rounded, followed by the maximum itself. For example, a maximum of 5 reads
    /// [0,1,2,3,4,5].
    /// </summary>
    public static IReadOnlyList<int> DomainFor(int maxCount, bool colourScale)
    {
        if (maxCount <= 0)
        {
            return new int[] { 0 };
        }

        if (!colourScale || maxCount == 1)
        {
            return new int[] { 0, 1 };
        }

        if (maxCount <= 4)
        {
            return Enumerable.Range(0, maxCount + 1).ToList();
        }

        // maxCount / 5 only ever has a fraction of .2, .4, .6 or .8, so rounding never meets a
        // tie. For example, a maximum of 12 gives a step of 2 and the domain [0,2,4,6,8,12].
        int step = (int)Math.Round(maxCount / 5.0);
        List<int> domain = Enumerable.Range(0, 5).Select(rank => step * rank).ToList();
        domain.Add(maxCount);

        return domain;
    }

    /// <summary>
    /// The palette's colours: one hex string for each stop of <see cref="DomainFor"/>.
    /// </summary>
    public static IReadOnlyList<string> PaletteFor(int maxCount, bool colourScale)
    {
        if (!colourScale || maxCount <= 1)
        {
            return MonochromePalette;
        }

        // Each palette has one colour per domain stop: a maximum of 2 has 3 stops, 3 has 4, 4 has
        // 5, and above 4 there are 6. A domain change must keep these lengths matched.
        return maxCount switch
        {
            4 => TetrachromaticPalette,
            3 => TrichromaticPalette,
            2 => DichromaticPalette,
            _ => PentachromaticPalette,
        };
    }

    /// <summary>
    /// The colour of one cell's <paramref name="count"/>.
    ///
    /// The count is first clamped into the domain. It is then interpolated linearly
    /// between the palette colours of the two adjacent domain stops.
    /// </summary>
    public static string Colour(int count, int maxCount, bool colourScale)
    {
        IReadOnlyList<int> domain = DomainFor(maxCount, colourScale);
        IReadOnlyList<string> palette = PaletteFor(maxCount, colourScale);

        // A single stop means there are no matches, so every cell takes the first colour.
        if (domain.Count == 1 || palette.Count == 1)
        {
            return palette[0];
        }

        int clamped = Math.Clamp(count, domain[0], domain[domain.Count - 1]);

        int bottom = 0;

        // The loop stops at Count - 2, so bottom + 1 is always a valid stop. For a maximum of 12
        // and a count of 5, bottom ends at 2, the 4 to 6 segment, and the weight is 0.5.
        while (bottom < domain.Count - 2 && clamped > domain[bottom + 1])
        {
            bottom++;
        }

        int low = domain[bottom];
        int high = domain[Math.Min(bottom + 1, domain.Count - 1)];
        // Equal neighbouring stops would divide by zero, so the lower colour is used instead.
        double weight = high == low ? 0 : (clamped - low) / (double)(high - low);

        (int red, int green, int blue) = Rgb(palette[Math.Min(bottom, palette.Count - 1)]);
        (int red2, int green2, int blue2) = Rgb(palette[Math.Min(bottom + 1, palette.Count - 1)]);

        return string.Create(CultureInfo.InvariantCulture, $"#{Lerp(red, red2, weight):x2}{Lerp(green, green2, weight):x2}{Lerp(blue, blue2, weight):x2}");
    }

    private static int Lerp(int a, int b, double weight)
    {
        // Clamping keeps each channel in 0..255, so the x2 format always writes exactly two hex
        // digits.
        return Math.Clamp((int)Math.Round(a + (b - a) * weight), 0, 255);
    }

    private static (int Red, int Green, int Blue) Rgb(string hex)
    {
        // Expects six hex digits after an optional '#', as the palettes hold. A shorter string
        // fails in Substring.
        string trimmed = hex.TrimStart('#');
        return (Convert.ToInt32(trimmed.Substring(0, 2), 16), Convert.ToInt32(trimmed.Substring(2, 2), 16), Convert.ToInt32(trimmed[4..], 16));
    }

    private static readonly string[] MonochromePalette = new[] { "#d9d9d9", "#31a354" };
    private static readonly string[] DichromaticPalette = new[] { "#d9d9d9", "#225ea8", "#31a354" };
    private static readonly string[] TrichromaticPalette = new[] { "#d9d9d9", "#225ea8", "#fd8d3c", "#31a354" };
    private static readonly string[] TetrachromaticPalette = new[] { "#d9d9d9", "#6a51a3", "#e31a1c", "#fd8d3c", "#31a354" };
    private static readonly string[] PentachromaticPalette = new[] { "#d9d9d9", "#6a51a3", "#225ea8", "#e31a1c", "#fd8d3c", "#31a354" };

    /// <summary>One cluster's cell: its place in the grid, its word span, its count.</summary>
    public sealed record Cell(
        int Index,
        int Row,
        int Column,
        int Start,
        int Size,
        int Count)
    {
        /// <summary>
        /// Size is already shortened for the last cluster, so End never passes the corpus size.
        /// </summary>
        public int End => Start + Size;
    }

    /// <summary>
    /// One word's topology grid. It holds the geometry (rows, columns, cluster size), the
    /// cells and the colour scale.
    /// </summary>
    public sealed record Map(
        string Forms,
        int ClusterSize,
        int CorpusSize,
        int Rows,
        int Columns,
        IReadOnlyList<Cell> Cells,
        int MaxCount,
        bool ColourScale)
    {
        /// <summary>Every occurrence the map counts.</summary>
        public int TotalMatches => Cells.Sum(cell => cell.Count);

        /// <summary>
        /// The cell at a grid position, or null past the grid's edge.
        /// </summary>
        public Cell? At(int row, int column) => Cells.FirstOrDefault(cell => cell.Row == row && cell.Column == column);

        /// <summary>
        /// The column axis labels: (column index + 1) times the cluster size.
        /// </summary>
        public IReadOnlyList<string> ColumnLabels =>
            Enumerable.Range(0, Columns)
                .Select(index => ((index + 1) * ClusterSize).ToString(CultureInfo.InvariantCulture))
                .ToList();

        /// <summary>
        /// The map's domain, from <see cref="DomainFor"/>.
        /// </summary>
        public IReadOnlyList<int> Domain => DomainFor(MaxCount, ColourScale);

        /// <summary>
        /// The map's palette, from <see cref="PaletteFor"/>: one hex string per stop.
        /// </summary>
        public IReadOnlyList<string> Palette => PaletteFor(MaxCount, ColourScale);

        /// <summary>
        /// The colour of a count on this map's scale, from <see cref="Colour"/>.
        /// </summary>
        public string ColourOf(int count) => Colour(count, MaxCount, ColourScale);
    }
}
