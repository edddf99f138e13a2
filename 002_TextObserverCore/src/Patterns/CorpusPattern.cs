/*
 * Entry point for corpus patterns: Parse builds the alternatives through the Parser, and Matches
 * scans a token source for matches. At each start position the alternatives are tried in order and
 * the first success is kept, so matches are found left to right and never overlap.
 */
namespace TextObserver.Core.Patterns;

public sealed partial class CorpusPattern
{
    /// <summary>Canonical names of the tag attributes a pattern can test (aliases: tag/c, l/lem).</summary>
    public const string PosAttribute = "pos", LemmaAttribute = "lemma";

    private readonly IReadOnlyList<Alternative> alternatives;

    public string Source { get; }

    public IReadOnlyCollection<string> RequiredAttributes { get; }

    private CorpusPattern(string source, IReadOnlyList<Alternative> alternatives, HashSet<string> requiredAttributes)
    {
        Source = source;
        this.alternatives = alternatives;
        RequiredAttributes = requiredAttributes;
    }

    /// <summary>
    /// Cheap check for whether a query uses any pattern syntax; a plain word with none of these
    /// characters returns false.
    /// </summary>
    public static bool LooksLikePattern(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) {
            return false;
        }

        foreach (char c in query) {
            if (c is '%' or '*' or '?' or '[' or ']' or '{' or '(' or ')' or '|' or '+' or '"') {
                return true;
            }
        }

        return false;
    }

    public static CorpusPattern Parse(string source)
    {
        var parser = new Parser(source);
        IReadOnlyList<Alternative> alternatives = parser.ParseAlternatives(topLevel: true);
        parser.EnsureEnd();
        return new CorpusPattern(source, alternatives, parser.RequiredAttributes);
    }

    public static bool TryParse(string source, out CorpusPattern? pattern, out string error)
    {
        try {
            pattern = Parse(source);
            // On success error is left null despite its non-nullable type.
            error = null!;
            return true;
        } catch (CorpusPatternException ex) {
            pattern = null;
            error = ex.Message;
            return false;
        }
    }

    public List<PatternMatch> Matches(
        IPatternTokenSource tokens,
        Func<int, int>? segmentEndOf = null,
        int maxMatches = int.MaxValue,
        CancellationToken cancellationToken = default)
    {
        var matches = new List<PatternMatch>();
        int count = tokens.Count;
        int start = 0;
        while (start < count && matches.Count < maxMatches) {
            // Checks cancellation once every 16384 start positions, when the low 14 bits of start
            // are zero.
            if ((start & 0x3FFF) == 0) {
                cancellationToken.ThrowIfCancellationRequested();
            }
            // limit is the inclusive last index a match starting here may reach, so a segment
            // callback keeps matches inside their segment.
            int limit = segmentEndOf is null ? count - 1 : segmentEndOf(start);
            int end = MatchAt(tokens, start, limit);
            // A zero-token match gives end = start - 1 and is discarded; a real match resumes the
            // scan after its end so matches do not overlap.
            if (end >= start) {
                matches.Add(new PatternMatch(start, end));
                start = end + 1;
            } else {
                start++;
            }
        }
        return matches;
    }

    private int MatchAt(IPatternTokenSource tokens, int start, int limit)
    {
        foreach (Alternative alternative in alternatives) {
            int next = alternative.MatchFrom(tokens, start, limit);
            if (next >= 0) {
                // Alternatives return an exclusive end, turned here into the inclusive End of
                // PatternMatch.
                return next - 1;
            }
        }
        return -1;
    }
}
