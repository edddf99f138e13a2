/*
 * Builds small three-part corpora in plain text, XML, Alceste and Lexico layouts inside a per-test
 * temp directory, imports them, and checks the vocabulary table against an independent recount of
 * the same text. Write produces the input, Expected recounts each column's words with a
 * letter-or-digit regex, and AssertTable compares those counts with the tab file read back and,
 * when given, with the reported totals. The importer is reached three ways: through the HTTP
 * endpoint, directly through CorpusImportService, and through CorpusFormatDetector followed by the
 * matching partition-variable detector.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using TextObserver.Core;

namespace TextObserver.Tests;

// Alceste header lines start with the placeholder AlcesteDocumentParser.MarkerPrefix (a hidden string);
// the "****" line is only there for CorpusFormatDetector, the Lexico "<source=essai>" line likewise.
public sealed class CorpusImportTests : IDisposable
{
    /// <summary>
    /// Parts 0 and 2 share the year 1990, and parts 1 and 2 share the author hugo, so partitioning
    /// by either variable merges two parts into one column; plain text keys each part by its file
    /// name and keeps three columns.
    /// </summary>
    private static readonly (string Annee, string Auteur, string Text)[] Parts =
    [
        ("1990", "zola", "Le café était chaud. Le café était noir."),
        ("2000", "hugo", "Une école, une église : école fermée, Église ouverte."),
        ("1990", "hugo", "Été brûlant ; le café aussi."),
    ];

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh directory, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("import-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The tuple switch adds the format's leading line only to part 0: Body("lexico", 0) is
    /// "&lt;source=essai&gt;\n" plus the text and a newline, while Body("lexico", 1) is just the
    /// text and a newline. Expected counts that leading line too, so "source" and "essai" are forms
    /// of the first column, while "****" holds no letters and adds nothing.
    /// </summary>
    private static string Body(string format, int i) => (i, format) switch
    {
        (0, "alceste") => "****\n",
        (0, "lexico") => "<source=essai>\n",
        _ => "",
    } + Parts[i].Text + "\n";

    /// <summary>
    /// Gives the column each part must land in: p0 to p2 by file name for txt, the year for
    /// alceste, and the author for xml and lexico, matching the partitions the tests request.
    /// </summary>
    private static string KeyOf(string format, int i) => format switch
    {
        "txt" => "p" + i,
        "alceste" => Parts[i].Annee,
        _ => Parts[i].Auteur,
    };

    private string Write(string format)
    {
        if (format == "txt")
        {
            // Plain text is the only format written as one file per part, and the folder rather
            // than a file is returned as the input path.
            var folder = Directory.CreateDirectory(Path.Combine(_dir, "txt")).FullName;
            for (var i = 0; i < Parts.Length; i++) File.WriteAllText(Path.Combine(folder, $"p{i}.txt"), Body(format, i));
            return folder;
        }
        var sb = new StringBuilder(format == "xml" ? "<corpus>\n" : "");
        for (var i = 0; i < Parts.Length; i++)
        {
            var (annee, auteur, _) = Parts[i];
            // In the Lexico branch part 2 gets only a $annee line, yet KeyOf still files it under
            // hugo, so the test expects the author set by part 1 to carry over.
            sb.Append(format switch
            {
                "xml" => $"<text annee=\"{annee}\" auteur=\"{auteur}\">{Body(format, i)}</text>\n",
                "alceste" => $"MarkerPrefix *annee_{annee} *auteur_{auteur}\n{Body(format, i)}",
                _ => (i == 2 ? $"$annee {annee}" : $"$annee {annee} $auteur {auteur}") + "\n" + Body(format, i),
            });
        }
        var path = Path.Combine(_dir, "corpus." + format);
        File.WriteAllText(path, sb.Append(format == "xml" ? "</corpus>\n" : "").ToString());
        return path;
    }

    // Expected counts per column, in order of first appearance, from the corpus text itself.
    private static List<(string Column, Dictionary<string, int> Counts)> Expected(string format)
    {
        var columns = new List<(string Column, Dictionary<string, int> Counts)>();
        for (var i = 0; i < Parts.Length; i++)
        {
            var key = KeyOf(format, i);
            // Columns keep first-appearance order: for alceste the keys 1990, 2000, 1990 give
            // columns [1990, 2000], and part 2's words are added to the 1990 counts.
            if (columns.FindIndex(c => c.Column == key) is var at && at < 0) columns.Add((key, new()));
            var counts = columns.Single(c => c.Column == key).Counts;
            // Forms are lower-cased with the invariant culture, so "Église" and "église" merge:
            // the hugo column of xml counts "église" twice and "école" twice.
            foreach (Match m in Regex.Matches(Body(format, i), @"[\p{L}\p{Nd}]+"))
                counts[m.Value.ToLowerInvariant()] = counts.GetValueOrDefault(m.Value.ToLowerInvariant()) + 1;
        }
        return columns;
    }

    private static void AssertTable(string format, string tabPath, TxtCorpusImportResult? result = null)
    {
        var expected = Expected(format);
        var table = VocabularyTable.LoadFromTabFile(tabPath);
        Assert.Equal(expected.Select(c => c.Column), table.ColumnNames);
        var forms = expected.SelectMany(c => c.Counts.Keys).Distinct().ToList();
        // Each distinct form across all columns must appear as exactly one row.
        Assert.Equal(forms.Count, table.Rows.Count);
        foreach (var row in table.Rows)
            Assert.Equal(expected.Select(c => c.Counts.GetValueOrDefault(row.Signature)), row.Counts);
        if (result != null)
            Assert.Equal((forms.Count, expected.Sum(c => c.Counts.Values.Sum())), (result.UniqueTerms, result.TotalTokens));
    }

    [Theory]
    [InlineData("txt", "#text")]
    [InlineData("xml", "auteur")]
    [InlineData("alceste", "annee")]
    public async Task BridgeImportWritesOneColumnPerPart(string format, string partition)
    {
        await using var factory = new WebApplicationFactory<Program>();
        using var client = factory.CreateClient();
        var input = Write(format);
        var output = Path.Combine(_dir, format + ".tab.csv");
        // Posts to the in-memory server created by WebApplicationFactory, with the format as the
        // last segment of the route.
        var response = await client.PostAsJsonAsync("/api/corpus/import/" + format,
            new TxtCorpusImportRequest(input, output, true, partition));
        response.EnsureSuccessStatusCode();
        AssertTable(format, output, await response.Content.ReadFromJsonAsync<TxtCorpusImportResult>());

        // The same request with a nonexistent input path; only a non-success status is required.
        var missing = await client.PostAsJsonAsync("/api/corpus/import/" + format,
            new TxtCorpusImportRequest(Path.Combine(_dir, "missing." + format), output, true, partition));
        Assert.False(missing.IsSuccessStatusCode);
    }

    // As CorpusInfoWindow / MainWindow.RefreshPartitionVariables: detect the format, then its variables.
    [Theory]
    [InlineData("xml")]
    [InlineData("alceste")]
    [InlineData("lexico")]
    [InlineData("tagged")]
    public void PartitionVariablesAreDetectedPerFormat(string format)
    {
        string path;
        // The tagged file holds a single text unit whose words carry Pos attributes, so it is
        // detected as XML but must yield no variables.
        if (format == "tagged")
            File.WriteAllText(path = Path.Combine(_dir, "one.xml"),
                "<corpus><text annee=\"1990\"><TextElement Pos=\"DET\">le</TextElement><TextElement Pos=\"NOM\">café</TextElement></text></corpus>");
        else path = Write(format);
        var importer = new CorpusImportService();
        var detected = CorpusFormatDetector.Detect(path) switch
        {
            CorpusFormat.Xml => importer.DetectXmlPartitionVariables(path),
            CorpusFormat.Alceste => importer.DetectAlcestePartitionVariables(path),
            CorpusFormat.Lexico => importer.DetectLexicoPartitionVariables(path),
            var other => throw new Xunit.Sdk.XunitException("detected as " + other),
        };
        // A single text unit of tagged words offers no partition (the word attributes are not one).
        Assert.Equal(format == "tagged" ? [] : new[] { "annee", "auteur" }, detected);
    }

    // As CorpusInfoWindow.LoadAnyCorpusAsTable: import a Lexico corpus to a temp table, read it back.
    [Fact]
    public async Task LexicoImportPartitionsByTheChosenVariable()
    {
        var input = Write("lexico");
        var temp = Path.Combine(_dir, "lexico.txt");
        // The Lexico layout keys columns by author, so the table must have the columns zola and
        // hugo.
        var result = await new CorpusImportService().ImportLexicoAsVocabularyTabAsync(
            new TxtCorpusImportRequest(input, temp, true, "auteur", "token"));
        AssertTable("lexico", temp, result);
    }

    // CleanCorpus wraps a plain text file as XML in the encoding it is read and written in.
    [Fact]
    public void TaggedTextFileDeclaresTheEncodingItIsWrittenIn()
    {
        var path = Path.Combine(_dir, "latin1.txt");
        // The text is written in Latin-1 and holds é and û, so it only round-trips if the XML
        // wrapper declares that encoding; the expected value omits the written trailing newline.
        File.WriteAllText(path, Parts[2].Text + "\n", Encoding.Latin1);
        CleanCorpus.AddXmlTagsToTxtFile(path, "ISO-8859-1");
        Assert.Equal(Parts[2].Text, System.Xml.Linq.XDocument.Load(path).Root!.Element("text")!.Value);
    }
}
