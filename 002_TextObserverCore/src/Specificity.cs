namespace TextObserver.Core;

using System.Text.RegularExpressions;

/// <summary>
/// The per-(item, partition) specificity rates over the selected items: for each form (an item's name) its total frequency across
/// the partitions plus, for every partition, the item's specificity index.
/// </summary>
public sealed record SpecificitesAnalysis(SpecificitesMode Mode, IReadOnlyList<string> PartitionNames,
    IReadOnlyList<SpecificityFormSeries> Series, string? Note = null)
{
    /// <summary>Total corpus frequency, summed over the series.</summary>
    public int TotalFrequency => Series.Sum(s => s.TotalFrequency);

    /// <summary>Is there anything to display?</summary>
    public bool HasData => Series.Count > 0 && PartitionNames.Count > 0;
}

/// <summary>A form of a <see cref="SpecificitesAnalysis"/>: one form (an item's name) with its per-partition rates.</summary>
public sealed record SpecificityFormSeries(string Form, int TotalFrequency, IReadOnlyList<SpecificityPartitionRow> Rows);

/// <summary>
/// Runs the specificity computation on a temporary export of a lexique and adapts its result matrices — one row per form,
/// one column per partition — into a <see cref="SpecificitesAnalysis"/>.
/// </summary>
public sealed class SpecificitesAnalyzer
{
    private IAnalysisService analysisService;

    /// <summary>The Motif mode's merged pseudo-row label.</summary>
    private const string MergedLabel = "«groupe»";

    /// <summary>The number of member labels the Motif mode's merged pseudo-row label lists before eliding the rest with <c>« … » (n items)</c>.</summary>
    public const int MergedLabelForms = 12;

    /// <summary>A new analyzer running on the given analysis service.</summary>
    public SpecificitesAnalyzer(IAnalysisService analysisService) => this.analysisService = analysisService;

    /// <summary>
    /// Run the specificity computation over the rows of <paramref name="table"/> selected by <paramref name="forms"/> — the
    /// <paramref name="mode"/> decides what the forms stand for: in <see cref="SpecificitesMode.Multiple"/> each matching row is
    /// computed on its own; otherwise several matching rows collapse into one merged, named <see cref="MergedLabelForms">pseudo-row</see>.
    /// In <see cref="SpecificitesMode.Motif"/> the forms are patterns (an invalid one being reported in the note). An empty
    /// <paramref name="forms"/>, or one matching no row, yields <c>Series.Count == 0</c>; service failures propagate, the temporary
    /// export being deleted in any case.
    /// </summary>
    public async Task<SpecificitesAnalysis> AnalyzeAsync(VocabularyTable table, IReadOnlyList<string> forms, SpecificitesMode mode, CancellationToken cancellationToken = default)
    {
        // Without partitions or forms there is nothing to score, so the service is not called;
        // without partitions the analysis is unavailable.
        if (table.ColumnNames.Count == 0 || forms.Count == 0)
        {
            return new SpecificitesAnalysis(table.ColumnNames.Count == 0 ? SpecificitesMode.Unavailable : mode, table.ColumnNames.ToList(), Array.Empty<SpecificityFormSeries>());
        }

        string? note = null;
        // Outside Motif mode a form must equal a signature exactly, ignoring case; a form matching
        // several rows selects each of them.
        var matches = mode == SpecificitesMode.Motif ? MatchingMotifRows(table, forms, out note) : table.Rows.Where(row => forms.Any(f => string.Equals(row.Signature, f, StringComparison.OrdinalIgnoreCase))).ToList();
        if (matches.Count == 0)
        {
            return new SpecificitesAnalysis(mode, table.ColumnNames.ToList(), Array.Empty<SpecificityFormSeries>(), note);
        }
        // Merging happens only outside Multiple mode and only when more than one row matched; a
        // single match is scored under its own name.
        var merge = mode != SpecificitesMode.Multiple && matches.Count > 1;
        // The merged table puts the pooled counts in one pseudo-row and drops its members, so no
        // occurrence is counted twice in the export.
        var run = merge ? MotifTable(table, matches) : table;   // the merged accumulator
        var labels = merge ? new List<string> { MergedLabel } : matches.Select(row => row.Signature).ToList();
        var path = run.ExportSelectedToTemporaryTsv();
        SpecificitesResult result;
        try
        {
            result = await analysisService.RunSpecificitesAsync(new SpecificitesRequest(path), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Cleanup errors are swallowed so they never mask the service's own exception or
            // discard a result that was already returned.
            try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ }
        }
        // Partition totals come from every row of the source table, merged or not, so the merged
        // pseudo-row is rated against the same corpus sizes as single forms.
        var totals = new int[table.ColumnNames.Count];
        foreach (var row in table.Rows)
        {
            // A row with fewer counts than there are partitions contributes nothing to the missing
            // columns, and extra counts are ignored.
            for (var j = 0; j < totals.Length && j < row.Counts.Length; j++) totals[j] += row.Counts[j];
        }
        var series = new List<SpecificityFormSeries>();
        foreach (var label in labels)
        {
            // Result rows are found by case-insensitive name; a label the service did not return
            // is skipped, so the series may hold fewer entries than the labels.
            var i = Array.FindIndex(result.TypeNames, t => string.Equals(t, label, StringComparison.OrdinalIgnoreCase));
            if (i < 0) continue;
            var tableCounts = run.Rows.FirstOrDefault(r => string.Equals(r.Signature, label, StringComparison.OrdinalIgnoreCase))?.Counts ?? Array.Empty<int>();
            var rows = new List<SpecificityPartitionRow>(table.ColumnNames.Count);
            for (var j = 0; j < table.ColumnNames.Count; j++)
            {
                // A result matrix narrower or shorter than expected yields 0 for the missing cells
                // instead of throwing.
                var s = result.SpecificitesIndex.Length > i && result.SpecificitesIndex[i].Length > j ? result.SpecificitesIndex[i][j] : 0.0;
                // The rounded index uses away-from-zero rounding, so 2.5 becomes 3 and -2.5
                // becomes -3.
                rows.Add(new SpecificityPartitionRow(table.ColumnNames[j], totals[j], j < tableCounts.Length ? tableCounts[j] : 0, s, (int)Math.Round(s, MidpointRounding.AwayFromZero)));
            }
            // The displayed name lists the members, while the service only knows the pseudo-row
            // under its fixed label.
            var shown = merge ? MotifLabel(matches) : label;   // the merged accumulator is named after its members
            series.Add(new SpecificityFormSeries(shown, rows.Sum(r => r.Frequency), rows));
        }
        return new SpecificitesAnalysis(mode, table.ColumnNames.ToList(), series, note);
    }

