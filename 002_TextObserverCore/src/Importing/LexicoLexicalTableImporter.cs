/*
 * Imports a Lexico-style lexical table into a VocabularyTable, filters it by frequency and writes
 * it out again as a tab file beside the source. LoadDataFromFile drives the load and catches any
 * failure; LoadFromLexicoLexicalXFile reads a header, a counts line, a column-names line and two
 * skipped lines, then the data rows, merging rows whose lowercased key repeats and dropping keys
 * found in a fixed exclusion set.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TextObserver.Langs;

namespace TextObserver.Core.Importing;

public class LexicoLexicalTableImporter : TXMVocabularyImporter
{
    /// <summary>
    /// The parameterless and frequency-only constructors use UTF-8's web name, where the base class
    /// defaults to LanguageStd.UTF_16LE_ENCODING.
    /// </summary>
    public LexicoLexicalTableImporter()
        : this(minimumFrequency: 1, maximumFrequency: int.MaxValue) { }

    public LexicoLexicalTableImporter(string encoding)
        : base(minimumFrequency: 1, maximumFrequency: int.MaxValue, encoding: encoding) { }

    public LexicoLexicalTableImporter(int minimumFrequency, int maximumFrequency)
        : base(
            minimumFrequency: minimumFrequency,
            maximumFrequency: maximumFrequency,
            encoding: System.Text.Encoding.UTF8.WebName
        ) { }

    public LexicoLexicalTableImporter(
        int minimumFrequency,
        int maximumFrequency,
        string encoding
    )
        : base(
            minimumFrequency: minimumFrequency,
            maximumFrequency: maximumFrequency,
            encoding: encoding
        ) { }

    /// <summary>
    /// A blank or missing path returns false and leaves Table and SourcePath as they were; any
    /// later failure, the tab export included, clears both.
    /// </summary>
    public override bool LoadDataFromFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            var table = this.LoadFromLexicoLexicalXFile(path);
            table.ApplyFrequencyFilter(
                minFrequency: this.MinimumFrequency,
                maxFrequency: this.MaximumFrequency
            );
            this.Table = table;
            this.SourcePath = Path.GetFullPath(path);

            // The export lands next to the source: data.txt gives data.txt followed by
            // LanguageStd.TAB_EXT.
            var outputPath = path + LanguageStd.TAB_EXT;
            table.ExportToTabFile(outputPath);

            return true;
        }
        catch
        {
            this.Table = null;
            this.SourcePath = null;
            return false;
        }
    }

    private VocabularyTable LoadFromLexicoLexicalXFile(string fileName)
    {
        var encoding = Encoding.GetEncoding(this.encoding);
        using var sr = new StreamReader(fileName, encoding, detectEncodingFromByteOrderMarks: true);

        var header =
            ReadNextNonEmptyLine(sr)
            ?? throw new InvalidDataException(message: LanguageStd.UNEXPECTED_EOF_BEFORE_HEADER);

        // Strips square brackets and the literal %GT, then takes the part after the first colon as
        // the table name, so "[Corpus:Forms]" gives "Forms"; a header without a colon is used
        // whole.
        var directive = Regex.Replace(
            header,
            @"[\[\]]|\%GT",
            string.Empty
        );

        var directiveTokens = directive.Split(':');
        var tableName = directiveTokens.Length > 1 ? directiveTokens[1] : directiveTokens[0];

        var propertyLine =
            ReadNextNonEmptyLine(sr)
            ?? throw new InvalidDataException(message: LanguageStd.UNEXPECTED_EOF_BEFORE_COUNTS);
        var propertyTokens = SplitTabbedLine(propertyLine);
        if (propertyTokens.Length < 2)
        {
            throw new InvalidDataException(message: LanguageStd.INVALID_PROPERTY_LINE_FORMAT);
        }

        // A non-numeric count throws, which LoadDataFromFile turns into a false return.
        var rowCount = int.Parse(
            propertyTokens[0],
            System.Globalization.CultureInfo.InvariantCulture
        );
        var declaredColumnCount = int.Parse(
            propertyTokens[1],
            System.Globalization.CultureInfo.InvariantCulture
        );

        var columnNamesLine =
            ReadNextNonEmptyLine(sr)
            ?? throw new InvalidDataException(
                message: LanguageStd.UNEXPECTED_EOF_BEFORE_COLUMN_NAMES
            );
        var columnTokens = SplitTabbedLine(columnNamesLine);
        if (columnTokens.Length < 2)
        {
            throw new InvalidDataException(message: LanguageStd.INVALID_COLUMN_NAMES_LINE_FORMAT);
        }

        // The first token of the names line is dropped; if the declared count differs, both are
        // cut to the smaller, so declared 3 with 5 names keeps the first 3 and declared 5 with 3
        // names keeps all 3.
        var columnNames = columnTokens.Skip(count: 1).ToArray();

        if (columnNames.Length != declaredColumnCount)
        {
            declaredColumnCount = Math.Min(declaredColumnCount, columnNames.Length);
            columnNames = columnNames.Take(count: declaredColumnCount).ToArray();
        }

        ReadNextNonEmptyLine(sr);
        ReadNextNonEmptyLine(sr);

        var table = new VocabularyTable { PropertiesName = tableName };
        table.ColumnNames.AddRange(columnNames.Select(n => string.IsNullOrWhiteSpace(n) ? LanguageStd.VOCAB_COLUMN_UNKNOWN : n.Trim() ));

        var wordCountMap = new Dictionary<string, int[]>(StringComparer.Ordinal);

        // Reads at most rowCount non-empty lines, stopping early at end of file; lines with fewer
        // than three tokens are skipped.
        for (int i = 0; i < rowCount; i++)
        {
            var line = ReadNextNonEmptyLine(sr);
            if (line == null)
            {
                break;
            }

            var tokens = SplitTabbedLine(line);
            if (tokens.Length < 3)
            {
                continue;
            }

            // The third token is the row key; trimming and lowercasing make keys that differ only
            // in case merge into one row.
            var id = tokens[2].Trim().ToLowerInvariant();

            if (IsPosOrPunctuation(id))
            {
                continue;
            }

            var values = new int[table.ColumnNames.Count];
            // Counts start at the fourth token, one per column; a missing or non-integer cell
            // stays 0, and since SplitTabbedLine drops empty cells, a blank cell shifts later
            // values one column left.
            for (int j = 0; j < values.Length && (j + 3) < tokens.Length; j++)
            {
                if (
                    int.TryParse(
                        tokens[j + 3],
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int value
                    )
                )
                {
                    values[j] = value;
                }
            }

            // A repeated key adds its counts column by column: "Le" [2,0] and "le" [1,3] become
            // one "le" row [3,3].
            if (!wordCountMap.TryGetValue(id, out var current))
            {
                wordCountMap[id] = values;
            }
            else
            {
                for (int k = 0; k < values.Length; k++)
                {
                    current[k] += values[k];
                }
            }
        }

        foreach (var (signature, counts) in wordCountMap)
        {
            table.Rows.Add(new VocabularyRow { Signature = signature, Counts = counts, Selected = true });
        }

        // The snapshot is taken before the zero-frequency passes, while every parsed row is still
        // present and selected.
        table.SnapshotOriginalState();
        table.RemoveZeroFrequencyColumns();
        table.UnselectZeroFrequencyRows();

        return table;
    }

    private static string? ReadNextNonEmptyLine(StreamReader sr)
    {
        while (!sr.EndOfStream)
        {
            var line = sr.ReadLine();
            if (!string.IsNullOrWhiteSpace(line))
            {
                return line;
            }
        }

        return null;
    }

    /// <summary>
    /// Trims, splits on tabs and drops blank tokens, so "a", tab, tab, "b" yields ["a", "b"].
    /// </summary>
    private static string[] SplitTabbedLine(string line) =>
        [.. Regex
            .Split(
                line.Trim(),
                @"\t"
            )
            .Where(predicate: s => !string.IsNullOrWhiteSpace(s)) ];

    /// <summary>
    /// Compared ordinally with keys already trimmed and lowercased, so only entries in that form
    /// can exclude a row.
    /// </summary>
    private static readonly HashSet<string> s_posOrPunctExclusions = new(
        StringComparer.Ordinal
    )
    {
        LanguageStd.POS_ADJECTIVE,
        LanguageStd.POS_ADVERB,
        LanguageStd.POS_CONJUNCTION,
        LanguageStd.POS_DETERMINER,
        LanguageStd.POS_INTERJECTION,
        LanguageStd.POS_NOUN,
        LanguageStd.POS_NUMBER,
        LanguageStd.POS_NUMERAL,
        LanguageStd.POS_PREPOSITION,
        LanguageStd.POS_PRONOUN,
        LanguageStd.POS_PROPER_NOUN,
        LanguageStd.POS_PUNCTUATION,
        LanguageStd.POS_STOP_WORD,
        LanguageStd.POS_UNIDENTIFIED,
        LanguageStd.POS_VERB,
        LanguageStd.PUNCT_DOUBLE_QUOTE,
        LanguageStd.PUNCT_HYPHEN,
        LanguageStd.PUNCT_HYPHEN_MINUS,
        LanguageStd.PUNCT_PERIOD,
        LanguageStd.PUNCT_SINGLE_QUOTE,
        LanguageStd.PUNCT_SPACE,
    };

    private static bool IsPosOrPunctuation(string value) => s_posOrPunctExclusions.Contains(value);
}
