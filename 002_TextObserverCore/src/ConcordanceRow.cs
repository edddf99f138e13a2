namespace TextObserver.Core;

/// <summary>One concordance hit as the desktop grid reads it; Metadata["match_id"] holds the hit number.</summary>
public sealed record ConcordanceRow(
    string LeftContext,
    string CenterForm,
    string RightContext,
    int StartTokenIndex,
    int EndTokenIndex,
    string Partition,
    IReadOnlyDictionary<string, object> Metadata);
