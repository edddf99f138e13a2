/*
 * Builds recursive co-occurrence results around a starting word: the pole's co-occurrents form
 * level 1, then each of them is queried as a pole in turn, for up to MaxDepth levels. BuildAsync
 * returns a graph of edges and nodes. It takes counts from the co-occurrence service when one is
 * given, and otherwise tallies context words from the concordance service. LinesAsync returns the
 * service's own lines tagged with Level and Via, and requires the co-occurrence service. Both walk
 * breadth-first, keep one case-insensitive visited set per call so each word is emitted once, and
 * fetch each level's poles in parallel. The static helpers rework stored lines or graphs without
 * querying anything.
 */
namespace TextObserver.Core;

/// <summary>
/// Graphe de coocurrence <b>récursif</b> : partant d'un pôle, on calcule ses cooccurrents (niveau 1),
/// puis chacun de ces cooccurrents devient pôle à son tour, jusqu'à <b>3 niveaux</b>.
/// </summary>
public sealed class RecursiveCooccurrenceService
{
    /// <summary>
    /// Upper bound for Request.Depth: both builders clamp the requested depth to 1..3, so Depth 0
    /// gives one level and Depth 5 gives three.
    /// </summary>
    public const int MaxDepth = 3;

    /// <summary>
    /// Used only by the fallback in ComputeForPoleAsync, when no co-occurrence service was
    /// supplied.
    /// </summary>
    private readonly IConcordanceService _concordance;
    /// <summary>
    /// Optional; when null, BuildAsync falls back to the concordance and LinesAsync throws.
    /// </summary>
    private readonly ICooccurrenceService? _cooccurrence;

    /// <summary>Forme normalisée : minuscules + clitiques élidés retirés ("d'eau" → "eau", "l'Italie" → "italie").</summary>
    public static string Normalise(string token)
    {
        // Trims, lowercases with the invariant culture and applies a SiteString replacement before
        // the prefixes are matched, since the prefix list is lowercase and compared ordinally.
        var t = token.Trim().ToLowerInvariant().Replace(SiteString.f1662(), SiteString.f1663());
        foreach (var cl in ClitiquesElision)
        {
            // Only the first matching prefix is removed, and only when something remains after it:
            // "l’italie" becomes "italie", while a bare "l’" is left as is and only trimmed
            // afterwards.
            if (t.StartsWith(cl, StringComparison.Ordinal) && t.Length > cl.Length)
            {
                t = t[cl.Length..];
                break;
            }
        }
        // Punctuation is stripped from both ends only after the prefix check, so "(l’eau)" keeps
        // its prefix because it does not start with it, whereas "l’eau," becomes "eau".
        return t.Trim('.', ',', '"', ';', ':', '!', '?', '(', ')', '«', '»');
    }

    /// <summary>Articles/pronoms élidés en français, préfixes en minuscules.</summary>
    private static readonly string[] ClitiquesElision =
        ["d\u2019", "l\u2019", "n\u2019", "s\u2019", "c\u2019", "m\u2019", "t\u2019", "qu\u2019", "j\u2019"];

    /// <summary>
    /// Parameters for both builders. MinCoFrequency below 1 acts as 1. MaxPerLevel limits expansion
    /// (BuildAsync checks the whole level's frontier, LinesAsync each pole), and times four it is
    /// the number of lines requested per pole. MaxParallelism is further capped by the processor
    /// count.
    /// </summary>
    public sealed record Request(
        string InputPath,
        string Pole,
        int Depth = 1,
        int LeftWindow = 10,
        int RightWindow = 10,
        int MinCoFrequency = 1,
        string? PartitionAttribute = null,
        IReadOnlyCollection<string>? ExcludedWords = null,
        int MaxPerLevel = 40,
        int MaxParallelism = 8,
        string? PartFilter = null);

    /// <summary>
    /// Lien du graphe <b>récursif</b> : un mot du pôle de départ (<see cref="From"/>), un cooccurrent
    /// (<see cref="To"/>), leur co-fréquence et le niveau du cooccurrent.
    /// </summary>
    public sealed record CoocEdge(string From, string To, int CoFrequency, int Level, double Score = 0);

