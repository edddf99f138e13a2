/*
 * Finds the plain text a corpus input was made from when the input is a lexical table rather than
 * text. Resolve checks a hint path, then the input itself; for a table it then tries the source
 * path written in its header, that file's name in nearby folders, and the entry SolraBexRegistry
 * remembers. Last, it tries files named after the table, stripping its known suffixes one at a
 * time. IsUsableSource is the test at each step, so a table never resolves to another table.
 * RememberSource stores a pairing for later lookups, and NoTextSourceMessage words the failure
 * that MissingCorpusTextException reports.
 */
using System.Linq;
using readOnly = raltavel.core.StringEnum.ReadOnlyString;
namespace TextObserver.Core;

public sealed class MissingCorpusTextException : InvalidOperationException
{
    public MissingCorpusTextException(string inputPath)
        : base(CorpusTextSource.NoTextSourceMessage(inputPath, fr: false)) => InputPath = inputPath;

    public string? InputPath { get; }
}

public static class CorpusTextSource
{
    /// <summary>
    /// Name endings tried by ShortenSourceName in array order; the first one that matches is
    /// removed.
    /// </summary>
    private static readonly string[] SourceSuffixes =
    {
        readOnly.corpusDupSuffix(), readOnly.corpusDupRevSuffix(),
        readOnly.corpusDupPrevSuffix(), readOnly.corpusDupParentSuffix(),
        readOnly.corpusDupLeftSuffix(),
    };

    /// <summary>
    /// Each candidate name is tried with these extensions, in this order, in every search folder.
    /// </summary>
    private static readonly string[] SlotExtensions = { readOnly.txtExtension(), readOnly.dotTxt1() };

    public static string? Resolve(string? inputPath, string? hintSourcePath = null, IEnumerable<string>? searchDirectories = null)
    {
        // A usable hint wins over everything else, even over an inputPath that is itself plain
        // text.
        if (IsUsableSource(hintSourcePath))
        {
            return hintSourcePath;
        }
        if (string.IsNullOrWhiteSpace(inputPath))
        {
            return null;
        }
        // A folder corpus is its own text source when it holds corpus files.
        if (Directory.Exists(inputPath))
        {
            return IsUsableSource(inputPath) ? inputPath : null;
        }
        if (!File.Exists(inputPath))
        {
            return null;
        }
        // Any existing file that is not detected as a table is returned unchanged.
        if (!IsLexicalTable(inputPath))
        {
            return inputPath; // already a plain text, nothing to resolve
        }

        List<string> directories = BuildSearchPath(inputPath, searchDirectories);
        // A recorded path that no longer exists is still used: its file name is looked for in the
        // search folders, which finds a source moved into one of them.
        string? embedded = ReadEmbeddedSourcePath(inputPath);
        if (embedded is not null)
        {
            if (IsUsableSource(embedded))
            {
                return embedded;
            }
            string? relocated = TryFindInDirectories(Path.GetFileName(embedded), directories);
            if (relocated is not null)
            {
                return relocated;
            }
        }
        // The registry is consulted only after the header path and its relocation have both
        // failed.
        string? remembered = SolraBexRegistry.Shared.Lookup(inputPath);
        if (IsUsableSource(remembered))
        {
            return remembered;
        }
        string candidateName = Path.GetFileNameWithoutExtension(inputPath);
        // For a table named X plus a listed suffix, the first pass tries that full name with each
        // extension in each folder, the next pass tries X; the loop ends when no suffix matches
        // the current name.
        while (true)
        {
            foreach (string directory in directories)
            {
                foreach (string extension in SlotExtensions)
                {
                    string candidate = Path.Combine(directory, candidateName + extension);
                    if (IsUsableSource(candidate))
                    {
                        return candidate;
                    }
                }
            }
            string? shortened = ShortenSourceName(candidateName);
            if (shortened is null)
            {
                break;
            }
            candidateName = shortened;
        }
        return null;
    }

