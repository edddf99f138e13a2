/*
 * Merges several vocabulary tables that have identical column names into one table by summing the
 * counts of rows with the same signature. Only selected rows contribute, the metadata is copied
 * from the first table, and every merged row is marked selected.
 */
namespace TextObserver.Core;

public static class LexicalTableBuilder
{
    public static VocabularyTable Merge(IEnumerable<VocabularyTable> tables)
    {
        // The input is enumerated once, because it is read both for the first table and in the
        // loop.
        var list = tables.ToList();
        if (list.Count == 0)
        {
            throw new InvalidOperationException("Não há tabelas para merge.");
        }

        var first = list[0];
        var result = new VocabularyTable
        {
            CorpusName = first.CorpusName,
            StructuralUnitName = first.StructuralUnitName,
            StructuralUnitPropertyName = first.StructuralUnitPropertyName,
            PropertiesName = first.PropertiesName
        };
        result.ColumnNames.AddRange(first.ColumnNames);

        // Keys are compared ordinally, so signatures that differ only in letter case stay separate
        // rows.
        var merged = new Dictionary<string, int[]>(StringComparer.Ordinal);

        foreach (var table in list)
        {
            // The first table is also checked, against its own copied columns. A mismatch in a
            // later table throws before any result is returned.
            EnsureCompatibleShape(table.ColumnNames, result.ColumnNames);
            foreach (var row in table.Rows)
            {
                if (!row.Selected)
                {
                    continue;
                }

                if (!merged.TryGetValue(row.Signature, out var counts))
                {
                    counts = new int[result.ColumnNames.Count];
                    merged[row.Signature] = counts;
                }

                // Signature "x" with counts [1,2] in one table and [3,0] in another becomes [4,2].
                for (var i = 0; i < counts.Length; i++)
                {
                    counts[i] += row.Counts[i];
                }
            }
        }

        // Row order follows the dictionary's enumeration and is not sorted.
        foreach (var kv in merged)
        {
            result.Rows.Add(new VocabularyRow
            {
                Signature = kv.Key,
                Counts = kv.Value,
                Selected = true
            });
        }

        // The snapshot is taken after all rows are added, so it includes the merged rows.
        result.SnapshotOriginalState();
        return result;
    }

    private static void EnsureCompatibleShape(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        // The names must match in the same positions, compared ordinally, so a table with the same
        // columns in another order is rejected.
        if (a.Count != b.Count)
        {
            throw new InvalidOperationException("As tabelas possuem número diferente de colunas.");
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i], b[i], StringComparison.Ordinal))
            {
                throw new InvalidOperationException("As tabelas possuem colunas diferentes.");
            }
        }
    }
}
