using System.Collections.Concurrent;

namespace TextObserver.Core;

/// <summary>Motif-Specificite mode: occurrences of a corpus pattern dispatched on active partitions, then scored with the specificity test.</summary>
public sealed class PatternSpecificitesService
{
    private readonly IAnalysisService _analysis;

    // Row signatures of the two-row table passed to the specificity test.
    private const string MotifRowIdentifier = "«motif»";
    private const string RestRowIdentifier = "«reste»";

    public PatternSpecificitesService(IAnalysisService analysisService)
    {
        _analysis = analysisService;
    }

    /// <summary>Count pattern occurrences per active partition in CorpusTokenStream.</summary>
    public sealed record PatternCounts(
        IReadOnlyList<string> PartitionNames,
        IReadOnlyList<int> Frequencies,
        IReadOnlyList<int> PartitionSizes)
    {
        public int Total => Frequencies.Sum();
    }

    /// <summary>Count pattern matches by active partitions, and measure completed segments length. This is a support method for AnalyzeAsync.</summary>
    public static PatternCounts Count(CorpusTokenStream stream, Patterns.CorpusPattern pattern, CancellationToken cancellationToken = default)
    {
        var segmentNames = stream.SegmentNames;
        // Preserves first-appearance order of active partitions.
        var names = new List<string>();
        var nameIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var name in segmentNames)
        {
            if (!nameIndex.ContainsKey(name))
            {
                nameIndex[name] = names.Count;
                names.Add(name);
            }
        }
        // If the stream has no segments, a single partition holds everything.
        if (names.Count == 0)
        {
            names.Add(AppText.All);
            nameIndex[AppText.All] = 0;
        }

        var frequencies = new int[names.Count];
        var sizes = new int[names.Count];

        for (var i = 0; i < segmentNames.Count; i++)
        {
            var (start, end) = stream.SegmentRange(i);
            // A segment whose end is before its start adds nothing; for start 10 and end 14 the
            // segment adds 5 tokens.
            sizes[nameIndex[segmentNames[i]]] += Math.Max(0, end - start + 1);
        }

        // If stream has no segment record, all tokens are counted in one single partition.
        if (segmentNames.Count == 0)
            sizes[0] = stream.Tokens.Count;

        // The lookahead callback gives the end of the segment holding each position, so a match is
        // never extended past its segment boundary.
        var matches = pattern.Matches(stream.AsPatternSource(), position => stream.SegmentRange(stream.SegmentIndexOf(position)).Item2, int.MaxValue, cancellationToken);
        foreach (var match in matches)
        {
            var partitionName = stream.PartitionOf(match.Start);
            // A partition name missing from the index falls back to partition 0, so every match is
            // counted somewhere and Total equals the number of matches.
            frequencies[nameIndex.TryGetValue(partitionName, out var index) ? index : 0]++;
        }

        return new PatternCounts(names, frequencies, sizes);
    }

    /// <summary>Count occurrences of pattern by partitions, then runs the specificity test (specificity index).</summary>
    public async Task<SpecificitesAnalysis> AnalyzeAsync(
        CorpusTokenStream stream,
        Patterns.CorpusPattern pattern,
        CancellationToken cancellationToken = default)
    {
        var counts = Count(stream, pattern, cancellationToken);
        // With no match the specificity test is not run, and the result lists the partitions with
        // an empty series.
        if (counts.Total == 0 || counts.PartitionNames.Count == 0)
            return new SpecificitesAnalysis(SpecificitesMode.Motif, counts.PartitionNames.ToList(), Array.Empty<SpecificityFormSeries>());

        var table = BuildVocabularyTable(counts);
        var temporaryPath = table.ExportSelectedToTemporaryTsv();
        SpecificitesResult result;
        try
        {
            result = await _analysis.RunSpecificitesAsync(new SpecificitesRequest(temporaryPath), cancellationToken);
        }
        finally
        {
            // The temporary TSV is removed even when the test fails or is cancelled, and a failed
            // delete never hides the test's own outcome.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch { }
        }

        // The test returns rows by signature, so the motif row is looked up by name rather than by
        // position.
        var typeIndex = Array.FindIndex(result.TypeNames, name => string.Equals(name, MotifRowIdentifier, StringComparison.Ordinal));

        var rows = new List<SpecificityPartitionRow>(counts.PartitionNames.Count);
        for (var i = 0; i < counts.PartitionNames.Count; i++)
        {
            // A missing row or column gives an index of 0.0 for that partition instead of an
            // out-of-range access.
            var index = typeIndex >= 0 && result.SpecificitesIndex.Length > typeIndex &&
                        result.SpecificitesIndex[typeIndex].Length > i
                ? result.SpecificitesIndex[typeIndex][i]
                : 0.0;
            rows.Add(new SpecificityPartitionRow(
                counts.PartitionNames[i],
                counts.PartitionSizes[i],
                counts.Frequencies[i],
                index,
                (int)Math.Round(index, MidpointRounding.AwayFromZero)));
        }

        var series = new[] { new SpecificityFormSeries(pattern.Source, counts.Total, rows) };
        return new SpecificitesAnalysis(SpecificitesMode.Motif, counts.PartitionNames.ToList(), series);
    }

    /// <summary>
    /// Builds a two-row table whose columns follow the partition order of the counts, so test
    /// results line up with PartitionNames by index.
    /// </summary>
    private static VocabularyTable BuildVocabularyTable(PatternCounts counts)
    {
        var table = new VocabularyTable();
        table.ColumnNames.AddRange(counts.PartitionNames);

        var inside = counts.Frequencies.ToArray();
        var outside = new int[counts.PartitionNames.Count];
        for (var i = 0; i < outside.Length; i++)
            outside[i] = Math.Max(0, counts.PartitionSizes[i] - counts.Frequencies[i]);

        // Two rows (occurrences of pattern / tokens not within any occurrence), fed to Specificites
        // as a lexical table, per test counts.
        table.Rows.Add(new VocabularyRow { Signature = MotifRowIdentifier, Counts = inside });
        table.Rows.Add(new VocabularyRow { Signature = RestRowIdentifier, Counts = outside });
        return table;
    }
}