    /// <summary>Graphe récursif complet : pôle de départ, liens (de chaque pôle à ses cooccurrents) et nœuds (uniques, pôle en premier).</summary>
    public sealed record CoocGraph(string Pole, IReadOnlyList<CoocEdge> Edges, IReadOnlyList<string> Nodes)
    {
        /// <summary>
        /// Zero for a graph without edges, since Max would throw on an empty sequence.
        /// </summary>
        public int MaxCoFrequency => Edges.Count == 0 ? 0 : Edges.Max(e => e.CoFrequency);
    }

    public RecursiveCooccurrenceService(IConcordanceService concordanceService, ICooccurrenceService? cooccurrenceService = null)
    {
        _concordance = concordanceService;
        _cooccurrence = cooccurrenceService;
    }

    public async Task<CoocGraph> BuildAsync(Request request, CancellationToken cancellationToken = default)
    {
        var depth = Math.Clamp(request.Depth, 1, MaxDepth);
        var excluded = new HashSet<string>(request.ExcludedWords ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // The pole is visited from the start, so it never reappears as its own co-occurrent;
        // comparisons ignore case, so "Eau" and "eau" count as one word.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { request.Pole };
        var edges = new List<CoocEdge>();
        var nodes = new List<string> { request.Pole };
        var frontier = new List<string> { request.Pole };

        // Each pass turns the current frontier into the next one, and the loop stops early once a
        // level yields no new word.
        for (var level = 1; level <= depth && frontier.Count > 0; level++)
        {
            // All poles of the level are fetched before any filtering, so the filtering below runs
            // in frontier order whichever parallel fetch finishes first.
            var computedByPole = await ComputeLevelAsync(frontier, request, cancellationToken).ConfigureAwait(false);
            var nextFrontier = new List<string>();
            foreach (var pole in frontier)
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var (token, count, score) in computedByPole[pole])
                {
                    // A word already linked by an earlier pole or level is skipped, so every node
                    // after the pole has exactly one incoming edge and the result is a tree.
                    if (count < Math.Max(1, request.MinCoFrequency) || TokenClass.IsPunctuation(token) || excluded.Contains(token) || visited.Contains(token))
                    {
                        continue;
                    }
                    edges.Add(new CoocEdge(pole, token, count, level, score));
                    nodes.Add(token);
                    nextFrontier.Add(token);
                    visited.Add(token);
                    // The check follows the add and counts the whole level's frontier. With
                    // MaxPerLevel 40, the fortieth new word of the level ends the current pole's
                    // loop, and each later pole stops after its first new word.
                    if (nextFrontier.Count >= request.MaxPerLevel)
                    {
                        break;
                    }
                }
            }
            frontier = nextFrontier;
        }

