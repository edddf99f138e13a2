/*
 * Loads a vocabulary table from a tab file and records its full source path, after filtering rows
 * by minimum and maximum frequency bounds fixed at construction. Subclasses such as
 * LexicoLexicalTableImporter reuse the bounds and the protected Table and SourcePath setters.
 */
using TextObserver.Langs;

namespace TextObserver.Core.Importing;

public class TXMVocabularyImporter : Importer
{
    protected readonly int MinimumFrequency;
    protected readonly int MaximumFrequency;

    public VocabularyTable? Table { get; protected set; }
    public string? SourcePath { get; protected set; }

    public TXMVocabularyImporter()
        : this(minimumFrequency: 1, maximumFrequency: int.MaxValue, LanguageStd.UTF_16LE_ENCODING) { }

    public TXMVocabularyImporter(string encoding)
        : this(minimumFrequency: 1, maximumFrequency: int.MaxValue, encoding: encoding) { }

    public TXMVocabularyImporter(int minimumFrequency, int maximumFrequency)
        : this(
            minimumFrequency: minimumFrequency,
            maximumFrequency: maximumFrequency,
            LanguageStd.UTF_16LE_ENCODING
        ) { }

    public TXMVocabularyImporter(
        int minimumFrequency,
        int maximumFrequency,
        string encoding
    )
        : base(encoding: encoding)
    {
        // Out-of-range bounds are widened, not rejected: (-5, 0) becomes (0, int.MaxValue); a
        // minimum above the maximum is kept as given.
        this.MinimumFrequency = minimumFrequency < 0 ? 0 : minimumFrequency;
        this.MaximumFrequency =
            maximumFrequency <= 0 ? int.MaxValue : maximumFrequency;
    }

    public override bool LoadDataFromFile(string path)
    {
        // A blank or missing path returns false without touching the current Table; a load or
        // filter failure clears Table and SourcePath.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            var table = VocabularyTable.LoadFromTabFile(path);
            table.ApplyFrequencyFilter(
                minFrequency: this.MinimumFrequency,
                maxFrequency: this.MaximumFrequency
            );

            this.Table = table;
            this.SourcePath = Path.GetFullPath(path);
            return true;
        }
        catch
        {
            this.Table = null;
            this.SourcePath = null;
            return false;
        }
    }
}
