namespace TextObserver.Core.Cwb;

/// <summary>A concordance result for a single query.</summary>
public sealed record CwbQueryResult(string CorpusId, string Query, int TotalMatches, IReadOnlyList<CwbMatch> Matches);

/// <summary>A KWIC line: its position in the result and the raw line text.</summary>
public sealed record CwbKwicLine(int Index, string Raw);

/// <summary>A KWIC result for a single query.</summary>
public sealed record CwbKwicResult(string CorpusId, string Query, int TotalMatches, IReadOnlyList<CwbKwicLine> Lines);

/// <summary>
/// A strong structural attribute on a corpus (one XML element kind) that the analysis codes by,
/// e.g. <c>speech</c> with <c>speaker</c>, <c>entry</c> with <c>lemma</c>, or a bare <c>bill</c> with
/// no annotation attribute.
/// </summary>
public sealed record CwbPartition(string StructureName, string? AnnotationAttribute = null)
{
    /// <summary>
    /// The part keeps this partition's structure name and annotation attribute, so two parts of one
    /// partition differ only in value.
    /// </summary>
    public CwbPart Part(string value) => new CwbPart(StructureName, AnnotationAttribute, value);
}

/// <summary>
/// One value of a <see cref="CwbPartition"/> — e.g. one speaker, or one entry — usable as a
/// partition key and to build the CQP selector that restricts a query to it.
/// </summary>
public sealed record CwbPart(string StructureName, string? AnnotationAttribute, string Value)
{
    public string ToCqpSelector()
    {
        // A structure with no annotation attribute has no value to test, so the selector names
        // only the structure and the value is ignored.
        if (string.IsNullOrWhiteSpace(AnnotationAttribute))
        {
            return FilterTypeLabels.CqpSelectorOpen + StructureName + FilterTypeLabels.CqpSelectorClose;
        }

        // The two replacements run in order on the result of the first; swapping them would
        // re-escape what the first one produced.
        string escaped = Value
            .Replace(FilterTypeLabels.CqpFirstEscapeSource, FilterTypeLabels.CqpFirstEscapeReplacement, StringComparison.Ordinal)
            .Replace(FilterTypeLabels.CqpSecondEscapeSource, FilterTypeLabels.CqpSecondEscapeReplacement, StringComparison.Ordinal);

        return FilterTypeLabels.CqpSelectorOpen + StructureName
             + FilterTypeLabels.CqpAttributeSeparator + AnnotationAttribute
             + FilterTypeLabels.CqpValueOpen + escaped
             + FilterTypeLabels.CqpValueClose;
    }

    /// <summary>
    /// The query is wrapped in the selector for this part and closed with the same structure name,
    /// so it matches only inside that one structure.
    /// </summary>
    public string WrapQuery(string innerQuery)
    {
        string selector = ToCqpSelector();
        return selector + FilterTypeLabels.CqpWrapOpen + innerQuery
             + FilterTypeLabels.CqpWrapClose + StructureName + FilterTypeLabels.CqpSelectorClose;
    }
}
