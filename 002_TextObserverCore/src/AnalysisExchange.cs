namespace TextObserver.Core;

/// <summary>Reads a lexical table written by an index study and returns its correspondence analysis.</summary>
public static class AnalysisExchange
{
    public static AnalysisResult ReadAlik(string path)
    {
        var table = VocabularyTable.LoadFromTabFile(path);
        var rows = table.Rows.Where(r => r.Selected).GroupBy(r => r.Signature).ToDictionary(g => g.Key, g => g.First().Counts);
        return AnalysisService.RunCaBackend(AnalysisBackendKey.V2Internal, table.ColumnNames, rows.Keys.ToList(),
            (part, form) => rows[form][table.ColumnNames.IndexOf(part)]);
    }
}
