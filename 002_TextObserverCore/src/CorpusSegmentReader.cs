using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TextObserver.Models;
using TextObserver.Services;

namespace TextObserver.Core;

/// <summary>
/// Reads a corpus file or folder into <see cref="CorpusSegment"/>s, regardless of its
/// format (XML, Alceste <c>.txt</c>, or Lexico <c>.lxc</c>), so the same analysis logic
/// can work on any of them.
/// </summary>
public static partial class CorpusSegmentReader
{
    public const string FileVariable = "fichier";

    /// <summary>
    /// Reads the corpus at <paramref name="path"/>.
    /// <para>
    /// A folder is read as a whole: every corpus file in it (recursively) becomes its own
    /// segment, named after the file. <paramref name="partitionAttribute"/> doesn't apply
    /// to this mode.
    /// </para>
    /// Otherwise a single file is read according to its detected format
    /// (<see cref="CorpusFormatDetector"/>). <paramref name="partitionAttribute"/> picks
    /// the attribute (XML), header marker (Alceste) or variable (Lexico) that names the
    /// segments. An unrecognized format falls back to one segment holding all the text.
    /// </summary>
    public static IReadOnlyList<CorpusSegment> Read(string path, string? partitionAttribute = null)
    {
        // A folder check comes before format detection, so a directory path is never handed to the
        // file detector and never reaches File.ReadAllBytes.
        if (Directory.Exists(path))
            return ReadFolder(path);

        switch (CorpusFormatDetector.Detect(path))
        {
            case CorpusFormat.Xml:
                return ReadXml(path, partitionAttribute);
            case CorpusFormat.Alceste:
                return ReadAlceste(path, partitionAttribute);
            case CorpusFormat.Lexico:
                return ReadLexico(path, partitionAttribute);
            default:
                // An unrecognized format still yields exactly one segment, so callers never get an
                // empty list for an existing file.
                return [
                    new CorpusSegment(DocumentPartition.Ungrouped, CorpusImportService.ReadText(File.ReadAllBytes(path)))];
        }
    }

    /// <summary>
    /// Reads the corpus at <paramref name="path"/> keeping every block as its own segment,
    /// each carrying its own attributes (for a folder, the file name as sample).
    /// </summary>
    public static IReadOnlyList<CorpusSegment> ReadFine(string path)
    {
        // Each file-backed segment gets a fresh ordinal dictionary whose only entry is the sample
        // key set to the file's partition name. This lets fine-grained consumers treat folder
        // files like blocks that carry attributes.
        if (Directory.Exists(path))
            return [.. ReadFolder(path).Select(s => new CorpusSegment(s.Partition,
                s.Text, new Dictionary<string, string>(StringComparer.Ordinal) { [TonalemeFields.Sample] = s.Partition }))];

        switch (CorpusFormatDetector.Detect(path))
        {
            case CorpusFormat.Xml:
                // Passing null keeps the XML default naming: the first candidate attribute names
                // each block. Each XML segment already carries its own attributes.
                return ReadXml(path, null);
            case CorpusFormat.Alceste:
                return ReadAlceste(path);
            case CorpusFormat.Lexico:
                return ReadLexico(path);
            default:
                return new CorpusSegment[]{new(DocumentPartition.Ungrouped,
                    CorpusImportService.ReadText(File.ReadAllBytes(path)),
                    new Dictionary<string, string>(StringComparer.Ordinal))};
        }
    }

    /// <summary>
    /// Reads a Lexico file as a sequence of <see cref="CorpusSegment"/>s grouped by one
    /// variable: <paramref name="partitionAttribute"/> when the file declares it,
    /// otherwise the first variable the file declares. A new segment starts each time
    /// that variable's value changes. Falls back to an empty segment when the file holds
    /// no text.
    /// </summary>
    private static IReadOnlyList<CorpusSegment> ReadLexico(
        string path, string? partitionAttribute)
    {
        // The text is split on '\n' only. Each line is later trimmed of a trailing '\r', so CRLF
        // and LF files parse the same way.
        var lines = CorpusImportService.ReadText(File.ReadAllBytes(path)).Split('\n');
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // First pass: collect the declared variable names before any grouping. This lets a
        // requested partition attribute be checked against the whole file, not only against what
        // has been read so far.
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');
            if (LxGroupPattern.IsMatch(line))
            {
                foreach (Match match in LxVarPattern.Matches(line))
                {
                    var name = match.Groups["name"].Value;
                    // HashSet.Add returns false for a repeat under the case-insensitive comparer,
                    // so "Date" after "date" is not listed twice. The first spelling seen is the
                    // one kept.
                    if (seen.Add(name))
                        names.Add(name);
                }
            }
        }

