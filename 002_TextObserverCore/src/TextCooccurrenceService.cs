/*
 * Computes window co-occurrence statistics around a query's concordance hits. It fetches KWIC
 * lines from the concordance service and can narrow them to one partition. For each
 * non-punctuation, non-filtered context token it tallies a count and a summed distance. Corpus
 * frequencies and size come from the loaded token stream, else from an index lookup, else from the
 * window counts themselves. Each token is then scored with CooccurrenceSpecificity.Index, dropped
 * if below the request's thresholds, and ordered.
 */
using TextObserver.Core.Functions;

namespace TextObserver.Core;

/// <summary>
/// Cooccurrence backed by a KWIC query bounded by <c>LeftWindow</c> / <c>RightWindow</c>. For each co-occurring
/// token it counts occurrences and the mean distance from the node. It scores them against the token's corpus
/// frequency <c>Fexp</c> with a specificity index.
///
/// <para>When <paramref name="request"/>.<see cref="CooccurrenceRequest.PartFilter"/> has a value, only the KWIC lines
/// and corpus tokens of that partition are counted.</para>
/// </summary>
public sealed class TextCooccurrenceService : ICooccurrenceService
{
    private readonly IConcordanceService _concordance;

    public TextCooccurrenceService(IConcordanceService concordanceService, IAnalysisService analysisService)
    {
        _concordance = concordanceService;
    }

    public async Task<CooccurrenceResult> ComputeAsync(CooccurrenceRequest request, CancellationToken cancellationToken = default)
    {
        // Pull more KWIC lines than max results so per-line containment cap does not hide rare types.
        var linesCap = Math.Clamp(Math.Max(2000, request.MaxResults * 200), 2000, 50_000);
        // linesCap works out as MaxResults 5 → 2000 (the floor), 50 → 10,000, and 300 → 50,000
        // (the ceiling).
        var conc = await _concordance.BuildAsync(new ConcordanceRequest(
            request.InputPath,
            request.Query,
            request.LeftWindow,
            request.RightWindow,
            linesCap,
            request.CorpusId,
            request.LimitStructure,
            request.LimitAttribute,
            request.LimitValue,
            request.PAttribute,
            request.LimitValues,
            request.LimitExclude,
            request.PartitionAttribute), cancellationToken).ConfigureAwait(false);

        // A blank PartFilter means no partition. Otherwise the trimmed value is matched
        // case-insensitively against each line's Partition.
        var part = string.IsNullOrWhiteSpace(request.PartFilter) ? null : request.PartFilter.Trim();
        IReadOnlyList<ConcordanceLine> linesForCooc = part == null
            ? conc.Lines
            : conc.Lines.Where(l => string.Equals(l.Partition, part, StringComparison.OrdinalIgnoreCase)).ToList();

        // Returns an empty array when no token stream can be loaded, which later routes corpus
        // size to the index or window-count fallbacks.
        var tokensInPart = await GetPartitionTokensAsync(request.InputPath, request.PartitionAttribute, part, cancellationToken)
            .ConfigureAwait(false);

        var wfreqDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var corpusCounted = 0;
        // corpusCounted counts only non-punctuation tokens and becomes the corpus size in the
        // final else branch when positive.
        if (tokensInPart.Length > 0)
        {
            foreach (var t in tokensInPart)
            {
                if (TokenClass.IsPunctuation(t))
                    continue;
                corpusCounted++;
                wfreqDict[t] = wfreqDict.TryGetValue(t, out var c) ? c + 1 : 1;
            }
        }

        // Window co-occurrence table and distance sums.
        var cooc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var distSum = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        var filt = request.FilterList;
        foreach (var line in linesForCooc)
        {
            var left = line.LeftContext.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A line whose left or right context contains AntiContextToken as a whole token
            // (case-insensitive) is skipped entirely.
            if (!string.IsNullOrWhiteSpace(request.AntiContextToken))
            {
                var hasAnti =
                    left.Any(t => string.Equals(t, request.AntiContextToken, StringComparison.OrdinalIgnoreCase)) ||
                    line.RightContext.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Any(t => string.Equals(t, request.AntiContextToken, StringComparison.OrdinalIgnoreCase));
                if (hasAnti)
                    continue;
            }

            for (var i = 0; i < left.Length; i++)
            {
                var t = left[i];
                // The left token nearest the node has distance 1. With five left tokens, index 4 →
                // 1 and index 0 → 5. A MinLeftDistance below 1 acts as 1, and a value of 3 skips
                // the two nearest tokens.
                var distance = left.Length - i;
                if (distance < Math.Max(1, request.MinLeftDistance))
                    continue;
                if (TokenClass.IsPunctuation(t))
                    continue;
                if (filt != null && filt.Excludes(t))
                    continue;
                cooc[t] = cooc.TryGetValue(t, out var c) ? c + 1 : 1;
                distSum[t] = distSum.TryGetValue(t, out var d) ? d + distance : distance;
            }

            var right = line.RightContext.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < right.Length; i++)
            {
                var t = right[i];
                // Right-side distance counts outward from the node, so index 0 → 1.
                var distance = i + 1;
                if (distance < Math.Max(1, request.MinRightDistance))
                    continue;
                if (TokenClass.IsPunctuation(t))
                    continue;
                if (filt != null && filt.Excludes(t))
                    continue;
                cooc[t] = cooc.TryGetValue(t, out var c) ? c + 1 : 1;
                distSum[t] = distSum.TryGetValue(t, out var d) ? d + distance : distance;
            }
        }

