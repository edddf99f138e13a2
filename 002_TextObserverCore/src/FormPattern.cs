using System.Text.RegularExpressions;

namespace TextObserver.Core;

/// <summary>
/// Turns a search input into one regular expression: whitespace-separated terms
/// combine with OR, a quoted run is one term, and a «Property» prefix restricts a
/// term to a property the table offers.
/// </summary>
public static class FormPattern
{
    /// <summary>
    /// Group 1 is the property named between « and »; group 2 is the rest of the term, used as its
    /// pattern.
    /// </summary>
    private static readonly Regex Guillemets = new Regex(@"«([^»]*)»(.*)", RegexOptions.Compiled);

    /// <summary>
    /// The whitespace-separated terms of an input — a space, tab or line break
    /// separates, and a double quote opens a run where whitespace is kept as
    /// written. Quotes are KEPT in the output.
    /// </summary>
    public static List<string> SplitTerms(string input)
    {
        var terms = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        foreach (var character in input ?? string.Empty)
        {
            // The quote itself stays in the term; an unclosed quote keeps the rest of the input as
            // one term.
            if (character == '"')
            {
                inQuotes = !inQuotes;
                current.Append(character);
            }
            else if (!inQuotes && (char.IsWhiteSpace(character) || character == '\n' || character == '\r'))
            {
                if (current.Length > 0)
                {
                    terms.Add(current.ToString());
                    current.Clear();
                }
            }
            else
                current.Append(character);
        }
        if (current.Length > 0)
            terms.Add(current.ToString());
        return terms;
    }

    /// <summary>
    /// The regex source of one term — null when the term is empty, or when its
    /// «Property» prefix names a property the table does not offer (that property
    /// is then returned in <paramref name="unsupportedAttribute"/>). A term fully
    /// wrapped in double quotes yields its inner text.
    /// </summary>
    public static string PatternOf(string term, string tableProperty, out string unsupportedAttribute)
    {
        unsupportedAttribute = null;
        var value = (term ?? string.Empty).Trim();
        if (value.Length == 0)
            return null;

        var meta = Guillemets.Match(value);
        if (meta.Success)
        {
            var property = meta.Groups[1].Value;
            // Only the first name the property parses to is checked against the table's
            // properties.
            var name = TaggedProperty.Parse(property)[0];
            var allowed = TaggedProperty.Parse(tableProperty ?? TaggedProperty.DefaultProperty);
            // The default property is accepted even when the table does not list it.
            if (name != TaggedProperty.DefaultProperty && !allowed.Contains(name))
            {
                unsupportedAttribute = property;
                return null;
            }
            // The prefix is dropped, so the returned pattern is applied like any other term;
            // surrounding quotes after the prefix are kept.
            return meta.Groups[2].Value;
        }
        // Length of at least 2 makes a lone '"' pass through as itself instead of an empty slice.
        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
            return value.Substring(1, value.Length - 2);
        return value;
    }

    /// <summary>
    /// The input's combined pattern, anchored to the whole value — null when there
    /// is no term, when a property is not supported (<paramref name="unsupportedAttribute"/>)
    /// or when the pattern does not compile (<paramref name="badTerm"/>).
    /// </summary>
    public static Regex TryCompile(string input, string tableProperty, out string badTerm, out string unsupportedAttribute)
    {
        badTerm = null;
        unsupportedAttribute = null;
        var patterns = new List<string>();
        foreach (var term in SplitTerms(input))
        {
            var pattern = PatternOf(term, tableProperty, out var unsupported);
            if (unsupported != null)
            {
                unsupportedAttribute = unsupported;
                return null;
            }
            if (!string.IsNullOrEmpty(pattern))
                patterns.Add(pattern);
        }
        if (patterns.Count == 0)
            return null;

        // Each term is wrapped in its own non-capturing group so an alternation inside one term
        // cannot leak into its neighbours, e.g. a|b and c become (?:a|b)|(?:c).
        var alternation = string.Join('|', patterns.Select(p => $"(?:{p})"));
        try
        {
            // \A and \z demand that the whole value matches, not a part of it, and matching
            // ignores case the same way in every culture.
            return new Regex(@"\A(?:" + alternation + @")\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        catch (ArgumentException)
        {
            // Name the first term that fails on its own; otherwise the whole input.
            foreach (var pattern in patterns)
            {
                try { new Regex(pattern); }
                catch (ArgumentException) { badTerm = pattern; break; }
            }
            // When every term compiles alone, for instance because a backreference points at a
            // group that only exists in another term, the whole input is reported.
            badTerm ??= input;
            return null;
        }
    }

    /// <summary>
    /// The non-empty term patterns of an input, joined for the vocabulary readout.
    /// </summary>
    public static string Describe(string input, string tableProperty)
    {
        return string.Join(">",
            SplitTerms(input).Select(t => PatternOf(t, tableProperty, out _)).Where(p => !string.IsNullOrEmpty(p)));
    }
}
