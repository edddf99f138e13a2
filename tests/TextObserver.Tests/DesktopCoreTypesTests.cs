using ClosedXML.Excel;
using TextObserver.Core;
using TextObserver.Core.Export;
using TextObserver.R;

public sealed class DesktopCoreTypesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("desktop-core-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void WorkbookWriter_writes_metadata_header_and_cells_or_reports_failure()
    {
        var path = Path.Combine(_dir, "t.xlsx");
        var columns = new[] { new WorkbookWriter.Column<(string W, int N)>("Word", r => r.W), new WorkbookWriter.Column<(string W, int N)>("N", r => r.N) };
        // The note goes in row 1, the header in row 3 and the data from row 4, so ("a", 3) puts 3
        // at row 4, column 2.
        Assert.True(WorkbookWriter.TryWrite(path, "Sheet", columns, new[] { ("a", 3), ("b", 1) }, "note"));
        using (var book = new XLWorkbook(path))
        {
            var sheet = book.Worksheet("Sheet");
            Assert.Equal("note", sheet.Cell(1, 1).GetString());
            Assert.Equal("Word", sheet.Cell(3, 1).GetString());
            Assert.Equal(3, sheet.Cell(4, 2).GetDouble());
            Assert.Equal("b", sheet.Cell(5, 1).GetString());
        }
        // A directory as the target path makes TryWrite return false rather than throw.
        Assert.False(WorkbookWriter.TryWrite(_dir, "Sheet", columns, [], null));
    }

    [Fact]
    public void AnnotationStore_saved_annotation_is_read_back_under_the_same_file_scope()
    {
        var file = Path.Combine(_dir, "c.txt");
        var scope = AnnotationStore.ComputeStableScopeIdForFile(file);
        // A path with a "." segment yields the same scope id, so the scope does not depend on how
        // the path is spelt.
        Assert.Equal(scope, AnnotationStore.ComputeStableScopeIdForFile(Path.Combine(_dir, ".", "c.txt")));
        var store = AnnotationStore.OpenForScope(scope, null);
        store.Set("3-4", "note");
        store.Save();
        var reopened = AnnotationStore.OpenForScope(scope, null);
        Assert.Equal("note", reopened.TryGet("3-4"));
        // Setting empty text removes the annotation, so it reads back as null after reopening.
        reopened.Set("3-4", "");
        reopened.Save();
        Assert.Null(AnnotationStore.OpenForScope(scope, null).TryGet("3-4"));
    }

    [Fact]
    public void AnalysisService_top_forms_and_in_process_ca_inertia_equals_chi2_over_n()
    {
        var parts = new List<string> { "p1", "p2", "p3" };
        var matrix = new Dictionary<string, Dictionary<string, int>>
        {
            ["p1"] = new() { ["a"] = 10, ["b"] = 2, ["c"] = 1, ["d"] = 4 },
            ["p2"] = new() { ["a"] = 3, ["b"] = 10, ["c"] = 2 },
            ["p3"] = new() { ["a"] = 1, ["b"] = 3, ["c"] = 8, ["z"] = 1 },
        };
        var forms = AnalysisService.TopFormsAcrossPartitions(parts, matrix, 4, 2);
        // Totals are b 15, a 14, c 11, d 4 and z 1; only four forms are kept, so z drops out.
        Assert.Equal(["b", "a", "c", "d"], forms);
        int N(string p, string f) => matrix[p].GetValueOrDefault(f);
        var ca = AnalysisService.RunCaBackend(AnalysisBackendKey.V2Internal, parts, forms, N);
        // Chi-square runs over the kept forms only, matching what the CA received.
        double total = parts.Sum(p => forms.Sum(f => N(p, f))), chi2 = 0;
        foreach (var p in parts) foreach (var f in forms)
        {
            var e = parts.Sum(q => N(q, f)) * forms.Sum(g => N(p, g)) / total;
            chi2 += Math.Pow(N(p, f) - e, 2) / e;
        }
        // Three parts allow at most two axes, so two singular values carry the whole inertia.
        Assert.Equal(chi2 / total, ca.SingularValues.Sum(s => s * s), 9);
        Assert.Equal(forms, ca.RowLabels);
        Assert.Equal(2, ca.RowCoordinates[0].Length);
        // Principal row coordinates: the mass-weighted squared distances equal the principal inertias.
        for (var k = 0; k < 2; k++)
            Assert.Equal(ca.SingularValues[k] * ca.SingularValues[k], ca.RowCoordinates.Select((r, i) => ca.RowMass![i] * r[k] * r[k]).Sum(), 9);
    }

    [Fact]
    public async Task WordTrajectoryService_points_follow_the_form_counts_per_part()
    {
        var path = Path.Combine(_dir, "t.tab");
        File.WriteAllText(path, "\tA\tB\tC\nlion\t5\t1\t0\ncat\t2\t8\t4\ndog\t3\t3\t9\n");
        var table = VocabularyTable.LoadFromTabFile(path);
        var r = new RScriptAnalysisService();
        var service = new WordTrajectoryService(new SpecificitesAnalyzer(r), new TextCooccurrenceService(new TextConcordanceService([]), r));
        var t = await service.BuildAsync(new WordTrajectoryRequest(table, "lion"));
        Assert.Equal(6, t.TotalFrequency);
        Assert.Equal(["A", "B", "C"], t.Points.Select(p => p.Part));
        // Part A holds 10 tokens (5+2+3), so lion's 5 give 5000 per ten thousand.
        Assert.Equal(5 * 10000.0 / 10, t.Points[0].PerTenThousand, 9);
        Assert.Equal(["C"], t.AbsentFrom);
        Assert.Equal("A", t.Peak.Part);
    }

    [Fact]
    public void RBridge_index_study_reads_headers_and_writes_one_table_per_property()
    {
        var corpus = Directory.CreateDirectory(Path.Combine(_dir, "corpus")).FullName;
        File.WriteAllText(Path.Combine(corpus, "1.txt"), "title: One\ngenre: poem\n\nrose rose sky\n");
        File.WriteAllText(Path.Combine(corpus, "2.txt"), "genre: novel\n\nrose sea\n");
        var files = Directory.GetFiles(corpus).Order().Select(p => new IndexStudyBundle.TextFile(p, File.ReadAllText(p))).ToList();
        // A file without a title header falls back to its name without extension.
        Assert.Equal(["One", "2"], RBridge.ReadTitles(files));
        Assert.True(RBridge.ReadAuthors(files).All(IndexStudyBundle.IsUnknown));
        Assert.Equal(["poem", "novel"], RBridge.ReadOtherCols(files)["genre"]);
        // CreateLexicalTables_Click hands on the file picked in its OpenFileDialog, not the folder.
        var picked = Path.Combine(corpus, "README.tig.xml");
        File.WriteAllText(picked, "<corpus/>");
        var request = new IndexStudy.IndexStudyRequest(picked, Path.Combine(_dir, "out"), false, Enumerations.Form.Titles, false, false, "C", true, false, null);
        Assert.True(RBridge.BuildFullIndexStudy(request.CorpusPath, request.OutputDir, request.SplitPartition, request.Form, request.SortAlphabetically,
            request.Reverse, request.CorpusId, request.ExcludePunctuation, request.Parallel, request.ToDescriptor()));
        // The table name is corpus id, form and property: C_Titles_genre.re.
        var table = VocabularyTable.LoadFromTabFile(Path.Combine(_dir, "out", "C_Titles_genre.re"));
        Assert.Equal(["poem", "novel"], table.ColumnNames);
        // Each body is the text after the blank line; rose, sky and sea give three rows, counted
        // per file in column order.
        var bodies = files.Select(f => f.Content.Split("\n\n")[1].Split([' ', '\n'], StringSplitOptions.RemoveEmptyEntries)).ToList();
        foreach (var word in bodies.SelectMany(b => b).Distinct())
            Assert.Equal(bodies.Select(b => b.Count(w => w == word)).ToArray(), table.Rows.Single(r => r.Signature == word).Counts);
        Assert.Equal(3, table.Rows.Count);
    }
}