        // With no partition this uses TotalMatches, which can exceed the capped lines actually
        // read. With a partition it uses the filtered line count. The floor of 1 keeps later
        // products non-zero.
        var nwords = Math.Max(1, part == null ? conc.TotalMatches : linesForCooc.Count);

        int corpusSize;
        // The index is consulted only when no corpus tokens were loaded. Item1 is taken as the
        // corpus size, and Item2 entries overwrite frequencies.
        if (tokensInPart.Length == 0 && IndexedWordFrequencies.IsAvailable(request.InputPath, request.CorpusId))
        {
            var words = cooc.Keys
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var indexed = await IndexedWordFrequencies.CountAsync(
                    request.InputPath, request.CorpusId, words, request.PAttribute, cancellationToken)
                .ConfigureAwait(false);
            if (indexed.HasValue)
            {
                corpusSize = Math.Max(1, indexed.Value.Item1);
                foreach (var kv in indexed.Value.Item2)
                    wfreqDict[kv.Key] = kv.Value;
            }
            else
            {
                corpusSize = Math.Max(1, cooc.Values.Sum());
            }
        }
        else
        {
            // If tokens loaded but all were punctuation, corpusCounted is 0 and the summed window
            // counts stand in for corpus size.
            corpusSize = corpusCounted > 0 ? corpusCounted : Math.Max(1, cooc.Values.Sum());
        }

        // Integer division: corpusSize 10,000 with windows 5 and 5 gives avgSpan 1000.
        var avgSpan = Math.Max(1, corpusSize / Math.Max(1, request.LeftWindow + request.RightWindow));

        // Effective frequency (<c>Fexp</c>) fallbacks.
        if (wfreqDict.Count == 0)
        {
            foreach (var kv in cooc)
                wfreqDict[kv.Key] = kv.Value;
        }

        // Cast to long before multiplying. A 5+5 window over 300 matches gives 3000.
        var windowTokens = (long)(request.LeftWindow + request.RightWindow) * nwords;

        var lines = new List<CooccurrenceLine>(cooc.Count);
        foreach (var (w, count) in cooc)
        {
            // Tokens absent from the frequency table get Fexp 0, so any MinFrequency above 0 drops
            // them.
            var fexp = wfreqDict.TryGetValue(w, out var f) ? f : 0;
            var exp = CooccurrenceSpecificity.Index(corpusSize, fexp, windowTokens, count);
            // Counts at distances 1, 2 and 6 give a mean distance of 3.
            var meanDi = distSum[w] / Math.Max(1, count);
            if (fexp < request.MinFrequency || count < request.MinCount || exp < request.MinScore)
                continue;
            lines.Add(new CooccurrenceLine(w, count, fexp, exp, meanDi, 1, null));
        }

        // First keeps the top MaxResults (at least 1) by absolute score, so strongly negative
        // scores survive. Then it re-sorts those by signed score descending, breaking ties by
        // count.
        var ordered = lines.OrderByDescending(l => Math.Abs(l.Score)).ThenByDescending(l => l.Count).Take(Math.Max(1, request.MaxResults))
            .OrderByDescending(l => l.Score).ThenByDescending(l => l.Count)
            .ToList();

        return new CooccurrenceResult(request.Query, nwords, avgSpan, ordered);
    }

    /// <summary>
    /// Returns an empty array for a blank path, a ParsedFileCodec-scheme path, a nonexistent path
    /// or an unresolved source. With a part filter, it concatenates the tokens of every segment
    /// whose name matches case-insensitively.
    /// </summary>
    private static async Task<string[]> GetPartitionTokensAsync(
        string inputPath,
        string? partitionAttribute,
        string? partFilter,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(inputPath) || inputPath.StartsWith(ParsedFileCodec.Scheme, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<string>();
        if (!File.Exists(inputPath) && !Directory.Exists(inputPath))
            return Array.Empty<string>();

        var sourcePath = CorpusTextSource.Resolve(inputPath, null, null);
        if (sourcePath == null)
            return Array.Empty<string>();

        // Loading runs on the thread pool. The cancellation token only stops the work from
        // starting.
        var tokens = await Task.Run(
                () => CorpusTokenStream.Load(sourcePath!, partitionAttribute), cancellationToken)
            .ConfigureAwait(false);

        if (partFilter == null)
            return tokens.Tokens.ToArray();

        var labels = tokens.SegmentNames;
        var list = new List<string>();
        for (var s = 0; s < labels.Count; s++)
        {
            if (!string.Equals(labels[s], partFilter, StringComparison.OrdinalIgnoreCase))
                continue;
            var (a, b) = tokens.SegmentRange(s);
            // Segment ranges are inclusive at both ends and clipped to the token count.
            for (var k = a; k <= b && k < tokens.Tokens.Count; k++)
                list.Add(tokens.Tokens[k]);
        }

        return list.ToArray();
    }
}
