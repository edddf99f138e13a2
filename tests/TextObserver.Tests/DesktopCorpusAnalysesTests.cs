using TextObserver.Core;
using TextObserver.Core.Patterns;
using TextObserver.R;

namespace TextObserver.Tests;

// Desktop-app jobs run through the Core/R calls their WPF handlers make, on a tagged XML corpus.
public sealed class DesktopCorpusAnalysesTests : IDisposable
{
    /// <summary>
    /// Each part is five copies of two sentences plus a three-word tail. Part a has 53 tokens and
    /// 43 words; b and c each have 43 tokens and 33 words. The whole corpus holds 109 words.
    /// </summary>
    private static readonly (string Name, string Text)[] Parts =
    [
        ("a", Rep("le chat dort . le chat mange la souris .") + "le chien dort"),
        ("b", Rep("la souris court . le chien court .") + "le chat dort"),
        ("c", Rep("la mer monte . la vague descend .") + "le chien nage"),
    ];
    private readonly string _dir = Directory.CreateTempSubdirectory("desktop-jobs-").FullName;
    private readonly string _corpus;
    private readonly RScriptAnalysisService _r = new();

    public DesktopCorpusAnalysesTests() => _corpus = Corpus("c.xml", Parts);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Each copy is followed by one space, so the tail appended after it splits on spaces without
    /// an empty token.
    /// </summary>
    private static string Rep(string s) => string.Concat(Enumerable.Repeat(s + " ", 5));

    private string Corpus(string name, (string Name, string Text)[] parts)
    {
        var path = Path.Combine(_dir, name);
        // Every space-separated token becomes one element, tagged PUN for "." and NOM otherwise,
        // with the token as its own lemma.
        File.WriteAllText(path, "<corpus>" + string.Concat(parts.Select(p => $"<text part=\"{p.Name}\">" + string.Concat(p.Text.Split(' ')
            .Select(w => $"<TextElement Pos=\"{(w == "." ? "PUN" : "NOM")}\" Lemma=\"{w}\">{w}</TextElement>")) + "</text>")) + "</corpus>");
        return path;
    }

    /// <summary>
    /// Punctuation is left out because the index's word counts leave it out too.
    /// </summary>
    private static string[] Words(int part) => Parts[part].Text.Split(' ').Where(w => w != ".").ToArray();
    private static int Count(int part, string word) => Words(part).Count(w => w == word);
    /// <summary>
    /// Forms are in order of first appearance across a, b and c. Matrix rows follow this order, so
    /// Array.IndexOf on this list finds a form's row.
    /// </summary>
    private static string[] Vocabulary => Parts.SelectMany((_, i) => Words(i)).Distinct().ToArray();
    /// <summary>
    /// Rebuilt on every read. Matrix[i][j] is how often Vocabulary[i] occurs among part j's words.
    /// </summary>
    private static int[][] Matrix => Vocabulary.Select(w => Enumerable.Range(0, Parts.Length).Select(j => Count(j, w)).ToArray()).ToArray();

    /// <summary>
    /// Log of n choose k, summed as log((n - k + i) / i) for i from 1 to k, so k = 0 gives 0. It
    /// holds for 0 ≤ k ≤ n; for example, LogChoose(4, 2) = log 3 + log 2 = log 6.
    /// </summary>
    private static double LogChoose(int n, int k) => Enumerable.Range(1, k).Sum(i => Math.Log(n - k + i) - Math.Log(i));

    // Signed specificity of f occurrences in a part of t tokens, for a form of F occurrences among T.
    private static double Spec(int f, int F, int t, int T)
    {
        // Hypergeometric probability of x hits in the part. It stays in logs until the end so
        // large coefficients don't overflow a double.
        double P(int x) => Math.Exp(LogChoose(F, x) + LogChoose(T - F, t - x) - LogChoose(T, t));
        // The cast keeps F * t / T out of integer division. With F = 10, t = 43 and T = 109 the
        // expected count is about 3.94, so f = 4 counts as over.
        var over = f >= (double)F * t / T;
        // The upper tail x ≥ f is used when over, the lower tail x ≤ f otherwise. x never exceeds
        // the form's total or the part's size.
        var tail = Enumerable.Range(0, Math.Min(F, t) + 1).Where(x => over ? x >= f : x <= f).Sum(P);
        // A tail of 0.001 scores +3 for over-representation and -3 for under-representation.
        return over ? -Math.Log10(tail) : Math.Log10(tail);
    }

