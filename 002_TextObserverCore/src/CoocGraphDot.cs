/*
 * Turns a co-occurrence graph into Graphviz DOT text in one pass. Build writes the graph header
 * and the pole node first. GetAutoEdges then picks which edges to draw. For each level, in
 * ascending order, Build works out font and grey ranges from that level's edges alone. It then
 * writes a node line for each edge target, followed by the edge line. No state outlives a call.
 */
using System.Collections.Concurrent;
using System.Text;

namespace TextObserver.Core;

/// <summary>
/// Exports a co-occurrence graph around a pole as a hierarchical Graphviz DOT file,
/// sizing, shading and weighting its links level by level.
/// </summary>
public static class CoocGraphDot
{
    public const int MaxWordSize = 40;      // Max font size for high affinity
    /// <summary>
    /// Grey values run from 0 (black) to 200 (light grey). A higher number means a lighter colour,
    /// which is why the "Min" constant is larger than the "Max" one.
    /// </summary>
    public const int MinWordSize = 10;      // Min font size for low affinity/frequency
    public const int MaxSpecificityGrey = 0;   // Black
    public const int MinSpecificityGrey = 200;  // Light grey for distant/specific links
    public const string PoleFillColour = "#FCD975";
    /// <summary>
    /// GetAutoEdgeLength subtracts a literal 1.4 from MaxEdgeLength, so its shortest result is 2.0
    /// − 1.4 = 0.6, matching MinEdgeLength.
    /// </summary>
    public const double MinEdgeLength = 0.6;
    public const double MaxEdgeLength = 2.0;

    public const double MaxPenWidth = 4.0;
    /// <summary>
    /// Indexed by level − 1 and clamped, so level 1 shares the pole colour and every level from 3
    /// up is green.
    /// </summary>
    public static readonly string[] LevelColours = new[] { PoleFillColour, "#8250df", "#1a7f37" };

    public static string Build(RecursiveCooccurrenceService.CoocGraph graph,
                                bool uniformLinkWidth = false,
                                bool showCoFrequencyLabels = true)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var sb = new StringBuilder();

        sb.AppendLine("digraph G {");
        sb.AppendLine("rankdir=LR;");
        sb.AppendLine("fontname=\"Helvetica\"; overlap=false; splines=true; ranksep=0.5; nodesep=0.4; concentrate=false; maxiter=600;");
        sb.AppendLine("graph [bgcolor=\"transparent\"];");
        sb.AppendLine("node [shape=ellipse, style=\"filled\", fillcolor=\"transparent\", fontname=\"Helvetica\", label=\"\", width=0.1, height=0.1, fixedsize=true, regular=false];");
        sb.AppendLine("edge [fontname=\"Helvetica\", arrowsize=0.5, fontsize=10];");
        sb.AppendLine();

        sb.AppendLine($"\"{E(graph.Pole)}\" [shape=ellipse, style=\"filled\", fillcolor=\"{PoleFillColour}\", fontname=\"Helvetica\", label=\"\", width=0.3, height=0.3, fixedsize=true, regular=false];");

        // If any edge has a positive Score, scores drive edge filtering, grey shading and pen
        // width; otherwise co-frequency drives all three.
        bool useScore = graph.Edges.Any(e => e.Score > 0);
        var rankededges = GetAutoEdges(graph, useScore);

        foreach (var level in rankededges.Select(e => e.Level).Distinct().OrderBy(l => l))
        {
            var levelEdges = rankededges.Where(e => e.Level == level).ToList();
            if (levelEdges.Count == 0)
            {
                continue;
            }

            // Ranges come from one level's edges only, so font size and grey compare edges within
            // a level, not across levels.
            var fontRange = GetAutoFontNormalizationRange(levelEdges);
            var greyRange = GetAutoGreyNormalizationRange(levelEdges, useScore);
            string nodeFillColour = LevelColours[Math.Clamp(level - 1, 0, LevelColours.Length - 1)];

            foreach (var edge in levelEdges)
            {
                double fontSize = fontRange.Calculate(edge.CoFrequency);
                int greyValue = greyRange.Calculate(useScore ? edge.Score : edge.CoFrequency);
                // Pen width is scaled against all drawn edges rather than one level, so widths
                // stay comparable from level to level.
                double penWidth = uniformLinkWidth ? 1 : GetAutoPenWidth(edge, useScore, rankededges);
                double edgeLength = GetAutoEdgeLength(edge, levelEdges);

                // Conditionally compute the label based on the user preference
                string edgeLabel = showCoFrequencyLabels ? $"CF: {edge.CoFrequency}" : string.Empty;

                // A word reached by several edges gets several node lines; DOT applies the
                // attributes from the later line.
                sb.AppendLine($"\"{E(edge.To)}\" [fontsize={F(fontSize)}, fontcolor=\"{Grey(greyValue)}\"];");

                sb.AppendLine($"\"{E(edge.From)}\" -> \"{E(edge.To)}\" [label=\"{edgeLabel}\", color=\"{nodeFillColour}\", len={F(edgeLength)}, penwidth={F(penWidth)}];");
            }
        }

