namespace TextObserver.Core.Importing;

/// <summary>Loads an ASTARTEX lexicon, a UTF-8 TSV of forms and counts, as a vocabulary table.</summary>
public class AstartexLexicalTableImporter : TXMVocabularyImporter
{
    public AstartexLexicalTableImporter()
        : base(encoding: System.Text.Encoding.UTF8.WebName) { }
}