        // The requested attribute is used only when the file declares it. Otherwise grouping falls
        // back to the first declared variable, or to null when none is declared.
        var groupingVariable = !string.IsNullOrWhiteSpace(partitionAttribute) &&
                               names.Any(n => string.Equals(n, partitionAttribute, StringComparison.OrdinalIgnoreCase))
            ? partitionAttribute
            : names.FirstOrDefault();

        var segments = new List<CorpusSegment>();
        var text = new StringBuilder();
        string? current = null;

        // Empty text never produces a segment. Consecutive headers with no text between them
        // therefore collapse, and the segment takes the group value current at the time of the
        // flush.
        void FinishSegment()
        {
            if (text.Length == 0)
                return;
            // Text read before any grouping header has no current value and lands under the
            // ungrouped partition.
            segments.Add(new CorpusSegment(current ?? DocumentPartition.Ungrouped, text.ToString()));
            text.Clear();
        }

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');
            if (LxGroupPattern.IsMatch(line))
            {
                foreach (Match match in LxVarPattern.Matches(line))
                {
                    // With no grouping variable, every header line is ignored. All text then
                    // accumulates into one ungrouped segment.
                    if (groupingVariable == null ||
                        !string.Equals(match.Groups["name"].Value, groupingVariable, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var value = match.Groups["value"].Value.Trim();
                    // The value is compared ordinally, so a header that repeats the current value
                    // does not split the segment.
                    if (string.Equals(value, current, StringComparison.Ordinal))
                        continue;
                    // A new group started: emit the previous one first.
                    FinishSegment();
                    current = value;
                }
            }
            else
            {
                var trimmed = line.TrimStart();
                if (trimmed.Length == 0)
                    continue;
                // Each kept line is prefixed with a space, so joined lines never run words
                // together. The text therefore starts with a leading space.
                text.Append(' ').Append(trimmed.StartsWith('$') ? trimmed[1..].TrimStart() : trimmed);
            }
        }
        // The final flush emits the text after the last header, which no following header would
        // otherwise close.
        FinishSegment();

        // The list is never empty: a file with no text yields one empty ungrouped segment.
        return segments.Count > 0
            ? segments
            : [new CorpusSegment(DocumentPartition.Ungrouped, string.Empty)];
    }
    
