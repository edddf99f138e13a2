/*
 * Turns a query over an indexed CWB corpus into KWIC concordance lines. BuildAsync resolves a
 * corpus id from the request, dumps up to MaxLines matches, loads the lexicon for the chosen
 * positional attribute and opens that attribute's token stream file. Each match position is then
 * read back from that file as word forms. With a limit structure, a match outside every region or
 * failing the attribute-value filter is dropped, and its context is clipped to its own region.
 * LocateStructureRegion finds that region by binary search, and ReadTokenRange maps 4-byte ids
 * from the token file through the lexicon.
 */
using System.Buffers.Binary;
using TextObserver.Core.Cwb;

namespace TextObserver.Core;

public sealed class CwbConcordanceProvider : IConcordanceProvider
{
    static CwbConcordanceProvider()
    {
        // Registering the code-pages provider makes legacy code-page encodings available through
        // Encoding.GetEncoding; the static constructor runs it once before the type is first used.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    public int Priority => 100;

    public bool CanHandle(ConcordanceRequest request)
    {
        // Uses the same corpus-id resolution as BuildAsync, so a request is claimed only when an
        // explicit id, a canonical-marker path or an existing input file yields one.
        return ResolveCorpusId(request) is not null;
    }

    public async Task<ConcordanceResult> BuildAsync(ConcordanceRequest request, CancellationToken cancellationToken = default)
    {
        var corpusId = ResolveCorpusId(request) ?? throw new InvalidOperationException(AppStrings.Current.PoolingCwbRequiresIndexedAnnotatedInput);
        // A MaxLines of zero or less is raised to 1, so the dump always asks for at least one
        // match.
        var maxLines = Math.Max(1, request.MaxLines);

        var installation = CwbInstallation.Resolve();
        var manager = new CwbCorpusManager(installation);
        var corpus = manager.OpenCorpus(corpusId);
        var result = await corpus.DumpMatchesAsync(request.Query, 0, maxLines, request.PAttribute, cancellationToken);

        var lexiconService = new CwbLexiconService();
        // A blank attribute falls back to "word". The trimmed name picks both the lexicon and the
        // token file, so ids and forms come from the same attribute.
        var pAttribute = string.IsNullOrWhiteSpace(request.PAttribute) ? "word" : request.PAttribute.Trim();
        var lexicon = lexiconService.LoadLexicon(corpus.Entry, installation.WorkingDirectory, pAttribute)
            .Select(entry => entry.Form)
            .ToArray();
        var corpusSize = lexiconService.GetCorpusSize(corpus.Entry, installation.WorkingDirectory);
        var tokenPath = Path.Combine(corpus.Entry.ResolveHomePath(installation.WorkingDirectory), $"{pAttribute}{CwbPaths.TokenExtension}");
        if (!File.Exists(tokenPath))
        {
            throw new FileNotFoundException(
                AppStrings.Current.PoolingCwbPAttributeNoTokenStreamFormat(pAttribute),
                tokenPath);
        }

        IReadOnlyList<(int Start, int End)>? limit = null;
        Dictionary<int, string>? limitValueOf = null;
        if (!string.IsNullOrWhiteSpace(request.LimitStructure))
        {
            var structureService = new CwbStructureService();
            limit = CwbStructureService.LoadRegions(corpus.Entry, installation.WorkingDirectory, request.LimitStructure);
            if (!string.IsNullOrWhiteSpace(request.LimitAttribute))
            {
                var regions = structureService.GetPartBoundaries(
                    corpus.Entry, installation.WorkingDirectory, request.LimitStructure, request.LimitAttribute);
                // Maps a region index to the name of the part it belongs to; if an index is listed
                // under several parts, the last one written wins.
                limitValueOf = new Dictionary<int, string>();
                foreach (var annotated in regions)
                {
                    foreach (var id in annotated.RegionIndices)
                    {
                        limitValueOf[id] = annotated.Name;
                    }
                }
            }
        }

        using var tokens = new FileStream(tokenPath, FileMode.Open, FileAccess.Read, FileShare.Read);

        // KWIC reading frame: when a limit structure is given, context stays inside the
        // region holding the match and never bleeds into the neighbouring region.
        var lines = new List<ConcordanceLine>(result.Matches.Count);
        int reference = 0;
        foreach (var match in result.Matches)
        {
            cancellationToken.ThrowIfCancellationRequested();
            reference++;
            // Without a limit structure, context may span the whole corpus, 0 to corpusSize-1;
            // Math.Max keeps the end at 0 for an empty corpus.
            int textStart = 0, textEnd = Math.Max(0, corpusSize - 1);
            if (limit is not null)
            {
                int innerIndex = LocateStructureRegion(limit, match.Start);
                if (innerIndex < 0)
                {
                    // Dropped matches have already advanced reference, so each line's reference
                    // stays its position in the dump result.
                    continue;
                }

                // The limit attribute further restricts matches to regions whose value is
                // among the wanted ones (or, when excluding, to those that are not).
                if (limitValueOf is not null)
                {
                    // A non-empty LimitValues list takes precedence over the single LimitValue;
                    // with neither set, no value filter applies.
                    var wanted = request.LimitValues is { Count: > 0 } many
                        ? many
                        : (string.IsNullOrWhiteSpace(request.LimitValue) ? null : new[] { request.LimitValue });
                    if (wanted is { Count: > 0 })
                    {
                        bool inAny = limitValueOf.TryGetValue(innerIndex, out string? value)
                            && wanted.Any(v => string.Equals(value, v, StringComparison.OrdinalIgnoreCase));
                        // Values compare case-insensitively. A region with no recorded value
                        // counts as not in any wanted value, so exclude mode keeps it and include
                        // mode drops it.
                        if (request.LimitExclude ? inAny : !inAny)
                        {
                            continue;
                        }
                    }
                }

                (textStart, textEnd) = limit[innerIndex];
            }
            // Example: a match at 100..101 with both context sizes 5 inside region 97..200 gives
            // left 97..99 (clipped from 95) and right 102..106.
            int leftStart = Math.Max(textStart, match.Start - request.LeftContextSize);
            int leftEnd = Math.Min(match.Start - 1, textEnd);
            int rightStart = Math.Max(match.End + 1, textStart);
            int rightEnd = Math.Min(textEnd, match.End + request.RightContextSize);

            var keyword = ReadTokenRange(tokens, match.Start, match.End, lexicon);
            // When the match starts at its region's start, leftEnd falls below leftStart and the
            // left context is empty instead of crossing the boundary.
            var left = leftEnd >= leftStart
                ? ReadTokenRange(tokens, leftStart, leftEnd, lexicon)
                : [];
            var right = rightEnd >= rightStart
                ? ReadTokenRange(tokens, rightStart, rightEnd, lexicon)
                : [];

            var sourceId = "cwb-";
            lines.Add(new ConcordanceLine(
                reference,
                string.Join(' ', left),
                string.Join(' ', keyword),
                string.Join(' ', right),
                match.Start,
                match.End,
                sourceId));
        }

        // TotalMatches comes from the dump, so it also counts matches beyond MaxLines and those
        // filtered out here.
        return new ConcordanceResult(
            request.Query.Trim(),
            result.TotalMatches,
            lines);
    }

    static string? ResolveCorpusId(ConcordanceRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.CorpusId))
        {
            return NormalizeCorpusId(request.CorpusId);
        }