        return new CoocGraph(request.Pole, edges, nodes);
    }

    /// <summary>
    /// Lignes de cooccurrence récursives : chaque ligne porte son niveau et le pôle (<c>Via</c>) par lequel
    /// elle a été atteinte. Les lignes de niveau 1 déjà calculées peuvent être fournies via <paramref name="level1"/>.
    /// </summary>
    public async Task<IReadOnlyList<CooccurrenceLine>> LinesAsync(Request request, IReadOnlyList<CooccurrenceLine>? level1 = null, CancellationToken cancellationToken = default)
    {
        if (_cooccurrence is null)
        {
            throw new InvalidOperationException("Le service de cooccurrences est requis pour le calcul récursif.");
        }

        var depth = Math.Clamp(request.Depth, 1, MaxDepth);
        var excluded = new HashSet<string>(request.ExcludedWords ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { request.Pole };
        var lines = new List<CooccurrenceLine>();
        var frontier = new List<string> { request.Pole };

        for (var level = 1; level <= depth && frontier.Count > 0; level++)
        {
            var nextFrontier = new List<string>();
            var linesByPole = new Dictionary<string, IReadOnlyList<CooccurrenceLine>>(StringComparer.OrdinalIgnoreCase);
            // The first pole is handled on its own; at level 1 it is the request pole, whose lines
            // can come from level1 instead of a new query.
            linesByPole[frontier[0]] = level == 1 && level1 is not null
                ? level1
                : await FetchLinesAsync(frontier[0], request, cancellationToken).ConfigureAwait(false);

            if (frontier.Count > 1)
            {
                // The remaining poles are fetched in parallel into a concurrent dictionary,
                // because the callbacks write from several threads, and are then copied into
                // linesByPole.
                var pending = new System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<CooccurrenceLine>>(StringComparer.OrdinalIgnoreCase);
                // Example: MaxParallelism 8 on a four-core machine gives 4; MaxParallelism 0 gives
                // 1.
                var options = new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Math.Max(1, Math.Min(Environment.ProcessorCount, request.MaxParallelism)) };
                await Parallel.ForEachAsync(frontier.Skip(1), options, async (pole, token) => pending[pole] = await FetchLinesAsync(pole, request, token).ConfigureAwait(false)).ConfigureAwait(false);
                foreach (var (pole, items) in pending)
                {
                    linesByPole[pole] = items;
                }
            }

            foreach (var pole in frontier)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var kept = 0;
                foreach (var line in linesByPole[pole])
                {
                    // Tokens are compared in normalised form, so "l’eau" and "eau" are the same
                    // visited word.
                    var token = Normalise(line.Token);
                    if (token.Length == 0 || line.Count < Math.Max(1, request.MinCoFrequency) || TokenClass.IsPunctuation(token) || excluded.Contains(token) || visited.Contains(token))
                    {
                        continue;
                    }

                    // Lines reused from level1 keep their stored spelling; lines fetched here show
                    // the normalised token.
                    var shownToken = level == 1 && level1 is not null ? line.Token : token;
                    lines.Add(line with { Token = shownToken, Level = level, Via = pole });
                    // The word is marked visited even when it is not expanded, so it cannot
                    // reappear at a deeper level.
                    visited.Add(token);
                    // Only lines with a positive Score are expanded, at most MaxPerLevel per pole
                    // because kept restarts for each pole; the others are still returned as
                    // leaves.
                    if (line.Score > 0 && kept < request.MaxPerLevel)
                    {
                        // The token added here becomes the pole of the next query and the Via of
                        // the lines found through it.
                        nextFrontier.Add(shownToken);
                        kept++;
                    }
                }
            }
            frontier = nextFrontier;
        }

        return lines;
    }

    /// <summary>
    /// Queries one pole and returns the service's lines unchanged, whereas ComputeForPoleAsync
    /// normalises them. The two requests differ only in the tenth argument: NegativeInfinity here,
    /// 0 there. The limit is MaxPerLevel times four, 160 for the default 40.
    /// </summary>
    private async Task<IReadOnlyList<CooccurrenceLine>> FetchLinesAsync(string pole, Request request, CancellationToken cancellationToken)
    {
        var coocResult = await _cooccurrence!.ComputeAsync(new CooccurrenceRequest(
            request.InputPath,
            pole,
            request.LeftWindow,
            request.RightWindow,
            1,
            1,
            null,
            1,
            Math.Max(1, request.MinCoFrequency),
            double.NegativeInfinity,
            Math.Max(1, request.MaxPerLevel) * 4,
            null,
            null,
            null,
            null,
            TokenClass.CanonicalCase,
            null,
            false,
            null,
            request.PartitionAttribute,
            request.PartFilter),
            cancellationToken).ConfigureAwait(false);
        return coocResult.Lines;
    }

    /// <summary>
    /// Returns each pole's candidates keyed case-insensitively. The first pole is awaited alone and
    /// returned directly when it is the only one, as at level 1. The rest go through
    /// Parallel.ForEachAsync. The frontier holds distinct words, because BuildAsync adds only
    /// unvisited ones.
    /// </summary>
    private async Task<Dictionary<string, List<(string Token, int Count, double Score)>>> ComputeLevelAsync(
        IReadOnlyList<string> poles, Request request, CancellationToken cancellationToken)
    {
        var results = new Dictionary<string, List<(string Token, int Count, double Score)>>(StringComparer.OrdinalIgnoreCase);
        results[poles[0]] = await ComputeForPoleAsync(poles[0], request, cancellationToken).ConfigureAwait(false);
        if (poles.Count == 1)
        {
            return results;
        }

        var pending = new System.Collections.Concurrent.ConcurrentDictionary<string, List<(string Token, int Count, double Score)>>(StringComparer.OrdinalIgnoreCase);
        var options = new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Math.Max(1, Math.Min(Environment.ProcessorCount, request.MaxParallelism)) };
        await Parallel.ForEachAsync(poles.Skip(1), options, async (pole, token) => pending[pole] = await ComputeForPoleAsync(pole, request, token).ConfigureAwait(false)).ConfigureAwait(false);
        foreach (var (pole, items) in pending)
        {
            results[pole] = items;
        }

        return results;
    }

    /// <summary>
    /// Candidate list for one pole as normalised token, count and score; with a co-occurrence
    /// service it maps the service lines and drops tokens that normalise to nothing.
    /// </summary>
    private async Task<List<(string Token, int Count, double Score)>> ComputeForPoleAsync(string pole, Request request, CancellationToken cancellationToken)
    {
        if (_cooccurrence is not null)
        {
            var coocResult = await _cooccurrence.ComputeAsync(new CooccurrenceRequest(
                request.InputPath,
                pole,
                request.LeftWindow,
                request.RightWindow,
                1,
                1,
                null,
                1,
                Math.Max(1, request.MinCoFrequency),
                0d,
                Math.Max(1, request.MaxPerLevel) * 4,
                null,
                null,
                null,
                null,
                TokenClass.CanonicalCase,
                null,
                false,
                null,
                request.PartitionAttribute,
                request.PartFilter),
                cancellationToken).ConfigureAwait(false);
            return coocResult.Lines.Select(line => (Normalise(line.Token), line.Count, line.Score)).Where(t => t.Item1.Length > 0).ToList();
        }

        // Repli sans service de cooccurrences : co-fréquences agrégées depuis le concordancier.
        var concordance = await _concordance.BuildAsync(new ConcordanceRequest(
            request.InputPath,
            pole,
            request.LeftWindow,
            request.RightWindow,
            MaxLines: 5000,
            PAttribute: TokenClass.CanonicalCase,
            PartitionAttribute: request.PartitionAttribute),
            cancellationToken).ConfigureAwait(false);

        // Counts every occurrence of a word in the left and right contexts of up to 5000
        // concordance lines, so a word seen twice in one line counts twice; MinCoFrequency is
        // applied later by BuildAsync.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in concordance.Lines)
        {
            // Contexts are joined with a space so the last left word and the first right word stay
            // separate tokens.
            foreach (var word in (line.LeftContext + " " + line.RightContext).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var token = Normalise(word);
                if (token.Length == 0 || TokenClass.IsPunctuation(token))
                {
                    continue;
                }
                counts[token] = counts.TryGetValue(token, out var current) ? current + 1 : 1;
            }
        }

        // Highest count first, with ties ordered by ordinal key so the order does not depend on
        // dictionary enumeration; the score is 0 in this path.
        return counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => (kv.Key, kv.Value, 0d)).ToList();
    }

    public static string ToDot(CoocGraph graph, bool uniformLinkWidth = false, bool showCoFrequencyLabels = true) => CoocGraphDot.Build(graph, uniformLinkWidth, showCoFrequencyLabels);

    /// <summary>
    /// Rebuilds a graph from stored lines without querying; each edge goes from Via, or from the
    /// pole when Via is blank, to Token. Levels run in ascending order, with Level 0 or below as 1,
    /// so a parent from an earlier level is already a node when its children are read.
    /// </summary>
    public static RecursiveCooccurrenceService.CoocGraph GraphFromLines(string pole, IReadOnlyList<CooccurrenceLine> lines, int maxNodes = 0, bool useScore = true)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var poleTrim = (pole ?? string.Empty).Trim();
        var nodes = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (poleTrim.Length > 0)
        {
            nodes.Add(poleTrim);
            seen.Add(poleTrim);
        }

        var edges = new List<RecursiveCooccurrenceService.CoocEdge>();
        foreach (var level in lines.Select(l => Math.Max(1, l.Level)).Distinct().OrderBy(v => v))
        {
            foreach (var line in lines)
            {
                if (Math.Max(1, line.Level) != level || string.IsNullOrWhiteSpace(line.Token))
                {
                    continue;
                }

                var via = string.IsNullOrWhiteSpace(line.Via) ? poleTrim : line.Via.Trim();
                // A line whose Via is not yet a node, or that points to itself, is dropped, and so
                // are descendants reachable only through it.
                if (via.Length == 0 || !seen.Contains(via) || string.Equals(via, line.Token, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var isNewNode = !seen.Contains(line.Token);
                // maxNodes counts the pole: with maxNodes 2, mer at level 1 and sel via mer at
                // level 2, mer is added and sel skipped. Lines to words already in the graph still
                // add edges after the cap.
                if (isNewNode && maxNodes > 0 && nodes.Count >= maxNodes)
                {
                    continue;
                }

                if (isNewNode)
                {
                    seen.Add(line.Token);
                    nodes.Add(line.Token);
                }

                // With useScore false every edge stores a score of 0.
                edges.Add(new RecursiveCooccurrenceService.CoocEdge(via, line.Token, line.Count, level, useScore ? line.Score : 0));
            }
        }

        return new RecursiveCooccurrenceService.CoocGraph(poleTrim, edges, nodes);
    }

    /// <summary>Complète une vue filtrée avec les lignes ancêtres (chaîne <c>Via</c>) qui y manquent, sans toucher aux données stockées.</summary>
    public static IReadOnlyList<CooccurrenceLine> WithAncestors(IReadOnlyList<CooccurrenceLine> shown, IReadOnlyList<CooccurrenceLine> all)
    {
        ArgumentNullException.ThrowIfNull(shown);
        // A missing or empty full list, or an empty view, returns the view itself.
        if (all is null || all.Count == 0 || shown.Count == 0)
        {
            return shown;
        }

        // Only the first line for each token is indexed; TryAdd ignores later duplicates.
        var byToken = new Dictionary<string, CooccurrenceLine>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in all)
        {
            if (!string.IsNullOrWhiteSpace(line.Token))
            {
                byToken.TryAdd(line.Token, line);
            }
        }

        var present = new HashSet<string>(shown.Where(l => !string.IsNullOrWhiteSpace(l.Token)).Select(l => l.Token), StringComparer.OrdinalIgnoreCase);
        var added = new List<CooccurrenceLine>();
        foreach (var line in shown)
        {
            var via = line.Via;
            // Walks up the Via chain for at most four hops and stops at a word already present or
            // one with no line, such as the pole. Example: shown holds sel via mer, all has mer
            // via eau; mer is added, eau has no line, so the walk ends.
            for (var hops = 0; hops < 4 && !string.IsNullOrWhiteSpace(via); hops++)
            {
                if (present.Contains(via!) || !byToken.TryGetValue(via!, out var ancestor))
                {
                    break;
                }
                // Marking the ancestor present stops another shown line with the same chain from
                // adding it again.
                present.Add(ancestor.Token);
                added.Add(ancestor);
                via = ancestor.Via;
            }
        }

        // Ancestors come before the shown lines, and the list is sorted by level with Level below
        // 1 as 1; OrderBy is stable, so lines of one level keep that order.
        return added.Count == 0
            ? shown
            : added.Concat(shown).OrderBy(l => Math.Max(1, l.Level)).ToList();
    }
}
