/*
 * Immutable records holding a concordance query with its window, and a word-filter string.
 */
namespace TextObserver.Core.Collaboration;

/// <summary>Filter: query + window + partFilter.</summary>
public record ConcordanceSyncState(string Query, int Left, int Right, string PartFilter);

public record WordFilterState(string FilterCsv);
