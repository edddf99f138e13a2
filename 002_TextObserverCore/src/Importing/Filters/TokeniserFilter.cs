/*
 * Rewrites a stream of tagged token lines (markup built from w, tok, toktag, name, s and sl
 * elements) into the output writer, one input line per ProcessLine call, using a small state
 * machine. Before resets the per-run state, ProcessLine is called for each line, and After prints
 * the words that RecordInvalid flagged. The state field carries context from one line to the next:
 * some branches set a search state so that the next line is handled by the matching search branch
 * instead of by the pattern tests. All regexes are built once in the constructor from the tag,
 * word-tag, punctuation and word-character class strings, so those strings must be valid regex
 * fragments.
 */
namespace TextObserver.Core.Importing.Filters;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Output, LineSeparator and the Before, ProcessLine and After hooks come from LineFilterBase; this
/// class only overrides the hooks.
/// </summary>
public sealed class TokeniserFilter : LineFilterBase
{
    /// <summary>
    /// Whole-line shape patterns; ProcessLine tests them only when none of the four search states
    /// is active.
    /// </summary>
    private readonly Regex sentBeginPattern;
    private readonly Regex wordTagPattern;
    private readonly Regex wordTagPunctPattern;
    private readonly Regex punctPattern;
    private readonly Regex badSgTagPattern;

    /// <summary>
    /// Trailing-piece patterns, each anchored at the end of the text and capturing everything
    /// before the last whitespace-separated piece as prior, so the inner loop can peel pieces off
    /// one at a time.
    /// </summary>
    private readonly Regex trailingWordAnalysisPattern;
    private readonly Regex trailingMweAnalysisPattern;
    private readonly Regex trailingAnyAnalysisPattern;
    private readonly Regex trailingFragmentPattern;
    private readonly Regex trailingPunctPattern;
    private readonly Regex tagPrefixPattern;
    private readonly Regex spacePrefixPattern;

    // The tag class, for embedding into other regex literals.
    private readonly string tagAll;

    // The word tag, punctuation and word character classes, interpolated into regexes.
    private readonly string wordTags;
    private readonly string punctAll;
    private readonly string wordChars;

    /// <summary>
    /// Ordinal comparison makes duplicates collapse while case differences count as distinct
    /// entries; filled by RecordInvalid and printed by After.
    /// </summary>
    private readonly HashSet<string> invalidWords = new(StringComparer.Ordinal);
    /// <summary>
    /// Persists across ProcessLine calls. SearchWordTagPair is not one of the four states tested by
    /// name, so in that state the pattern tests run instead.
    /// </summary>
    private string state = TokeniserStates.SearchWordTagPair;
    /// <summary>
    /// Set from a sentence-begin line and read when the next line arrives in SearchMwuTokTag;
    /// cleared once a matching tok line is found.
    /// </summary>
    private string originalSentBegin = string.Empty;

    /// <summary>
    /// Uses the default class strings from TokenizerClasses.
    /// </summary>
    public TokeniserFilter(TextWriter output, Encoding outputEncoding)
        : this(output, outputEncoding, TokenizerClasses.WordTags, TokenizerClasses.PunctAll, TokenizerClasses.WordChars, TokenizerClasses.TagAll)
    {
    }

