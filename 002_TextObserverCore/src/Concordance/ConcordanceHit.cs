/*
 * Immutable record holding a word, its list of positions, and integer Start and End values.
 */
namespace TextObserver.Core.Concordance;

internal sealed record ConcordanceHit(
    string Word,
    IReadOnlyList<int> Positions,
    int Start,
    int End);
