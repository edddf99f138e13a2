namespace TextObserver.Core.Patterns;

/// <summary>
/// Finds the occurrences of a list of forms, or of one structured pattern query, in a token stream.
/// </summary>
public static class FormQueries
{
    /// <summary>True when the text is a pattern query (quoted tokens, attributes, repeats…) that parses.</summary>
    public static bool IsStructuredQuery(string query) =>
        CorpusPattern.LooksLikePattern(query) && CorpusPattern.TryParse(query.Trim(), out _, out _);

    /// <summary>
    /// A structured query gives the spans of its matches, kept inside their segment; otherwise the
    /// text is split on blanks and every token equal to one of the forms is a span of length 1.
    /// </summary>
    public static List<(int Start, int Length)> MatchSpans(CorpusTokenStream stream, string forms, bool ignoreCase)
    {
        var spans = new List<(int Start, int Length)>();
        if (string.IsNullOrWhiteSpace(forms))
        {
            return spans;
        }

        if (IsStructuredQuery(forms))
        {
            var pattern = CorpusPattern.Parse(forms.Trim());
            foreach (var match in pattern.Matches(stream.AsPatternSource(), i => stream.SegmentRange(stream.SegmentIndexOf(i)).end))
            {
                spans.Add((match.Start, match.Length));
            }
            return spans;
        }

        var wanted = new HashSet<string>(
            forms.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries),
            ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        for (int i = 0; i < stream.Tokens.Count; i++)
        {
            if (wanted.Contains(stream.Tokens[i]))
            {
                spans.Add((i, 1));
            }
        }
        return spans;
    }
}