    /// <summary>
    /// Reads an Alceste file as a sequence of <see cref="CorpusSegment"/>s — one per
    /// <c>****</c>-marked block, named after the value of the header attribute
    /// <paramref name="partitionAttribute"/> picks (or the header's first attribute),
    /// falling back to the header's own text, then to its 1-based position. Falls back
    /// to an empty segment when the file holds nothing to split on.
    /// </summary>
    private static IReadOnlyList<CorpusSegment> ReadAlceste(string path, string? partitionAttribute)
    {
        var lines = CorpusImportService.ReadText(File.ReadAllBytes(path)).Split('\n');
        var segments = new List<CorpusSegment>();
        var text = new StringBuilder();
        string? segmentName = null;
        var count = 0;

        void Flush()
        {
            // A segment is emitted once a header has been seen, even if its block is empty, so a
            // header with no text still counts as a block. Text with no header before it is kept
            // only when non-empty.
            if (segmentName != null || text.Length > 0)
                segments.Add(new CorpusSegment(
                    segmentName ?? DocumentPartition.Ungrouped,
                    text.ToString()));
            text.Clear();
        }

        foreach (var raw in lines)
        {
            var trimmed = raw.TrimStart();
            if (trimmed.StartsWith(AlcesteDocumentParser.MarkerPrefix, StringComparison.Ordinal))
            {
                Flush();
                // The count includes every header, even those named by an attribute, so a position
                // fallback stays its 1-based index among all headers.
                count++;
                Match? chosen = null;
                var matches = Regex.Matches(trimmed, @"\*(?<name>[^\W_]+)_(?<value>\w+)");
                if (!string.IsNullOrWhiteSpace(partitionAttribute))
                {
                    foreach (Match match in matches)
                    {
                        if (string.Equals(match.Groups["name"].Value, partitionAttribute, StringComparison.OrdinalIgnoreCase))
                        {
                            chosen = match;
                            break;
                        }
                    }
                }
                // The first match is the default when no partition attribute was asked for or none
                // of the matches was picked.
                chosen ??= matches.Count > 0 ? matches[0] : null;
                if (chosen != null)
                {
                    segmentName = chosen.Groups["value"].Value;
                }
                else
                {
                    // Leading stars are stripped so the header's own text can name the segment.
                    // For example, "**** intro" is named "intro". A bare "****" at the third
                    // header is named "3".
                    var header = trimmed.TrimStart('*').Trim();
                    segmentName = header.Length > 0 ? header : count.ToString();
                }
            }
            else if (!trimmed.StartsWith(AlcesteDocumentParser.NewInstruction, StringComparison.Ordinal))
            {
                text.Append(' ').Append(raw.TrimEnd('\r'));
            }
        }
        Flush();
        return segments.Count > 0
            ? segments
            : new[] { new CorpusSegment(DocumentPartition.Ungrouped, string.Empty) };
    }

    /// <summary>
    /// Reads an XML corpus as one <see cref="CorpusSegment"/> per block found by
    /// <see cref="CorpusImportService"/>, named after the block's
    /// <paramref name="partitionAttribute"/> value when that attribute is one of the
    /// blocks' candidates, otherwise after the first candidate attribute; each segment
    /// carries its block's attributes. Falls back to one whole-corpus segment holding
    /// every XML text node when fewer than two blocks are found.
    /// </summary>
    private static IReadOnlyList<CorpusSegment> ReadXml(string path, string? partitionAttribute)
    {
        // This call is not wrapped in a try block, unlike in ReadAnnotated, so read errors
        // propagate to the caller of Read and ReadFine.
        var document = SafeXml.Load(path);
        var rootPost = document.Root;
        if (rootPost == null)
            return new[] { new CorpusSegment(DocumentPartition.Ungrouped, string.Empty) };

        var (blocks, matchingElement) = CorpusImportService.XmlBlocks(rootPost);
        // When the blocks found are the word elements themselves, they are lifted to their
        // distinct parents. This way one segment is a group of words rather than a single word.
        if (blocks.Length > 0 && IsTextElement(blocks[0]))
        {
            blocks = blocks
                .Select(block => block.Parent!)
                .Distinct()
                .OfType<XElement>()
                .ToArray();
        }
        // Fewer than two blocks gives nothing to compare, so the whole document becomes one
        // segment built from all text nodes joined by spaces.
        if (blocks.Length < 2)
            return new CorpusSegment[]
            {
                new(DocumentPartition.Ungrouped,
                    string.Join(' ', rootPost.DescendantNodes().OfType<XText>().Select(x => x.Value))),
            };

        var blockTexts = CorpusImportService.XmlBlocks(blocks);
        // The requested attribute is used only if it is among the blocks' candidate attributes.
        // Otherwise the first candidate is used, then the unnamed-document name when there are no
        // candidates.
        var partitionAttr = string.IsNullOrWhiteSpace(partitionAttribute) ||
                            !blockTexts.Any(t => string.Equals(t, partitionAttribute, StringComparison.OrdinalIgnoreCase))
            ? blockTexts.FirstOrDefault() ?? DocumentPartition.UnnamedDocument
            : partitionAttribute;

        // A block that lacks the chosen attribute is named Unnamed, not dropped, so the segment
        // count always equals the block count.
        return blocks
            .
            Select(f => new CorpusSegment(f.Attribute(partitionAttr)?.Value ?? DocumentPartition.Unnamed,
                string.Join(' ', f.DescendantNodes().OfType<XText>().Select(x => x.Value)),
                f.Attributes()
                    .Where(a => !a.IsNamespaceDeclaration)
                    .GroupBy(a => a.Name.LocalName, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal)))
            .ToList();
    }