    /// <summary>
    /// A folder counts only when it holds corpus files; a file counts when it exists
    /// and is not a lexical table.
    /// </summary>
    private static bool IsUsableSource(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }
        if (Directory.Exists(candidate))
        {
            // An existing folder with no corpus files is rejected, so an empty directory never
            // counts as a source.
            return CorpusSegmentReader.ListFolderCorpusFiles(candidate).Length > 0;
        }
        return File.Exists(candidate) && !IsLexicalTable(candidate);
    }

    private static List<string> BuildSearchPath(string inputPath, IEnumerable<string>? extra)
    {
        List<string> directories = new();
        // Search order is the table's folder, its parent, the parent's corpora subfolder, the
        // table folder's corpora subfolder, then caller-supplied folders.
        string parent = Path.GetDirectoryName(Path.GetFullPath(inputPath))!;
        AddUnique(parent, ref directories);
        string? root = Path.GetDirectoryName(parent);
        AddUnique(root, ref directories);
        if (root is not null)
        {
            AddUnique(Path.Combine(root, readOnly.corpora()), ref directories);
        }
        if (parent is not null)
        {
            AddUnique(Path.Combine(parent, readOnly.corpora()), ref directories);
        }
        if (extra is not null)
        {
            foreach (string directory in extra)
            {
                AddUnique(directory, ref directories);
            }
        }
        return directories;
    }

    private static void AddUnique(string? directory, ref List<string> directories)
    {
        // Blank and nonexistent folders are dropped, so every listed folder existed when the list
        // was built; duplicates are compared case-insensitively and the first position is kept.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }
        if (!directories.Any(existing => string.Equals(existing, directory, StringComparison.OrdinalIgnoreCase)))
        {
            directories.Add(directory);
        }
    }

    private static string? TryFindInDirectories(string? fileName, IEnumerable<string> directories)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }
        foreach (string directory in directories)
        {
            string candidate = Path.Combine(directory, fileName);
            if (IsUsableSource(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>Reads the source path recorded in the comment header of a tab file.</summary>
    private static string? ReadEmbeddedSourcePath(string tabPath)
    {
        // An IOException while reading leaves the header unread and gives null, so Resolve moves
        // on to its next step.
        try
        {
            using StreamReader reader = new(tabPath);
            // Only a leading block of comment lines is scanned, at most 10, and scanning stops at
            // the first line not starting with '#'.
            for (int line = 0; line < 10; line++)
            {
                string? text = reader.ReadLine();
                if (text is null || !text.StartsWith('#'))
                {
                    break;
                }
                if (text.StartsWith(readOnly.sourcePathReport(), StringComparison.OrdinalIgnoreCase))
                {
                    // The value is the second tab-separated field, trimmed; a matching line
                    // without a tab or with a blank value yields null.
                    string? value = text.Split('\t')
                        .ElementAtOrDefault(1)?.Trim();
                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }
            }
        }
        catch (IOException)
        {
        }
        return null;
    }

    /// <summary>
    /// True when the file's detected format is a lexical table rather than a source text.
    /// </summary>
    public static bool IsLexicalTable(string path)
    {
        return CorpusFormatDetector.Detect(path) == CorpusFormat.Tab;
    }

    /// <summary>
    /// Variant of <see cref="IsLexicalTable"/> that answers false for empty paths, web
    /// addresses, missing files and I/O errors.
    /// </summary>
    public static bool IsLexicalTableSafe(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        // Web addresses are rejected before any file-system call.
        if (path.StartsWith(readOnly.httpProtocol(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            return File.Exists(path) && IsLexicalTable(path);
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static string? ShortenSourceName(string tokenTableName)
    {
        foreach (string suffix in SourceSuffixes)
        {
            // The length check keeps a name equal to a suffix from being shortened to an empty
            // string.
            if (tokenTableName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && tokenTableName.Length > suffix.Length)
            {
                return tokenTableName[..^suffix.Length];
            }
        }
        return null;
    }

    /// <summary>Records that the text sitting at <paramref name="sourcePath"/> is the one tabPath was lexed from.</summary>
    public static void RememberSource(string tabPath, string sourcePath)
    {
        // Writes through the shared registry, so later Resolve calls on the same table path, or on
        // a table with the same file name, can find sourcePath.
        SolraBexRegistry.Shared.Remember(tabPath, sourcePath);
    }

    public static string NoTextSourceMessage(string? inputPath, bool fr)
    {
        // Only the file name is shown, not its folder; fr picks between the two message templates.
        string name = string.IsNullOrWhiteSpace(inputPath) ? readOnly.frenchDoubleQuoteLeft() : Path.GetFileName(inputPath);
        return fr
            ? readOnly.TheTextOf() + name + $" nothing to analyze, the text is missing — reopen it in the scanner (add its .txt)."
            : readOnly.TheTextOf1() + name + $" no text source is available — reopen it in the scanner so its text is restored.";
    }
}