    /// <summary>A merged accumulator's name — its members (separated by ", "), elided past <see cref="MergedLabelForms"/> with the member count.</summary>
    private static string MotifLabel(List<VocabularyRow> matches)
    {
        var members = string.Join(", ", matches.Take(MergedLabelForms).Select(row => row.Signature));
        // With 15 matches, the first 12 signatures are listed, followed by the ellipsis and "(15
        // items)".
        return matches.Count > MergedLabelForms ? $"{members} … » ({matches.Count} items)" : members;
    }

    /// <summary>The rows whose signatures match some motif pattern; a pattern that is not a valid regular expression falls back to a case-insensitive match of its escaped text, with a note in <paramref name="note"/> (the first such note is kept); a pattern error is reported instead and matches no row.</summary>
    private static List<VocabularyRow> MatchingMotifRows(VocabularyTable table, IReadOnlyList<string> forms, out string? note)
    {
        note = null;
        var structure = table.PropertiesName ?? "word";
        var regexes = new List<Regex>();
        foreach (var form in forms)
        {
            var regex = FormPattern.TryCompile(form, structure, out var shownPattern, out var patternError);
            // A pattern error stops the whole search: no row is kept, even rows matched by earlier
            // valid patterns.
            if (patternError is not null)
            {
                note = $"Erreur dans le motif « {form} » : {patternError}. Propriété « {structure} » : {patternError}." + " Aucune ligne n'est retenue.";
                return new List<VocabularyRow>();            // a malformed pattern — report it, match nothing
            }
            if (regex is null)
            {
                // Only the first fallback note is kept; later invalid patterns still fall back to
                // a substring match, but they are not reported.
                note ??= $"Le motif « {shownPattern ?? form} » n'est pas une expression régulière valide — recherche d'une sous-chaîne insensible à la casse.";
                regex = new Regex(Regex.Escape(form), RegexOptions.IgnoreCase);
            }
            regexes.Add(regex);
        }
        return table.Rows.Where(row => regexes.Any(regex => regex.IsMatch(row.Signature))).ToList();
    }

    /// <summary>A transient lexique holding the matched rows' counts combined into one merged, named accumulator (ahead of the remaining rows); its columns match the source's, so its result adapts exactly as that of a single search would.</summary>
    private static VocabularyTable MotifTable(VocabularyTable source, List<VocabularyRow> matches)
    {
        var merged = new VocabularyTable { CorpusName = source.CorpusName, StructuralUnitName = source.StructuralUnitName, StructuralUnitPropertyName = source.StructuralUnitPropertyName, PropertiesName = source.PropertiesName };
        merged.ColumnNames.AddRange(source.ColumnNames);
        // Member names are compared ignoring case, matching how they were selected, so any source
        // row whose name equals a member's in another case is also left out.
        var names = new HashSet<string>(matches.Select(row => row.Signature), StringComparer.OrdinalIgnoreCase);
        var counts = new int[source.ColumnNames.Count];
        foreach (var row in matches)
        {
            for (var j = 0; j < counts.Length && j < row.Counts.Length; j++) counts[j] += row.Counts[j];
        }
        // The pooled row goes first; its counts are summed per partition over the matched rows.
        merged.Rows.Add(new VocabularyRow { Signature = MergedLabel, Counts = counts, Selected = true });
        foreach (var row in source.Rows)
        {
            // Counts are cloned so the transient table never shares arrays with the source rows.
            if (!names.Contains(row.Signature)) merged.Rows.Add(new VocabularyRow { Signature = row.Signature, Counts = (int[])row.Counts.Clone(), Selected = true });
        }
        return merged;
    }
}
