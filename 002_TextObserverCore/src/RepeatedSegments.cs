namespace TextObserver.Core;

/// <summary>
/// One repeated segment: a run of tokens that occurs contiguously at least twice.
/// A segment is MAXIMAL when it cannot be extended one token to the left or to the right while keeping the frequency.
/// </summary>
/// <param name="Text">Tokens joined by a space.</param>
/// <param name="Length">Length in tokens.</param>
/// <param name="Frequency">Total number of occurrences.</param>
/// <param name="PerPart">Occurrences by part (same order as <see cref="RepeatedSegmentsResult.Parts"/>).</param>
/// <param name="IsMaximal">True when the segment is a maximal repeated segment (cannot be extended to the left nor to the right).</param>
public sealed record RepeatedSegment(string Text, int Length, int Frequency,
    IReadOnlyList<int> PerPart, bool IsMaximal)
{
    /// <summary>Number of parts in which the segment occurs.</summary>
    public int PartCount => PerPart.Count(v => v > 0);
}

/// <summary>Request for repeated segments. CorpusPath = a root folder or a single part.</summary>
public sealed record RepeatedSegmentsRequest(
    string CorpusPath,
    string? PartitionAttribute = null,
    int MinLength = 2,
    int MaxLength = 10,
    int MinFrequency = 2,
    int MaxResults = 5000,
    bool MaximalOnly = false,
    bool PunctuationBreaksSegments = true,
    bool IgnoreCase = true);

/// <summary>
/// Result: the parts, the segments found and the total token count.
/// <see cref="Note"/> = short diagnostics.
/// </summary>
public sealed record RepeatedSegmentsResult(
    IReadOnlyList<string> Parts,
    IReadOnlyList<RepeatedSegment> Segments,
    int TotalTokens,
    int Examined,
    string? Note = null);