    /// <summary>
    /// "part" names the attribute Corpus writes on each text, so the index's columns are the part
    /// names.
    /// </summary>
    private VocabularyTable BuildIndex(string path) =>
        new LegacyWorkflowService().BuildIndex(path, 1, 100, VocabularySortMode.Frequency, false, null, "word", null, "part", null, false, true);

    private string ExportIndex(VocabularyTable built)
    {
        var workflow = new LegacyWorkflowService();
        // A fresh file name per call keeps two exports in one test apart; Dispose removes the
        // folder.
        return workflow.ExportIndex(workflow.ApplySelectionAndColumnFilters(built, null, null), Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".tab"));
    }

    /// <summary>
    /// Each report is recorded at once on the calling thread. Progress&lt;T&gt; instead posts to
    /// the captured context, so here the list is complete when the job returns.
    /// </summary>
    private sealed class Collect<T> : IProgress<T>
    {
        public readonly List<T> Items = [];
        public void Report(T value) => Items.Add(value);
    }

    [Fact]
    public void CleanerReportsRulesThenTreatsTheFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "clean")).FullName;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "Le chat\tdort « ici ».\nIl mange… l’été & la souris.\n");
        // The unclosed <p> makes this file invalid XML, so treating it fails.
        File.WriteAllText(Path.Combine(folder, "b.xml"), "<t><p>ok</t>");
        // Not counted: only two files are scanned.
        File.WriteAllText(Path.Combine(folder, "c.csv"), "x\ty");
        // Keeps only a.txt's rule entries, without the INICIO ones. Sorting keeps the check free
        // of report order.
        string[] Rules(CleanerReport r) => r.Issues.Where(i => i.FileName == "a.txt" && i.IssueType.StartsWith("# ") && !i.IssueType.StartsWith("# INICIO"))
            .Select(i => $"{i.IssueType}{i.Lines}").Order().ToArray();

        var report = new CleanerReportService().AnalyzeDirectory(folder, "UTF-8");
        Assert.Equal(2, report.FilesScanned);
        Assert.Equal(["# AMPERSAND #2", "# APOSTROFES DOBLES #1", "# APOSTROFES SIMPLES #2", "# TAB #1", "# TRES PUNTOS #2"], Rules(report));
        Assert.Contains(report.Issues, i => i.FileName == "b.xml" && i.IssueType == "# XML INVALIDO #" && i.Count == 1);

        var progress = new Collect<CleanerTreatmentProgress>();
        var treated = new CleanerTreatmentService().TreatDirectory(folder, "UTF-8", progress, CancellationToken.None);
        Assert.Equal((1, 1), (treated.FilesTreated, treated.FilesFailed));
        Assert.StartsWith("b.xml: ", Assert.Single(treated.Errors));
        // The two files give 50 and 100, and one more 100 closes the job.
        Assert.Equal([50, 100, 100], progress.Items.Select(p => p.Percent));
        // Treated: tabs, quotes, ellipsis and ampersand are gone; a plain apostrophe stays in the apostrophe rule.
        Assert.All(Rules(new CleanerReportService().AnalyzeDirectory(folder, "UTF-8")), r => Assert.StartsWith("# APOSTROFES SIMPLES #", r));
    }

    [Fact]
    public async Task CorpusInfoCountsThePartsAndShowsAPartsText()
    {
        Assert.Equal(CorpusFormat.Xml, CorpusFormatDetector.Detect(_corpus));
        var temp = Path.Combine(_dir, "info.txt");
        await new CorpusImportService().ImportXmlAsVocabularyTabAsync(new TxtCorpusImportRequest(_corpus, temp, true, "part", "word"));
        var table = VocabularyTable.LoadFromTabFile(temp);

        Assert.Equal(Parts.Select(p => p.Name), table.ColumnNames);
        Assert.Equal(Vocabulary.Length, table.Rows.Count);
        // Forms seen only once in the whole corpus.
        Assert.Equal(Matrix.Count(r => r.Sum() == 1), table.Rows.Count(r => r.Counts.Sum() == 1));
        for (var j = 0; j < Parts.Length; j++)
        {
            // Punctuation rows fail TokenClass.IsWord, matching Words, which drops ".".
            var counts = table.Rows.Select(r => (r.Signature, Count: r.Counts[j])).Where(x => x.Count > 0 && TokenClass.IsWord(x.Signature)).ToList();
            var words = Words(j);
            Assert.Equal(words.Length, counts.Sum(x => x.Count));
            Assert.Equal(words.Distinct().Count(), counts.Count);
            Assert.Equal(words.Distinct().Count(w => Count(j, w) == 1), counts.Count(x => x.Count == 1));
            // Each part's top word is unique (le 11 times in a, court 10 in b, la 10 in c), so
            // MaxBy's first-of-ties choice does not matter.
            Assert.Equal(words.GroupBy(w => w).MaxBy(g => g.Count())!.Key, counts.MaxBy(x => x.Count).Signature);
        }

        // Part menu › Show text: the table's partition variable is the first candidate.
        var source = CorpusTextSource.Resolve(_corpus)!;
        Assert.Equal(["part"], new CorpusImportService().DetectXmlPartitionVariables(source));
        var stream = CorpusTokenStream.Load(source, table.StructuralUnitPropertyName);
        // The extracted text keeps its "." tokens, so it equals the part's whole text.
        Assert.Equal(Parts[1].Text, CorpusSubsetExtractor.ExtractPartitions(stream, ["b"]).Trim());
    }

    [Fact]
    public async Task DemoCorrespondenceAnalysisReadsTheShippedTable()
    {
        // Analysis › Demo: the table shipped beside the program, with the window's request.
        var path = Path.Combine(AppContext.BaseDirectory, "exemples", "atlas_mots.tsv");
        // Forms totalling under 5 drop out, as the row check below expects.
        var ca = await _r.RunCorrespondenceAnalysisAsync(new AnalysisRequest(path, 2000, 5));
        var table = VocabularyTable.LoadFromTabFile(path);
        Assert.Equal(table.ColumnNames, ca.ColumnLabels);
        Assert.Equal(table.Rows.Where(r => r.Total >= 5).Select(r => r.Signature).Order(), ca.RowLabels.Order());
    }

    [Fact]
    public async Task CorrespondenceAnalysisOfACorpusGivesItsInertia()
    {
        var index = ExportIndex(BuildIndex(_corpus));
        // A threshold of 1 keeps every form, so all vocabulary rows appear.
        var ca = await _r.RunCorrespondenceAnalysisAsync(new AnalysisRequest(index, 100, 1));
        var fca = FcaImportBuilder.Build(ca);

        var m = Matrix;
        // A CA's total inertia is the table's chi-square divided by its total; here n = 109.
        double n = m.Sum(r => r.Sum()), chi = 0;
        for (var i = 0; i < m.Length; i++)
            for (var j = 0; j < Parts.Length; j++)
            {
                // Expected count from the row and column margins. It is never zero, since every
                // form and every part has occurrences.
                var e = m[i].Sum() * m.Sum(r => r[j]) / n;
                chi += (m[i][j] - e) * (m[i][j] - e) / e;
            }
        // The eigenvalues share out the whole inertia, so their sum equals it.
        Assert.Equal(chi / n, fca.EigenValues.Sum(), 9);
        Assert.Equal(100, fca.AccumulatedVariancePercents[^1], 9);
        Assert.Equal(Parts.Select(p => p.Name), ca.ColumnLabels);
        Assert.Equal(Vocabulary.Order(), fca.Rows.Select(r => r.Name).Order());
        foreach (var row in fca.Rows)
            Assert.Equal(m[Array.IndexOf(Vocabulary, row.Name)].Sum() / n, row.Mass, 9);
    }

    [Fact]
    public async Task SpecificitiesOfAWordAndOfSeveralTerms()
    {
        var table = new LegacyWorkflowService().ApplySelectionAndColumnFilters(BuildIndex(_corpus), null, null);
        var analyzer = new SpecificitesAnalyzer(_r);
        // Only word counts are used, so part a is labelled "a, 43w".
        var sizes = Enumerable.Range(0, Parts.Length).Select(j => Words(j).Length).ToArray();
        void AssertSeries(SpecificityFormSeries s, string shown, int[] counts)
        {
            Assert.Equal(shown, s.Form);
            Assert.Equal(counts.Sum(), s.TotalFrequency);
            for (var j = 0; j < Parts.Length; j++)
            {
                Assert.Equal($"{Parts[j].Name}, {sizes[j]}w", s.Rows[j].PartitionLabel);
                Assert.Equal(counts[j], s.Rows[j].Frequency);
                Assert.Equal(Spec(counts[j], counts.Sum(), sizes[j], sizes.Sum()), s.Rows[j].Specificity, 6);
            }
        }
        // Per part, the summed counts of the given forms, which is how Motif mode pools them.
        int[] Counts(params string[] forms) => Enumerable.Range(0, Parts.Length).Select(j => forms.Sum(f => Count(j, f))).ToArray();

        var word = await analyzer.AnalyzeAsync(table, ["chat"], SpecificitesMode.Simple);
        AssertSeries(Assert.Single(word.Series), "chat", Counts("chat"));

        var several = await analyzer.AnalyzeAsync(table, ["chat", "mer"], SpecificitesMode.Multiple);
        Assert.Equal(2, several.Series.Count);
        AssertSeries(several.Series.Single(s => s.Form == "mer"), "mer", Counts("mer"));

        // A Motif regex pools every matching form (chat and chien) into one series, labelled with
        // their names in table order.
        var pooled = await analyzer.AnalyzeAsync(table, ["ch.*"], SpecificitesMode.Motif);
        AssertSeries(Assert.Single(pooled.Series), string.Join(", ", table.Rows.Select(r => r.Signature).Where(s => s.StartsWith("ch"))), Counts("chat", "chien"));
    }

    [Fact]
    public async Task SpecificitiesOfAPatternPerPart()
    {
        var stream = CorpusTokenStream.Load(_corpus, "part");
        var analysis = await new PatternSpecificitesService(_r).AnalyzeAsync(stream, CorpusPattern.Parse("\"le\" \"ch.*\""));

        // Unlike Words, these arrays keep the "." tokens, because pattern series size parts by all
        // tokens: 53 for part a.
        var tokens = Parts.Select(p => p.Text.Split(' ')).ToArray();
        // le followed by a ch form occurs 11 times in a, 6 in b and 1 in c.
        var hits = tokens.Select(t => t.Zip(t.Skip(1)).Count(b => b.First == "le" && b.Second.StartsWith("ch"))).ToArray();
        var series = Assert.Single(analysis.Series);
        Assert.Equal(hits.Sum(), series.TotalFrequency);
        for (var j = 0; j < Parts.Length; j++)
        {
            Assert.Equal((tokens[j].Length, hits[j]), (series.Rows[j].PartitionSize, series.Rows[j].Frequency));
            Assert.Equal(Spec(hits[j], hits.Sum(), tokens[j].Length, tokens.Sum(t => t.Length)), series.Rows[j].Specificity, 6);
        }
    }

    [Fact]
    public async Task SpecificFormsOfEachPart()
    {
        var result = await _r.RunSpecificitesAsync(new SpecificitesRequest(ExportIndex(BuildIndex(_corpus))));
        var sizes = Enumerable.Range(0, Parts.Length).Select(j => Words(j).Length).ToArray();
        for (var j = 0; j < Parts.Length; j++)
        {
            // The per-part grid keeps the forms with |score| > 2.
            var shown = result.TypeNames.Select((w, i) => (w, s: result.SpecificitesIndex[i][j])).Where(x => Math.Abs(x.s) > 2).ToDictionary();
            var expected = Vocabulary.Select(w => (w, s: Spec(Count(j, w), Matrix[Array.IndexOf(Vocabulary, w)].Sum(), sizes[j], sizes.Sum())))
                .Where(x => Math.Abs(x.s) > 2).ToList();
            // Stops the comparison from passing on an empty set.
            Assert.NotEmpty(expected);
            Assert.Equal(expected.Select(x => x.w).Order(), shown.Keys.Order());
            foreach (var (w, s) in expected) Assert.Equal(s, shown[w], 6);
        }
    }

    [Fact]
    public void RepeatedSegmentsCountEachPartWithoutCrossingPunctuation()
    {
        var result = new RepeatedSegmentsService().Analyse(new RepeatedSegmentsRequest(_corpus, "part", 2, 8, 2, 20000, false, true, true));
        // Runs are cut at full stops, so no expected segment spans one.
        var runs = Parts.Select(p => p.Text.Split(" . ").Select(s => s.Trim(' ', '.').Split(' ')).ToArray()).ToArray();
        // Counts sliding-window matches inside each run; Math.Max gives runs shorter than the
        // segment no start.
        int Occurrences(int part, string[] seg) => runs[part].Sum(r => Enumerable.Range(0, Math.Max(0, r.Length - seg.Length + 1)).Count(k => r.Skip(k).Take(seg.Length).SequenceEqual(seg)));

        Assert.Equal(Parts.Select(p => p.Name), result.Parts);
        // 109 tokens, punctuation excluded.
        Assert.Equal(Parts.Sum(p => p.Text.Split(' ').Count(w => w != ".")), result.TotalTokens);
        foreach (var s in result.Segments)
        {
            var perPart = Enumerable.Range(0, Parts.Length).Select(j => Occurrences(j, s.Text.Split(' '))).ToArray();
            Assert.Equal(perPart, s.PerPart);
            Assert.Equal(perPart.Sum(), s.Frequency);
        }
        // Only bigrams seen at least twice are expected.
        var bigrams = runs.SelectMany(r => r).SelectMany(r => r.Zip(r.Skip(1), (x, y) => x + " " + y)).GroupBy(b => b).Where(g => g.Count() >= 2).Select(g => g.Key);
        Assert.Equal(bigrams.Order(), result.Segments.Where(s => s.Length == 2).Select(s => s.Text).Order());
        Assert.False(result.Segments.Single(s => s.Text == "chat dort").IsMaximal); // always after "le"
        // A minimum length above the ceiling searches the ceiling alone.
        Assert.All(new RepeatedSegmentsService().Analyse(new RepeatedSegmentsRequest(_corpus, "part", 25, 30)).Segments, s => Assert.Equal(RepeatedSegmentsService.LengthCeiling, s.Length));
    }

    [Fact]
    public void VocabularyDiversityPerPartAndWholeCorpus()
    {
        var result = new VocabularyDiversityService().Analyse(new VocabularyDiversityRequest(BuildIndex(_corpus), true));
        var columns = Enumerable.Range(0, Parts.Length).Select(j => Matrix.Select(r => r[j]).ToArray()).Append(Matrix.Select(r => r.Sum()).ToArray()).ToArray();
        var points = result.Parts.Append(result.WholeCorpus!).ToList();
        Assert.Equal(Parts.Select(p => p.Name).Append("Whole corpus"), points.Select(p => p.Part));
        for (var c = 0; c < columns.Length; c++)
        {
            var used = columns[c].Where(x => x > 0).ToArray();
            double n = used.Sum();
            Assert.Equal((used.Sum(), used.Length, used.Count(x => x == 1)), (points[c].Tokens, points[c].Types, points[c].Hapax));
            Assert.Equal(1e4 * (used.Sum(x => x * x) - n) / (n * n), points[c].YuleK, 9);
            Assert.Equal(Math.Log(used.Length) / Math.Log(n), points[c].Herdan, 12);
        }
        // b and c tie at 33 words; a has 43.
        Assert.Equal((Words(1).Length, Words(0).Length), (result.SmallestPart, result.LargestPart));
        Assert.Null(result.Note);
    }

    [Fact]
    public void WordDistributionOfAFormAndOfAQuery()
    {
        var stream = CorpusTokenStream.Load(_corpus, "part");
        var tokens = Parts.SelectMany(p => p.Text.Split(' ')).ToArray();
        // Start of each part in the global token index, punctuation included, closed by the total:
        // 0, 53, 96, 139.
        var offsets = Parts.Select((_, j) => Parts.Take(j).Sum(q => q.Text.Split(' ').Length)).Append(tokens.Length).ToArray();
        foreach (var line in new[] { "chat", "\"la\" \"souris|mer\"" })
        {
            // Spans start at global token positions, which the expected list rebuilds from the raw
            // tokens.
            var positions = FormQueries.MatchSpans(stream, line, true).Select(s => s.Start).ToList();
            var byPart = Parts.Select(p => positions.Count(x => stream.PartitionOf(x) == p.Name));
            var starts = Enumerable.Range(0, tokens.Length).Where(i => line == "chat" ? tokens[i] == "chat" : tokens[i] == "la" && tokens[i + 1] is "souris" or "mer").ToList();
            Assert.Equal(starts, positions); // tranche mode buckets these positions
            Assert.Equal(Parts.Select((_, j) => starts.Count(i => i >= offsets[j] && i < offsets[j + 1])), byPart);
        }
    }

    [Fact]
    public void WordTopologyOfAFormInOnePart()
    {
        var stream = CorpusTokenStream.Load(_corpus, "part");
        // Upper-case "B" still selects part b, as the length check below shows.
        var view = WordTopology.ViewOf(stream, "B");
        // One form per line. BinarySearch needs the view sorted ascending; it turns global
        // positions into view indices, and its negative results drop matches outside the part.
        var local = WordTopology.MatchSpans(stream, "souris\ncourt").Select(s => Array.BinarySearch(view, s.Position)).Where(i => i >= 0).ToList();
        var map = WordTopology.Build(view.Length, local, 4, "souris court", true);

        var part = Parts[1].Text.Split(' ');
        Assert.Equal(part.Length, view.Length);
        // Four tokens per cell gives (43 + 3) / 4 = 11 cells, the last holding 3 tokens.
        Assert.Equal(WordTopology.Grid((part.Length + 3) / 4), (map.Rows, map.Columns));
        Assert.Equal(Enumerable.Range(0, (part.Length + 3) / 4).Select(c => part.Skip(c * 4).Take(4).Count(w => w is "souris" or "court")), map.Cells.Select(c => c.Count));
        // souris 5 plus court 10 gives 15.
        Assert.Equal(Count(1, "souris") + Count(1, "court"), map.TotalMatches);
    }

    [Theory]
    [InlineData("")]
    [InlineData("missing")]
    public void CleanerServicesRefuseAMissingFolder(string name)
    {
        // A whitespace-only path is an argument error; an absent folder is a missing directory.
        var dir = name.Length == 0 ? " " : Path.Combine(_dir, name);
        var expected = name.Length == 0 ? typeof(ArgumentException) : typeof(DirectoryNotFoundException);
        Assert.IsType(expected, Record.Exception(() => new CleanerReportService().AnalyzeDirectory(dir)));
        Assert.IsType(expected, Record.Exception(() => new CleanerTreatmentService().TreatDirectory(dir)));
    }

    [Fact]
    public async Task CorrespondenceAnalysisGuards()
    {
        var blank = Assert.Throws<ArgumentException>(() => BuildIndex(" "));
        Assert.StartsWith("Selecione o corpus-fonte do índice lexical.", blank.Message);

        // Two parts leave a table too narrow for a CA: refused before R runs, and the diagnosis says why.
        var twoParts = Corpus("two.xml", Parts[..2]);
        var index = ExportIndex(BuildIndex(twoParts));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _r.RunCorrespondenceAnalysisAsync(new AnalysisRequest(index, 100, 1)));
        Assert.Contains("3 × 3", ex.Message);
        Assert.Contains("Moins de 3 partitions", CorpusDiagnostics.Describe(twoParts, "part", true));
    }

    [Fact]
    public async Task SpecificitiesWithNothingToScore()
    {
        var table = BuildIndex(_corpus);
        var analyzer = new SpecificitesAnalyzer(_r);
        // An absent form yields no data rather than an error.
        Assert.False((await analyzer.AnalyzeAsync(table, ["licorne"], SpecificitesMode.Simple)).HasData);
        // One unsupported «pos» term refuses the whole Motif request, even though "ch.*" alone
        // matches.
        var unsupported = await analyzer.AnalyzeAsync(table, ["ch.*", "«pos»NOM"], SpecificitesMode.Motif);
        Assert.Equal((false, true), (unsupported.HasData, unsupported.Note!.StartsWith("Erreur dans le motif « «pos»NOM »")));
        // A malformed regex comes back as a note, not an exception.
        var literal = await analyzer.AnalyzeAsync(table, ["ch("], SpecificitesMode.Motif);
        Assert.Equal((false, true), (literal.HasData, literal.Note!.Contains("« ch( » n'est pas une expression régulière valide")));

        var none = await new PatternSpecificitesService(_r).AnalyzeAsync(CorpusTokenStream.Load(_corpus, "part"), CorpusPattern.Parse("\"licorne\""));
        // All three partitions are still listed when nothing is found.
        Assert.Equal((false, 3), (none.HasData, none.PartitionNames.Count));
        // An unclosed quote fails parsing, and the error gives a position.
        Assert.False(CorpusPattern.TryParse("\"le", out _, out var error));
        Assert.Contains("Position", error);
    }
}
