/*
 * Bundles the query with its total match count and produced lines.
 */
namespace TextObserver.Core;

public sealed record class ConcordanceResult(
    string Query,
    int TotalMatches,
    IReadOnlyList<ConcordanceLine> Lines);
