/*
 * Inserts numbered <seg corresp="#SEGn"> openers and </s> closers into a stream of markup lines,
 * copying most other lines through as they are. ProcessLine sends each line to a handler chosen by
 * processMode. In "none" mode the handler looks for lines that start a run; in "dic" mode it
 * watches for sentence punctuation and closing tags that end the run. Identifiers captured from
 * corrTags matches go on one of two stacks, depending on whether "div" is seen, and the
 * parameterless helpers pop them when the matching closer arrives. A run ending on punctuation
 * leaves prevIdiom as "dic", so a later boundary in "none" mode writes the owed </s>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TextObserver.Core.Importing.Filters
{
    public sealed class TagSentencesFilter : LineFilterBase
    {
        /// <summary>
        /// Regex fragments inserted unescaped into the patterns below, so they are read as regex
        /// syntax; divTags and qTags are also joined with | inside one capturing group.
        /// </summary>
        private readonly string divTags;
        private readonly string qTags;
        private readonly string corrTagsNoSeg;
        private readonly string corrTags;
        /// <summary>
        /// The \b requires a word boundary after "pb", so "&lt;pb n="3"/&gt;" matches while
        /// "&lt;pbx&gt;" does not.
        /// </summary>
        private readonly Regex pbRegex = new(@"<pb\b", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Incremented just before each number is written, so the first segment after Before is
        /// SEG1.
        /// </summary>
        private int ssnum;
        private string processMode = "none";
        /// <summary>
        /// "dic" means a run ended on . ! or ? and its &lt;/s&gt; has not been written yet;
        /// "no_prev" means nothing is pending.
        /// </summary>
        private string prevIdiom = "no_prev";
        /// <summary>
        /// Each current identifier mirrors the top of its stack, or is empty when that stack is
        /// empty.
        /// </summary>
        private readonly List<string> sIdStack = new();
        private string sId = string.Empty;
        private readonly List<string> rSIdStack = new();
        private string rSId = string.Empty;

        public TagSentencesFilter(TextWriter output, Encoding outputEncoding)
            : this(output, outputEncoding, TokenizerClasses.DivTags, TokenizerClasses.QTags, TokenizerClasses.CorrTagsNoSeg, TokenizerClasses.CorrTags)
        {
        }

        public TagSentencesFilter(TextWriter output, Encoding outputEncoding, string divTags, string qTags, string corrTagsNoSeg, string corrTags)
            : base(output, outputEncoding)
        {
            this.divTags = divTags;
            this.qTags = qTags;
            this.corrTagsNoSeg = corrTagsNoSeg;
            this.corrTags = corrTags;
        }

        /// <summary>
        /// Clears counters, modes and both stacks, so a reused instance starts again at SEG1 with
        /// no open identifiers.
        /// </summary>
        public override bool Before()
        {
            ssnum = 0;
            processMode = "none";
            prevIdiom = "no_prev";
            sIdStack.Clear();
            sId = string.Empty;
            rSIdStack.Clear();
            rSId = string.Empty;
            return true;
        }

        public override void ProcessLine(string line)
        {
            // A null line is handled as an empty one; in "none" mode no pattern matches it, so it
            // is written as an empty line.
            line ??= string.Empty;

            // Page-break lines are copied before any mode logic, so they never close a sentence or
            // change counters, even in the middle of a run.
            if (pbRegex.IsMatch(line))
            {
                Output.Write(line);
                Output.Write(LineSeparator);
                return;
            }

            switch (processMode)
            {
                case "none":
                    ProcessModeNone(line);
                    break;
                case "dic":
                    ProcessModeDic(line);
                    break;
                default:
                    Output.Write(line);
                    Output.Write(LineSeparator);
                    break;
            }
        }

        /// <summary>
        /// Cases are checked in order and the first match wins, so a line that fits several
        /// patterns is handled only by the earliest one.
        /// </summary>
        private void ProcessModeNone(string a)
        {
            // A line carrying a bare "<seg>" and ending in a closing tag starts a numbered segment
            // by rewriting that "<seg>", then switches to sentence mode.
            var b = Regex.Match(a, "(^.+)(" + @"</.+>" + ")" + @"(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (b.Success && Regex.IsMatch(a, @"<seg>", RegexOptions.IgnoreCase))
            {
                ssnum++;
                // Regex.Replace rewrites every "<seg>" in the line, in any letter case, and gives
                // each the same number.
                var md = Regex.Replace(a, @"<seg>", $"<seg corresp=\"#SEG{ssnum}\">", RegexOptions.IgnoreCase);
                Output.Write(md);
                Output.Write(LineSeparator);
                processMode = "dic";
                return;
            }

            // Right after a sentence end, a line opening with one of these tags is copied, and the
            // </s> stays pending.
            if (string.Equals(prevIdiom, "dic", StringComparison.Ordinal) &&
                Regex.IsMatch(a, @"^<(ref| note|)>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                Output.Write(a);
                Output.Write(LineSeparator);
                return;
            }

            // Matches a line that starts with an asterisk, optionally after <ref>, followed by a
            // non-digit: "* Entry" qualifies, "*2" does not.
            if (Regex.IsMatch(a, @"^(<ref>|)\s*\*\s*[^0-9]", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                // A pending sentence is closed with </s> only when no identifier is open; when one
                // is open, the pending flag is just cleared.
                if (string.Equals(prevIdiom, "dic", StringComparison.Ordinal))
                {
                    if (sIdStack.Count > 0)
                    {
                        processMode = "dic";
                    }
                    else
                    {
                        Output.Write("</s>");
                        Output.Write(LineSeparator);
                    }

                    prevIdiom = "no_prev";
                }

                // Outside any open identifier the entry gets a new segment; inside one it joins
                // the current segment.
                if (sIdStack.Count == 0)
                {
                    ssnum++;
                    Output.Write($"<seg corresp=\"#SEG{ssnum}\">");
                    Output.Write(LineSeparator);
                }

                Output.Write(a);
                Output.Write(LineSeparator);
                processMode = "dic";
                return;
            }

            // The line must end with a <seg corresp=...> opener followed by corrTags text; group
            // 2, the opener plus that text, is the identifier pushed below.
            b = Regex.Match(a, @"(^.+)(" + @"<seg corresp=.*?>\s*" + corrTags + ")" + @"(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (b.Success)
            {
                var sid = b.Groups[2].Value;
                var isDiv = b.Groups[3].Value;
                if (!string.IsNullOrEmpty(isDiv) && isDiv.Contains("div", StringComparison.OrdinalIgnoreCase))
                {
                    rSIdStack.Add(sid);
                    rSId = sid;
                }
                else
                {
                    // Without div, the identifier opens a new numbered segment, writing any
                    // pending </s> first so the previous sentence closes before it.
                    sIdStack.Add(sid);
                    sId = sid;
                    ssnum++;
                    if (string.Equals(prevIdiom, "dic", StringComparison.Ordinal))
                    {
                        Output.Write("</s>");
                        Output.Write(LineSeparator);
                        prevIdiom = "no_prev";
                    }

                    Output.Write($"<seg corresp=\"#SEG{ssnum}\">");
                    Output.Write(LineSeparator);
                    processMode = "dic";
                }

                Output.Write(a);
                Output.Write(LineSeparator);
                return;
            }

            // A line starting "</seg>" plus the current identifier and ending in a closing tag
            // pops sIdStack; </s> follows the line only if a sentence is pending and no identifier
            // is still open.
            if (!string.IsNullOrEmpty(sId) &&
                Regex.IsMatch(a, @"^\s*</seg>" + Regex.Escape(sId) + @".*?</.+>(\s*$)", RegexOptions.IgnoreCase))
            {
                ProcessModeDic();
                Output.Write(a);
                Output.Write(LineSeparator);
                if (string.Equals(prevIdiom, "dic", StringComparison.Ordinal) && sIdStack.Count == 0)
                {
                    Output.Write("</s>");
                    Output.Write(LineSeparator);
                }

                prevIdiom = "no_prev";
                return;
            }

            // With a sentence pending, a line ending in </p> is copied and the flag cleared
            // without writing </s>.
            if (string.Equals(prevIdiom, "dic", StringComparison.Ordinal) && Regex.IsMatch(a, @"(^.+)(" + @"</p>" + ")" + @"(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                Output.Write(a);
                Output.Write(LineSeparator);
                prevIdiom = "no_prev";
                return;
            }

            if (string.Equals(prevIdiom, "no_prev", StringComparison.Ordinal) && Regex.IsMatch(a, @"(^.+)(" + @"</p>" + ")" + @"(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                return;
            }

            // A line ending in a qTags match closes a pending sentence first, but only when no
            // identifier is open.
            b = Regex.Match(a, @"(^.+)(" + qTags + ")" + @"(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (b.Success)
            {
                if (string.Equals(prevIdiom, "dic", StringComparison.Ordinal) && sIdStack.Count == 0)
                {
                    Output.Write("</s>");
                    Output.Write(LineSeparator);
                    prevIdiom = "no_prev";
                }

                Output.Write(a);
                Output.Write(LineSeparator);
                return;
            }

            // Closing the current rSId pops rSIdStack and writes any pending </s> after the line,
            // whereas the div and q branch below writes it before.
            if (!string.IsNullOrEmpty(rSId))
            {
                b = Regex.Match(a, @"(^.+)(</(" + Regex.Escape(rSId) + @")>)(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (b.Success)
                {
                    ProcessModeRDic();
                    Output.Write(a);
                    Output.Write(LineSeparator);
                    if (string.Equals(prevIdiom, "dic", StringComparison.Ordinal))
                    {
                        Output.Write("</s>");
                        Output.Write(LineSeparator);
                    }

                    prevIdiom = "no_prev";
                    return;
                }
            }

            // Closing a divTags or qTags element writes a pending </s> before the line, so it
            // comes ahead of the closing tag.
            b = Regex.Match(a, @"(^.+)(<" + @"/(" + divTags + "|" + qTags + ")>)(\\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (b.Success)
            {
                if (string.Equals(prevIdiom, "dic", StringComparison.Ordinal))
                {
                    Output.Write("</s>");
                    Output.Write(LineSeparator);
                    prevIdiom = "no_prev";
                }

                Output.Write(a);
                Output.Write(LineSeparator);
                return;
            }

            Output.Write(a);
            Output.Write(LineSeparator);
        }

        /// <summary>
        /// Handles lines inside an open run; the first matching case wins, and an unmatched line is
        /// copied with the run still open.
        /// </summary>
        private void ProcessModeDic(string a)
        {
            // A qTags line splits the run: with ssnum at 1 it writes </s>, the line, then <seg
            // corresp="#SEG2">, and stays in "dic" mode.
            var b = Regex.Match(a, @"(^.+)(" + qTags + ")" + @"(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (b.Success)
            {
                ssnum++;
                Output.Write("</s>");
                Output.Write(LineSeparator);
                Output.Write(a);
                Output.Write(LineSeparator);
                Output.Write($"<seg corresp=\"#SEG{ssnum}\">");
                Output.Write(LineSeparator);
                return;
            }

            // Only lines without their own seg opener may push an identifier here; "div" is looked
            // for in group 1, and a div identifier also ends the run with </s> before the line.
            if (!Regex.IsMatch(a, @"<seg corresp=.*?>", RegexOptions.IgnoreCase))
            {
                b = Regex.Match(a, @"(^.+)(" + corrTags + @".*?</seg>)(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (b.Success)
                {
                    var sid = b.Groups[2].Value;
                    if (b.Groups[1].Value.Contains("div", StringComparison.OrdinalIgnoreCase))
                    {
                        rSIdStack.Add(sid);
                        rSId = sid;
                        Output.Write("</s>");
                        Output.Write(LineSeparator);
                        processMode = "none";
                        prevIdiom = "no_prev";
                    }
                    else
                    {
                        sIdStack.Add(sid);
                        sId = sid;
                    }

                    Output.Write(a);
                    Output.Write(LineSeparator);
                    return;
                }
            }

            // Closing the current sId pops it but keeps the run open.
            if (!string.IsNullOrEmpty(sId))
            {
                b = Regex.Match(a, @"(^.+)(</(" + Regex.Escape(sId) + @")>)(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (b.Success)
                {
                    ProcessModeDic();
                    Output.Write(a);
                    Output.Write(LineSeparator);
                    return;
                }
            }

            // End punctuation, optionally followed by whitespace, ends the run: "Done. " matches,
            // "Done.)" does not; the </s> is left pending for the "none" handler.
            b = Regex.Match(a, @"[.!?]\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (b.Success)
            {
                processMode = "none";
                prevIdiom = "dic";
                Output.Write(a);
                Output.Write(LineSeparator);
                return;
            }

            // A line ending in </p> ends the run without writing </s> or leaving one pending.
            b = Regex.Match(a, @"(^.+)(" + @"</p>" + ")" + @"(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (b.Success)
            {
                processMode = "none";
                prevIdiom = "no_prev";
                Output.Write(a);
                Output.Write(LineSeparator);
                return;
            }

            // Here the </s> is written before the closing line, the reverse of the order used in
            // "none" mode.
            if (!string.IsNullOrEmpty(rSId))
            {
                b = Regex.Match(a, @"(^.+)(</(" + Regex.Escape(rSId) + @")>)(\s*$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (b.Success)
                {
                    ProcessModeRDic();
                    processMode = "none";
                    prevIdiom = "no_prev";
                    Output.Write("</s>");
                    Output.Write(LineSeparator);
                    Output.Write(a);
                    Output.Write(LineSeparator);
                    return;
                }
            }

            var pattern = @"(^.+)(<" + @"/(" + divTags + "|" + qTags + ")>)(\\s*$)";
            b = Regex.Match(a, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (b.Success)
            {
                processMode = "none";
                prevIdiom = "no_prev";
                Output.Write("</s>");
                Output.Write(LineSeparator);
                Output.Write(a);
                Output.Write(LineSeparator);
                return;
            }

            Output.Write(a);
            Output.Write(LineSeparator);
        }

        /// <summary>
        /// This overload pops the top identifier; on an empty stack it only clears sId, so an
        /// unmatched closer raises no error.
        /// </summary>
        private void ProcessModeDic()
        {
            if (sIdStack.Count == 0)
            {
                sId = string.Empty;
                return;
            }

            sIdStack.RemoveAt(sIdStack.Count - 1);
            sId = sIdStack.Count > 0 ? sIdStack[^1] : string.Empty;
        }

        /// <summary>
        /// The same pop for the div stack, keeping rSId equal to the new top or empty.
        /// </summary>
        private void ProcessModeRDic()
        {
            if (rSIdStack.Count == 0)
            {
                rSId = string.Empty;
                return;
            }

            rSIdStack.RemoveAt(rSIdStack.Count - 1);
            rSId = rSIdStack.Count > 0 ? rSIdStack[^1] : string.Empty;
        }
    }
}