        if (!string.IsNullOrWhiteSpace(request.InputPath) &&
            request.InputPath.StartsWith(CorpusAssembler.CanonicalMarker, StringComparison.OrdinalIgnoreCase))
        {
            // The id is whatever follows the canonical marker prefix.
            string fileKey = request.InputPath[CorpusAssembler.CanonicalMarker.Length..];
            return NormalizeCorpusId(fileKey);
        }

        if (!string.IsNullOrWhiteSpace(request.InputPath) && File.Exists(request.InputPath))
        {
            // An existing input file is identified by its file name alone, without its directory.
            return NormalizeCorpusId(Path.GetFileName(request.InputPath));
        }

        return null;
    }

    static string NormalizeCorpusId(string corpusId)
    {
        // Ids are compared in trimmed, invariant upper case, so "dickens " and "DICKENS" resolve
        // to the same corpus.
        return corpusId.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Index of the structure region containing <paramref name="position"/>, or -1.
    /// Regions are disjoint and sorted ascending, so the scan is an O(log n) binary search.
    /// </summary>
    static int LocateStructureRegion(IReadOnlyList<(int Start, int End)> regions, int position)
    {
        int low = 0;
        int high = regions.Count - 1;
        while (low <= high)
        {
            // Taking half the difference avoids the int overflow that (low + high) / 2 could hit.
            int middle = low + ((high - low) >> 1);
            (int start, int end) = regions[middle];
            if (position < start) { high = middle - 1; continue; }
            if (position > end) { low = middle + 1; continue; }
            return middle;
        }
        return -1;
    }

    static string[] ReadTokenRange(FileStream tokens, int startInclusive, int endInclusive, string[] lexicon)
    {
        // A range ending one before its start gives zero and an empty array; any more inverted
        // range returns empty as well.
        int count = endInclusive - startInclusive + 1;
        if (count < 0) return [];

        var values = new string[count];
        // Each token is a 4-byte big-endian lexicon id, so position p starts at byte 4p; the
        // long cast avoids int overflow.
        tokens.Seek((long)startInclusive * 4, SeekOrigin.Begin);
        Span<byte> buffer = stackalloc byte[4];
        for (int index = 0; index < count; index++)
        {
            // A short read at end of file returns only the tokens read so far.
            if (tokens.Read(buffer) != buffer.Length) return values.Take(index).ToArray();
            int lexiconId = BinaryPrimitives.ReadInt32BigEndian(buffer);
            // Ids outside the lexicon, including negative ones, become empty strings rather than
            // throwing.
            values[index] = lexiconId >= 0 && lexiconId < lexicon.Length ? lexicon[lexiconId] : string.Empty;
        }
        return values;
    }
}
