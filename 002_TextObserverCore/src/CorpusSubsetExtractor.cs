/*
 * Builds plain-text extracts from a CorpusTokenStream and saves them. ExtractPartitions copies
 * whole segments whose names are requested, and ExtractPatternContexts copies each pattern match
 * with surrounding tokens clipped to its segment. Both go through AppendTokens, which joins tokens
 * with single spaces and starts each extract on its own line. WriteToFile persists the result, and
 * ListPartitions supplies the distinct segment names a caller can request.
 */
using System.Text;
using TextObserver.Core.Patterns;
using readOnly = raltavel.core.StringEnum.ReadOnlyString;
namespace TextObserver.Core;

public static class CorpusSubsetExtractor
{
    public static string ExtractPartitions(
        CorpusTokenStream stream,
        IReadOnlyCollection<string> partitions,
        CancellationToken cancellationToken = default)
    {
        // An empty or null collection means every segment is taken; requested names match segment
        // names case-insensitively.
        HashSet<string>? wanted = partitions is { Count: > 0 }
            ? new HashSet<string>(partitions, StringComparer.OrdinalIgnoreCase)
            : null;
        StringBuilder builder = new();
        for (int segment = 0; segment < stream.SegmentNames.Count; segment++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (wanted is null || wanted.Contains(stream.SegmentNames[segment]))
            {
                (int start, int end) = stream.SegmentRange(segment);
                AppendTokens(builder, stream, start, end);
                builder.AppendLine();
            }
        }
        // An unsegmented stream has no names to iterate, so without a filter its whole token list
        // becomes one line; with a filter the result is empty.
        if (stream.SegmentNames.Count == 0 && wanted is null)
        {
            AppendTokens(builder, stream, 0, stream.Tokens.Count - 1);
        }
        return builder.ToString();
    }

    public static string ExtractPatternContexts(
        CorpusTokenStream stream,
        CorpusPattern pattern,
        int leftWindow = 10,
        int rightWindow = 10,
        CancellationToken cancellationToken = default,
        string? partFilter = null)
    {
        IReadOnlyList<PatternMatch> matches = pattern.Matches(
            stream.AsPatternSource(), i => stream.SegmentRange(stream.SegmentIndexOf(i)).end,
            int.MaxValue, cancellationToken);
        StringBuilder builder = new();
        foreach (PatternMatch match in matches)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Matches whose start token lies in another partition are skipped; PartitionOf yields
            // an empty string unless the stream has more than one segment.
            if (partFilter is not null && !string.Equals(stream.PartitionOf(match.Start), partFilter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            (int segStart, int segEnd) = stream.SegmentRange(stream.SegmentIndexOf(match.Start));
            // The window never crosses its segment: with leftWindow 10, a match starting at token
            // 4 of a segment starting at 0 begins at token 0, not -6.
            AppendTokens(
                builder,
                stream,
                Math.Max(segStart, match.Start - leftWindow),
                Math.Min(segEnd, match.End + rightWindow));
            builder.AppendLine();
        }
        return builder.ToString();
    }

    public static string WriteToFile(string content, string? path = null, string prefix = "extrait")
    {
        // With no path, a uniquely named .txt file in the temp folder is used; the Guid "N" format
        // gives 32 hex digits without hyphens.
        path ??= Path.Combine(Path.GetTempPath(), $"{readOnly.extractFileLead()}{prefix}_{Guid.NewGuid():N}.txt");
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        File.WriteAllText(path, content, new UTF8Encoding(false));
        return path;
    }

    public static IReadOnlyList<string> ListPartitions(CorpusTokenStream stream)
    {
        // Keeps first-seen order and compares ordinally, so names differing only in case are
        // listed separately.
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<string> result = new();
        foreach (string name in stream.SegmentNames)
        {
            if (seen.Add(name))
            {
                result.Add(name);
            }
        }
        return result;
    }

    private static void AppendTokens(StringBuilder builder, CorpusTokenStream stream, int start, int end)
    {
        // Bounds are clamped to the token list, so an empty range such as (0, -1) appends nothing.
        for (int index = Math.Max(0, start); index <= Math.Min(end, stream.Tokens.Count - 1); index++)
        {
            // A space goes before a token unless the builder is empty or the previous extract
            // ended with a line break, so tokens a and b become "a b".
            if (builder.Length > 0 && builder[^1] != '\n')
            {
                builder.Append(' ');
            }
            builder.Append(stream.Tokens[index]);
        }
    }
}
