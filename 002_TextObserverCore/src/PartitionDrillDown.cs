using System.Text.RegularExpressions;

namespace TextObserver.Core;

/// <summary>
/// Sub-partitioning of a coarse partition: the corpus is cut into thin slices
/// (or by a fine segment's <c>;meta:</c> attribute) and every token becomes
/// a row of per-slice frequencies.
/// </summary>
public static class PartitionDrillDown
{
    public const string SlicesVariable = "tranches";
    public const int DefaultSliceCount = 10;
    public const int MinSliceCount = 3;

    /// <summary>
    /// One step of the drill-down path: a fine part together with its
    /// coarse-partition ancestor (e.g. act II, scene 1).
    /// </summary>
    /// <param name="Attribute">
    /// null for the coarse ancestor (the node's own label or partition name);
    /// otherwise the fine segment's <c>;meta:</c> attribute (e.g.
    /// "published").
    /// </param>
    public sealed record Filter(string? Attribute, string Value);

    /// <summary>
    /// A drillable variable offered in the variable pane: an attribute that
    /// actually splits the current piece.
    /// </summary>
    public sealed record SubVariable(string Attribute, int PartCount);

    /// <summary>
    /// Built-in subvariables, offered after the user's own <c>;meta:</c>
    /// attributes.
    /// </summary>
    private static readonly HashSet<string> BuiltInSubVariables = new(new[]
    {
        SegmentSchema.BookAttribute,
        SegmentSchema.MinuteAttribute,
        SegmentSchema.MinsAttribute,
        SegmentSchema.AgatiAttribute,
        SegmentSchema.GhatikaAttribute,
        SegmentSchema.ParaAttribute,
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fine segments matching every <paramref name="path"/> step.
    /// </summary>
    public static IReadOnlyList<CorpusSegmentReader.CorpusSegment> Select(
        IReadOnlyList<CorpusSegmentReader.CorpusSegment> fine,
        IReadOnlyList<Filter> path)
    {
        // With an empty path, All is true, so every fine segment is kept.
        return fine.Where(a => path.All(b => SegmentMatches(a, b))).ToList();
    }

    private static bool SegmentMatches(CorpusSegmentReader.CorpusSegment a, Filter b)
    {
        if (b.Attribute is null)
        {
            // A coarse step (null attribute) matches either the segment's partition or any
            // attribute value of the segment, so a label stored under any key still selects the
            // segment.
            return string.Equals(a.Partition, b.Value, StringComparison.OrdinalIgnoreCase)
                || (a.Attributes is not null && a.Attributes.Values.Any(v =>
                    string.Equals(v, b.Value, StringComparison.OrdinalIgnoreCase)));
        }
        // A fine step matches only when the segment holds that exact key with an equal value,
        // compared case-insensitively. Segments without attributes never match.
        return a.Attributes is not null
            && a.Attributes.TryGetValue(b.Attribute, out string? v)
            && string.Equals(v, b.Value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The meaningful drillable variables for the current piece: the user's
    /// own <c>;meta:</c> attributes first, then the built-in ones. Keys that
    /// already constrain the piece, or that split it into fewer than
    /// <see cref="MinSliceCount"/> parts, are left out.
    /// </summary>
    public static IReadOnlyList<SubVariable> AvailableSubVariables(
        IReadOnlyList<CorpusSegmentReader.CorpusSegment> fine,
        IReadOnlyList<Filter> path)
    {
        IReadOnlyList<CorpusSegmentReader.CorpusSegment> matched = Select(fine, path);
        // Only fine steps are collected here, so the attribute behind a coarse step can still be
        // offered as a subvariable.
        HashSet<string> constrained = path.Where(a => a.Attribute is not null).Select(a => a.Attribute!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var keys = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (CorpusSegmentReader.CorpusSegment a in matched)
        {
            if (a.Attributes is null)
                continue;
            foreach (string k in a.Attributes.Keys)
            {
                // Keys are kept in the order they are first seen across the matched segments, and
                // that order carries into the result.
                if (seen.Add(k))
                {
                    keys.Add(k);
                }
            }
        }
        var all = new List<SubVariable>();
        foreach (string attr in keys)
        {
            if (constrained.Contains(attr))
                continue;
            // Parts are the distinct values that are not blank, compared case-insensitively.
            // Segments that lack the key do not add a part.
            int parts = matched
                .Select(a =>
                {
                    string? v;
                    return a.Attributes is not null && a.Attributes.TryGetValue(attr, out v) ? v : null;
                })
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            if (parts >= MinSliceCount)
                all.Add(new SubVariable(attr, parts));
        }
        // OrderBy is stable, so the user's own attributes come first in first-seen order, followed
        // by the built-in ones in the same relative order.
        return all.OrderBy(v => BuiltInSubVariables.Contains(v.Attribute) ? 1 : 0).ToList();
    }

    /// <summary>
    /// Sub-partitions the pieces matching <paramref name="path"/> by a fine
    /// part's attribute: each value becomes a column, the tokens of every
    /// matching segment (in document order) form its column.
    /// </summary>
    public static Result BuildByVariable(FineCorpus corpus,
                                         IReadOnlyList<Filter> path,
                                         string variable)
    {
        // The table is named after the deepest step of the path, or after the slices variable when
        // the path is empty.
        string head = path.Count > 0 ? path[^1].Value : SlicesVariable;
        var table = new VocabularyTable
        {
            CorpusName = head,
            StructuralUnitPropertyName = variable,
            PropertiesName = SegmentSchema.ChapterAttribute,
        };

        var columnByValue = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var countsByToken = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        int tokenCount = 0;
        foreach (int index in corpus.SelectIndices(path))
        {
            CorpusSegmentReader.CorpusSegment a = corpus.Segments[index];
            // Segments without a usable value for the variable are skipped, and their tokens are
            // not counted in TokenCount.
            if (a.Attributes is null || !a.Attributes.TryGetValue(variable, out string? value)
                || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            if (!columnByValue.TryGetValue(value, out int column))
            {
                column = table.ColumnNames.Count;
                columnByValue[value] = column;
                table.ColumnNames.Add(value);
            }
            foreach (string token in corpus.Tokens[index])
            {
                if (!countsByToken.TryGetValue(token, out List<int>? row))
                {
                    row = new List<int>();
                    countsByToken[token] = row;
                }
                // Columns are numbered in the order their values are first seen, so a row created
                // early can be shorter than the current column. It is padded with zeros only up to
                // the column being counted.
                while (row.Count <= column)
                {
                    row.Add(0);
                }
                row[column]++;
                tokenCount++;
            }
        }

        int sliceCount = table.ColumnNames.Count;
        // With fewer than three distinct values there is nothing to contrast. The table keeps its
        // column names but gets no rows, and TokenCount still reports the tokens that were read.
        if (sliceCount < MinSliceCount)
        {
            return new Result(table, 0, tokenCount, variable);
        }
        // Rows are sorted by total frequency, with ties broken by ordinal token order, so the row
        // order is the same from run to run.
        foreach ((string signature, List<int> counts) in countsByToken
            .OrderByDescending(p => p.Value.Sum())
            .ThenBy(p => p.Key, StringComparer.Ordinal))
        {
            // This fills out rows whose tokens never reached the later columns, so every Counts
            // array has exactly sliceCount cells.
            while (counts.Count < sliceCount)
            {
                counts.Add(0);
            }
            table.Rows.Add(new VocabularyRow { Signature = signature, Counts = counts.ToArray() });
        }
        return new Result(table, sliceCount, tokenCount, variable);
    }

    /// <summary>
    /// Sub-partitions the pieces matching <paramref name="path"/> into
    /// <paramref name="sliceCount"/> slices: each token column is one slice,
    /// in document order.
    /// </summary>
    public static Result BuildSlices(FineCorpus corpus,
                                    IReadOnlyList<Filter> path,
                                    int sliceCount = DefaultSliceCount)
    {
        var tokens = new List<string>();
        foreach (int index in corpus.SelectIndices(path))
        {
            tokens.AddRange(corpus.Tokens[index]);
        }
        string head = path.Count > 0 ? path[^1].Value : SlicesVariable;
        return BuildFromTokens(tokens, head, sliceCount);
    }

    public static Result BuildByVariable(IReadOnlyList<CorpusSegmentReader.CorpusSegment> fine,
                                         IReadOnlyList<Filter> path,
                                         string variable,
                                         bool lowercase = true)
    {
        return BuildByVariable(FineCorpus.Prepare(fine, lowercase), path, variable);
    }

    public static Result BuildSlices(IReadOnlyList<CorpusSegmentReader.CorpusSegment> fine,
                                     IReadOnlyList<Filter> path,
                                     int sliceCount = DefaultSliceCount,
                                     bool lowercase = true)
    {
        return BuildSlices(FineCorpus.Prepare(fine, lowercase), path, sliceCount);
    }

    /// <summary>
    /// One-shot version: reads the corpus on disk and cuts the text of the
    /// segments belonging to the named partition into slices.
    /// </summary>
    public static Result Build(string inputPath,
                               string? partitionName,
                               string? partitionAttribute = null,
                               int sliceCount = DefaultSliceCount,
                               bool lowercase = true)
    {
        IReadOnlyList<CorpusSegmentReader.CorpusSegment> segments = CorpusSegmentReader.Read(inputPath, partitionAttribute);
        // Joining with a newline stops the last word of one segment from fusing with the first
        // word of the next. Partition names are matched case-insensitively.
        string text = string.Join("\n", segments
            .Where(a => string.Equals(a.Partition, partitionName, StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Text));
        return BuildFromText(text, partitionName!, sliceCount, lowercase);
    }

    public static Result BuildFromText(string text,
                                       string partitionName,
                                       int sliceCount = DefaultSliceCount,
                                       bool lowercase = true)
    {
        // A null text is treated as empty, which yields no tokens and an empty result.
        List<string> tokens = TokenPattern.Matches(text ?? string.Empty)
            .Select(m => lowercase ? m.Value.ToLowerInvariant() : m.Value)
            .ToList();
        return BuildFromTokens(tokens, partitionName, sliceCount);
    }

    /// <summary>
    /// Shared path: an ordered token sequence cut into slices, most frequent
    /// token first.
    /// </summary>
    public static Result BuildFromTokens(IReadOnlyList<string> tokens,
                                         string partitionName,
                                         int sliceCount = DefaultSliceCount)
    {
        var table = new VocabularyTable
        {
            CorpusName = partitionName,
            StructuralUnitPropertyName = SlicesVariable,
            PropertiesName = SegmentSchema.ChapterAttribute,
        };
        if (tokens.Count == 0)
        {
            // Empty input returns a table with no columns and SliceCount 0, so IsUsable is false.
            return new Result(table, 0, 0, SlicesVariable);
        }
        // Never more slices than requested, never fewer than a head/rest/tail
        // contrast, and never so thin that each one is under ~20 tokens.
        int slices = Math.Clamp(Math.Min(sliceCount, tokens.Count / 20), 0, Math.Max(sliceCount, MinSliceCount));
        if (slices < MinSliceCount)
        {
            return new Result(table, 0, tokens.Count, SlicesVariable);
        }
        for (int i = 0; i < slices; i++)
        {
            table.ColumnNames.Add($"{i + 1}/{slices}");
        }
        var countsByToken = new Dictionary<string, int[]>(StringComparer.Ordinal);
        for (int position = 0; position < tokens.Count; position++)
        {
            // The long cast keeps position * slices from overflowing int on very long texts. Since
            // position < tokens.Count, slices come out near equal in size, for example 45 tokens
            // in 3 slices gives 15 each (position 44 → 44*3/45 = 2).
            int slice = (int)((long)position * slices / tokens.Count);
            if (slice >= slices)
            {
                slice = slices - 1;
            }
            if (!countsByToken.TryGetValue(tokens[position], out int[]? row))
            {
                row = new int[slices];
                countsByToken[tokens[position]] = row;
            }
            row[slice]++;
        }
        foreach ((string signature, int[] counts) in countsByToken
            .OrderByDescending(p => p.Value.Sum())
            .ThenBy(p => p.Key, StringComparer.Ordinal))
        {
            table.Rows.Add(new VocabularyRow { Signature = signature, Counts = counts });
        }
        return new Result(table, slices, tokens.Count, SlicesVariable);
    }

    /// <summary>The fine corpus of <paramref name="source"/>, read and tokenised once for every drill level.</summary>
    public static FineCorpus LoadFine(string source) => FineCorpus.Prepare(CorpusSegmentReader.ReadFine(source));

    /// <summary>
    /// Builds the piece at <paramref name="path"/> by <paramref name="variable"/> when it is one of its
    /// subvariables, else in slices, and writes a usable table to a temp file for the analysis (null otherwise).
    /// </summary>
    public static (Result, string?) BuildAndMaterialize(FineCorpus fine, IReadOnlyList<Filter> path, string variable)
    {
        Result built = AvailableSubVariables(fine.Segments, path).Any(v => v.Attribute == variable)
            ? BuildByVariable(fine, path, variable)
            : BuildSlices(fine, path);
        if (!built.IsUsable)
            return (built, null);
        string file = Path.Combine(Path.GetTempPath(), $"TextObserver_{Guid.NewGuid():N}.txt");
        built.Table.ExportToTabFile(file);
        return (built, file);
    }

    /// <summary>
    /// Every distinct partition name, document order — for list / validation.
    /// </summary>
    public static IReadOnlyList<string> ListParts(string inputPath, string? partitionAttribute = null)
    {
        // Blank partition names are dropped, and duplicates that differ only in case keep their
        // first spelling and position.
        return CorpusSegmentReader.Read(inputPath, partitionAttribute)
            .Select(a => a.Partition)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A token is a maximal run of letters and combining marks, so digits, apostrophes and hyphens
    /// split words and are never counted.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"[\p{L}\p{M}]+", RegexOptions.Compiled);

    /// <summary>
    /// A pre-tokenized, lowercased corpus: the tokenisation and the case
    /// fold — unchanged however many drill levels the UI crosses — are
    /// computed once, in parallel across the segments, and every drill
    /// level merely selects from them.
    /// </summary>
    public sealed class FineCorpus
    {
        public IReadOnlyList<CorpusSegmentReader.CorpusSegment> Segments { get; }

        /// <summary>Tokens of <see cref="Segments"/>[i]; empty when that segment has no text.</summary>
        public string[][] Tokens { get; }

        private FineCorpus(IReadOnlyList<CorpusSegmentReader.CorpusSegment> segments, string[][] tokens)
        {
            Segments = segments;
            Tokens = tokens;
        }

        public static FineCorpus Prepare(
            IReadOnlyList<CorpusSegmentReader.CorpusSegment> segments, bool lowercase = true)
        {
            var tokens = new string[segments.Count][];
            // Each iteration writes only its own cell of tokens, so the parallel loop shares no
            // mutable state.
            System.Threading.Tasks.Parallel.For(0, segments.Count, i =>
            {
                // A segment with null text gets an empty token array rather than null, so callers
                // can always enumerate Tokens[i].
                tokens[i] = TokenPattern.Matches(segments[i].Text ?? string.Empty)
                    .Select(m => lowercase ? m.Value.ToLowerInvariant() : m.Value)
                    .ToArray();
            });
            return new FineCorpus(segments, tokens);
        }

        public List<int> SelectIndices(IReadOnlyList<Filter> path)
        {
            // The indices come back in ascending order, which keeps the segments in document order
            // for column and slice building.
            return Enumerable.Range(0, Segments.Count)
                .Where(i => path.All(f => SegmentMatches(Segments[i], f)))
                .ToList();
        }
    }

    /// <param name="Table">columns: the slices (or the subvariable's values) in document order; every token's frequency in each cell.</param>
    /// <param name="SliceCount">number of columns; 0 when the piece holds too little text to cut.</param>
    /// <param name="Variable">what the columns are: "tranches" (thin slices) or a fine part's attribute name.</param>
    public sealed record Result(VocabularyTable Table, int SliceCount, int TokenCount, string Variable = SlicesVariable)
    {
        /// <summary>At least a head, rest and tail column, and a vocabulary.</summary>
        public bool IsUsable => Table.ColumnNames.Count >= 3 && Table.Rows.Count > 0;

        /// <summary>
        /// The comparison is ordinal, so any variable name other than exactly "tranches" counts as
        /// a split by attribute.
        /// </summary>
        public bool IsByVariable => !string.Equals(Variable, SlicesVariable, StringComparison.Ordinal);
    }
}
