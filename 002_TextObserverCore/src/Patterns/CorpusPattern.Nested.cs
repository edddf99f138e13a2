/*
 * Matching primitives for a corpus pattern: each matcher tests the token at an index and returns
 * the index just past what it consumed, or -1. An attribute test consumes exactly one token, a
 * group defers to its own alternatives, and an element repeats one matcher between a minimum and a
 * maximum count. Elements hand their possible end positions to the alternatives, which try them in
 * turn, so repetition is where backtracking choices arise.
 */
using System.Text.RegularExpressions;

namespace TextObserver.Core.Patterns;

public sealed partial class CorpusPattern
{
    private interface IMatcher
    {
        /// <summary>
        /// Returns the first index after the consumed tokens, or -1 when this matcher fails.
        /// </summary>
        int MatchAt(IPatternTokenSource tokens, int index, int limit);
    }

    private sealed class Element
    {
        private readonly IMatcher matcher;
        private readonly int minimum;
        private readonly int maximum;

        public Element(IMatcher matcher, int minimum, int maximum)
        {
            this.matcher = matcher;
            this.minimum = minimum;
            this.maximum = maximum;
        }

        /// <summary>
        /// Yields candidate end indexes, fewest repetitions first: the end after the required
        /// minimum, then one more per extra repetition up to maximum. With minimum 1, maximum 3,
        /// start 4 and tokens 4, 5 and 6 all matching, it yields 5, 6, 7. A minimum of 0 yields
        /// start itself first.
        /// </summary>
        public IEnumerable<int> SpansFrom(IPatternTokenSource tokens, int start, int limit)
        {
            int ending = start;
            for (int count = 0; count < minimum; count++) {
                int next = matcher.MatchAt(tokens, ending, limit);
                if (next < 0) {
                    yield break;
                }
                ending = next;
            }

            yield return ending;
            int repeated = ending;
            for (int count = minimum; count < maximum; count++) {
                int next = matcher.MatchAt(tokens, repeated, limit);
                // A repetition that does not advance ends the sequence, so a matcher that consumes
                // nothing cannot loop up to maximum.
                if (next < 0 || next == repeated) {
                    yield break;
                }
                repeated = next;
                yield return repeated;
            }
        }
    }

    private sealed class AttributeTestMatcher : IMatcher
    {
        private readonly List<(string Name, Regex Pattern)> tests;

        public AttributeTestMatcher(List<(string Name, Regex Pattern)> tests)
        {
            this.tests = tests;
        }

        public int MatchAt(IPatternTokenSource tokens, int index, int limit)
        {
            // limit is the inclusive last index the match may use; an empty test list accepts any
            // token in range.
            if (index > limit || index >= tokens.Count) {
                return -1;
            }
            // All tests must hold, and a token lacking a tested attribute fails.
            foreach ((string name, Regex pattern) in tests) {
                string? value = tokens.Attribute(index, name);
                if (value is null || !pattern.IsMatch(value)) {
                    return -1;
                }
            }
            return index + 1;
        }
    }

    private sealed class GroupMatcher : IMatcher
    {
        private readonly IReadOnlyList<Alternative> alternatives;

        public GroupMatcher(IReadOnlyList<Alternative> alternatives)
        {
            this.alternatives = alternatives;
        }

        public int MatchAt(IPatternTokenSource tokens, int index, int limit)
        {
            // The first alternative that succeeds decides the group's end; elements after the
            // group cannot make it retry another alternative or length.
            foreach (Alternative alternative in alternatives) {
                int next = alternative.MatchFrom(tokens, index, limit);
                if (next >= 0) {
                    return next;
                }
            }
            return -1;
        }
    }
}
