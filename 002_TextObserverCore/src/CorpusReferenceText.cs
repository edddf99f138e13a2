namespace TextObserver.Core;

/// <summary>
/// Builds a reference text from an imported corpus by reusing <see cref="CorpusSegmentReader"/> and preserving segment boundaries.
/// </summary>
public static class CorpusReferenceText
{
    /// <summary>The default safety limit for generated reference text.</summary>
    public const int DefaultMaxCharacters = 2_000_000;

    /// <summary>Builds reference text from a corpus file.</summary>
    public static Result Build(string inputPath, string? partitionAttribute = null, int maxCharacters = DefaultMaxCharacters)
        => Build(CorpusSegmentReader.Read(inputPath, partitionAttribute), maxCharacters);

    /// <summary>Builds reference text from already-read corpus segments.</summary>
    public static Result Build(IReadOnlyList<CorpusSegmentReader.CorpusSegment> segments, int maxCharacters = DefaultMaxCharacters)
    {
        var text = new System.Text.StringBuilder();
        var count = 0;
        var truncated = false;
        // Headings appear only when two or more distinct partitions exist, compared ordinally;
        // null counts as its own partition.
        var shouldLabel = segments.Select(static s => s.Partition).Distinct(StringComparer.Ordinal).Count() > 1;
        foreach (var segment in segments)
        {
            // Blank or null segments are skipped and excluded from SegmentCount but still counted
            // in TotalSegments.
            var item = segment.Text?.Trim();
            if (string.IsNullOrEmpty(item)) continue;
            var chunk = (shouldLabel && !string.IsNullOrWhiteSpace(segment.Partition)
                ? "## " + segment.Partition + Environment.NewLine
                : "") + item + Environment.NewLine + Environment.NewLine;
            // Stops at the first chunk that would exceed the limit, so a later shorter segment is
            // never tried and order is kept. Each chunk carries its own heading and separator, so
            // all are checked together.
            if (text.Length + chunk.Length > maxCharacters) { truncated = true; break; }
            text.Append(chunk);
            count++;
        }
        // TrimEnd drops only the trailing separator; the limit check counted it.
        return new Result(text.ToString().TrimEnd(), count, segments.Count, truncated);
    }

    /// <summary>Reference text generated from selected corpus segments.</summary>
    public sealed record Result(string Text, int SegmentCount, int TotalSegments, bool Truncated);
}
