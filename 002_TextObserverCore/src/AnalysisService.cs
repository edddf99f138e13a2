namespace TextObserver.Core;

/// <summary>Index building and the in-process correspondence analysis the desktop app runs without R.</summary>
public static class AnalysisService
{
    /// <summary>The index of the request (primary), the same after the row selection and column removal (word), and the TSV of the latter.</summary>
    public static (VocabularyTable primary, VocabularyTable word, string tsvPath) Analyze(AnalysisRequest request)
    {
        var legacy = new LegacyWorkflowService();
        var primary = legacy.BuildIndex(request.InputPath, request.MinFrequency, request.MaxTerms, request.SortMode, request.ReverseSort,
            request.CorpusId, request.PAttribute, request.PartitionStructure, request.PartitionAttribute, request.PartitionValuesToKeep,
            request.PartitionExcludeValues, !request.IncludePunctuation);
        var word = legacy.ApplySelectionAndColumnFilters(primary, request.RowsSelection, request.ColumnsToRemove);
        return (primary, word, word.ExportSelectedToTemporaryTsv());
    }

    /// <summary>Forms whose total over the parts reaches minFrequency, most frequent first (ties by form), at most maxTerms.</summary>
    public static List<string> TopFormsAcrossPartitions(IReadOnlyList<string> order, IReadOnlyDictionary<string, Dictionary<string, int>> matrix, int maxTerms, int minFrequency)
    {
        var totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in order)
            if (matrix.TryGetValue(part, out var row))
                foreach (var (form, n) in row)
                    totals[form] = totals.GetValueOrDefault(form) + n;
        return totals.Where(t => t.Value >= minFrequency).OrderByDescending(t => t.Value).ThenBy(t => t.Key, StringComparer.Ordinal)
            .Take(maxTerms).Select(t => t.Key).ToList();
    }

    /// <summary>Correspondence analysis of the forms × parts table given by count(part, form): rows are forms, columns parts, as from R.</summary>
    public static AnalysisResult RunCaBackend(AnalysisBackendKey backend, IReadOnlyList<string> parts, IReadOnlyList<string> forms, Func<string, string, int> count)
    {
        var cells = forms.Select(f => parts.Select(p => (double)count(p, f)).ToArray()).ToArray();
        var keepRows = Enumerable.Range(0, forms.Count).Where(i => cells[i].Sum() > 0).ToArray();
        var keepCols = Enumerable.Range(0, parts.Count).Where(j => keepRows.Any(i => cells[i][j] > 0)).ToArray();
        int n = keepRows.Length, m = keepCols.Length;
        var p = new double[n, m];
        var total = keepRows.Sum(i => keepCols.Sum(j => cells[i][j]));
        for (var i = 0; i < n; i++) for (var j = 0; j < m; j++) p[i, j] = cells[keepRows[i]][keepCols[j]] / total;
        var r = Enumerable.Range(0, n).Select(i => Enumerable.Range(0, m).Sum(j => p[i, j])).ToArray();
        var c = Enumerable.Range(0, m).Select(j => Enumerable.Range(0, n).Sum(i => p[i, j])).ToArray();
        var s = new double[n, m];
        for (var i = 0; i < n; i++) for (var j = 0; j < m; j++) s[i, j] = (p[i, j] - r[i] * c[j]) / Math.Sqrt(r[i] * c[j]);

        // Eigen-decomposition of SᵀS (m × m) by cyclic Jacobi rotations; its eigenvalues are the principal inertias.
        var a = new double[m, m];
        for (var x = 0; x < m; x++) for (var y = 0; y < m; y++) for (var i = 0; i < n; i++) a[x, y] += s[i, x] * s[i, y];
        var v = new double[m, m];
        for (var x = 0; x < m; x++) v[x, x] = 1;
        for (var sweep = 0; sweep < 100; sweep++)
        {
            var off = 0.0;
            for (var x = 0; x < m; x++) for (var y = x + 1; y < m; y++) off += a[x, y] * a[x, y];
            if (off < 1e-30) break;
            for (var x = 0; x < m; x++)
                for (var y = x + 1; y < m; y++)
                {
                    if (Math.Abs(a[x, y]) < 1e-300) continue;
                    var theta = (a[y, y] - a[x, x]) / (2 * a[x, y]);
                    var t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    var cos = 1 / Math.Sqrt(t * t + 1); var sin = t * cos;
                    for (var k = 0; k < m; k++)
                    {
                        var akx = a[k, x]; var aky = a[k, y];
                        a[k, x] = cos * akx - sin * aky; a[k, y] = sin * akx + cos * aky;
                    }
                    for (var k = 0; k < m; k++)
                    {
                        var axk = a[x, k]; var ayk = a[y, k];
                        a[x, k] = cos * axk - sin * ayk; a[y, k] = sin * axk + cos * ayk;
                    }
                    for (var k = 0; k < m; k++)
                    {
                        var vkx = v[k, x]; var vky = v[k, y];
                        v[k, x] = cos * vkx - sin * vky; v[k, y] = sin * vkx + cos * vky;
                    }
                }
        }
        var dims = Enumerable.Range(0, m).OrderByDescending(k => a[k, k]).Take(Math.Max(0, Math.Min(n, m) - 1)).ToArray();
        var sv = dims.Select(k => Math.Sqrt(Math.Max(0, a[k, k]))).ToArray();
        var rowCoords = Enumerable.Range(0, n).Select(i => dims.Select(k => Enumerable.Range(0, m).Sum(j => s[i, j] * v[j, k]) / Math.Sqrt(r[i])).ToArray()).ToArray();
        var colCoords = Enumerable.Range(0, m).Select(j => dims.Select((k, d) => v[j, k] * sv[d] / Math.Sqrt(c[j])).ToArray()).ToArray();
        var rowDist = Enumerable.Range(0, n).Select(i => Math.Sqrt(Enumerable.Range(0, m).Sum(j => Math.Pow(p[i, j] / r[i] - c[j], 2) / c[j]))).ToArray();
        var colDist = Enumerable.Range(0, m).Select(j => Math.Sqrt(Enumerable.Range(0, n).Sum(i => Math.Pow(p[i, j] / c[j] - r[i], 2) / r[i]))).ToArray();
        return new AnalysisResult(sv, rowCoords, colCoords,
            keepRows.Select(i => forms[i]).ToArray(), keepCols.Select(j => parts[j]).ToArray(),
            r, rowDist, rowDist.Select((d, i) => r[i] * d * d).ToArray(),
            c, colDist, colDist.Select((d, j) => c[j] * d * d).ToArray(),
            keepRows.Select(i => cells[i].Sum()).ToArray(), keepCols.Select(j => keepRows.Sum(i => cells[i][j])).ToArray());
    }
}
