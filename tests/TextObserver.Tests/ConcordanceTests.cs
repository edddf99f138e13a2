using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using TextObserver.Core;
using TextObserver.Core.Patterns;

namespace TextObserver.Tests;

public sealed class ConcordanceTests : IDisposable
{
    // A tagged corpus in the layout CorpusSegmentReader reads: repeated <text id> blocks of annotated words,
    // written with the TonalemeXml names (placeholders) and an XML declaration.
    static readonly Dictionary<string, string[]> Texts = new()
    {
        ["a"] = "le chat noir dort . le chien court . un chat noir mange vite".Split(' '),
        ["b"] = "la souris court . un oiseau chante . le chat noir joue . le chien dort".Split(' '),
    };
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own corpus file, deleted in
    /// Dispose.
    /// </summary>
    readonly string _path = Path.Combine(Path.GetTempPath(), $"conc-{Guid.NewGuid():N}.xml");
    readonly WebApplicationFactory<Program> _factory = new();

    /// <summary>
    /// "." is tagged PUN and every other word W; each lemma equals its word.
    /// </summary>
    public ConcordanceTests() => File.WriteAllText(_path, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<corpus>" + string.Concat(Texts.Select(t =>
        $"<text id=\"{t.Key}\">" + string.Concat(t.Value.Select(w => $"<TextElement Pos=\"{(w == "." ? "PUN" : "W")}\" Lemma=\"{w}\">{w}</TextElement>")) + "</text>")) + "</corpus>");

    public void Dispose() { _factory.Dispose(); File.Delete(_path); }

    // Every (text, index) of a word, and the words within `radius` of it inside its text.
    static IEnumerable<(string Text, int Index)> Hits(string word) =>
        Texts.SelectMany(t => t.Value.Select((w, i) => (t.Key, w, i))).Where(x => x.w == word).Select(x => (x.Key, x.i));
    /// <summary>
    /// The window stays inside the hit's text and skips the pole and "." tokens, but it still
    /// counts words beyond a ".".
    /// </summary>
    static IEnumerable<string> Around(string word, int radius) => Hits(word).SelectMany(h =>
        Texts[h.Text].Where((_, i) => i != h.Index && Math.Abs(i - h.Index) <= radius && Texts[h.Text][i] != "."));

    [Fact]
    public async Task ConcordanceFindsEachOccurrenceWithContextAndPart()
    {
        using var client = _factory.CreateClient();
        var result = await (await client.PostAsJsonAsync("/api/analysis/concordance",
            new ConcordanceRequest(_path, "chat", 2, 2))).Content.ReadFromJsonAsync<ConcordanceResult>();
        var hits = Hits("chat").ToList();
        Assert.Equal(hits.Count, result!.TotalMatches);
        // Contexts are clipped at the text start. For example, "chat" at index 1 of text a has
        // left "le" and right "noir dort".
        Assert.Equal(hits.Select(h => (h.Text, "chat",
                string.Join(' ', Texts[h.Text][Math.Max(0, h.Index - 2)..h.Index]),
                string.Join(' ', Texts[h.Text].Skip(h.Index + 1).Take(2)))),
            result.Lines.Select(l => (l.Partition, l.Keyword, l.LeftContext, l.RightContext)));

        // A CorpusPattern query (word attribute, regex, sequence) spans several tokens.
        var pattern = await (await client.PostAsJsonAsync("/api/analysis/concordance",
            new ConcordanceRequest(_path, "\"chats?\" [word=\"n.*\"]"))).Content.ReadFromJsonAsync<ConcordanceResult>();
        // Every "chat" here is followed by "noir", so the match always spans two tokens and Index
        // + 1 stays in range.
        Assert.Equal(["chat noir"], pattern!.Lines.Select(l => l.Keyword).Distinct());
        Assert.Equal(hits.Count(h => Texts[h.Text][h.Index + 1] == "noir"), pattern.TotalMatches);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CooccurrenceRanksWordsAroundThePole(bool withFilter)
    {
        using var client = _factory.CreateClient();
        // The expected list applies the same Excludes as the service, so it holds whatever case
        // rule the filter uses.
        var filter = withFilter ? new CooccurrenceFilterList(["LE", "un"]) : null;
        var response = await client.PostAsJsonAsync("/api/analysis/cooccurrence",
            new CooccurrenceRequest(_path, "chat", 1, 1, FilterList: filter));
        var result = await response.Content.ReadFromJsonAsync<CooccurrenceResult>();

        var all = Texts.Values.SelectMany(t => t).Where(w => w != ".").ToList();
        int hits = Hits("chat").Count();
        // The window size is 2 * hits, one token left and one right per hit. Freq counts the whole
        // corpus without "."; negative scores are dropped.
        var expected = Around("chat", 1).Where(w => filter?.Excludes(w) != true).GroupBy(w => w)
            .Select(g => (Token: g.Key, Count: g.Count(), Freq: all.Count(w => w == g.Key),
                Score: Specificity(all.Count, all.Count(w => w == g.Key), 2 * hits, g.Count())))
            .Where(x => x.Score >= 0).ToList();
        Assert.Equal(hits, result!.FocusCount);
        Assert.Equal(expected.Select(e => e.Token).Order(), result.Lines.Select(l => l.Token).Order());
        foreach (var line in result.Lines)
        {
            var e = expected.Single(x => x.Token == line.Token);
            Assert.Equal((e.Count, e.Freq), (line.Count, line.Frequency));
            Assert.Equal(e.Score, line.Score, 6);
        }
        // Lines must come sorted by descending score.
        Assert.Equal(result.Lines.OrderByDescending(l => l.Score).Select(l => l.Score), result.Lines.Select(l => l.Score));
        Assert.True(result.Lines[0].Score > 0);
    }

    // Hypergeometric tail on a base-10 log scale, with exact binomials: N tokens, w occurrences, c window tokens, k co-occurrences.
    static double Specificity(int n, int w, int c, int k)
    {
        // Choose is 0 outside 0..a, so impossible counts add nothing. Example: "noir" has n=25,
        // w=3, c=6, k=3, giving P(3) = 1540/177100 and a score of about 2.06.
        static double Choose(int a, int b) => b < 0 || b > a ? 0 : Enumerable.Range(1, b).Aggregate(1.0, (p, i) => p * (a - b + i) / i);
        double P(int i) => Choose(w, i) * Choose(n - w, c - i) / Choose(n, c);
        // Above the mode (w+1)(c+1)/(n+2) the upper tail gives a positive score. Otherwise the
        // lower tail gives a score of zero or below.
        return k > (w + 1.0) * (c + 1) / (n + 2)
            ? -Math.Log10(Enumerable.Range(k, Math.Min(w, c) - k + 1).Sum(P))
            : Math.Log10(Enumerable.Range(0, k + 1).Sum(P));
    }

    [Fact]
    public async Task EmptyQueryAnswersTheServiceError()
    {
        using var client = _factory.CreateClient();
        var response = await client.PostAsJsonAsync("/api/analysis/concordance", new ConcordanceRequest(_path, " "));
        // The service's ArgumentException comes back as a 500, with the exception type and message
        // in the body.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains($"ArgumentException: {UiText.ConcordanceQueryRequired}", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RecursiveGraphAndDotAsTheDesktopAppBuildsThem()
    {
        var concordance = _factory.Services.GetRequiredService<IConcordanceService>();
        var cooccurrence = _factory.Services.GetRequiredService<ICooccurrenceService>();
        // This is built by hand over the host's registered services.
        var recursive = new RecursiveCooccurrenceService(concordance, cooccurrence);
        var request = new RecursiveCooccurrenceService.Request(_path, "chat", Depth: 2, LeftWindow: 1, RightWindow: 1, MaxPerLevel: 40);

        // Co-occurrence tab: first pass, then the recursive pass seeded with it, then the graph window's DOT.
        var level1 = (await cooccurrence.ComputeAsync(new CooccurrenceRequest(_path, "chat", 1, 1))).Lines;
        var lines = await recursive.LinesAsync(request, level1);
        var first = level1.Select(l => l.Token).ToList();
        var poles = level1.Where(l => l.Score > 0).Select(l => l.Token).ToList();
        // Level 1 repeats the first pass, with each token reached via the pole.
        Assert.Equal(level1.Select(l => (l.Token, l.Count, "chat")), lines.Where(l => l.Level == 1).Select(l => (l.Token, l.Count, l.Via!)));
        // Level 2 holds the neighbours of positive-score level-1 tokens, excluding level-1 tokens
        // and the pole itself.
        Assert.Equal(poles.SelectMany(p => Around(p, 1)).Except(first).Except(["chat"]).Order(),
            lines.Where(l => l.Level == 2).Select(l => l.Token).Order());
        Assert.All(lines.Where(l => l.Level == 2), l => Assert.Contains(l.Via, poles));
        var dot = RecursiveCooccurrenceService.ToDot(RecursiveCooccurrenceService.GraphFromLines("chat", lines), showCoFrequencyLabels: true);
        Assert.All(level1.Where(l => l.Score > 0), l =>
            Assert.Contains($"\"chat\" -> \"{l.Token}\" [label=\"CF: {l.Count}\", color=\"{CoocGraphDot.LevelColours[0]}\"", dot));
        Assert.Contains(lines, l => l.Level == 2 && dot.Contains($"\"{l.Via}\" -> \"{l.Token}\" [label=\"CF: {l.Count}\", color=\"{CoocGraphDot.LevelColours[1]}\""));
        // Every font colour is a grey: three equal hex pairs, such as #404040.
        Assert.All(System.Text.RegularExpressions.Regex.Matches(dot, "fontcolor=\"([^\"]*)\""), m => Assert.Matches("^#([0-9A-F]{2})\\1\\1$", m.Groups[1].Value));

        // Graph button: the recursive graph itself, rendered by Graphviz.
        var graph = await recursive.BuildAsync(request);
        Assert.Equal(level1.Select(l => ("chat", l.Token, l.Count)), graph.Edges.Where(e => e.Level == 1).Select(e => (e.From, e.To, e.CoFrequency)));
        var svg = await new GraphVizService().RenderAsync(RecursiveCooccurrenceService.ToDot(graph, uniformLinkWidth: true), "svg", GraphVizLayout.Dot);
        Assert.Contains("<svg", System.Text.Encoding.UTF8.GetString(svg));
    }

    /// <summary>
    /// The lemma is the word with trailing s removed ("chats" gives "chat"); other attributes are
    /// null.
    /// </summary>
    sealed class Words(params string[] words) : IPatternTokenSource
    {
        public int Count => words.Length;
        public string Attribute(int index, string attribute) => attribute switch
        {
            "word" => words[index],
            "lemma" => words[index].TrimEnd('s'),
            _ => null!,
        };
    }

    /// <summary>
    /// Expected is the space-separated inclusive token spans, or a fragment of the parse error.
    /// </summary>
    [Theory]
    [InlineData("chat", "Chat chat", "1-1")]                         // a bare word is literal and case-sensitive
    [InlineData("chat%c", "Chat chat", "0-0 1-1")]                   // %c ignores case
    [InlineData("\"ch.*\"", "chat achat chien", "0-0 2-2")]          // a quoted value is a regex matching the whole token
    [InlineData("le []? chat", "le gros chat le chat", "0-2 3-4")]   // [] is any token; ? is optional
    [InlineData("(le|un) chat+", "un chat chat le chat", "0-1 3-4")] // groups, alternatives; + is lazy
    [InlineData("[lemma=\"chat\" & word=\"c.*\"]", "chats achats chat", "0-0 2-2")] // every test in [...] must hold
    [InlineData("[l=\"chat\"]", "chats", "0-0")]                     // l is the lemma attribute
    [InlineData("[word=chat]", "chat", "Expected a quoted value")]
    [InlineData("a{3,1}", "a", "maximum is smaller")]
    [InlineData("(chat", "chat", "missing ')'")]
    public void CorpusPatternRules(string pattern, string text, string expected)
    {
        if (!CorpusPattern.TryParse(pattern, out var parsed, out var error))
        {
            Assert.Contains(expected, error);
            return;
        }
        Assert.Equal(expected, string.Join(' ', parsed!.Matches(new Words(text.Split(' '))).Select(m => $"{m.Start}-{m.End}")));
    }
}
