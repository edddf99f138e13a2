using TextObserver.Langs;

namespace TextObserver.Core.Importing;

/// <summary>Loads an ASTARTEX lexicon, a UTF-8 TSV of forms and counts, as a vocabulary table.</summary>
public class AstartexLexicalTableImporter : TXMVocabularyImporter
{
    public AstartexLexicalTableImporter()
        : base(encoding: System.Text.Encoding.UTF8.WebName) { }

    /// <summary>Loads the lexicon and, like the Lexico importer, writes its tab copy beside it (the app's next input).</summary>
    public override bool LoadDataFromFile(string path)
    {
        if (!base.LoadDataFromFile(path)) return false;
        try
        {
            Table!.ExportToTabFile(path + LanguageStd.TAB_EXT);
            return true;
        }
        catch
        {
            Table = null;
            SourcePath = null;
            return false;
        }
    }
}
