using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using TextObserver.Core.Patterns;

namespace TextObserver.Core
{
    /// <summary>
    /// Fallback concordance provider: resolves the input path and its corpus text, loads the
    /// corpus token stream and searches it either literally or as a corpus pattern.
    /// </summary>
    public sealed class RegexFallbackConcordanceProvider : IConcordanceProvider
    {
        /// <summary>
        /// Zero marks this as the lowest-ranked provider; how providers are ordered by this value
        /// is decided elsewhere.
        /// </summary>
        public int Priority => 0;

        private static readonly Regex TaggedRaxNamePattern =
            new Regex(@"T-M-H", RegexOptions.Compiled);

        /// <summary>
        /// Only checks that the input path resolves; a missing corpus text or a bad pattern still
        /// throws later in BuildAsync.
        /// </summary>
        public bool CanHandle(ConcordanceRequest request) =>
            ResolveInputPath(request.InputPath) is not null;

        public async Task<ConcordanceResult> BuildAsync(
            ConcordanceRequest request, CancellationToken cancellationToken = default)
        {
            // CanHandle and BuildAsync resolve independently, so the path can vanish between the
            // two calls and this throw is still reachable.
            string? inputPath = ResolveInputPath(request.InputPath)
                ?? throw new FileNotFoundException("Fichier d'entrée introuvable.", request.InputPath);

            string corpusPath = CorpusTextSource.Resolve(
                inputPath, request.SourceCorpusPath, request.SearchDirectories)
                ?? throw new MissingCorpusTextException(inputPath);

            // Loading the token stream (file I/O) runs off the caller's thread; the loaded
            // stream is then reused for the search itself.
            CorpusTokenStream source = await Task.Run(
                () => CorpusTokenStream.Load(corpusPath, request.PartitionAttribute), cancellationToken);
            IReadOnlyList<string> tokens = source.Tokens;
            string query = request.Query.Trim();
            // Clamped so a zero or negative MaxLines still yields at least one line when there are
            // hits.
            int maxLines = Math.Max(1, request.MaxLines);

            // An analysable pattern is matched over the attributed stream rather than as a
            // literal string. Falls back to the literal path only for non-pattern queries.
            if (CorpusPattern.LooksLikePattern(query))
                return FindConcordances(source, tokens, query, request, maxLines, cancellationToken);

            // Matching is whole-token and case-insensitive; a multi-word literal query never
            // equals a single token and returns no hits.
            List<int> matches = FindMatches(tokens, query);
            var lines = new List<ConcordanceLine>(Math.Min(maxLines, matches.Count));
            // The total count reported is all matches, while lines stop at maxLines.
            for (int n = 0; n < matches.Count && lines.Count < maxLines; n++)
            {
                int index = matches[n];
                // Context never crosses the segment holding the hit. With LeftContextSize 5, index
                // 12 and segment start 10, left is 10 and two tokens are shown.
                var (start, end) = source.SegmentRange(source.SegmentIndexOf(index));
                int left = Math.Max(start, index - request.LeftContextSize);
                // Take(right - index) yields right - index tokens after the hit, so right is the
                // last context token included, not an exclusive bound.
                int right = Math.Min(end, index + request.RightContextSize);

                lines.Add(new ConcordanceLine(
                    n + 1,
                    string.Join(" ", tokens.Skip(left).Take(index - left)),
                    tokens[index],
                    string.Join(" ", tokens.Skip(index + 1).Take(right - index)),
                    index,
                    index,
                    source.PartitionOf(index)));
            }

            return new ConcordanceResult(query, matches.Count, lines);
        }

