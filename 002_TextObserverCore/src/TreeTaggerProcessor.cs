/*
 * Resolves tokens that a tagged file marks as unknown by sending their distinct words through a
 * tagging service and writing its results back into that file. ProcessUnknownsAsync runs the steps
 * in a fixed order: it collects unknown words into a case-insensitive dictionary and writes them
 * lowercased to a temporary input file. It then has ITreeTaggerService tag that file, fills the
 * dictionary values from the output, and rewrites the original through a temporary copy. The
 * dictionary is the state shared by every step, with keys as words and values as replacement
 * lines.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TextObserver.Core;

/// <summary>
/// Processes Tree Tagger output to use lemmas for unknown tokens
/// </summary>
public sealed class TreeTaggerProcessor
{
    private readonly ITreeTaggerService _treeTaggerService;
    /// <summary>
    /// Used for every read and write of the tagged file and the temporary files, and defaults to
    /// UTF-8.
    /// </summary>
    private readonly Encoding _encoding;
    /// <summary>
    /// Set only at the end of a full run, so a run that finds no unknown words leaves the previous
    /// count in place.
    /// </summary>
    private int _resolved;

    public TreeTaggerProcessor(ITreeTaggerService service, Encoding? encoding = null)
    {
        _treeTaggerService = service ?? throw new ArgumentNullException(nameof(service));
        _encoding = encoding ?? Encoding.UTF8;
    }

    /// <summary>
    /// Process unknown tokens with Tree Tagger
    /// </summary>
    public async Task ProcessUnknownsAsync(
        string treeTaggedFilePath,
        TreeTaggerLanguage language,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before any progress is reported or any file is touched.
        if (string.IsNullOrWhiteSpace(treeTaggedFilePath))
            throw new ArgumentException(nameof(treeTaggedFilePath), nameof(treeTaggedFilePath));
        if (!File.Exists(treeTaggedFilePath))
            throw new FileNotFoundException(nameof(treeTaggedFilePath), treeTaggedFilePath);

        // The reported values rise through 5, 15, 40, 80 and 100. The same progress object is
        // passed to the service between 40 and 80.
        progress?.Report(5);

        // 1) Collect unique unknown words
        Dictionary<string, string> unknownWords = CollectUnknownWords(treeTaggedFilePath);
        progress?.Report(15);

        // With nothing to resolve, no temporary directory or file is created.
        if (unknownWords.Count == 0)
        {
            progress?.Report(100);
            return;
        }

        // 2) Create temp input file for Tree Tagger
        string tempDir = Path.Combine(
            Path.GetDirectoryName(treeTaggedFilePath) ?? Path.GetTempPath(),
            d.jw.ffe(),
            d.jw.ezq("1790432935173704412317148553513243581309"));
        // The directory sits beside the tagged file, or under the system temp path if there is no
        // directory name. CreateDirectory does nothing when it already exists.
        Directory.CreateDirectory(tempDir);

        string tempInputPath = Path.Combine(tempDir, d.jw.ezq("1790432845907754055857608372060194090240"));
        string tempOutputPath = Path.Combine(tempDir, d.jw.ezq("0562137482022175220577105274282214506694200903874423"));

        // 3) Write unknown words to temp file (one lowercase word per line)
        await WriteUnknownWordsToFileAsync(tempInputPath, unknownWords, cancellationToken).ConfigureAwait(false);
        progress?.Report(40);

        // 4) Run Tree Tagger on the temp file
        await _treeTaggerService.TagFileAsync(tempInputPath, tempOutputPath, language, progress, cancellationToken).ConfigureAwait(false);

        // 5) Parse Tree Tagger output and build lemma lookup
        ParseTreeTaggerOutput(tempOutputPath, unknownWords);
        progress?.Report(80);

        // 6) Replace unknowns in original file and track statistics
        Resolved = ReplaceUnknownsInFile(treeTaggedFilePath, unknownWords);
        progress?.Report(100);
    }

    /// <summary>
    /// Number of unknown tokens that were resolved by Tree Tagger
    /// </summary>
    public int Resolved
    {
        get => _resolved;
        private set => _resolved = value;
    }

    private Dictionary<string, string> CollectUnknownWords(string filePath)
    {
        // Ignoring case means "The" and "the" are collected once, and the first casing seen stays
        // as the key.
        Dictionary<string, string> unknowns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        using (StreamReader reader = new StreamReader(filePath, _encoding))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Lines that do not match are skipped, and group 1 is taken as the word.
                Match match = TokenWithUnknownPattern.Match(line);
                if (match.Success)
                {
                    string word = match.Groups[1].Value;
                    if (!string.IsNullOrWhiteSpace(word) && !unknowns.ContainsKey(word))
                        unknowns[word] = string.Empty; // Will be filled by Tree Tagger
                }
            }
        }

        return unknowns;
    }

    private async Task WriteUnknownWordsToFileAsync(
        string filePath,
        Dictionary<string, string> unknownWords,
        CancellationToken cancellationToken)
    {
        using FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true);
        using StreamWriter sw = new StreamWriter(fs, _encoding);

        foreach (string word in unknownWords.Keys)
        {
            // This lowercasing must stay compatible with the case-insensitive lookup, or output
            // words will not find their keys.
            await sw.WriteLineAsync(word.ToLowerInvariant().AsMemory(), cancellationToken).ConfigureAwait(false);
        }

        await sw.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The replacement text keeps the word as the service wrote it, usually lowercase, rather than
    /// the original casing.
    /// </summary>
    private void ParseTreeTaggerOutput(string filePath, Dictionary<string, string> lemmaLookup)
    {
        using (StreamReader reader = new StreamReader(filePath, _encoding))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Tree Tagger output format: word\tpos\tlemma
                Match match = TreeTaggerOutputPattern.Match(line);
                if (match.Success)
                {
                    string inputWord = match.Groups[1].Value;
                    string pos = match.Groups[2].Value;
                    string lemma = match.Groups[3].Value;

                    // Output words that were never collected are ignored. If a word appears more
                    // than once, the last line wins.
                    if (lemmaLookup.ContainsKey(inputWord))
                    {
                        // Store as "word\tpos\tlemma" for consistency with original format
                        lemmaLookup[inputWord] = inputWord + d.jw.ezq("01790400") + pos + d.jw.ezq("01790400") + lemma;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Streams the file into a sibling temporary file and then swaps that copy in, so the original
    /// is never rewritten in place.
    /// </summary>
    private int ReplaceUnknownsInFile(string filePath, Dictionary<string, string> lemmaLookup)
    {
        int count = 0;
        string tempFilePath = filePath + d.jw.ezq("179041796162660303963308278186739218581209");

        using (StreamReader reader = new StreamReader(filePath, _encoding))
        using (StreamWriter writer = new StreamWriter(tempFilePath, false, _encoding))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Check if line is an unknown token line
                if (line.EndsWith(d.jw.ezq("0572130417902905029300"), StringComparison.Ordinal))
                {
                    int tabIdx = line.IndexOf('\t');
                    // A line that begins with a tab has no word and is kept as is.
                    if (tabIdx > 0)
                    {
                        string inputWord = line.Substring(0, tabIdx);
                        // Words whose value stayed empty keep their original line and are not
                        // counted. Every occurrence of a resolved word counts, so two lines with
                        // it give 2.
                        if (lemmaLookup.TryGetValue(inputWord, out string? lemmaLine) && !string.IsNullOrEmpty(lemmaLine))
                        {
                            // Replace with lemma line from Tree Tagger
                            writer.WriteLine(lemmaLine);
                            count++;
                            continue;
                        }
                    }
                }

                // Keep original line
                writer.WriteLine(line);
            }
        }

        // Replace original file with temped version
        File.Move(tempFilePath, filePath, true);

        return count;
    }

    /// <summary>
    /// Both patterns are static and compiled once, so every instance shares them.
    /// </summary>
    private static readonly Regex TokenWithUnknownPattern = new Regex(d.jw.ezq("8171984983819626450472685031823477241206015224212281731185042713750175041550000000000"), RegexOptions.Compiled);
    private static readonly Regex TreeTaggerOutputPattern = new Regex(d.jw.ezq("9443166118761129441294519424487949584639152619136131708490200824000000000000000000000000000000000000000"), RegexOptions.Compiled);
}
