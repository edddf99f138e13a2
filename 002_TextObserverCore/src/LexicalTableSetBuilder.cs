using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TextObserver.Core;

/// <summary>
/// Descriptive lexical profiling of an imported corpus: segment first, count
/// once, emit every requested table.
/// </summary>
public static class LexicalTableSetBuilder
{
    /// <summary>
    /// Default lower bound on the number of columns a table needs to be written.
    /// </summary>
    public const int JavaMinimumColumns = 3;

    /// <summary>
    /// File name for one table: corpus, structural unit, partition and
    /// property joined by underscores.
    /// </summary>
    public static string FileNameFor(string corpusName, string structuralUnit, string partition, string property)
        => $"{corpusName}_{structuralUnit}_{partition}_{property}.tab";

    /// <summary>
    /// Derives a corpus name from a path: the file stem, upper-cased, with
    /// every character that is not a letter or digit replaced by an underscore.
    /// </summary>
    public static string CorpusNameOf(string path)
    {
        // Trailing separators are trimmed first so that a directory path yields its last folder
        // name rather than an empty stem.
        string stem = Path.GetFileNameWithoutExtension((path ?? string.Empty).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(stem))
            return "corpus";

        // Replacing before trimming means leading and trailing separators vanish, so "my
        // corpus-1.xml" gives "MY_CORPUS_1". A stem made only of symbols trims to nothing and
        // falls back to "corpus".
        string safe = new string(stem.Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : '_').ToArray()).Trim('_');
        return safe.Length == 0 ? "corpus" : safe;
    }

    /// <param name="CorpusPath">XML corpus whose records define the segments.</param>
    /// <param name="PartitionVariables">Corpus variables to split on.</param>
    /// <param name="Properties">Token properties; each becomes a column, otherwise a single <c>word_count</c> column is produced.</param>
    /// <param name="OutputDirectory">Destination for the .tab files. Created when absent.</param>
    /// <param name="CorpusName">Prefix for file names. Derived from <paramref name="CorpusPath"/> when omitted.</param>
    /// <param name="MinimumColumns">
    /// Table size guard. Below this the table is skipped rather than written.
    /// </param>
    /// <param name="Lowercase">
    /// Fold words to lower case before counting when the corpus holds no
    /// annotations.
    /// </param>
    public sealed record Request(
        string CorpusPath,
        IReadOnlyList<string> PartitionVariables,
        IReadOnlyList<string> Properties,
        string OutputDirectory,
        string? CorpusName = null,
        int MinimumColumns = JavaMinimumColumns,
        bool Lowercase = true);

    /// <summary>One written table, enough to show what was produced.</summary>
    public sealed record Created(
        string Path,
        string Partition,
        string Property,
        int Rows,
        int Columns);

    /// <summary>A table that was not written, and why.</summary>
    public sealed record Ignored(
        string Partition,
        string Property,
        string Reason);

    /// <summary>
    /// Outcome of a build: the tables written, those skipped, and timing. UnknownValuesEncoded counts the
    /// segments (over all partitions) with no value for the partition, which the build groups under an empty category.
    /// </summary>
    public sealed record Report(
        IReadOnlyList<Created> Files,
        IReadOnlyList<Ignored> Skipped,
        string StructuralUnit,
        int Segments,
        long ElapsedMs,
        int UnknownValuesEncoded = 0);

    /// <summary>
    /// Tables a build will evaluate: each partition crossed with each property, and with each chosen title and author
    /// when some are chosen; none without a partition or a property.
    /// </summary>
    public static int LiveCombinationCount(int partitions, int titles, int authors, int properties) =>
        partitions == 0 || properties == 0 ? 0 : partitions * Math.Max(1, titles) * Math.Max(1, authors) * properties;

    /// <summary>
    /// The XML is read once, every segment is counted in a single pass, and then one table is
    /// written per partition and property. Skipped combinations are reported with their reason
    /// instead of thrown.
    /// </summary>
    public static Report Build(Request request, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.CorpusPath) || !File.Exists(request.CorpusPath))
            throw new FileNotFoundException("Corpus file not found.", request.CorpusPath);
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("An output directory is required.", nameof(request));

        Stopwatch timer = Stopwatch.StartNew();
        string corpusName = string.IsNullOrWhiteSpace(request.CorpusName)
            ? CorpusNameOf(request.CorpusPath)
            : request.CorpusName!;
        // The directory is created even when the build later returns without writing a table.
        Directory.CreateDirectory(request.OutputDirectory);

        var created = new List<Created>();
        var skipped = new List<Ignored>();

        progress?.Report("LexicalTableSetBuilder_XmlPass");
        XDocument document = SafeXml.Load(request.CorpusPath);
        XElement root = document.Root ?? throw new InvalidOperationException("Empty corpus XML.");
        (XElement[] segments, string structuralUnit) = CorpusImportService.FindSegments(root);

        // With fewer segments than the minimum, no partition can reach enough columns, so every
        // requested pair is reported as skipped before any counting.
        if (segments.Length < request.MinimumColumns)
        {
            foreach ((string partition, string property) in GridPairs(request))
                skipped.Add(new Ignored(partition, property,
                    $"Too few segments: {segments.Length} column(s), below the minimum of {request.MinimumColumns}"));
            return new Report(created, skipped, structuralUnit, segments.Length, timer.ElapsedMilliseconds);
        }

        IReadOnlyList<string> annotations = CorpusImportService.CollectAnnotationNames(segments);

        var categoryLists = new List<CategoryList>();
        // Partitions are deduplicated ignoring case. The annotation's own spelling becomes the
        // list name and therefore appears in the file name.
        foreach (string partition in request.PartitionVariables.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string? sample = annotations.FirstOrDefault(a => string.Equals(a, partition, StringComparison.OrdinalIgnoreCase));
            if (sample is null)
            {
                foreach (string property in UsingAddresses(request).Select(p => p.property))
                    skipped.Add(new Ignored(partition, property, "No record of the structural unit carries the partition variable."));
                continue;
            }
            categoryLists.Add(CategoryList.Create(sample, segments));
        }

        // The sum is taken per partition, so a segment missing two partition values counts twice.
        int unknownValues = categoryLists.Sum(list => list.Slot.Count(slot => string.IsNullOrWhiteSpace(list.ColumnNames[slot])));
        IReadOnlyList<(string property, IReadOnlyList<string> address)> usings = UsingAddresses(request);
        // One "s" element anywhere in the document switches every segment to annotation counting.
        // Without any, only the plain-text scan runs.
        bool annotateMatches = root.Descendants().Any(e => string.Equals(e.Name.LocalName, "s", StringComparison.OrdinalIgnoreCase));
        if (!annotateMatches)
        {
            foreach (var (property, _) in usings.Where(p => TaggedProperty.NeedsAnnotations(p.property)))
                foreach (CategoryList list in categoryLists)
                    skipped.Add(new Ignored(list.Name, property, "Corpus holds no annotations at all, so there is nothing to use."));
            usings = usings.Where(p => !TaggedProperty.NeedsAnnotations(p.property)).ToList();
        }

        // With no partition or no usable property left, nothing is counted or written.
        if (categoryLists.Count == 0 || usings.Count == 0)
        {
            return new Report(created, skipped, structuralUnit, segments.Length, timer.ElapsedMilliseconds, unknownValues);
        }

        // counts[partition][using] maps a key to its per-column tallies.
        var counts = new Dictionary<string, int[]>[categoryLists.Count][];
        for (int p = 0; p < categoryLists.Count; p++)
        {
            counts[p] = new Dictionary<string, int[]>[usings.Count];
            for (int u = 0; u < usings.Count; u++)
                counts[p][u] = new Dictionary<string, int[]>(annotateMatches || !request.Lowercase ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        }

        progress?.Report(
            $"Profiling {segments.Length} segment(s): {categoryLists.Count} partition grid(s), " +
            $"{usings.Count} property column(s).");

        // The buffer is reused across annotations and segments. In annotated mode every slot is
        // overwritten before each tally.
        var keys = new string?[usings.Count];
        for (int index = 0; index < segments.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            XElement record = segments[index];

            if (annotateMatches)
            {
                foreach (XElement annotation in record.Descendants().Where(e => string.Equals(e.Name.LocalName, "s", StringComparison.OrdinalIgnoreCase)))
                {
                    for (int u = 0; u < usings.Count; u++)
                    {
                        string? key = TaggedProperty.KeyOf(annotation, usings[u].address, false);
                        // A null key stays null, and Tally skips null and empty keys alike, so
                        // annotations without the property add nothing.
                        keys[u] = key is null ? null : CorpusImportService.Clean(key).Trim();
                    }
                    Tally(counts, categoryLists, usings.Count, keys, index);
                }
                // Annotated corpora never reach the plain-text scan below.
                continue;
            }

            // Text nodes are joined with spaces so that words split across child elements do not
            // fuse into one token.
            string source = CorpusImportService.Clean(string.Join(" ",
                record.DescendantNodes().OfType<XText>().Select(t => t.Value)));

            foreach (Match match in CorpusImportService.SentenceMarkup.Matches(source))
            {
                keys[0] = request.Lowercase ? match.Value.ToLowerInvariant() : match.Value;
                // Tally is given a count of one, so only the first property column receives counts
                // in this mode.
                Tally(counts, categoryLists, 1, keys, index);
            }
            foreach (Match match in CorpusImportService.InlineAnnotation.Matches(source))
            {
                keys[0] = match.Value;
                Tally(counts, categoryLists, 1, keys, index);
            }
        }

        for (int p = 0; p < categoryLists.Count; p++)
        {
            CategoryList list = categoryLists[p];
            for (int u = 0; u < usings.Count; u++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string property = usings[u].property;

                // This checks distinct categories, not segments. A partition with few values is
                // skipped for every property even though its counts were gathered.
                if (list.ColumnNames.Count < request.MinimumColumns)
                {
                    skipped.Add(new Ignored(list.Name, property,
                        $"{list.ColumnNames.Count} column(s), below the minimum of {request.MinimumColumns}"));
                    continue;
                }

                var table = new VocabularyTable
                {
                    CorpusName = corpusName,
                    StructuralUnitName = structuralUnit,
                    StructuralUnitPropertyName = list.Name,
                    PropertiesName = property,
                    SourceCorpusPath = request.CorpusPath
                };
                foreach (string category in list.ColumnNames)
                    table.ColumnNames.Add(category);

                // Rows run by total frequency, highest first, with ordinal key order breaking ties
                // so repeated runs write identical files.
                foreach (var pair in counts[p][u].OrderByDescending(kv => kv.Value.Sum()).ThenBy(kv => kv.Key, StringComparer.Ordinal))
                    table.Rows.Add(new VocabularyRow
                    {
                        Signature = pair.Key,
                        Counts = pair.Value,
                        Selected = true
                    });

                string path = Path.Combine(request.OutputDirectory, FileNameFor(corpusName, structuralUnit, list.Name, property));
                table.ExportToTabFile(path);
                created.Add(new Created(path, list.Name, property, table.Rows.Count, table.ColumnNames.Count));
                progress?.Report($"Wrote {Path.GetFileName(path)} ({table.Rows.Count} rows, {table.ColumnNames.Count} columns).");
            }
        }

        timer.Stop();
        AppLog.Info(
            $"Profiled {created.Count} table(s) into '{request.OutputDirectory}' in {timer.ElapsedMilliseconds} ms.",
            $"Lexical table set: {created.Count} table(s) written to {request.OutputDirectory}; elapsed {timer.ElapsedMilliseconds} ms.",
            nameof(Build));

        return new Report(created, skipped, structuralUnit, segments.Length, timer.ElapsedMilliseconds, unknownValues);
    }

    /// <summary>
    /// One partition's categories, in first-occurrence order, and the column
    /// each segment falls into.
    /// </summary>
    private sealed record CategoryList(string Name, List<string> ColumnNames, int[] Slot)
    {
        /// <summary>
        /// The sample's categories become the list, and every segment is
        /// reduced to one list index as it is read.
        /// </summary>
        public static CategoryList Create(string sample, XElement[] segments)
        {
            // Category values are compared ignoring case, so "Paris" and "paris" share one column
            // named after the first spelling met.
            var byValue = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<string>();
            var slot = new int[segments.Length];
            for (int index = 0; index < segments.Length; index++)
            {
                // A segment without the attribute gets its own empty category. That column is what
                // the unknown-value count measures.
                string category = segments[index].Attribute(sample)?.Value ?? string.Empty;
                if (!byValue.TryGetValue(category, out int column))
                {
                    // Columns follow first appearance. For example, values A, B, A give columns A
                    // and B and slots [0, 1, 0].
                    column = ordered.Count;
                    byValue[category] = column;
                    ordered.Add(category);
                }
                slot[index] = column;
            }
            return new CategoryList(sample, ordered, slot);
        }
    }

    private static void Tally(Dictionary<string, int[]>[][] columns, List<CategoryList> lists, int usingCount, string?[] keys, int n)
    {
        for (int u = 0; u < usingCount; u++)
        {
            string? key = keys[u];
            // Null or empty keys are not counted.
            if (string.IsNullOrEmpty(key)) continue;
            for (int p = 0; p < lists.Count; p++)
            {
                CategoryList list = lists[p];
                var byCategory = columns[p][u];
                if (!byCategory.TryGetValue(key, out var perColumn))
                {
                    // The array is sized to the partition's category count. Every slot index comes
                    // from the same list, so it stays in range.
                    perColumn = new int[list.ColumnNames.Count];
                    byCategory[key] = perColumn;
                }
                // The same occurrence is added to every partition's table, in the column of
                // segment n.
                perColumn[list.Slot[n]]++;
            }
        }
    }

    private static List<(string property, IReadOnlyList<string> address)> UsingAddresses(Request request)
    {
        // Properties are deduplicated by parsed name, ignoring case, and the first occurrence
        // keeps its address.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<(string property, IReadOnlyList<string> address)>();
        foreach (string property in request.Properties)
        {
            IReadOnlyList<string> address = TaggedProperty.Parse(property);
            string name = TaggedProperty.NameOf(address);
            if (seen.Add(name))
                ordered.Add((name, address));
        }

        // Without any property, a single word_count column is produced.
        if (ordered.Count == 0)
            ordered.Add(("word_count", TaggedProperty.Parse("word_count")));

        return ordered;
    }

    private static IEnumerable<(string partition, string property)> GridPairs(Request request)
    {
        return request.PartitionVariables.SelectMany(partition => UsingAddresses(request).Select(p => (partition, p.property)));
    }
}