        private static ConcordanceResult FindConcordances(
            CorpusTokenStream source,
            IReadOnlyList<string> tokens,
            string patternText,
            ConcordanceRequest request,
            int maxLines,
            CancellationToken cancellationToken)
        {
            // Parse errors surface as CorpusPatternException so callers get the parser's message,
            // or a generic one when it gives none.
            if (!CorpusPattern.TryParse(patternText, out CorpusPattern pattern, out string? error))
            {
                throw new CorpusPatternException(error ?? "Motif de recherche invalide.");
            }

            // An untagged source carries no attribute facets, so patterns that consult
            // attributes are rejected up front rather than matched against empty facets.
            List<string> needsAttributes = pattern.RequiredAttributes
                .Where(a => a == "_" || a == "__")
                .ToList();
            if (needsAttributes.Count > 0 && !source.IsTagged)
            {
                throw new CorpusPatternException(
                    "Le fichier d'entrée n'est pas taggé — il n'a " +
                    $"pas les attributs {string.Join(", ", needsAttributes.Select(a => $"<{a}>"))}. " +
                    "Exécutez Corpus > Tag first, puis relancez la concordance " +
                    "sur le .rax tagué correspondant, ou utilisez un motif " +
                    $"sans condition d'attribut ({string.Join(">, <", needsAttributes)}>).");
            }

            // The limit is int.MaxValue so found.Count is the true total; lines are capped
            // separately below. The callback keeps a match from running past the end of its
            // starting segment.
            List<PatternMatch> found = pattern.Matches(
                source.AsPatternSource(),
                i => source.SegmentRange(source.SegmentIndexOf(i)).end,
                int.MaxValue,
                cancellationToken);

            var lines = new List<ConcordanceLine>(Math.Min(maxLines, found.Count));
            for (int n = 0; n < found.Count && lines.Count < maxLines; n++)
            {
                int start = found[n].Start;
                int end = found[n].End;
                // The segment is taken from the match start, so right context is bounded by that
                // segment's end.
                var (sentenceStart, sentenceEnd) = source.SegmentRange(source.SegmentIndexOf(start));
                int left = Math.Max(sentenceStart, start - request.LeftContextSize);
                int right = Math.Min(sentenceEnd, end + request.RightContextSize);

                lines.Add(new ConcordanceLine(
                    n + 1,
                    string.Join(" ", tokens.Skip(left).Take(start - left)),
                    string.Join(" ", tokens.Skip(start).Take(end - start + 1)),
                    string.Join(" ", tokens.Skip(end + 1).Take(right - end)),
                    start,
                    end,
                    source.PartitionOf(start)));
            }

            return new ConcordanceResult(patternText, found.Count, lines);
        }

        private static List<int> FindMatches(IReadOnlyList<string> tokens, string query)
        {
            // Below this size a single worker on the calling thread finishes the scan before
            // Parallel.For's own per-task overhead would even break even, so the plain loop is
            // both simpler and faster here. Larger token streams (a full corpus) benefit from
            // splitting the scan across cores instead of walking it on one.
            const int ParallelThreshold = 4096;

            // Both branches return indices in ascending order with the same comparison, so results
            // do not depend on which path runs.
            if (tokens.Count < ParallelThreshold)
            {
                var matches = new List<int>();
                for (int i = 0; i < tokens.Count; i++)
                {
                    if (tokens[i].Equals(query, StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(i);
                    }
                }
                return matches;
            }

            // Per-chunk match lists keep each worker writing to its own private list, so the
            // concurrent scan needs no lock and no shared mutable state — the outer loop simply
            // stitches the results back together in original document order afterwards.
            int grain = Math.Max(1024, tokens.Count / Environment.ProcessorCount);
            var ranges = Partitioner.Create(0, tokens.Count, grain);
            var results = new ConcurrentBag<(int Range, List<int> Matches)>();

            Parallel.ForEach(ranges, range =>
            {
                var local = new List<int>();
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    if (tokens[i].Equals(query, StringComparison.OrdinalIgnoreCase))
                    {
                        local.Add(i);
                    }
                }
                results.Add((range.Item1, local));
            });

            // ConcurrentBag has no ordering, so chunks are sorted by start index before flattening
            // to restore document order.
            return results
                .OrderBy(r => r.Range)
                .SelectMany(r => r.Matches)
                .ToList();
        }

        private static string? ResolveInputPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // A directory is accepted only when given as-is; the working-directory and
            // base-directory fallbacks accept files only.
            if (File.Exists(path) || Directory.Exists(path)) return path;

            string fromCwd = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), path));
            if (File.Exists(fromCwd)) return fromCwd;

            // Tried last, so a file under the working directory wins over one beside the
            // application.
            string fromBase = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));
            return File.Exists(fromBase) ? fromBase : null;
        }
    }
}