    /// <summary>
    /// The class strings are stored before any regex is built because the patterns are concatenated
    /// from them; they are inserted raw, without escaping.
    /// </summary>
    public TokeniserFilter(TextWriter output, Encoding outputEncoding, string wordTags, string punctAll, string wordChars, string tagAll)
        : base(output, outputEncoding)
    {
        this.wordTags = wordTags;
        this.punctAll = punctAll;
        this.wordChars = wordChars;
        this.tagAll = tagAll;

        // Captures the mwu attribute value of a sentence-begin tag as orig; attribute order and
        // spacing must match this exact shape.
        this.sentBeginPattern = new Regex("^<s\\s+pos=\"SENT_BEGIN\"\\s+mwu=\"(?<orig>[^\"]*)\"\\s+class=\"SUP\"\\s+proc=\"[^\"]*\"\\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // A complete word line: one or more toktag elements, then a name drawn from the tag class,
        // then only whitespace to the end.
        this.wordTagPattern = new Regex("^<w>\\s*(?<toks>(<toktag>.+?</toktag>\\s*)+)<name>(?<name>" + this.tagAll + ")</name>\\s*</w>\\s*\\z",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Singleline lets .+? span line breaks; the optional token group holds whatever follows a
        // second <w> on the same text.
        this.tagPrefixPattern = new Regex("\\A\\s*<w>\\s*(?<prefix>(?:<toktag>.+?</toktag>\\s*)+<name>(?<name>[^<]+)</name>)\\s*(<w>\\s*(?<token>.*)$)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        this.punctPattern = new Regex("\\A(\\s*(?<prior>.*)\\s+)" + this.tagAll + "(?<punct>[^<]*)</w>\\s*\\z",
            RegexOptions.Compiled | RegexOptions.Singleline);
        this.badSgTagPattern = new Regex(this.tagAll, RegexOptions.Compiled | RegexOptions.Singleline);
        this.wordTagPunctPattern = new Regex("^<w>\\s*((<toktag>.+?</toktag>\\s*)*)<name>(?<name>" + this.wordTags + ")</name>(?<punct>[^<]*)?</w>\\s*\\z",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        // Text ending in a tag-class element followed by a slash.
        this.trailingAnyAnalysisPattern = new Regex("\\A(\\s*(?<prior>.*)\\s+)" + this.tagAll + "/\\s*\\z",
            RegexOptions.Compiled | RegexOptions.Singleline);
        this.spacePrefixPattern = new Regex("^(?<before>\\s*<tok)\\s+mwu=\"(?<orig>[^\"]*)\"\\s*(?:class=\"SUP\"|proc=\"[^\"]*\")\\s*>(?<rest>.*)$",
            RegexOptions.Compiled | RegexOptions.Singleline);
        this.trailingPunctPattern = new Regex("\\A(\\s*(?<prior>.*)\\s+)" + this.punctAll + "\\s*\\z", RegexOptions.Compiled | RegexOptions.Singleline);
        // The four alternatives are a hyphen-ended word, a digit-led hyphen-ended word, an
        // apostrophe-ended word, and a word with an apostrophe and then a hyphen; each must be
        // followed by punctuation at the end.
        this.trailingFragmentPattern = new Regex(
            $"\\A(\\s*(?<prior>.*)\\s+)({this.wordChars}+-|[0-9]{this.wordChars}*-|{this.wordChars}+'|{this.wordChars}+'{this.wordChars}+-){this.punctAll}\\s*\\z",
            RegexOptions.Compiled | RegexOptions.Singleline);
        this.trailingMweAnalysisPattern = new Regex($"\\A(\\s*(?<prior>.*)\\s+){this.wordChars}+\\s*{this.punctAll}\\s*\\z",
            RegexOptions.Compiled | RegexOptions.Singleline);
        this.trailingWordAnalysisPattern = new Regex("\\A(\\s*(?<prior>.*)\\s+)" + this.wordChars + "+\\s*/\\s*\\z",
            RegexOptions.Compiled | RegexOptions.Singleline);
    }

    /// <summary>
    /// Clears all per-run state so a reused filter starts fresh; always returns true.
    /// </summary>
    public override bool Before()
    {
        this.invalidWords.Clear();
        this.state = TokeniserStates.SearchWordTagPair;
        this.originalSentBegin = string.Empty;
        return true;
    }

    /// <summary>
    /// Writes to the console, not to Output, so the report never enters the filtered stream;
    /// nothing is printed when no word was recorded.
    /// </summary>
    public override void After()
    {
        if (this.invalidWords.Count > 0)
        {
            Console.WriteLine("The above appear to be incorrectly tokenized: ");
            Console.WriteLine(string.Join(", ", this.invalidWords));
        }
    }

    /// <summary>
    /// Branch order matters: the four search states are checked first, then a sentence-begin line,
    /// then a complete word line, then the fallback chain. Text that no branch recognises is
    /// written wrapped in an XML comment.
    /// </summary>
    public override void ProcessLine(string line)
    {
        // A newline is appended so that patterns anchored on \n, such as the sentence-close check,
        // can see the line end; a null line is treated as empty. Two numeric character references
        // are both replaced with the same literal.
        var remaining = (line ?? string.Empty) + "\n";
        remaining = remaining.Replace("&#x70;", "&amp;;", StringComparison.Ordinal).Replace("&#x74;", "&amp;;", StringComparison.Ordinal);

        // Caps the loop at 5000 passes in case branches keep continuing without consuming text;
        // when the cap is reached the loop ends and the remaining text is not written.
        var loopCount = 0;
        while (loopCount++ < 5000)
        {
            if (string.Equals(this.state, TokeniserStates.SearchSentStart, StringComparison.Ordinal))
            {
                // Built on every call; the wordTags class is concatenated in as the start of the
                // mwu attribute value.
                var m = Regex.Match(remaining, "^(?<before>\\s*<tok)\\s+mwu=\"" + this.wordTags + "[^\"]*\">(?<rest>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success)
                {
                    remaining = m.Groups["rest"].Value;
                    this.state = TokeniserStates.SearchWordTagPair;
                    this.Output.Write(m.Groups["before"].Value);
                    this.Output.Write("<s pos=\"SENT_BEGIN\" mwu=\"\" class=\"SUP\" proc=\"OM\">");
                    this.Output.Write(this.LineSeparator);

                    // When the rest starts with another w element holding a tok with an mwu
                    // attribute, the loop runs again on it in SearchWordTagPair; otherwise the
                    // loop ends here.
                    if (!Regex.IsMatch(remaining, "^\\s*<w>\\s*<tok\\s+mwu="))
                    {
                        break;
                    }
                }
                else
                {
                    // No match: leading whitespace is trimmed, the text passes through, and the
                    // state stays SearchSentStart for the next line.
                    remaining = Regex.Replace(remaining, "^\\s+", string.Empty);
                    this.Output.Write(remaining);
                    return;
                }
            }
            else if (string.Equals(this.state, TokeniserStates.SearchOpenTokTag, StringComparison.Ordinal))
            {
                // The mwu value may be wrapped in optional parentheses, which are kept out of
                // orig.
                var m = Regex.Match(remaining, "^(?<before>\\s*)(?<rest><tok\\s+mwu=\"\\(?(?<orig>[^)]*)\\)?\">(<toktag>.+?</toktag>\\s*)*.*)$", RegexOptions.Singleline);
                if (m.Success)
                {
                    this.state = TokeniserStates.SearchWordTagPair;
                    this.Output.Write(m.Groups["before"].Value);
                    this.Output.Write("</sl>\n");
                    this.Output.Write(this.LineSeparator);
                    remaining = m.Groups["rest"].Value;
                    // A rest that begins with a sentence close ends the loop; otherwise the loop
                    // runs again on the rest in SearchWordTagPair.
                    if (Regex.IsMatch(remaining, "^\\s*</s>\\n"))
                    {
                        break;
                    }
                }
                else
                {
                    remaining = Regex.Replace(remaining, "^\\s+", string.Empty);
                    this.Output.Write(remaining);
                    return;
                }
            }
            else if (string.Equals(this.state, TokeniserStates.SearchMwuTokTag, StringComparison.Ordinal))
            {
                // An empty or whitespace-only captured value means no sentence-begin line was
                // seen. The line is then passed through and the state returns to SearchWordTagPair.
                if (!string.IsNullOrWhiteSpace(this.originalSentBegin))
                {
                    // The stored value is regex-escaped so characters such as parentheses match
                    // literally; the trailing [^"]* also accepts longer mwu values that begin with
                    // it.
                    var m2 = Regex.Match(remaining, "^(?<before>\\s*<tok)\\s+mwu=\"" + Regex.Escape(this.originalSentBegin) + "[^\"]*\">(?<rest>.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (m2.Success)
                    {
                        this.state = TokeniserStates.SearchWordTagPair;
                        this.Output.Write(m2.Groups[1].Value);
                        this.Output.Write("<tok mwu=\"" + this.originalSentBegin + "\">");
                        this.Output.Write(this.LineSeparator);
                        // Cleared so a later SearchMwuTokTag line cannot match against a stale
                        // value.
                        this.originalSentBegin = string.Empty;
                        return;
                    }

                    // No match: the line passes through unchanged and the state stays
                    // SearchMwuTokTag, so the next line is tested against the same value.
                    this.Output.Write(remaining);
                    return;
                }

                this.state = TokeniserStates.SearchWordTagPair;
                this.Output.Write(remaining);
                return;
            }
            else if (string.Equals(this.state, TokeniserStates.SearchTokTag, StringComparison.Ordinal))
            {
                // Any tok opening ends the search; after one match the state returns to
                // SearchWordTagPair.
                var m = Regex.Match(remaining, "^(?<before>\\s*)<tok(?<rest>\\s+.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success)
                {
                    this.state = TokeniserStates.SearchWordTagPair;
                    this.Output.Write(m.Groups["before"].Value);
                    this.Output.Write("<tok");
                    this.Output.Write(m.Groups["rest"].Value);
                    this.Output.Write(this.LineSeparator);
                    return;
                }

                // Without a match the state stays SearchTokTag for the next line.
                remaining = Regex.Replace(remaining, "^\\s+", string.Empty);
                this.Output.Write(remaining);
                return;
            }
            else if (this.sentBeginPattern.IsMatch(remaining))
            {
                // The pattern is evaluated twice, once by IsMatch and once by Match, so any change
                // to it affects both.
                var m = this.sentBeginPattern.Match(remaining);
                this.originalSentBegin = m.Groups[1].Value;
                this.Output.Write(remaining);
                // Sends the next line to the SearchMwuTokTag branch with the captured value.
                this.state = TokeniserStates.SearchMwuTokTag;
                return;
            }
            else if (this.wordTagPattern.IsMatch(remaining))
            {
                // A word line that does not already contain the inserted sentence-begin tag
                // switches to SearchSentStart, so that a tag is inserted before the next line's
                // tok; this line itself is written unchanged.
                if (!remaining.Contains("<s pos=\"SENT_BEGIN\" mwu=\"\" class=\"SUP\" proc=\"OM\">", StringComparison.OrdinalIgnoreCase))
                {
                    this.state = TokeniserStates.SearchSentStart;
                }
                this.Output.Write(remaining);
                this.Output.Write(this.LineSeparator);
                return;
            }
            else
            {
                // Fallback chain: first a word prefix, possibly followed on the same text by a
                // second w element.
                var m3 = this.tagPrefixPattern.Match(remaining);
                if (m3.Success)
                {
                    remaining = m3.Groups["token"].Value;
                    var prefix = m3.Groups["prefix"].Value;
                    this.Output.Write(this.LineSeparator);
                    this.Output.Write("<w>");
                    this.Output.Write(prefix);

                    // If the trailing token starts with toktag elements, only those are written,
                    // followed by an open <tok and the line separator; the remaining token text is
                    // not written.
                    var m6 = Regex.Match(remaining, "^(?<frag>(?:<toktag>.+?</toktag>\\s*)+)(?<rest>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (m6.Success)
                    {
                        this.Output.Write(m6.Groups[1].Value);
                        this.Output.Write("<tok");
                        this.Output.Write(this.LineSeparator);
                        return;
                    }

                    // Otherwise the token text is written and the next line is handled by
                    // SearchTokTag.
                    this.state = TokeniserStates.SearchTokTag;
                    this.Output.Write(remaining);
                    this.Output.Write("\n");
                    return;
                }

                // Text ending in a tag-class element that closes a w element passes through
                // unchanged.
                if (this.punctPattern.IsMatch(remaining))
                {
                    this.Output.Write(remaining);
                    this.Output.Write(this.LineSeparator);
                    return;
                }

                // Only a narrowly shaped toktag line, with three-capital-letter codes, enters the
                // inner loop; any other text reaching this point is written commented out.
                var m8 = Regex.Match(remaining, "^<toktag mwu=\"(?<orig>[^\"]+)\" class=\"SUP\" proc=\"[^\"]+\">/(?<analysis><tok [^>]+>:/[A-Z]{3})</toktag><tok [^>]*>(?<name>[A-Z]{3})</tok><tok [^>]*>[:/]*(?<real>[A-Z]{3})[:/]*</tok></tok>", RegexOptions.Singleline);
                if (!m8.Success)
                {
                    this.Output.Write("<!-- " + remaining + " -->");
                    this.Output.Write(this.LineSeparator);
                    return;
                }

                remaining = m8.Groups[1].Value + "\n";
                // The inner loop runs until the text starts with a sentence close; each pass
                // replaces remaining with what a pattern captured, and after 20000 passes the call
                // returns silently.
                var wordCount = 0;
                while (!Regex.IsMatch(remaining, "^\\s*</s>\\n"))
                {
                    if (wordCount++ >= 20000)
                    {
                        return;
                    }

                    // Looks for text ending at a newline after a tab-separated pair of tokens, or
                    // after a tok with an mwu attribute whose content ends with /ADJ/.
                    var mEol = Regex.Match(remaining, "^(?<word>.*?)(?:(?<!\t)(?! )\\S+\\t+(?!\\S*\\s)\\S+|<tok\\s+mwu=\"\\(?(?<orig>[^)]+)\\)?\"\\s*>:/ADJ/|<tok\\s+mwu=\"\\(?(?<orig>[^)]+)\\)?\"\\s*>[^\\n]+/ADJ/)\\n(?<rest>.*)", RegexOptions.Singleline);
                    if (mEol.Success)
                    {
                        remaining = mEol.Groups[1].Value + "\n";
                        this.Output.Write(this.LineSeparator);
                        this.Output.Write("<w>");

                        var m7 = Regex.Match(remaining, "^<toktag[^>]*>/(?<analysis><tok [^>]*mwu=\"[^\"]*:[^\"]*\">[^<]+</tok>)</toktag>[^:]+:(?<badcode>[^:]*:[^:]*:.+)</tok>", RegexOptions.Singleline);
                        if (m7.Success)
                        {
                            remaining = m7.Groups[2].Value;
                            this.Output.Write(m7.Groups[1].Value);
                            this.Output.Write("</sl>\n");
                            this.Output.Write(this.LineSeparator);
                            continue;
                        }

                        // The next line is then handled by SearchOpenTokTag.
                        this.state = TokeniserStates.SearchOpenTokTag;
                        this.Output.Write(remaining);
                        this.Output.Write("\n");
                        return;
                    }

                    var m9 = this.wordTagPunctPattern.Match(remaining);
                    if (m9.Success)
                    {
                        remaining = m9.Groups[3].Value;
                        var fragment = m9.Groups[1].Value;
                        var analysis = m9.Groups[2].Value;
                        this.Output.Write("<wbad>");
                        // The sl element is written only when the fragment is blank, so its pos
                        // attribute then holds only whitespace.
                        if (Regex.IsMatch(fragment, "^\\s*$", RegexOptions.IgnoreCase))
                        {
                            this.Output.Write("<sl pos=\"" + fragment + "\"/>");
                        }
                        this.Output.Write(analysis);
                        this.Output.Write("\">");

                        // The fragment is escaped so it matches literally as the start of the mwu
                        // attribute.
                        var m10 = Regex.Match(remaining, "^<tok[^>]+mwu=\"" + Regex.Escape(fragment) + "[^\"]*\">(?<rest>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        if (m10.Success)
                        {
                            // Any </tok...> endings in the text before the rest are cut back to
                            // </tok.
                            var punctRest = Regex.Replace(remaining.Substring(0, m10.Groups["rest"].Index), "</tok[^>]*", "</tok", RegexOptions.Singleline);
                            remaining = m10.Groups["rest"].Value;
                            this.Output.Write(punctRest);
                            this.Output.Write("<s pos=\"SENT_BEGIN\" mwu=\"\" class=\"SUP\" proc=\"OM\">");
                            this.Output.Write(this.LineSeparator);
                            continue;
                        }

                        // No tok follows: the next line is sent to SearchSentStart.
                        this.state = TokeniserStates.SearchSentStart;
                        this.Output.Write(remaining);
                        return;
                    }

                    // Each trailing-piece branch below peels one piece off the end, writes markup
                    // for it and continues with what the pattern captured.
                    var mAny = this.trailingAnyAnalysisPattern.Match(remaining);
                    if (mAny.Success)
                    {
                        remaining = mAny.Groups[2].Value;
                        var prior = mAny.Groups[1].Value;
                        this.Output.Write(prior);
                        this.Output.Write(this.LineSeparator);
                        continue;
                    }

                    var mSpace = this.spacePrefixPattern.Match(remaining);
                    if (mSpace.Success)
                    {
                        remaining = mSpace.Groups["rest"].Value;
                        var tokText = Regex.Replace(mSpace.Groups[1].Value, "</tok[^>]*", "</tok", RegexOptions.Singleline);
                        this.Output.Write("<sl pos=\"TAG\">");
                        this.Output.Write(tokText);
                        this.Output.Write("<s pos=\"SENT_BEGIN\" mwu=\"\" class=\"SUP\" proc=\"OM\">");
                        this.Output.Write(this.LineSeparator);
                        continue;
                    }

                    var mP = this.trailingPunctPattern.Match(remaining);
                    if (mP.Success)
                    {
                        remaining = mP.Groups[2].Value;
                        var punct = Regex.Replace(mP.Groups[1].Value, "</tok[^>]*", "</tok", RegexOptions.Singleline);
                        this.Output.Write("<sl pos=\"??\">");
                        this.Output.Write(punct);
                        this.Output.Write("<s pos=\"SENT_BEGIN\" mwu=\"\" class=\"SUP\" proc=\"OM\">");
                        this.Output.Write(this.LineSeparator);
                        continue;
                    }

                    var mFragment = this.trailingFragmentPattern.Match(remaining);
                    if (mFragment.Success)
                    {
                        // Both the writing and the recording use the text after </tok...> endings
                        // are cut back to </tok.
                        var word = Regex.Replace(mFragment.Groups[1].Value, "</tok[^>]*", "</tok", RegexOptions.Singleline);
                        remaining = mFragment.Groups[3].Value;
                        this.RecordInvalid(word);
                        this.Output.Write("<sl li=\"");
                        this.Output.Write(word);
                        this.Output.Write("\">");
                        this.Output.Write("<s pos=\"SENT_BEGIN\" mwu=\"\" class=\"SUP\" proc=\"OM\">");
                        this.Output.Write(this.LineSeparator);
                        continue;
                    }

                    var mMwe = this.trailingMweAnalysisPattern.Match(remaining);
                    if (mMwe.Success)
                    {
                        var word = mMwe.Groups[1].Value;
                        remaining = mMwe.Groups[3].Value;
                        this.RecordInvalid(word);
                        this.Output.Write("<sl li=\"");
                        this.Output.Write(word);
                        this.Output.Write("<s pos=\"SENT_BEGIN\" mwu=\"\" class=\"SUP\" proc=\"OM\">");
                        this.Output.Write(this.LineSeparator);
                        continue;
                    }

                    var mWord = this.trailingWordAnalysisPattern.Match(remaining);
                    if (mWord.Success)
                    {
                        remaining = mWord.Groups[2].Value;
                        // The literal suffix is appended before the word is recorded and written.
                        var word = mWord.Groups[1].Value + "&amp;;";
                        this.RecordInvalid(word);
                        this.Output.Write("<sl li=\"");
                        this.Output.Write(word);
                        this.Output.Write("<s pos=\"SENT_BEGIN\" mwu=\"\" class=\"SUP\" proc=\"OM\">");
                        this.Output.Write(this.LineSeparator);
                        continue;
                    }

                    // Unrecognised text inside the loop is written commented out and ends the
                    // call.
                    this.Output.Write("<!-- ");
                    this.Output.Write(remaining);
                    this.Output.Write(" -->");
                    this.Output.Write(this.LineSeparator);
                    return;
                }

                // Once the inner loop reaches a sentence close, the outer loop ends as well.
                break;
            }
        }
    }

    /// <summary>
    /// Removes every match of the tag class and then records the word only if an ASCII letter or
    /// digit remains; for example, a word made only of tags and punctuation is not recorded.
    /// </summary>
    private void RecordInvalid(string word)
    {
        if (Regex.IsMatch(this.badSgTagPattern.Replace(word, string.Empty), "[a-zA-Z0-9]", RegexOptions.Singleline))
        {
            this.invalidWords.Add(word);
        }
    }
}
