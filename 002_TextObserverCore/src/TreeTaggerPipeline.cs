using System.Text;
using System.Text.RegularExpressions;
using TextObserver.Models;

namespace TextObserver.Core;

/// <summary>
/// Orchestrates the complete TreeTagger pass on a file or a folder of files. It collects the files, splits
/// them into per-text parts, tokenizes and tags them, and resolves unknown words. It then writes one XML corpus.
/// The tagging itself goes through <see cref="ITreeTaggerService"/>.
/// </summary>
public static class TreeTaggerPipeline
{
    public const string PartElement = "text";

    // ---- Inspection ----------------------------------------------------------------------------

    /// <summary>Markup that TreeTagger output already carries.</summary>
    private static readonly Regex Tagged = new($@"<{Regex.Escape(TonalemeXml.TextElement)}\b[^>]*\b{Regex.Escape(TonalemeXml.Lemma)}\s*=", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// What running the operation on <paramref name="input"/> would do, without modifying anything:
    /// format, number of parts and their names, partition variables.
    /// </summary>
    public static IReadOnlyList<Preview> Inspect(string input, bool recursive = true, string? partitionAttribute = null)
    {
        var result = new List<Preview>();
        foreach (var file in Collect(input, recursive))
        {
            var raw = ReadAll(file);
            if (string.IsNullOrWhiteSpace(raw))
            {
                // An empty or unreadable file is previewed with zero parts and is not treated as
                // tagged.
                result.Add(new Preview(file, Loc.fev, false, 0, Array.Empty<string>(), Array.Empty<string>()));
                continue;
            }

            if (IsAlreadyTagged(raw))
            {
                // A tagged file is previewed as a single part named after the file, since it is
                // appended whole.
                result.Add(new Preview(file, Loc.few, true, 1, new[] { Path.GetFileNameWithoutExtension(file) }, Array.Empty<string>()));
                continue;
            }

            var format = FormatOf(file);
            var parts = Split(file, partitionAttribute);
            result.Add(new Preview(file, format, false, parts.Count, parts.Select(p => p.Name).ToList(), VariablesOf(file, format)));
        }
        return result;
    }

    private static string FormatOf(string path)
    {
        try
        {
            return CorpusFormatDetector.Detect(path) switch
            {
                CorpusFormat.Xml => Loc.fex,
                CorpusFormat.Alceste => Loc.fey,
                CorpusFormat.Lexico => Loc.fez,
                CorpusFormat.Tab => Loc.ffa,
                _ => Loc.ffb
            };
        }
        catch (Exception)
        {
            // Any detector failure yields the fallback label. VariablesOf compares by label, so
            // such files report no variables.
            return Loc.ffb;
        }
    }

    private static IReadOnlyList<string> VariablesOf(string path, string format)
    {
        try
        {
            return format switch
            {
                var f when f == Loc.fex => new CorpusImportService().DetectXmlPartitionVariables(path),
                var f when f == Loc.fez => CorpusSegmentReader.ListLexicoVariables(path),
                _ => Array.Empty<string>()
            };
        }
        catch (Exception)
        {
            // Variable detection failures are hidden so that a preview never throws for one bad
            // file.
            return Array.Empty<string>();
        }
    }

    /// <summary>True when the text already carries TreeTagger markup.</summary>
    public static bool IsAlreadyTagged(string text)
        => !string.IsNullOrEmpty(text) && Tagged.IsMatch(text);

    public static bool LooksTagged(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            using var stream = File.OpenRead(path);
            // Only the first 256 KiB are checked, and a single Read may return fewer bytes than
            // that. A multibyte character cut at the end decodes to a replacement character, which
            // cannot affect the markup match.
            var buffer = new byte[262144];
            var read = stream.Read(buffer, 0, buffer.Length);
            return IsAlreadyTagged(Encoding.UTF8.GetString(buffer, 0, read));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    // ---- File collection -----------------------------------------------------------------------

    /// <summary>Extensions of files that are never read as text.</summary>
    private static readonly HashSet<string> NonText = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".tif", ".tiff", ".webp", ".emf", ".wmf", ".svg",
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".rtf",
        ".zip", ".gz", ".7z", ".rar", ".tar",
        ".db", ".sqlite",
        ".exe", ".dll", ".bin"
    };

    /// <summary>
    /// A single file, or a folder searched in alphabetical order for every text file, recursively or only at
    /// the top level.
    /// </summary>
    public static IReadOnlyList<string> Collect(string input, bool recursive = true)
    {
        if (File.Exists(input))
        {
            return new[] { input };
        }

        if (!Directory.Exists(input))
        {
            return Array.Empty<string>();
        }

        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        return Directory
            .EnumerateFiles(input, Loc.ffc, option)
            .Where(f => !NonText.Contains(Path.GetExtension(f)))
            .Where(f => !f.Contains(Path.DirectorySeparatorChar + Loc.ffd + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .Where(LooksText)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool LooksText(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // A zero byte in the first 512 bytes marks the file as binary. An empty file reads 0
            // bytes and so counts as text.
            Span<byte> head = stackalloc byte[512];
            var read = stream.Read(head);
            for (var i = 0; i < read; i++)
            {
                if (head[i] == 0)
                {
                    return false;
                }
            }
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    // ---- Splitting -----------------------------------------------------------------------------

    /// <summary>
    /// Splits a file into one part per text segment. Each part is named after the file, followed by the
    /// segment's partition value when the file holds several segments. <paramref name="partitionAttribute"/>
    /// selects the partition.
    /// </summary>
    public static IReadOnlyList<Part> Split(string path, string? partitionAttribute = null)
    {
        var baseName = Path.GetFileNameWithoutExtension(path);
        IReadOnlyList<CorpusSegmentReader.CorpusSegment> segments;
        try
        {
            segments = CorpusSegmentReader.Read(path, partitionAttribute);
        }
        catch (Exception)
        {
            // Formats the segment reader does not know are kept whole rather than rejected.
            segments = Array.Empty<CorpusSegmentReader.CorpusSegment>();
        }

        if (segments.Count == 0)
        {
            var whole = ReadAll(path);
            return string.IsNullOrWhiteSpace(whole)
                ? Array.Empty<Part>()
                : new[] { new Part(baseName, whole) };
        }

        // A single segment keeps the plain file name and never gets a partition suffix.
        if (segments.Count == 1)
        {
            return new[] { new Part(baseName, segments[0].Text, AttributesOf(segments[0], partitionAttribute)) };
        }

        // Whitespace-only segments are dropped here but not in the single-segment case. Segments
        // with an empty partition all fall back to the base name, so duplicate names are possible.
        // WriteTaggerInput makes them unique.
        return segments
            .Where(c => !string.IsNullOrWhiteSpace(c.Text))
            .Select(c => new Part(
                string.IsNullOrWhiteSpace(c.Partition) ? baseName : baseName + Loc.ddl + c.Partition,
                c.Text,
                AttributesOf(c, partitionAttribute)))
            .ToList();
    }

    /// <summary>Metadata copied onto the part's element.</summary>
    private static IReadOnlyDictionary<string, string>? AttributesOf(CorpusSegmentReader.CorpusSegment segment, string? partitionAttribute)
    {
        // Attributes carried by the segment take precedence. The partition attribute is only
        // synthesised when the segment has none.
        if (segment.Attributes is { Count: > 0 })
        {
            return segment.Attributes;
        }

        // No attribute is built without both a name and a value, or when the value is one of the
        // two placeholder partitions.
        if (string.IsNullOrWhiteSpace(partitionAttribute)
            || string.IsNullOrWhiteSpace(segment.Partition)
            || segment.Partition == Loc.fde
            || segment.Partition == Loc.ffe)
        {
            return null;
        }

        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [partitionAttribute] = segment.Partition
        };
    }

    internal static string ReadAll(string path)
    {
        try
        {
            // Only IOException is turned into empty text. Other failures, such as access denied,
            // propagate to the caller.
            return TextCleaner.Clean(CorpusImportService.Normalize(File.ReadAllBytes(path)));
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }

    // ---- Tagger input --------------------------------------------------------------------------

    /// <summary>
    /// Writes the parts as a TreeTagger input corpus: one element per part, the part text on the next
    /// line, then a closing line. Returns the number of parts written.
    /// </summary>
    public static int WriteTaggerInput(IEnumerable<Part> parts, string outputPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // UTF-8 without a byte-order mark, so the first element line starts at the first byte.
        using var writer = new StreamWriter(outputPath, false, new UTF8Encoding(false));
        var written = 0;

        // Part names that sanitise to the same element name are made unique: the first keeps it,
        // later ones are suffixed.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts)
        {
            // Blank parts produce no element and are not counted in the return value.
            if (string.IsNullOrWhiteSpace(part.Text))
            {
                continue;
            }

            var name = SafeElementName(part.Name);
            var candidate = name;
            // Suffixes start at 2. If two parts sanitise to "a", the first keeps "a" and the
            // second becomes "a" + Loc.ddl + "2". The comparison ignores case, so "A" and "a" also
            // collide.
            for (var suffix = 2; !names.Add(candidate); suffix++)
            {
                candidate = $"{name}{Loc.ddl}{suffix}";
            }

            var meta = new StringBuilder();
            if (part.Attributes is not null)
            {
                foreach (var (key, value) in part.Attributes)
                {
                    var attr = SafeAttributeName(key);
                    if (attr.Length == 0)
                    {
                        continue;
                    }

                    // A reserved attribute name is renamed.
                    if (string.Equals(attr, Loc.ffh, StringComparison.OrdinalIgnoreCase))
                    {
                        attr = Loc.ffi;
                    }

                    meta.Append(' ').Append(attr).Append(Loc.ffj).Append(EscapeAttribute(value)).Append('"');
                }
            }

            writer.WriteLine($"{Loc.ffk}{candidate}{Loc.ffl}{meta}{Loc.ffm}");
            writer.WriteLine(TextCleaner.Clean(part.Text));
            writer.WriteLine(Loc.ffn);
            written++;
        }

        return written;
    }

    /// <summary>Keeps only the characters an attribute name may hold and makes it start with a letter or an underscore.</summary>
    private static string SafeAttributeName(string name)
    {
        var builder = new StringBuilder(name.Length);
        foreach (var c in name.Trim())
        {
            if (char.IsLetterOrDigit(c) || c is '-' or '.' or '_')
            {
                builder.Append(c);
            }
        }

        // A name that does not start with a letter or an underscore is prefixed. For example,
        // "1st" becomes "_1st". A name left empty after filtering is skipped by the caller.
        if (builder.Length > 0 && !char.IsLetter(builder[0]) && builder[0] != '_')
        {
            builder.Insert(0, '_');
        }

        return builder.ToString();
    }

    /// <summary>Replaces characters an element name may not hold with underscores and trims the result.</summary>
    private static string SafeElementName(string? name)
    {
        var chars = (name ?? string.Empty).Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray();
        // For example, "my file!" maps to "my_file_" and trims to "my_file". A name made only of
        // rejected characters falls back to Loc.ffo.
        var collapsed = new string(chars).Trim('_', '.', ' ');
        return collapsed.Length == 0 ? Loc.ffo : collapsed;
    }

    private static string EscapeAttribute(string value)
        => value.Replace(Loc.ffp, Loc.ffq).Replace(Loc.ffr, Loc.ffs).Replace(Loc.fft, Loc.ffu).Replace(Loc.ffv, Loc.ffw).Replace(Loc.ffx, Loc.ffy).Replace(Loc.ffz, Loc.ffy);

    // ---- End-to-end pipeline -------------------------------------------------------------------

    /// <summary>
    /// Runs the complete TreeTagger pass from a file or a folder to a single output XML corpus, packaged
    /// through <see cref="XMLTags.DoTagging"/>. Files that are already tagged are appended as they are.
    /// </summary>
    /// <param name="progress">Percentage of the run that has completed, from 0 to 100.</param>
    public static async Task<Report> RunAsync(Request request, ITreeTaggerService taggerService, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        ArgumentNullException.ThrowIfNull(taggerService, nameof(taggerService));
        if (string.IsNullOrWhiteSpace(request.Input))
        {
            throw new ArgumentException(Loc.ffg2, nameof(request));
        }
        if (!File.Exists(request.Input) && !Directory.Exists(request.Input))
        {
            throw new FileNotFoundException(Loc.ffh2, request.Input);
        }

        // An explicit file list replaces collection, and listed paths that no longer exist are
        // dropped without notice. Input must still exist because it names the output file.
        var inputs = request.Files is { Count: > 0 }
            ? request.Files.Where(f => File.Exists(f)).ToList()
            : Collect(request.Input, request.Recursive);
        if (inputs.Count == 0)
        {
            throw new InvalidOperationException(Loc.ffi2);
        }

        // The first 8 characters of a fresh GUID keep concurrent runs from sharing a workspace.
        var workspace = Path.Combine(Path.GetTempPath(), Loc.ffj2, Loc.ffd, Guid.NewGuid().ToString(Loc.ffl2)[..8]);
        Directory.CreateDirectory(workspace);
        Directory.CreateDirectory(request.OutputDirectory);

        var parts = new List<Part>();
        var skipped = new List<string>();
        var alreadyTagged = new List<string>();

        // Progress milestones are fixed: 5 before reading, 15 after splitting, then 25, 40, 70, 85
        // and 92 across the tagging stages, and 100 at the end.
        progress?.Report(5);
        foreach (var file in inputs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = ReadAll(file);
            if (string.IsNullOrWhiteSpace(text))
            {
                skipped.Add(Path.GetFileName(file));
                continue;
            }
            // With ReTagAlreadyTagged set, tagged files go through splitting and tagging like any
            // other file.
            if (!request.ReTagAlreadyTagged && IsAlreadyTagged(text))
            {
                // Files that already carry tagging are kept as they are.
                alreadyTagged.Add(file);
                continue;
            }
            var split = Split(file, request.PartitionAttribute);
            if (split.Count == 0)
            {
                skipped.Add(Path.GetFileName(file));
                continue;
            }
            parts.AddRange(split);
        }
        progress?.Report(15);

        // Trailing separators are removed first. Otherwise a folder path ending in a separator
        // would yield an empty file name.
        var safeName = SafeElementName(Path.GetFileNameWithoutExtension(request.Input.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
        if (safeName.Length == 0)
        {
            safeName = Loc.ffm2;
        }
        var output = Path.Combine(request.OutputDirectory, Loc.ffn2 + safeName + Loc.ffo2);

        var unknowns = 0;
        if (parts.Count > 0)
        {
            var stagingDir = Path.Combine(workspace, Loc.ffp2);
            var tagsWritten = WriteTaggerInput(parts, stagingDir);
            progress?.Report(25);

            var tokenized = Path.Combine(workspace, Loc.ffq2);
            Tokenizer.TokenizeFile(stagingDir, tokenized);
            progress?.Report(40);

            var tagged = Path.Combine(workspace, Loc.ffr2);
            // The tagger reads the tokenized file, not the staging file. Tokenizing must come
            // first.
            await taggerService.TagFileAsync(tokenized, tagged, request.Language, cancellationToken: cancellationToken).ConfigureAwait(false);
            progress?.Report(70);

            var processor = new TreeTaggerProcessor(taggerService);
            // Unknown words are resolved in place on the tagged file before it is packaged into
            // the corpus.
            await processor.ProcessUnknownsAsync(tagged, request.Language, cancellationToken: cancellationToken).ConfigureAwait(false);
            unknowns = processor.Resolved;
            progress?.Report(85);

            XMLTags.DoTagging(tagged, output);
            progress?.Report(92);

            AppendAlreadyTagged(output, alreadyTagged);
            // If every part was blank, WriteTaggerInput wrote nothing and the corpus is left
            // unwrapped.
            MarkCorpus(output, tagsWritten == 0 && alreadyTagged.Count == 0);
        }
        else if (alreadyTagged.Count > 0)
        {
            // Only already-tagged files: the corpus is assembled from them directly.
            using (var writer = new StreamWriter(output, false, new UTF8Encoding(false)))
            {
                writer.WriteLine(Loc.ffx2);
            }
            AppendAlreadyTagged(output, alreadyTagged);
            using (var footer = new StreamWriter(output, true, new UTF8Encoding(false)))
            {
                footer.WriteLine(Loc.ffy2);
            }
        }
        else
        {
            // Every input was skipped, so there is nothing to write.
            throw new InvalidOperationException(Loc.fft2);
        }

        // The workspace is removed only when the run gets this far. An exception earlier leaves it
        // on disk. Delete errors other than IOException propagate.
        try
        {
            Directory.Delete(workspace, true);
        }
        catch (IOException)
        {
        }
        progress?.Report(100);

        // FilesRead counts every input, including skipped and already-tagged ones. Partitions
        // counts parts, not files.
        return new Report(output, inputs.Count, alreadyTagged.Count, skipped.Count, parts.Count, unknowns, skipped);
    }

    private static void AppendAlreadyTagged(string output, IReadOnlyList<string> files)
    {
        if (files.Count == 0)
        {
            return;
        }

        // One element per file, named after it.
        using var writer = new StreamWriter(output, true, new UTF8Encoding(false));
        foreach (var file in files)
        {
            // Each already-tagged file is read again here. A file that has become empty since the
            // first read is skipped.
            var text = ReadAll(file).Trim();
            if (text.Length == 0)
            {
                continue;
            }
            writer.WriteLine($"{Loc.ffk}{SafeElementName(Path.GetFileNameWithoutExtension(file))}{Loc.fga}");
            writer.WriteLine(text);
            writer.WriteLine(Loc.ffn);
        }
    }

    /// <summary>
    /// Wraps the corpus in its opening and closing lines, unless <paramref name="suppress"/> is set or the
    /// opening line is already there.
    /// </summary>
    private static void MarkCorpus(string path, bool suppress)
    {
        if (suppress)
        {
            return;
        }

        var text = File.ReadAllText(path, Encoding.UTF8);
        // If the packaged output already opens with the corpus line, it is not wrapped a second
        // time.
        if (text.TrimStart().StartsWith(Loc.ffx2, StringComparison.Ordinal))
        {
            return;
        }

        using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        writer.WriteLine(Loc.ffx2);
        writer.Write(text);
        // This ensures the closing line starts on its own line.
        if (!text.EndsWith('\n'))
        {
            writer.WriteLine();
        }
        writer.WriteLine(Loc.ffy2);
    }

    public sealed record Request(
        string Input,
        string OutputDirectory,
        TreeTaggerLanguage Language = TreeTaggerLanguage.French,
        bool Recursive = true,
        string? PartitionAttribute = null,
        bool ReTagAlreadyTagged = false,
        IReadOnlyCollection<string>? Files = null);

    public sealed record Preview(
        string Path,
        string Format,
        bool AlreadyTagged,
        int Parts,
        IReadOnlyList<string> PartNames,
        IReadOnlyList<string> Variables);

    public sealed record Report(
        string OutputPath,
        int FilesRead,
        int FilesAlreadyTagged,
        int FilesSkipped,
        int Partitions,
        int UnknownsResolved,
        IReadOnlyList<string> Skipped);

    public sealed record Part(string Name, string Text, IReadOnlyDictionary<string, string>? Attributes = null);
}
