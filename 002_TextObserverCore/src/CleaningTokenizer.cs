/*
 * Reads a text file line by line and sorts what it finds into a CleaningTokenizeResult: unknown
 * words keyed by their text, each with the line numbers it occurs on, and character errors.
 * AnalyzeFile removes complete tags and non-breaking-space entities from each line, then passes
 * the line to the instance DivideStringToWords. That method is a regex-driven state machine. Its
 * state and pending close tag live in instance fields and carry over from one line to the next, so
 * a region opened on one line is tracked until its end is found. The two static
 * DivideStringToWords overloads are where results get recorded: one adds text to CharacterErrors
 * when it fails a character test, the other adds an unknown word with a line number. AnalyzeFile
 * resets the shared fields at its start, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TextObserver.Core
{
    public sealed class CleaningTokenizer
    {
        private static readonly string CommonAbbreviations = "w|abbr|num";
        private static readonly string ApostropheChars = "'‘’’";
        private static readonly string SentenceDelimiters = "[.!?]";
        private const string TagPattern = "<[^>]+>";

        /// <summary>
        /// These fragments are joined into the composite patterns RxSgmlBeginWord2 through
        /// RxAfterWordSgmlForm2 by string concatenation, so editing one changes every pattern that
        /// embeds it, and any capture groups a fragment adds shift the group numbers those patterns
        /// are read by.
        /// </summary>
        private static readonly string AbbreviationFragment = "(?!)";
        private static readonly string ApostropheFragment = "(?!)";

        // Removes xml / html tags. Not robust because it does not take js quotes into consideration
        private static readonly Regex RxSgml = new Regex("<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex RxCombiningMarks = new Regex("(?!)", RegexOptions.Compiled);
        private static readonly Regex RxCorrectSentenceStart = new Regex("(?!)", RegexOptions.Compiled);
        private static readonly Regex RxSgmlTag = new Regex("(?!)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RxSgmlTag2 = new Regex("(?!)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RxWsXmlWordXml = new Regex("(?!)", RegexOptions.Compiled);
        private static readonly Regex RxWordSgmlForm = new Regex("(?!)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RxSgmlEnd = new Regex("(?!)", RegexOptions.Compiled);
        private static readonly Regex RxSgmlBeginWord = new Regex("(?!)", RegexOptions.Compiled);
        private static readonly Regex RxSgmlBeginWord2 = new Regex(string.Concat("(?!)", AbbreviationFragment, "(?!)"), RegexOptions.Compiled);
        private static readonly Regex RxWordApostropheForm = new Regex(string.Concat(new[] { "(?!)", ApostropheFragment, "(?!)", ApostropheFragment, "(?!)", ApostropheFragment, "(?!)", ApostropheFragment, "(?!)", ApostropheFragment, "(?!)", AbbreviationFragment, "(?!)" }), RegexOptions.Compiled);
        private static readonly Regex RxAfterWordSgmlForm = new Regex(string.Concat(new[] { "(?!)", ApostropheFragment, "(?!)", AbbreviationFragment, "(?!)" }), RegexOptions.Compiled);
        private static readonly Regex RxAfterWordSgmlForm2 = new Regex(string.Concat("(?!)", ApostropheFragment, "(?!)"), RegexOptions.Compiled);

        /// <summary>
        /// Name of the encoding used to open the file; AnalyzeFile replaces it on every call and
        /// falls back to windows-1250 when none is given.
        /// </summary>
        private string encoding = "windows-1250";
        /// <summary>
        /// Current scanner state: start, inphonword, inspan, inspecial or insgml. It survives
        /// between lines of one file, so a line that opens a region without closing it makes the
        /// next line enter that region's branch first.
        /// </summary>
        private string state = "start";
        /// <summary>
        /// Tag name awaited in the inspecial state; set from RxSgmlTag's first group when that
        /// state is entered, and cleared when it is left.
        /// </summary>
        private string closetag = string.Empty;

        public CleaningTokenizeResult AnalyzeFile(string inputPath, string? encoding = null)
        {
            if (string.IsNullOrWhiteSpace(inputPath))
            {
                throw new ArgumentException("Input path is required.", nameof(inputPath));
            }

            if (!File.Exists(inputPath))
            {
                throw new FileNotFoundException("Input file not found.", inputPath);
            }

            var result = new CleaningTokenizeResult();

            // Resetting all three fields here keeps a state left over from a previous file out of
            // this one.
            this.encoding = string.IsNullOrWhiteSpace(encoding) ? "windows-1250" : encoding;
            state = "start";
            closetag = string.Empty;

            using var reader = new StreamReader(inputPath, Encoding.GetEncoding(this.encoding), detectEncodingFromByteOrderMarks: true);
            reader.Peek();
            // Line numbers start at 1 and count every physical line, empty ones included.
            var currentLine = 1;
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Tags that lie wholly inside one line are deleted before any tokenizing; a tag
                // broken across a line break is not matched here and reaches DivideStringToWords
                // as a fragment.
                line = RxSgml.Replace(line, string.Empty);

                // The appended space gives every chunk a trailing separator that the word patterns
                // and the end-of-sentence test allow for. An empty line becomes a single space,
                // which both static overloads treat as blank, so it records nothing.
                var textChunk = line + " ";
                // Both spellings of the non-breaking-space entity become ordinary spaces so that
                // they separate words.
                textChunk = textChunk.Replace("&nbsp;", " ").Replace("&#160;", " ");

                this.DivideStringToWords(result, textChunk, currentLine);
                currentLine++;
            }

            return result;
        }

        /// <summary>
        /// Consumes one line chunk from the left. It branches first on the carried state, then, in
        /// start state, on a fixed order of patterns. Each branch shortens rest and continues, or
        /// changes state and returns, leaving the rest of the line unread, or breaks. Nothing
        /// follows the loop, so break and return both end the call. The cap of 4000 passes stops a
        /// branch that continues without shortening rest from looping forever.
        /// </summary>
        private void DivideStringToWords(CleaningTokenizeResult result, string rest, int linenumber)
        {
            var loops = 0;
            while (loops++ < 4000)
            {
                if(this.state == "inphonword")
                {
                    // Looks for the '>' that closes a tag opened on an earlier line. Example:
                    // chunk 'x">word ' gives AFTER 'word ' and state start, but because that is
                    // not '</ph>' plus blanks, the call ends without reading 'word'.
                    var matches = Regex.Match(rest, "(?<TOKEN>[^>]+>)(?<AFTER>.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (matches.Success)
                    {
                        rest = matches.Groups["AFTER"].Value;
                        this.state = "start";

                        if(!Regex.IsMatch(rest, @"^</ph>[ \t]*$"))
                        {
                            break;
                        }

                        continue;
                    }

                    // No closing '>' on this line, so the state stays inphonword and the next line
                    // is searched as well.
                    rest = Regex.Replace(rest, @"^\s+", string.Empty).Trim();
                    return;
                }

                if (this.state == "inspan")
                {
                    // Finds the first complete tag and drops everything before it. Scanning
                    // resumes after the tag in start state, unless what follows ends a sentence.
                    var matchesSpan = Regex.Match(rest, @"(.*?)<[^>]+>(.*)", RegexOptions.Singleline);
                    if (matchesSpan.Success)
                    {
                        this.state = "start";
                        rest = matchesSpan.Groups[2].Value;
                        if (Regex.IsMatch(rest, @"[.!?][ \t]*$"))
                        {
                            break;
                        }

                        continue;
                    }

                    rest = Regex.Replace(rest, @"^\s+", string.Empty);
                    return;
                }

                if(this.state == "inspecial")
                {
                    // The whole line is skipped until one contains the close tag for closetag. The
                    // tag is escaped and matched case-insensitively with optional spaces, so
                    // 'script' also accepts '< / SCRIPT >'. Text after the close tag on that line
                    // is not tokenized.
                    if (string.IsNullOrWhiteSpace(this.closetag) || !Regex.Match(rest, @"(.*?)<\s*/\s*" + Regex.Escape(this.closetag) + @"\s*>(.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline).Success)
                    {
                        break;
                    }

                    this.state = "start";
                    this.closetag = string.Empty;
                    return;
                }

                if(this.state=="insgml")
                {
                    // Skips text until a sentence end followed by 'CLOSING OF TEXT:' in any case
                    // and spacing. The greedy [^\n\r]* runs to the last '/', so 'end. Closing of
                    // text: a/b/c' resumes at 'c'.
                    var matchesSgml = Regex.Match(rest, @"[.!?]\s*CLOSING\s*OF\s*TEXT:[\s\n\r]*[^\n\r]*/(.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if(matchesSgml.Success)
                    {
                        this.state = "start";
                        rest = matchesSgml.Groups[1].Value;
                        if (string.IsNullOrWhiteSpace(rest))
                        {
                            break;
                        }
                        continue;
                    }

                    rest = Regex.Replace(rest, @"^\s+", string.Empty);
                    return;
                }

                // In start state, a match opens a region that is skipped until its close tag;
                // group 1 supplies the tag name.
                var matchSgmlTag = RxSgmlTag.Match(rest);
                if (matchSgmlTag.Success)
                {
                    this.closetag = matchSgmlTag.Groups[1].Value;
                    this.state = "inspecial";
                    return;
                }

                var matchSgmlTag2 = RxSgmlTag2.Match(rest);
                if (matchSgmlTag2.Success)
                {
                    rest = matchSgmlTag2.Groups[2].Value;

                    // After RxSgmlTag2, text that starts with one of the five listed closing
                    // forms, such as '/HT >', is stepped over and scanning continues. Anything
                    // else puts the scanner in insgml until the closing-of-text marker appears.
                    var matchEmptySgml = Regex.Match(rest, @"^/(ISS|HT|HP|HS|GO)[ \t]*>(.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (matchEmptySgml.Success)
                    {
                        rest = matchEmptySgml.Groups[2].Value;

                        if (string.IsNullOrWhiteSpace(rest))
                        {
                            break;
                        }
                    }
                    else
                    {
                        this.state = "insgml";
                        rest = " ";
                        return;
                    }

                    continue;
                }

                // A match ends the call without recording anything for this chunk.
                if (RxCorrectSentenceStart.IsMatch(rest))
                {
                    break;
                }

                // Takes optional leading spaces, any tags each followed by spaces, and the first
                // run of letters. Only group 1 is kept in rest, with a space appended, so 'Hello
                // world ' leaves rest 'Hello '. A chunk with no letters, such as '42 ', goes to
                // the unknown words whole.
                var matchWord = Regex.Match(rest, @"^\p{Zs}*((?:<[^>]+>\p{Zs}*)*(\p{L}+))(.*)$", RegexOptions.Singleline);
                if (!matchWord.Success)
                {
                    // The overload trims only leading whitespace, so the trailing space added in
                    // AnalyzeFile stays in the key: '42 ' is stored as '42 '.
                    DivideStringToWords(result.UnknownWords, rest, linenumber);
                    return;
                }

                rest = matchWord.Groups[1].Value + " ";

                // rest now ends in a letter and a space, so this condition holds on entry and the
                // body runs at least once. The loop ends by itself only when rest ends with
                // sentence punctuation.
                while (!Regex.IsMatch(rest, @"[.!?][ \t]*$"))
                {
                    var matchWsXmlWordXml = RxWsXmlWordXml.Match(rest);
                    if (matchWsXmlWordXml.Success)
                    {
                        rest = matchWsXmlWordXml.Groups[1].Value + " ";
                        // When a run of tags follows the leading tags and non-letters, scanning
                        // continues after that run. Otherwise the span is taken as still open at
                        // the line end, and inspan handles the next line.
                        var matchSgmlEnd = Regex.Match(rest, @"^((?:<[^>]+>\p{Zs}*)*\P{L}*)((?:<[^>]+>[ \t]*)+)(.*)[ \t]*$", RegexOptions.Singleline);
                        if (matchSgmlEnd.Success)
                        {
                            rest = matchSgmlEnd.Groups[3].Value;
                        }
                        else
                        {
                            this.state = "inspan";
                            rest = " ";
                            return;
                        }

                        continue;
                    }

                    var matchWordStart = RxWordSgmlForm.Match(rest);
                    if (matchWordStart.Success)
                    {
                        rest = matchWordStart.Groups[3].Value;
                        var closingTag = matchWordStart.Groups[1].Value;
                        // The closing tag captured in group 1 must appear after a run of letters,
                        // and Regex.Escape makes its text match literally. Those letters go to the
                        // character check and scanning resumes after the tag. If the tag is
                        // absent, the state becomes inphonword.
                        var matchSpanEnd = Regex.Match(rest, @"^(\p{L}*)" + Regex.Escape(closingTag) + @"(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        if (matchSpanEnd.Success)
                        {
                            var updated = matchSpanEnd.Groups[1].Value;
                            updated = Regex.Replace(updated, @"^\s+", string.Empty, RegexOptions.Singleline);
                            rest = matchSpanEnd.Groups[2].Value;
                            DivideStringToWords(result, updated);
                        }
                        else
                        {
                            this.state = "inphonword";
                            rest = " ";
                            return;
                        }

                        continue;
                    }

                    var matchWsSgml = RxSgmlEnd.Match(rest);
                    if (matchWsSgml.Success)
                    {
                        rest = matchWsSgml.Groups[2].Value;
                        continue;
                    }

                    var matchWordsSgml = RxSgmlBeginWord.Match(rest);
                    if (matchWordsSgml.Success)
                    {
                        rest = matchWordsSgml.Groups[2].Value;
                        // Leading whitespace is stripped so that only the captured piece is given
                        // to the character check.
                        var innerSgml = Regex.Replace(matchWordsSgml.Groups[1].Value, @"^\s+", "", RegexOptions.Singleline);
                        DivideStringToWords(result, innerSgml);
                        continue;
                    }

                    var matchWordsSgml2 = RxSgmlBeginWord2.Match(rest);
                    if (matchWordsSgml2.Success)
                    {
                        rest = matchWordsSgml2.Groups[2].Value;
                        var word = Regex.Replace(matchWordsSgml2.Groups[1].Value, @"^\s+", "", RegexOptions.Singleline);
                        // Semicolons are removed before the check, so 'x;' is checked as 'x'.
                        word = word.Replace(";", "");
                        DivideStringToWords(result, word);
                        continue;
                    }

                    var matchWordApostrophe = RxWordApostropheForm.Match(rest);
                    if (matchWordApostrophe.Success)
                    {
                        // The remainder sits in group 8 because the pattern is built from many
                        // fragments. If a fragment's groups change, this number must change with
                        // them, as must 7 and 6 below.
                        rest = matchWordApostrophe.Groups[8].Value;
                        var word = Regex.Replace(matchWordApostrophe.Groups[1].Value, @"^\s+", "", RegexOptions.Singleline);
                        DivideStringToWords(result, word);
                        continue;
                    }

                    var matchWordsAfterSgml = RxAfterWordSgmlForm.Match(rest);
                    if (matchWordsAfterSgml.Success)
                    {
                        rest = matchWordsAfterSgml.Groups[7].Value;
                        var word = matchWordsAfterSgml.Groups[1].Value;
                        DivideStringToWords(result, word);
                        continue;
                    }

                    var matchWordsAfterSgml2 = RxAfterWordSgmlForm2.Match(rest);
                    if (matchWordsAfterSgml2.Success)
                    {
                        rest = matchWordsAfterSgml2.Groups[6].Value;
                        var word = matchWordsAfterSgml2.Groups[1].Value + " ";
                        DivideStringToWords(result, word);
                        continue;
                    }

                    // Fallback when no pattern applies. The leftover text is recorded both as an
                    // unknown word for this line and, trimmed, as a character error, and the rest
                    // of the line is dropped.
                    DivideStringToWords(result.UnknownWords, rest, linenumber);
                    if (!string.IsNullOrWhiteSpace(rest))
                    {
                        result.CharacterErrors.Add(rest.Trim());
                    }

                    rest = " ";
                    return;
                }

                return;
            }
        }

        /// <summary>
        /// Checks one piece of text without recording a word; blank input is ignored.
        /// RxCombiningMarks matches are removed only for the test, and the unmodified text is what
        /// gets added to CharacterErrors.
        /// </summary>
        private static void DivideStringToWords(CleaningTokenizeResult result, string rest)
        {
            if (string.IsNullOrWhiteSpace(rest))
            {
                return;
            }

            var strippedForCharacterCheck = RxCombiningMarks.Replace(rest, string.Empty);
            if (Regex.IsMatch(strippedForCharacterCheck, "(?!)"))
            {
                result.CharacterErrors.Add(rest);
            }
        }

        private static void DivideStringToWords(Dictionary<string, List<int>> unknownWords, string rest, int linenumber)
        {
            if (string.IsNullOrWhiteSpace(rest))
            {
                return;
            }

            var word = rest;
            // Only a leading space triggers trimming, and then all leading whitespace is removed;
            // trailing whitespace stays part of the key.
            if (word.StartsWith(" ", StringComparison.Ordinal))
            {
                word = word.TrimStart();
            }

            // The lowered copy is used only by the link filters. The stored key keeps its case, so
            // 'Word' and 'word' are counted apart unless the dictionary's comparer makes them
            // equal.
            var lowered = word.ToLowerInvariant();
            if (lowered.StartsWith("http", StringComparison.Ordinal))
            {
                return;
            }

            if (lowered.StartsWith("www", StringComparison.Ordinal) && !lowered.Contains(' '))
            {
                return;
            }

            if (lowered.Contains("w3.org", StringComparison.Ordinal))
            {
                return;
            }

            if (!unknownWords.TryGetValue(word, out var lines))
            {
                lines = new List<int>();
                unknownWords[word] = lines;
            }

            lines.Add(linenumber);
        }
    }
}
