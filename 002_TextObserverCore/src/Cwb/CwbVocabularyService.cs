/*
 * Builds vocabulary tables from a corpus lexicon, either as one global column or as one column per
 * structural-attribute value. The partition path takes part boundaries from the structure service
 * and regions from the region file. It then counts lexicon ids by reading the token-to-id file for
 * each region. Both paths lowercase forms, merge equal ones and finish by dropping zero-frequency
 * columns and unselecting zero-frequency rows.
 */
namespace TextObserver.Core.Cwb;

public sealed class CwbVocabularyService
{
    private readonly CwbLexiconService _lexicon;
    private readonly CwbStructureService _structures;

    public CwbVocabularyService(CwbLexiconService lexicon, CwbStructureService structures)
    {
        _lexicon = lexicon;
        _structures = structures;
    }

    public VocabularyTable BuildGlobalVocabularyTable(CwbRegistryEntry entry, string runRoot, string pAttribute, int fmin = 1, int fmax = int.MaxValue)
    {
        var lexicon = _lexicon.LoadLexicon(entry, runRoot, pAttribute);
        var table = new VocabularyTable { CorpusName = entry.CorpusId, PropertiesName = pAttribute };
        table.ColumnNames.Add(entry.CorpusId);

        var grouped = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in lexicon)
        {
            // The frequency range is checked per lexicon entry before case merging. With "The"=5,
            // "the"=7 and fmin=6, "The" is dropped and the row "the" ends at 7, not 12.
            if (item.Frequency < fmin || item.Frequency > fmax) continue;
            var sig = item.Form.ToLowerInvariant();
            grouped[sig] = grouped.TryGetValue(sig, out var existing) ? existing + item.Frequency : item.Frequency;
        }

        foreach (var kvp in grouped)
            table.Rows.Add(new VocabularyRow { Signature = kvp.Key, Counts = new[] { kvp.Value } });

        table.RemoveZeroFrequencyColumns();
        table.UnselectZeroFrequencyRows();
        return table;
    }

    public VocabularyTable BuildPartitionVocabularyTable(
        CwbRegistryEntry entry,
        string runRoot,
        string pAttribute,
        string structureName,
        string attributeName,
        int fmin = 1,
        int fmax = int.MaxValue,
        IReadOnlyList<string>? partValues = null)
    {
        var parts = _structures.GetPartBoundaries(entry, runRoot, structureName, attributeName);
        // A null or empty selection keeps every part, and names are matched case-insensitively.
        if (partValues is { Count: > 0 })
        {
            var selectedSet = partValues.ToHashSet(StringComparer.OrdinalIgnoreCase);
            parts = parts.Where(p => selectedSet.Contains(p.Name)).ToList();
        }

        var regions = CwbStructureService.LoadRegions(entry, runRoot, structureName);
        var vocPath = Path.Combine(entry.ResolveHomePath(runRoot), pAttribute + Infrastructure.LocalizationCatalog.Current.S9021());
        if (!File.Exists(vocPath)) throw new FileNotFoundException(Infrastructure.LocalizationCatalog.Current.S9022() + pAttribute + Infrastructure.LocalizationCatalog.Current.S9017(), vocPath);

        var lexicon = _lexicon.LoadLexicon(entry, runRoot, pAttribute);
        int lexicalSize = lexicon.Count;
        var partCounts = new List<int[]>(parts.Count);

        // One count array per part is indexed by lexicon id, and the id file is reopened for every
        // region.
        foreach (var part in parts)
        {
            var counts = new int[lexicalSize];
            foreach (var rowIndex in part.RegionIndices)
            {
                var region = regions[rowIndex];
                AccumulateRows(vocPath, region.Start, region.End, counts);
            }
            partCounts.Add(counts);
        }

        var table = new VocabularyTable
        {
            CorpusName = entry.CorpusId,
            StructuralUnitName = structureName,
            StructuralUnitPropertyName = attributeName,
            PropertiesName = pAttribute
        };

        foreach (var part in parts)
        {
            table.ColumnNames.Add(part.Name);
        }

        for (int lexIndex = 0; lexIndex < lexicalSize; lexIndex++)
        {
            var values = new int[parts.Count];
            int sum = 0;

            for (int partIndex = 0; partIndex < parts.Count; partIndex++)
            {
                int val = partCounts[partIndex][lexIndex];
                values[partIndex] = val;
                sum += val;
            }

            // The range is checked on a form's total across parts before it is merged with another
            // casing, so a merged row can exceed fmax.
            if (sum >= fmin && sum <= fmax)
            {
                var signature = lexicon[lexIndex].Form.ToLowerInvariant();
                var existingRow = table.Rows.FirstOrDefault(r => string.Equals(r.Signature, signature, StringComparison.OrdinalIgnoreCase));
                
                if (existingRow == null)
                {
                    // The values array becomes the row's Counts, and later merges add into it
                    // element by element in column order.
                    table.Rows.Add(new VocabularyRow { Signature = signature, Counts = values });
                }
                else 
                {
                    for(int k=0; k<values.Length; k++) existingRow.Counts[k] += values[k];
                }
            }
        }
        table.RemoveZeroFrequencyColumns();
        table.UnselectZeroFrequencyRows();
        return table;
    }

    /// <summary>
    /// Reads 4-byte big-endian lexicon ids for token positions startRow through endRow inclusive,
    /// seeking to position times 4. For example, rows 10 to 12 seek to byte 40 and read three ids.
    /// A negative start is clamped to 0, and a short read at end of file stops early. Ids outside
    /// the lexicon range are not counted.
    /// </summary>
    private static void AccumulateRows(string vocPath, int startRow, int endRow, int[] counts)
    {
        if (endRow < startRow) return;

        int rowStart = Math.Max(0, startRow);
        int toRead = Math.Max(rowStart, endRow) - rowStart + 1;
        using var fs = new FileStream(vocPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        fs.Seek(rowStart * 4L, SeekOrigin.Begin);

        Span<byte> buf4 = stackalloc byte[4];
        for (int i = 0; i < toRead; i++)
        {
            if (fs.Read(buf4) != 4) return;
            int lexId = CwbRegistryParser.ReadBigEndianInt32(buf4);
            if (lexId >= 0 && lexId < counts.Length) counts[lexId]++;
        }
    }
}