        sb.AppendLine("}");
        return sb.ToString();
    }

    // =========================
    // AUTO SETTINGS HELPERS
    // =========================

    private readonly record struct FontNormalizationRange(int Minimum, double Scale)
    {
        public double Calculate(int coFrequency)
        {
            // Example with Minimum 2 and Scale 5: co-frequency 6 gives (4 × 5) + 10 = 30, which is
            // then clamped to 10..40.
            return Math.Clamp(((coFrequency - Minimum) * Scale) + MinWordSize, MinWordSize, MaxWordSize);
        }
    }

    private readonly record struct ColourNormalizationRange(double Maximum, double Scale)
    {
        public int Calculate(double metricValue)
        {
            // The level's highest metric maps to 0 (black), and lower values grow lighter. Example
            // with Maximum 10 and Scale 25: metric 2 gives 200.
            return Math.Clamp((int)((Maximum - metricValue) * Scale), 0, 255);
        }
    }

    private static FontNormalizationRange GetAutoFontNormalizationRange(IReadOnlyList<RecursiveCooccurrenceService.CoocEdge> edges)
    {
        int maxCf = edges.Max(e => e.CoFrequency);
        int minCf = edges.Min(e => e.CoFrequency);

        // When every edge in the level has the same co-frequency, each one gets (0 × scale) + 10 =
        // 10 points.
        if (maxCf == minCf)
            return new FontNormalizationRange(minCf, maxCf < 12 ? 15.0 : 0.0);

        // Example with co-frequencies 2..8: scale is 30 / 6 = 5, so 8 maps to 40.
        double scale = (MaxWordSize - MinWordSize) / (double)(maxCf - minCf);
        return new FontNormalizationRange(minCf, scale);
    }

    private static ColourNormalizationRange GetAutoGreyNormalizationRange(IReadOnlyList<RecursiveCooccurrenceService.CoocEdge> edges, bool useScore)
    {
        var metricValues = edges.Select(edge => useScore ? edge.Score : edge.CoFrequency).ToList();
        double greyMax = metricValues.Max();
        // The minimum skips non-positive values and falls back to 1 when none are positive; the
        // maximum counts every value.
        double greyMin = metricValues.Where(value => value > 0).DefaultIfEmpty(1).Min();

        if (greyMax == greyMin)
            return new ColourNormalizationRange(greyMax, MinSpecificityGrey);

        double scale = (MinSpecificityGrey - MaxSpecificityGrey) / (greyMax - greyMin);
        return new ColourNormalizationRange(greyMax, scale);
    }

    private static double GetAutoEdgeLength(RecursiveCooccurrenceService.CoocEdge edge, IReadOnlyList<RecursiveCooccurrenceService.CoocEdge> edges)
    {
        int maxCf = edges.Max(e => e.CoFrequency);
        int minCf = edges.Min(e => e.CoFrequency);

        if (maxCf <= minCf)
            return 1.0;

        // Normalized 0 gives length 2.0 and normalized 1 gives 0.6, so edges with higher
        // co-frequency are drawn shorter.
        double normalized = (double)(edge.CoFrequency - minCf) / (maxCf - minCf);
        return MaxEdgeLength - (normalized * 1.4);
    }

    private static double GetAutoPenWidth(RecursiveCooccurrenceService.CoocEdge edge,
                                          bool useScore,
                                          IReadOnlyList<RecursiveCooccurrenceService.CoocEdge> edges)
    {
        if (!useScore)
        {
            // Max(1, …) avoids dividing by zero when every co-frequency is 0. Example: max 10,
            // co-frequency 5 gives 1 + 1.5 = 2.5.
            int maxCoFrequency = Math.Max(1, edges.Max(e => e.CoFrequency));
            return 1.0 + (3.0 * edge.CoFrequency / maxCoFrequency);
        }

        var scores = edges.Where(e => e.Score > 0).Select(e => e.Score).ToList();
        if (scores.Count == 0)
            return 1.0;

        double maxScore = scores.Max();
        double minScore = scores.Min();
        // When all scores are equal, the width is the rounded score clamped to 1..4, so 2.6 gives
        // 3.
        if (maxScore <= minScore)
            return Math.Clamp(Math.Round(maxScore), 1.0, MaxPenWidth);

        double normalized = (edge.Score - minScore) / (maxScore - minScore);
        return Math.Clamp(1.0 + (normalized * 3.0), 1.0, MaxPenWidth);
    }

    private static List<RecursiveCooccurrenceService.CoocEdge> GetAutoEdges(RecursiveCooccurrenceService.CoocGraph graph, bool useScore)
    {
        if (!useScore)
            return graph.Edges.ToList();

        // Matching is case-insensitive and starts from the pole, so only edges that chain back to
        // the pole survive.
        var connectedNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            graph.Pole
        };

        var autoEdges = new List<RecursiveCooccurrenceService.CoocEdge>(graph.Edges.Count);
        // Edges are visited level by level and, within a level, in graph order. An edge whose From
        // is first reached later in the same level is dropped.
        foreach (var level in graph.Edges.Select(e => e.Level).Distinct().OrderBy(l => l))
        {
            foreach (var edge in graph.Edges.Where(e => e.Level == level))
            {
                if (edge.Score <= 0 || !connectedNodes.Contains(edge.From))
                    continue;

                connectedNodes.Add(edge.To);
                autoEdges.Add(edge);
            }
        }

        return autoEdges;
    }

    private static string Grey(int v)
    {
        // The same two-digit hex byte is used for red, green and blue, so 200 gives "#C8C8C8".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"#{v:X2}{v:X2}{v:X2}");
    }

    /// <summary>
    /// Keeps at most one decimal with a dot separator whatever the current culture: 10 gives "10"
    /// and 12.34 gives "12.3".
    /// </summary>
    private static string F(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Escapes double quotes so names can sit inside DOT's quoted identifiers.
    /// </summary>
    private static string E(string value) => value.Replace("\"", "\\\"");
}
