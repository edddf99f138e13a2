using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using TextObserver.Core;

namespace TextObserver.Tests;

public sealed class TreeTaggerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tt-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static string StandIn()
    {
        // Walks up from the test binary folder until a stubs/treetagger directory is found, and
        // throws if the root is reached first.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs", "treetagger")))
                return Path.Combine(d.FullName, "stubs", "treetagger");
        throw new DirectoryNotFoundException("stubs/treetagger");
    }

    // RunAsync's file collection, workspace name and part markup are hidden strings (Loc), so the test
    // joins its stages itself and writes the part elements that WriteTaggerInput would write.
    [Fact]
    public async Task FolderIsTaggedIntoAnnotatedCorpusOnePartPerText()
    {
        var texts = new Dictionary<string, string>
        {
            ["a"] = "Le chat dort, il rêve.",
            ["b"] = "Un chien court vite.",
            ["c"] = "Le chat et le chien jouent.",
        };
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "textes")).FullName;
        foreach (var (name, text) in texts) File.WriteAllText(Path.Combine(folder, name + ".txt"), text);

        var staging = Path.Combine(_dir, "staging");
        // Files are sorted, so the parts come out as a, b, c, which is the order checked below.
        var parts = Directory.GetFiles(folder).Order().SelectMany(f => TreeTaggerPipeline.Split(f));
        // Each part is wrapped in a text element named after it, and the whole file in one corpus
        // element.
        File.WriteAllLines(staging, parts.SelectMany(p => new[] { $"<text id=\"{p.Name}\">", TextCleaner.Clean(p.Text), "</text>" })
            .Prepend("<corpus>").Append("</corpus>"));
        string tokenized = Path.Combine(_dir, "tokens"), tagged = Path.Combine(_dir, "tagged"), corpus = Path.Combine(_dir, "corpus");
        // Each stage reads the previous stage's output: tokenize, tag, resolve unknowns, then
        // write XML.
        Tokenizer.TokenizeFile(staging, tokenized);
        var tagger = new TreeTaggerService(TreeTaggerService.ResolveTreeTaggerDirectory(StandIn()));
        await tagger.TagFileAsync(tokenized, tagged, TreeTaggerLanguage.French);
        await new CorpusImportService().ProcessTreeTaggerUnknownsAsync(tagged, tagger, TreeTaggerLanguage.French);
        XMLTags.DoTagging(tagged, corpus);

        Assert.True(TreeTaggerPipeline.LooksTagged(corpus));
        var segments = CorpusSegmentReader.ReadAnnotated(corpus)!;
        Assert.Equal(texts.Keys, segments.Select(s => s.Partition));
        foreach (var segment in segments)
        {
            // Expected tokens are words and single punctuation marks, so "Le chat dort, il rêve."
            // gives seven.
            var words = Regex.Matches(texts[segment.Partition], @"\w+|[^\w\s]").Select(m => m.Value).ToList();
            Assert.Equal(words, segment.Tokens.Select(t => t.Word));
            Assert.Equal(words.Select(w => w.ToLowerInvariant()), segment.Tokens.Select(t => t.Lemma));
            Assert.All(segment.Tokens, t => Assert.Equal("N", t.Pos));
        }

        await using var factory = new WebApplicationFactory<Program>();
        var response = await factory.CreateClient().PostAsJsonAsync("/api/analysis/concordance", new ConcordanceRequest(corpus, "chat"));
        var result = await response.Content.ReadFromJsonAsync<ConcordanceResult>();
        // Only texts a and c contain "chat".
        Assert.Equal(new[] { "a", "c" }, result!.Lines.Select(l => l.Partition));
    }

    [Fact]
    public void DoTaggingEscapesTokensAndPassesMarkupThrough()
    {
        // The tokens need escaping for '&', '<' and '"', and "<unknown>" must come back as a
        // literal lemma.
        var tokens = new[] { ("A&B", "NOM", "a&b"), ("<", "PUN", "<"), ("\"", "PUN", "\""), ("mot", "NOM", "<unknown>") };
        var tagged = Path.Combine(_dir, "tagged");
        // The second Prepend lands first, so the file opens with corpus and then text.
        File.WriteAllLines(tagged, tokens.Select(t => $"{t.Item1}\t{t.Item2}\t{t.Item3}")
            .Prepend("<text id=\"x\">").Prepend("<corpus>").Concat(new[] { "</text>", "<text id=\"y\">", "seul", "", "</text>", "</corpus>" }));
        var corpus = Path.Combine(_dir, "corpus");
        XMLTags.DoTagging(tagged, corpus);

        var segments = CorpusSegmentReader.ReadAnnotated(corpus)!;
        Assert.Equal(new[] { "x", "y" }, segments.Select(s => s.Partition));
        Assert.Equal(tokens, segments[0].Tokens.Select(t => (t.Word, t.Pos!, t.Lemma!)));
        Assert.Equal(new CorpusSegmentReader.AnnotatedToken("seul", null, null), Assert.Single(segments[1].Tokens));
    }

    // A '<' that opens no tag is kept as text, and the rest of the line after it is not lost.
    [Fact]
    public void TokenizerKeepsTextAfterAStrayLessThanSign()
    {
        string input = Path.Combine(_dir, "lt.txt"), output = Path.Combine(_dir, "lt.tok");
        File.WriteAllText(input, "<text id=\"a\">\nIl a 3 < 5 pommes.\n</text>\n");
        Tokenizer.TokenizeFile(input, output);
        // The line is split before the stray '<', and both halves are kept.
        Assert.Equal(["<text id=\"a\">", "Il a 3 ", "< 5 pommes.", "", "</text>"], File.ReadAllLines(output));
    }

    [Fact]
    public void MissingTaggerFolderGivesTheServiceError()
    {
        var ex = Assert.Throws<DirectoryNotFoundException>(() => new TreeTaggerService(Path.Combine(_dir, "absent")));
        // The message names the executable that was looked for.
        Assert.Contains(TreeTaggerService.ExecutableName, ex.Message);
    }
}