    private static IReadOnlyList<CorpusSegment> ReadFolder(string directory)
    {
        var files = ListFolderCorpusFiles(directory);
        // An empty folder still yields one empty ungrouped segment, matching the other readers'
        // never-empty result.
        if (files.Length == 0)
            return new[] { new CorpusSegment(DocumentPartition.Ungrouped, string.Empty) };
        // Inside a folder there's no partition marker/attribute to group by, so each
        // file is independent: it carries its own name as its partition.
        return files.Select(f => new CorpusSegment(Path.GetFileNameWithoutExtension(f) ?? f, CorpusImportService.ReadText(File.ReadAllBytes(f)))).ToList();
    }

    /// <summary>
    /// The importable files a <see cref="Read"/>-style folder read covers, in a stable
    /// order: every corpus file in <paramref name="directory"/> and all its subfolders
    /// (<see cref="SearchOption.AllDirectories"/>), sorted by path rather than left in
    /// whatever order the filesystem yields.
    /// </summary>
    public static string[] ListFolderCorpusFiles(string directory)
    {
        // The sort is case-insensitive ordinal, so segment order is repeatable across runs and
        // filesystems.
        return Directory.GetFiles(directory, CorpusImportService.FolderExtensionGlob, SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool IsTextElement(XElement node)
    {
        return string.Equals(node.Name.LocalName,
            TonalemeXml.TextElement, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same block layout as <see cref="ReadXml"/>, but each segment holds the
    /// <c>&lt;W POS=..., LEMMA=...&gt;</c>-tagged tokens of its block — see
    /// <see cref="AnnotatedSegment"/>. Returns <see langword="null"/> when the file is
    /// not XML, its first <c>&lt;W&gt;</c> element carries none of
    /// <c>POS</c>/<c>LEMMA</c>/<c>MFS</c> (or there is none), or on a read failure —
    /// the caller falls back on the plain text extraction of <see cref="Read"/>.
    /// </summary>
    public static IReadOnlyList<AnnotatedSegment>? ReadAnnotated(string path, string? partitionAttribute = null)
    {
        if (CorpusFormatDetector.Detect(path) != CorpusFormat.Xml)
            return null;

        // Unlike ReadXml, a read failure here returns null, so the caller can fall back to plain
        // text.
        XDocument document;
        try
        {
            document = SafeXml.Load(path);
        }
        catch (Exception)
        {
            return null;
        }

        var root = document.Root;
        if (root == null)
            return null;

        // Only the first word element is checked. A file whose first word carries none of POS,
        // LEMMA or MFS is treated as unannotated, even if later words are tagged.
        var hasAnnotation = root.Descendants().FirstOrDefault(e => IsTextElement(e)) is { } wElement
                            && (wElement.Attribute(TonalemeXml.Pos) != null
                                || wElement.Attribute(TonalemeXml.Lemma) != null
                                || wElement.Attribute(TonalemeXml.Mfs) != null);
        if (!hasAnnotation)
            return null;

        // The block lifting and partition choice below mirror ReadXml, so annotated and plain
        // segments line up one-to-one for the same file.
        var (blocks, matchingElement) = CorpusImportService.XmlBlocks(root);
        if (blocks.Length > 0 && IsTextElement(blocks[0]))
        {
            blocks = blocks
                .Select(block => block.Parent)
                .Where(x => x is not null).Cast<XElement>()
                .Distinct().ToArray();
        }
        if (blocks.Length < 2)
            return new[] { new AnnotatedSegment(DocumentPartition.Ungrouped, XmlAnnotationExtractor(root)) };

        var blockTexts = CorpusImportService.XmlBlocks(blocks);
        var partitionAttr = string.IsNullOrWhiteSpace(partitionAttribute) ||
                            !blockTexts.Any(t => string.Equals(t, partitionAttribute, StringComparison.OrdinalIgnoreCase))
            ? blockTexts.FirstOrDefault() ?? DocumentPartition.UnnamedDocument
            : partitionAttribute;

        return blocks
            .Select(f => new AnnotatedSegment(f.Attribute(partitionAttr)?.Value ?? DocumentPartition.Unnamed,
                XmlAnnotationExtractor(f))).ToList();
    }

    private static List<AnnotatedToken> XmlAnnotationExtractor(XElement element)
    {
        var tokens = new List<AnnotatedToken>();
        // DescendantsAndSelf includes the element itself, so a lone word element passed in still
        // yields its token.
        foreach (var node in element.DescendantsAndSelf())
        {
            if (!IsTextElement(node)) continue;
            var word = node.Value.Trim();
            // Whitespace-only words are skipped, so token indexes never point at empty words.
            if (word.Length == 0) continue;
            tokens.Add(new AnnotatedToken(word,
                node.Attribute(TonalemeXml.Pos)?.Value,
                node.Attribute(TonalemeXml.Lemma)?.Value ?? node.Attribute(TonalemeXml.Mfs)?.Value));
        }
        return tokens;
    }

    /// <summary>
    /// A word with its optional part-of-speech and lemma, when the corpus carries them.
    /// </summary>
    public sealed record AnnotatedToken(string Word, string? Pos, string? Lemma);

    /// <summary>
    /// The <see cref="AnnotatedToken"/>s of one block, with its partition — the annotated
    /// counterpart of a <see cref="CorpusSegment"/>.
    /// </summary>
    public sealed record AnnotatedSegment(string Partition, IReadOnlyList<AnnotatedToken> Tokens);

    /// <summary>
    /// Reads an Alceste file keeping each <c>****</c> block as its own segment, carrying
    /// the block header's attributes and named after the first attribute's value,
    /// falling back to the header's own text, then to its 1-based position. Falls back
    /// to an empty segment when the file holds nothing to split on.
    /// </summary>
    private static IReadOnlyList<CorpusSegment> ReadAlceste(string path)
    {
        var lines = CorpusImportService.ReadText(File.ReadAllBytes(path)).Split('\n');
        var segments = new List<CorpusSegment>();
        var text = new StringBuilder();
        Dictionary<string, string>? attributes = null;
        string? segmentName = null;
        var count = 0;

        void Flush()
        {
            // A block is emitted once a header has been seen, even without text. A headerless
            // prefix is emitted only if non-empty, and then with an empty attribute map.
            if (attributes != null || text.Length > 0)
                segments.Add(new CorpusSegment(
                    segmentName ?? DocumentPartition.Ungrouped,
                    text.ToString(),
                    attributes ?? new Dictionary<string, string>(StringComparer.Ordinal)));
            text.Clear();
        }

        foreach (var raw in lines)
        {
            var trimmed = raw.TrimStart();
            if (trimmed.StartsWith(AlcesteDocumentParser.MarkerPrefix, StringComparison.Ordinal))
            {
                Flush();
                count++;
                attributes = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (Match match in Regex.Matches(trimmed, @"\*(?<name>[^\W_]+)_(?<value>\w+)"))
                    attributes.TryAdd(match.Groups["name"].Value, match.Groups["value"].Value);
                if (attributes.Count > 0)
                {
                    // Dictionary enumeration order is used here to pick the naming value.
                    segmentName = attributes.Values.First();
                }
                else
                {
                    var header = trimmed.TrimStart('*').Trim();
                    segmentName = header.Length > 0 ? header : count.ToString();
                }
            }
            else if (!trimmed.StartsWith(AlcesteDocumentParser.NewInstruction, StringComparison.Ordinal))
            {
                text.Append(' ').Append(raw.TrimEnd('\r'));
            }
        }
        Flush();
        return segments.Count > 0
            ? segments
            : [new CorpusSegment(DocumentPartition.Ungrouped, string.Empty)];
    }

    /// <summary>
    /// A piece of text, with its partition — the building block every analysis consumes.
    /// <see cref="Attributes"/> holds the block's metadata where the reader keeps it,
    /// <see langword="null"/> otherwise.
    /// </summary>
    public sealed record CorpusSegment(string Partition, string Text, IReadOnlyDictionary<string, string>? Attributes = null);

    /// <summary>
    /// The variables the <c>$variablename value</c> groups of a Lexico (<c>.lxc</c>) file
    /// declare, in order of first appearance, without duplicates (case-insensitive) and
    /// without the format's internal variables.
    /// </summary>
    public static IReadOnlyList<string> ListLexicoVariables(string path)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = CorpusImportService.ReadText(File.ReadAllBytes(path)).Split('\n');
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');
            if (LxGroupPattern.IsMatch(line))
            {
                foreach (Match match in LxVarPattern.Matches(line))
                {
                    var name = match.Groups["name"].Value;
                    if (!IsInternalLexicoVariable(name) && seen.Add(name))
                        names.Add(name);
                }
            }
        }
        return names;
    }

    private static bool IsInternalLexicoVariable(string name) =>
        LexicoInternalVariableNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    private static readonly Regex LxGroupPattern =
        new(@"^\s*\$[A-Za-z][A-Za-z0-9_]*(?:\s+\S+)*\s*$", RegexOptions.Compiled);
    private static readonly Regex LxVarPattern = new(@"\$(?<name>[A-Za-z][A-Za-z0-9_]*)\s+(?<value>\S+)", RegexOptions.Compiled);

    /// <summary>
    /// Internal variables are filtered out only in ListLexicoVariables. The readers still see them.
    /// </summary>
    private static readonly string[] LexicoInternalVariableNames = new[] { LxVarDoubleLeftParen, LxVarParenLeftParen };

    /// <summary>
    /// Reads a Lexico file keeping each <c>$variablename value</c> group as its own
    /// segment, carrying every variable value declared so far and named after the value
    /// of the first variable the file declared. Falls back to an empty segment when the
    /// file holds no text.
    /// </summary>
    private static IReadOnlyList<CorpusSegment> ReadLexico(string path)
    {
        var lines = CorpusImportService.ReadText(File.ReadAllBytes(path)).Split('\n');
        var segments = new List<CorpusSegment>();
        var text = new StringBuilder();
        // These variables persist across groups. Each segment receives a snapshot of every value
        // declared so far, not only the ones on its own header.
        var variables = new Dictionary<string, string>(StringComparer.Ordinal);
        var variableOrder = new List<string>();

        void FinishGroup()
        {
            if (text.Length == 0)
                return;
            segments.Add(new CorpusSegment(
                variableOrder.Count > 0 && variables.TryGetValue(variableOrder[0], out var first) ? first :
                DocumentPartition.Ungrouped,
                text.ToString(),
                new Dictionary<string, string>(variables, StringComparer.Ordinal)));
            text.Clear();
        }

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');
            if (LxGroupPattern.IsMatch(line))
            {
                foreach (Match match in LxVarPattern.Matches(line))
                {
                    var name = match.Groups["name"].Value;
                    var value = match.Groups["value"].Value.Trim();
                    // A header that changes no value does not start a new segment.
                    if (variables.TryGetValue(name, out var existing) &&
                        string.Equals(existing, value, StringComparison.Ordinal))
                        continue;
                    // A new group started: emit the previous one first.
                    FinishGroup();
                    // The order is recorded only on first declaration, so the segment name always
                    // follows the first variable the file declared.
                    if (!variables.ContainsKey(name))
                        variableOrder.Add(name);
                    variables[name] = value;
                }
            }
            else
            {
                var trimmed = line.TrimStart();
                if (trimmed.Length == 0)
                    continue;
                text.Append(' ').Append(trimmed.StartsWith('$') ? trimmed[1..].TrimStart() : trimmed);
            }
        }
        FinishGroup();

        return segments.Count > 0
            ? segments
            : [new CorpusSegment(DocumentPartition.Ungrouped, string.Empty)];
    }

}
