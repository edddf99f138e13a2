/*
 * Match results, and the sequencing of elements within one alternative, where backtracking happens
 * by recursing through each element's candidate ends.
 */
namespace TextObserver.Core.Patterns;

/// <summary>
/// A non-overlapping span of token indexes, inclusive at both ends.
/// </summary>
public readonly record struct PatternMatch(int Start, int End)
{
    /// <summary>
    /// Both ends are inclusive: Start 3 and End 5 give Length 3.
    /// </summary>
    public int Length => End - Start + 1;
}

public sealed partial class CorpusPattern
{
    private sealed class Alternative
    {
        private readonly IReadOnlyList<Element> elements;

        public Alternative(IReadOnlyList<Element> elements)
        {
            this.elements = elements;
        }

        public int MatchFrom(IPatternTokenSource tokens, int start, int limit)
        {
            return MatchElements(tokens, start, limit, 0);
        }

        /// <summary>
        /// Depth-first: each end the current element offers, fewest repetitions first, is tried
        /// against the remaining elements, and the first full success is returned as an exclusive
        /// end index, or -1 if every choice fails.
        /// </summary>
        private int MatchElements(IPatternTokenSource tokens, int start, int limit, int elementIndex)
        {
            if (elementIndex >= elements.Count) {
                return start;
            }

            foreach (int next in elements[elementIndex].SpansFrom(tokens, start, limit)) {
                int matched = MatchElements(tokens, next, limit, elementIndex + 1);
                if (matched >= 0) {
                    return matched;
                }
            }
            return -1;
        }
    }
}
