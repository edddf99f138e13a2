using System.Xml.Linq;
using TextObserver.Core;

public sealed class DesktopWindowsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("desktop-windows-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    // LexicalTableFilesRunner.OfferAsync on an untagged corpus: the dialog offers TaggedProperty.None, Build writes
    // the word table; texts without a value for the partition fall in one empty column, counted in the report.
    [Fact]
    public void UntaggedLexicalTableGroupsTextsWithoutValue()
    {
        (string? Scene, string Text)[] texts = [("1", "le roi parle"), ("2", "la reine et le roi"), (null, "le fou rit"), ("", "le roi dort")];
        var corpus = Path.Combine(_dir, "play.xml");
        File.WriteAllText(corpus, new XElement("corpus", texts.Select(t => new XElement("text", t.Scene is null ? null : new XAttribute("scene", t.Scene), t.Text))).ToString());
        Assert.False(TreeTaggerPipeline.LooksTagged(corpus));

        var report = LexicalTableSetBuilder.Build(new(corpus, ["scene"], [TaggedProperty.None], Path.Combine(_dir, "out")));

        var written = Assert.Single(report.Files);
        Assert.Equal("word", written.Property);
        Assert.Equal(texts.Count(t => string.IsNullOrWhiteSpace(t.Scene)), report.UnknownValuesEncoded);
        var table = VocabularyTable.LoadFromTabFile(written.Path);
        var roi = table.Rows.Single(r => r.Signature == "roi");
        // Parts are numbered in first-occurrence order; the texts without a value share one.
        int column = texts.Select(t => t.Scene ?? "").Distinct().ToList().IndexOf("");
        Assert.Equal(texts.Where(t => string.IsNullOrWhiteSpace(t.Scene)).Sum(t => t.Text.Split(' ').Count(w => w == "roi")), roi.Counts[column]);
    }

    // CreateLexicalTables_Click: combinations evaluated for the dialog's choices (no title or author chosen = all texts).
    [Theory]
    [InlineData(2, 0, 0, 3)]
    [InlineData(2, 2, 1, 3)]
    [InlineData(0, 1, 1, 3)]
    [InlineData(1, 0, 2, 0)]
    public void LiveCombinationsCrossEveryChosenList(int partitions, int titles, int authors, int properties)
    {
        int expected = 0;
        foreach (var _ in Enumerable.Range(0, partitions))
            foreach (var __ in titles == 0 ? [-1] : Enumerable.Range(0, titles))
                foreach (var ___ in authors == 0 ? [-1] : Enumerable.Range(0, authors))
                    expected += properties;
        Assert.Equal(expected, LexicalTableSetBuilder.LiveCombinationCount(partitions, titles, authors, properties));
    }

    // ReadSortMode ("Lemma A-Z", "By First Line") -> LegacyWorkflowService.BuildIndex -> SortLines.
    [Theory]
    [InlineData(VocabularySortMode.SourceOrder, false)]
    [InlineData(VocabularySortMode.SourceOrder, true)]
    [InlineData(VocabularySortMode.LemmatizedAlphabetical, false)]
    public void IndexRowsFollowTheChosenOrder(VocabularySortMode mode, bool reverse)
    {
        string[] signatures = ["bon_adj", "arbre_nom", "bon-vivant_nom", "aller_ver"];
        var source = new VocabularyTable { ColumnNames = { "A", "B", "C" } };
        foreach (var (s, i) in signatures.Select((s, i) => (s, i)))
            source.Rows.Add(new VocabularyRow { Signature = s, Counts = [i + 1, 1, 1] });
        var path = Path.Combine(_dir, "index.tsv");
        source.ExportToTabFile(path);

        var rows = new LegacyWorkflowService().BuildIndex(path, 1, 100, mode, reverse).Rows.Select(r => r.Signature).ToList();

        var expected = mode == VocabularySortMode.SourceOrder
            ? (reverse ? signatures.Reverse() : signatures)
            : signatures.OrderBy(s => s[..s.IndexOf('_')], StringComparer.Ordinal);
        Assert.Equal(expected, rows);
    }

    // RenderSpecificitesAnalysis: a table with no part gives the "unavailable" message, a form absent from the table "no data".
    [Fact]
    public async Task SpecificitesWithoutPartsAreUnavailable()
    {
        var analyzer = new SpecificitesAnalyzer(null!);
        var noParts = new VocabularyTable { Rows = { new VocabularyRow { Signature = "roi", Counts = [] } } };
        Assert.Equal(SpecificitesMode.Unavailable, (await analyzer.AnalyzeAsync(noParts, ["roi"], SpecificitesMode.Simple)).Mode);
        var parts = new VocabularyTable { ColumnNames = { "A", "B" }, Rows = { new VocabularyRow { Signature = "roi", Counts = [1, 2] } } };
        var none = await analyzer.AnalyzeAsync(parts, ["reine"], SpecificitesMode.Simple);
        Assert.Equal((SpecificitesMode.Simple, false), (none.Mode, none.HasData));
    }
}
