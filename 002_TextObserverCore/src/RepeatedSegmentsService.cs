namespace TextObserver.Core
{
    /// <summary>
    /// Longest-repeated-substring discovery with corpus-partition support.
    ///
    /// The corpus is tokenised once and each word carries the partition it
    /// belongs to, so the frequency column can report how many occurrences
    /// fall in each partition unit. Partitioning affects only counting --
    /// never matching, extension nor the candidate budget.
    ///
    /// When punctuation breaks segments, no phrase spans a separator token.
    /// Each reported segment also records whether it is maximal, i.e. not
    /// always preceded or always followed by the same word.
    ///
    /// Tokens are compared verbatim (optionally case-folded).
    /// </summary>
    public sealed class RepeatedSegmentsService
    {
        /// <summary>
        /// Hard ceiling on the maximum segment length.
        /// </summary>
        public const int LengthCeiling = 20;

        /// <summary>
        /// Stop widening once the surviving candidate set of one length
        /// exceeds this; report what was reachable.
        /// </summary>
        public const int CandidateCeiling = 400_000;

        /// <summary>
        /// Returns segments from minLength up to maxLength words long, ranked longest first, then
        /// most frequent, then by text. Cancellation is checked once per length level.
        /// </summary>
        public RepeatedSegmentsResult Analyse(RepeatedSegmentsRequest request,
                                              CancellationToken ct = default)
        {
            // A single word is never a segment and a single occurrence is never a repetition, so
            // both lower bounds are raised to at least 2.
            int minLength = Math.Clamp(request.MinLength, 2, LengthCeiling);
            // A MaxLength below minLength is raised to it, so a request with MinLength 5 and
            // MaxLength 3 searches only length 5.
            int maxLength = Math.Clamp(request.MaxLength, minLength, LengthCeiling);
            int minFrequency = Math.Max(2, request.MinFrequency);

            var corpus = CorpusTokenStream.Load(request.CorpusPath,
                                                request.PartitionAttribute);
            var tokens = corpus.Tokens;
            var segmentNames = corpus.SegmentNames;

            if (tokens.Count == 0)
            {
                return new RepeatedSegmentsResult(
                    segmentNames, Array.Empty<RepeatedSegment>(), 0, 0, null);
            }

            // With no partitions the loop still runs once and treats the whole token stream as
            // partition 0.
            int segmentCount = Math.Max(1, segmentNames.Count);
            bool punctuationBreaks = request.PunctuationBreaksSegments;

            // Build the searched stream: separator tokens are dropped, and
            // when segments may not span punctuation each sentence gets its
            // own end so no repeated segment can bridge one.
            var words = new List<string>(tokens.Count);
            var wordSegmentIds = new List<int>(tokens.Count);
            // Holds, for each word, the index one past the last word it may be joined with. Words
            // at or beyond that index lie in a different partition or across a separator.
            var nextSegmentId = new List<int>(tokens.Count);
            for (int s = 0; s < segmentCount; s++)
            {
                (int segmentStart, int segmentEnd) = segmentNames.Count == 0
                    ? (0, tokens.Count - 1)
                    : corpus.SegmentRange(s);
                // Clips a partition range that runs past the token list, so an over-long range
                // cannot index beyond the stream.
                segmentEnd = Math.Min(segmentEnd, tokens.Count - 1);
                int firstWordOfSegment = words.Count;
                for (int i = segmentStart; i <= segmentEnd; i++)
                {
                    if (!IsWordToken(tokens[i]))
                    {
                        if (punctuationBreaks)
                        {
                            // From the previous word on, a segment may no
                            // longer extend past this separator.
                            for (int w = firstWordOfSegment; w < words.Count; w++)
                            {
                                // Every word since the last break gets the current word count as
                                // its end. For words 3, 4 and 5 followed by a comma, each gets end
                                // 6.
                                nextSegmentId[w] = words.Count;
                            }
                            // The next run of words starts right after the separator.
                            firstWordOfSegment = words.Count;
                        }
                        continue;
                    }
                    words.Add(request.IgnoreCase
                        ? tokens[i].ToLowerInvariant()
                        : tokens[i]);
                    wordSegmentIds.Add(s);
                    // This is a placeholder that the closing loop or a later separator always
                    // overwrites.
                    nextSegmentId.Add(0);
                }
                // Closes the last run at the partition boundary, so no segment spans two
                // partitions even without punctuation breaks.
                for (int w = firstWordOfSegment; w < words.Count; w++)
                {
                    nextSegmentId[w] = words.Count;
                }
            }

            if (words.Count == 0)
            {
                return new RepeatedSegmentsResult(
                    segmentNames, Array.Empty<RepeatedSegment>(), 0, 0, null);
            }

            // Index arrays: plain array element accesses in the inner loop
            // rather than record field reads or chained dictionary indexers.
            int[] wordSegmentId = wordSegmentIds.ToArray();
            int[] nextSegment = nextSegmentId.ToArray();

            int candidatesConsidered = 0;
            string? safetyMessage = null;

            // Map from candidate text -> indices into the word stream where
            // it starts (only those starts compatible with the per-segment
            // ends are retained).
            var levelCandidates = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var results = new List<RepeatedSegment>();

            // Seed with all 1-grams (for building).
            for (int i = 0; i < words.Count; i++)
            {
                if (!levelCandidates.TryGetValue(words[i], out var seeds))
                {
                    levelCandidates[words[i]] = seeds = new List<int>();
                }
                seeds.Add(i);
            }
            // Filtering single words first keeps the length-2 pass from extending words that can
            // never reach the frequency threshold.
            FilterByFrequency(levelCandidates, minFrequency);

            for (int length = 2; length <= maxLength; length++)
            {
                ct.ThrowIfCancellationRequested();
                var nextLevel = new Dictionary<string, List<int>>(
                    StringComparer.Ordinal);
                foreach (var pair in levelCandidates)
                {
                    string seed = pair.Key;
                    foreach (int start in pair.Value)
                    {
                        // Extend by one word: the new last token is the
                        // start token plus (length - 1) unit offsets.
                        int lastIndex = start + length - 1;
                        // This extension would cross a partition end or a separator, so the
                        // occurrence is dropped at this length. Because ends never move forward,
                        // it is never extended at any later length either.
                        if (lastIndex >= nextSegment[start]) continue;
                        // Keys are joined with single spaces. Two candidates match only if every
                        // word matches verbatim, after the optional lower-casing.
                        string candidate = seed + " " + words[lastIndex];
                        if (!nextLevel.TryGetValue(candidate, out var starts))
                        {
                            nextLevel[candidate] = starts = new List<int>();
                        }
                        starts.Add(start);
                    }
                }
                FilterByFrequency(nextLevel, minFrequency);

                // If no candidates survive at this length, no longer
                // segments can either (Apriori subset property).
                if (nextLevel.Count == 0)
                {
                    break;
                }

                // Counts only the candidates that survive filtering at each length, including
                // levels below minLength.
                candidatesConsidered += nextLevel.Count;
                // The check runs before materialising, so the level that overflows is not
                // reported. Results stop at length - 1.
                if (nextLevel.Count > CandidateCeiling)
                {
                    // Refuse to widen further: report what we have and
                    // explain why.
                    safetyMessage = $"Stopped at minimum length {length} "
                        + $"({nextLevel.Count} candidates survive, over the "
                        + $"{CandidateCeiling} ceiling). Longest reliable "
                        + $"length here is {length - 1}. Raise the minimum "
                        + $"frequency or set a minimum length to search "
                        + $"longer segments.";
                    break;
                }

                // Materialise this level once the lower bound is reached.
                if (length >= minLength)
                {
                    foreach (var pair in nextLevel)
                    {
                        string segment = pair.Key;
                        List<int> starts = pair.Value;
                        results.Add(new RepeatedSegment(
                            segment,
                            length,
                            starts.Count,
                            BuildSegmentFrequencies(starts, wordSegmentId, segmentCount),
                            IsMaximal(starts, words, wordSegmentId,
                                      nextSegment, length)));
                    }
                }

                // Only the survivors of this level seed the next one. Every longer repetition
                // contains a repeated prefix one word shorter.
                levelCandidates = nextLevel;
            }

            var ranked = results
                .Where(r => !request.MaximalOnly || r.IsMaximal)
                .OrderByDescending(r => r.Length)
                .ThenByDescending(r => r.Frequency)
                .ThenBy(r => r.Text, StringComparer.CurrentCulture)
                .Take(Math.Clamp(request.MaxResults, 1, 100_000))
                .ToList();

            // A ceiling message takes precedence over the truncation notice.
            if (safetyMessage is null && results.Count > ranked.Count)
            {
                safetyMessage = $"Found {results.Count} repeated segments; "
                    + $"kept the top {ranked.Count}.";
            }

            return new RepeatedSegmentsResult(
                segmentNames, ranked, words.Count, candidatesConsidered, safetyMessage);
        }

        /// <summary>
        /// A token belongs to the searched stream when it contains a
        /// letter or digit -- punctuation-only runs take no part in the
        /// count and are omitted from the matched text.
        /// </summary>
        private static bool IsWordToken(string token)
        {
            foreach (char c in token)
            {
                if (char.IsLetterOrDigit(c))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes candidates whose start count is below the threshold.
        /// </summary>
        private static void FilterByFrequency(Dictionary<string, List<int>> map, int minFrequency)
        {
            foreach (string key in map
                .Where(kvp => kvp.Value.Count < minFrequency)
                .Select(kvp => kvp.Key)
                .ToList())
            {
                map.Remove(key);
            }
        }

        /// <summary>
        /// Derives a candidate's per-segment occurrence counts from its
        /// occurrence starts alone: every occurrence is wholly inside its
        /// start's segment, so the distribution is just a fold over the
        /// starts.
        /// </summary>
        private static int[] BuildSegmentFrequencies(
            List<int> starts, int[] wordSegmentId, int segmentCount)
        {
            var distribution = new int[segmentCount];
            foreach (int start in starts)
            {
                // Every start lies within its own partition, so the start's partition id gives the
                // whole occurrence's partition.
                distribution[wordSegmentId[start]]++;
            }
            return distribution;
        }

        /// <summary>
        /// A segment is not maximal when every occurrence is followed by the
        /// same word, or every occurrence is preceded by the same word within
        /// its span -- it is then only part of a longer repetition. An
        /// occurrence at the edge of its span cannot be extended that way.
        /// </summary>
        private static bool IsMaximal(
            List<int> starts, IReadOnlyList<string> words, int[] wordSegmentId,
            int[] nextSegment, int length)
        {
            int total = starts.Count;

            var following = new Dictionary<string, int>(StringComparer.Ordinal);
            int unextendableRight = 0;
            foreach (int start in starts)
            {
                int next = start + length;
                // If any occurrence ends at its boundary, the segment cannot always be followed by
                // one word, so the right-side test does not apply.
                if (next >= nextSegment[start])
                {
                    unextendableRight++;
                    continue;
                }
                string word = words[next];
                following[word] = following.GetValueOrDefault(word) + 1;
            }
            // Rejects the segment only when all occurrences can extend and they share one
            // following word. Three occurrences all followed by "of" mean the segment is only part
            // of a longer repetition.
            if (unextendableRight == 0 && following.Count > 0 && following.Values.Max() == total)
            {
                return false;
            }

            var preceding = new Dictionary<string, int>(StringComparer.Ordinal);
            int unextendableLeft = 0;
            foreach (int start in starts)
            {
                int previous = start - 1;
                // Words in the same run share the same end value. A different end means the
                // previous word lies beyond a separator or a partition start.
                if (previous < 0 || nextSegment[previous] != nextSegment[start])
                {
                    unextendableLeft++;
                    continue;
                }
                string word = words[previous];
                preceding[word] = preceding.GetValueOrDefault(word) + 1;
            }
            if (unextendableLeft == 0 && preceding.Count > 0 && preceding.Values.Max() == total)
            {
                return false;
            }

            return true;
        }
    }
}
