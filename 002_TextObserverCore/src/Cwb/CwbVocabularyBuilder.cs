/*
 * Builds a one-column vocabulary table from a corpus lexicon, keeping every form as loaded.
 */
namespace TextObserver.Core.Cwb;

public static class CwbVocabularyBuilder
{
    public static VocabularyTable BuildFromLexicon(CwbRegistryEntry entry, string runRoot, string pAttribute = "word")
    {
        if (entry == null)
            throw new ArgumentNullException(Infrastructure.LocalizationCatalog.Current.S9019());

        var service = new CwbLexiconService();
        var lexicon = service.LoadLexicon(entry, runRoot, pAttribute);

        var table = new VocabularyTable();

        // The column is named by the attribute alone when the corpus id is blank, otherwise by the
        // corpus id, a catalog separator and the attribute.
        var colName = string.IsNullOrWhiteSpace(entry.CorpusId) ? pAttribute : entry.CorpusId + Infrastructure.LocalizationCatalog.Current.S9020() + pAttribute;
        table.ColumnNames.Add(colName);

        // Forms are not case-folded or filtered here, so differently cased forms stay separate
        // rows.
        foreach (var item in lexicon)
        {
            table.Rows.Add(new VocabularyRow {
                Signature = item.Form,
                Counts = new[] { item.Frequency }
            });
        }
        
        // Snapshots only after all rows are in, so the saved original state holds the complete
        // table.
        table.SnapshotOriginalState();
        return table;
    }
}
