/*
 * Recursive-descent parser that reads a pattern string left to right through a single position
 * cursor and builds the tree of alternatives, elements and matchers. Alternatives are separated by
 * '|'; each holds elements that are a quoted regex on the word, a bracketed list of attribute
 * tests, a parenthesised group or a bare literal word, each optionally followed at once by a
 * quantifier. Attribute names met in tests are collected in RequiredAttributes for the caller.
 * Errors throw CorpusPatternException with a 1-based position.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TextObserver.Core.Patterns;

public sealed partial class CorpusPattern
{
    private sealed class Parser
    {
        /// <summary>
        /// Maximum used for the open-ended quantifiers '*', '+' and '{n,}'.
        /// </summary>
        private const int Unbounded = 0x3FFFFFFF;

        private readonly string source;
        private int position;

        public HashSet<string> RequiredAttributes { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Parser(string source)
        {
            // A null source parses as empty text, which then fails as an empty alternative.
            this.source = source ?? string.Empty;
        }

        public IReadOnlyList<Alternative> ParseAlternatives(bool topLevel)
        {
            var alternatives = new List<Alternative> { ParseAlternative(topLevel) };
            // Each '|' starts another alternative; the list keeps source order, which is also the
            // order they are tried in matching.
            while (Peek() == '|') {
                position++;
                alternatives.Add(ParseAlternative(topLevel));
            }
            return alternatives;
        }

        private Alternative ParseAlternative(bool topLevel)
        {
            var elements = new List<Element>();
            while (true) {
                SkipWhitespace();
                if (Peek() is null or '|') {
                    break;
                }
                // At top level a ')' has no group to close; inside a group it ends the alternative
                // and ParseAtom consumes it.
                if (Peek() == ')') {
                    if (topLevel) {
                        throw Error("Unexpected closing bracket ')'.");
                    }
                    break;
                }
                IMatcher matcher = ParseAtom();
                (int minimum, int maximum) = ParseQuantifier();
                elements.Add(new Element(matcher, minimum, maximum));
            }
            // Also rejects a leading, trailing or doubled '|' and an empty group '()'.
            if (elements.Count == 0) {
                throw Error("A pattern alternative cannot be empty.");
            }
            return new Alternative(elements);
        }

        private IMatcher ParseAtom()
        {
            char current = Peek() ?? throw Error("The pattern ended before an element.");
            if (current == '"') {
                return new AttributeTestMatcher(new List<(string Name, Regex Pattern)> {
                    ReadQuotedTest("word")
                });
            }
            if (current == '[') {
                position++;
                var tests = new List<(string Name, Regex Pattern)>();
                SkipWhitespace();
                // Tests may be separated by '&', ',' or just whitespace, and all of them must
                // hold. '[]' gives a matcher with no tests, which accepts any token.
                while (Peek() != ']') {
                    if (Peek() is null) {
                        throw Error("Unclosed token specification; missing ']'.");
                    }
                    tests.Add(ReadAttributeTest());
                    SkipWhitespace();
                    if (Peek() is '&' or ',') {
                        position++;
                        SkipWhitespace();
                    }
                }
                // Skips the closing ']'.
                position++;
                return new AttributeTestMatcher(tests);
            }
            if (current == '(') {
                position++;
                IReadOnlyList<Alternative> nested = ParseAlternatives(topLevel: false);
                SkipWhitespace();
                if (Peek() != ')') {
                    throw Error("Unclosed group; missing ')'.");
                }
                position++;
                return new GroupMatcher(nested);
            }
            // A bare word may continue with apostrophes or hyphens and is escaped, so it matches
            // literally; for example co-op%c matches Co-Op.
            if (char.IsLetterOrDigit(current)) {
                int start = position;
                while (Peek() is { } c && (char.IsLetterOrDigit(c) || c is '\'' or '-' or '’')) {
                    position++;
                }
                string word = source[start..position];
                bool ignoreCase = ReadCaseFlag();
                return new AttributeTestMatcher(new List<(string Name, Regex Pattern)> {
                    ("word", CreateRegex(Regex.Escape(word), ignoreCase))
                });
            }
            throw Error($"Unexpected pattern element '{current}'.");
        }

        private (string Name, Regex Pattern) ReadAttributeTest()
        {
            SkipWhitespace();
            int start = position;
            while (Peek() is { } c && (char.IsLetterOrDigit(c) || c == '_')) {
                position++;
            }
            if (start == position) {
                throw Error("Expected a token attribute name.");
            }
            // Aliases are folded to canonical names so that 'tag' and 'pos' test the same
            // attribute.
            string name = CanonicalAttributeName(source[start..position]);
            RequiredAttributes.Add(name);
            SkipWhitespace();
            if (Peek() != '=') {
                throw Error($"Expected '=' after token attribute '{name}'.");
            }
            position++;
            SkipWhitespace();
            if (Peek() != '"') {
                throw Error($"Expected a quoted value for token attribute '{name}'.");
            }
            return ReadQuotedTest(name);
        }

        private (string Name, Regex Pattern) ReadQuotedTest(string name)
        {
            position++;
            var pattern = new StringBuilder();
            while (true) {
                char? current = Peek();
                if (current is null) {
                    throw Error("Unclosed quoted value; missing '\"'.");
                }
                if (current == '"') {
                    position++;
                    break;
                }
                // A backslash and the following character are copied together, keeping the regex
                // escape and letting \" put a quote inside the value without ending it. A final
                // lone backslash is copied plainly and the unclosed-value error follows.
                if (current == '\\' && position + 1 < source.Length) {
                    _ = pattern.Append(current).Append(source[position + 1]);
                    position += 2;
                } else {
                    _ = pattern.Append(current);
                    position++;
                }
            }
            bool ignoreCase = ReadCaseFlag();
            // The bare quoted form passes "word" and adds nothing here; a bracketed test has
            // already added its name, and the set ignores the repeat.
            if (name != "word") {
                RequiredAttributes.Add(name);
            }
            return (name, CreateRegex(pattern.ToString(), ignoreCase));
        }

        private bool ReadCaseFlag()
        {
            bool ignoreCase = false;
            // Several flags may follow; %c turns on ignore-case and %d is accepted with no effect.
            while (Peek() == '%') {
                position++;
                if (Peek() is 'C' or 'c') {
                    ignoreCase = true;
                    position++;
                } else if (Peek() is 'D' or 'd') {
                    position++;
                } else {
                    throw Error("Expected 'c' or 'd' after '%'.");
                }
            }
            return ignoreCase;
        }

        private (int Minimum, int Maximum) ParseQuantifier()
        {
            switch (Peek()) {
                case '*':
                    position++;
                    return (0, Unbounded);
                case '+':
                    position++;
                    return (1, Unbounded);
                case '?':
                    position++;
                    return (0, 1);
                // '{n}' repeats exactly n times, '{n,}' at least n, '{n,m}' between n and m; no
                // spaces are allowed inside. '{2,}' gives (2, Unbounded).
                case '{': {
                    position++;
                    int minimum = ReadNumber();
                    int maximum = minimum;
                    if (Peek() == ',') {
                        position++;
                        maximum = Peek() == '}' ? Unbounded : ReadNumber();
                    }
                    if (Peek() != '}') {
                        throw Error("Unclosed repetition; missing '}'.");
                    }
                    position++;
                    if (maximum < minimum) {
                        throw Error("The repetition maximum is smaller than its minimum.");
                    }
                    return (minimum, maximum);
                }
                // No quantifier means exactly one occurrence.
                default:
                    return (1, 1);
            }
        }

        private int ReadNumber()
        {
            int start = position;
            while (Peek() is { } c && char.IsDigit(c)) {
                position++;
            }
            if (start == position) {
                throw Error("Expected a repetition count.");
            }
            return int.Parse(source[start..position]);
        }

        public void EnsureEnd()
        {
            SkipWhitespace();
            // Rejects anything but whitespace left once the top-level alternatives end.
            if (position < source.Length) {
                throw Error($"Unexpected text at the end of the pattern '{source[position..]}'.");
            }
        }

        private static Regex CreateRegex(string pattern, bool ignoreCase)
        {
            var options = RegexOptions.CultureInvariant;
            if (ignoreCase) {
                options |= RegexOptions.IgnoreCase;
            }
            try {
                // The group and anchors make the regex match the whole attribute value: 'cat|dog'
                // becomes ^(?:cat|dog)$, whereas ^cat|dog$ would also accept 'catalog'.
                return new Regex("^(?:" + pattern + ")$", options);
            } catch (ArgumentException ex) {
                // Regex errors surface as pattern errors, without a position.
                throw new CorpusPatternException($"Regular expression '{pattern}' is invalid: {ex.Message}");
            }
        }

        private static string CanonicalAttributeName(string name)
        {
            // Names compare case-insensitively: 'Lem' becomes 'lemma', 'TAG' becomes 'pos', and
            // unknown names are kept lowercased.
            string normalized = name.ToLowerInvariant();
            return normalized switch {
                "l" or "lem" or "lemma" => "lemma",
                "pos" or "tag" or "c" => "pos",
                "word" or "form" or "f" => "word",
                _ => normalized
            };
        }

        private char? Peek() => position < source.Length ? source[position] : null;

        private void SkipWhitespace()
        {
            while (position < source.Length && char.IsWhiteSpace(source[position])) {
                position++;
            }
        }

        private CorpusPatternException Error(string message)
        {
            // position is zero-based, so 1 is added for a human-readable column.
            return new CorpusPatternException($"{message} Position {position + 1}.");
        }
    }
}
