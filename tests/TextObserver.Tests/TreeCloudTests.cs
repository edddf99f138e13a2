/*
 * Exercises the tree-cloud pipeline: TreeCloudService.GenerateAsync end to end on small English
 * texts, the SVG renderer on two hand-built nodes, and the graph layout on a fixed distance
 * matrix. Inputs go into a per-test temp directory. Expectations are recomputed independently: the
 * taxa as the most frequent non-stopwords with ordinal tie-breaking, the Newick leaves with a
 * regex, and tree distances by walking parent links. Further tests check the exception type for
 * bad requests, stopword removal, how each input type reads its lines, and that joining recovers
 * an additive distance matrix.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SkiaSharp;
using TextObserver.Core.Analysis;
using TextObserver.Core.TreeCloud;
using Xunit;

namespace TextObserver.Tests;

public sealed class TreeCloudTests : IDisposable
{
    /// <summary>
    /// Each sentence has its own theme, so words co-occur inside a sentence but not across
    /// sentences.
    /// </summary>
    private const string Themes =
        "The boat leaves the harbour and the fishermen cast the nets into the sea for the fish.\n" +
        "The rain falls on the garden and the flowers grow in the soil of the garden.\n" +
        "The train leaves the station and the workers go to the office in the city.\n";

    private readonly string _dir = Directory.CreateTempSubdirectory("treecloud").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Reads the embedded resource whose name ends in stopwords_en.txt; Single fails the test
    /// unless exactly one resource matches. Lines are trimmed and empty lines dropped.
    /// </summary>
    private static HashSet<string> EnglishStopwords()
    {
        var assembly = typeof(TreeCloudService).Assembly;
        using var stream = assembly.GetManifestResourceStream(
            assembly.GetManifestResourceNames().Single(name => name.EndsWith("stopwords_en.txt")))!;
        return new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
    }

    /// <summary>
    /// Takes each name that follows "(" or "," up to the next structural character:
    /// "((a:1,b:2):1,c:1);" yields a, b and c, while labels after ")" are not matched.
    /// </summary>
    private static string[] Leaves(string newick) =>
        Regex.Matches(newick, @"[(,]([^(),:;]+)").Select(match => match.Groups[1].Value).ToArray();

    [Fact]
    public async Task WindowRunWritesClusterTextSvgPdfAndJpeg()
    {
        // Eight copies multiply every count by eight, so the ranking computed below from a single
        // copy still holds.
        var input = Write("themes.txt", string.Concat(Enumerable.Repeat(Themes, 8)));
        // The settings TreeCloudWindow sends for its first input type, with PDF and JPEG ticked.
        var result = await new TreeCloudService().GenerateAsync(new TreeCloudRequest(
            input, TreeCloudInputType.Text, WindowSize: 10, StepSize: 2, NumberOfTaxa: 12, RemoveStopwords: true,
            Language: "English", ColorMode: "Phrase ID", OutputDirectory: _dir, ExportPdf: true, ExportJpeg: true, JpegQuality: 95));

        var stop = EnglishStopwords();
        // Split(null) splits on whitespace only, so a sentence-final word such as "fish." keeps
        // its period. Words are ordered by count, then ordinally, and the first 12 are kept.
        var expected = Themes.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(token => !stop.Contains(token)).GroupBy(token => token)
            .OrderByDescending(group => group.Count()).ThenBy(group => group.Key, StringComparer.Ordinal)
            .Take(12).Select(group => group.Key).ToArray();
        Assert.Equal(expected, result.Taxa);
        // Leaf order in the tree differs from rank order, so both sides are sorted before
        // comparison.
        Assert.Equal(expected.Order(), Leaves(File.ReadAllText(result.NewickPath)).Order());
        var svg = XDocument.Load(result.SvgPath).Descendants().ToList();
        // Every SVG text element must be exactly one leaf label.
        Assert.Equal(expected.Order(), svg.Where(e => e.Name.LocalName == "text").Select(e => e.Value).Order());
        // The edges are drawn: a grey stroke one unit wide.
        Assert.All(svg.Where(e => e.Name.LocalName == "path"), edge =>
            Assert.Equal(("gray", "1"), (edge.Attribute("stroke")!.Value, edge.Attribute("stroke-width")!.Value)));
        Assert.StartsWith("%PDF", File.ReadAllText(result.PdfPath!));
        using var jpeg = SKBitmap.Decode(result.JpegPath);
        // The JPEG must decode and exceed 100 pixels in each direction.
        Assert.True(jpeg.Width > 100 && jpeg.Height > 100);
    }

    // A tree laid out around the origin: the box spans it, and a label takes its colour and the matrix the drag script moves.
    [Fact]
    public void SvgBoxSpansTheTreeAndLabelsAreColouredAndDraggable()
    {
        // The extremes are the root start (-120, -80) and the leaf end (200, 40). The expected
        // viewBox adds 50 units on each side: x from -170 and y from -130, width 320 + 100 = 420
        // and height 120 + 100 = 220.
        var nodes = new List<TreeNode>
        {
            new() { Name = "root", StartX = -120, StartY = -80, PathAttr = "M -120 -80 L 0 0" },
            new() { Name = "sea", IsLeaf = true, EndX = 200, EndY = 40, FontColor = "rgb(0, 0, 255)" },
        };
        var svg = TreeCloudSvgRenderer.RenderSvg(nodes, "gray").Root!;
        Assert.Equal("-170 -130 420 220", svg.Attribute("viewBox")!.Value);
        var label = svg.Elements().Single(e => e.Name.LocalName == "text");
        Assert.Equal("rgb(0, 0, 255)", label.Attribute("fill")!.Value);
        // Labels start with the identity matrix.
        Assert.Equal("matrix(1 0 0 1 0 0)", label.Attribute("transform")!.Value);
    }

    [Theory]
    [InlineData(" ", "Jaccard", typeof(ArgumentException))]
    [InlineData("missing.txt", "Jaccard", typeof(FileNotFoundException))]
    [InlineData("themes.txt", "NS", typeof(NotSupportedException))]
    public async Task BadInputGivesTheServiceError(string name, string formula, Type error)
    {
        Write("themes.txt", Themes);
        // A blank name is passed as is and must give ArgumentException. Other names are joined to
        // the directory: missing.txt gives FileNotFoundException, and the existing file with
        // formula "NS" gives NotSupportedException.
        var path = string.IsNullOrWhiteSpace(name) ? name : Path.Combine(_dir, name);
        await Assert.ThrowsAsync(error, () => new TreeCloudService().GenerateAsync(
            new TreeCloudRequest(path, Formula: formula, OutputDirectory: _dir)));
    }

    [Theory]
    [InlineData(true, null, "the", "sea")]
    [InlineData(false, null, null, "the")]
    [InlineData(true, "sea\ngarden\n", "garden", "the")]
    public async Task StopwordsAreRemovedWhenAsked(bool remove, string? customList, string? absent, string present)
    {
        var input = Write("themes.txt", Themes);
        var custom = customList == null ? null : Write("custom.txt", customList);
        var result = await new TreeCloudService().GenerateAsync(new TreeCloudRequest(
            input, NumberOfTaxa: 40, RemoveStopwords: remove, StopwordsPath: custom, OutputDirectory: _dir));
        // With the built-in list, none of the taxa may be a stopword. The third case expects a
        // custom list to replace the built-in one: "garden" is removed, but "the" is still
        // required.
        if (remove && custom == null)
        {
            Assert.DoesNotContain(result.Taxa, EnglishStopwords().Contains);
        }
        if (absent != null)
        {
            Assert.DoesNotContain(absent, result.Taxa);
        }
        Assert.Contains(present, result.Taxa);
    }

    // Token Locating with a word outside the cloud still draws the cloud.
    [Fact]
    public async Task TokenLocatingWithAWordOutsideTheCloudStillDrawsIt()
    {
        var input = Write("themes.txt", Themes);
        var result = await new TreeCloudService().GenerateAsync(new TreeCloudRequest(
            input, LocatePattern: "zebra", ColorMode: "Token Locating", OutputDirectory: _dir));
        Assert.Contains("garden", result.Taxa);
    }

    [Theory]
    [InlineData(TreeCloudInputType.Text, "boat harbour sea")]
    [InlineData(TreeCloudInputType.Concordance, "boat harbour sea")]
    [InlineData(TreeCloudInputType.UnitexHtmlConcordance, "fish nets")]
    public async Task InputTypesReadTheirOwnLines(TreeCloudInputType type, string words)
    {
        // Plain text drops every tag with what it encloses; a Unitex concordance keeps only <S> rows.
        var input = Write("conc.html", "<S><td>fish</td><td>nets</td></S>\nboat harbour" + string.Concat(Enumerable.Repeat(" the", 12)) + " sea\n");
        var result = await new TreeCloudService().GenerateAsync(new TreeCloudRequest(input, type, OutputDirectory: _dir));
        Assert.Equal(words.Split(' '), result.Taxa.Order());
        // The regex collects every branch length after ":". For concordances all lengths must be
        // zero; for plain text at least one must be nonzero.
        var newick = File.ReadAllText(result.NewickPath);
        // Concordances are scored per text, where all words co-occur; plain text by windows, which "sea" is too far to share.
        Assert.Equal(type != TreeCloudInputType.Text, Regex.Matches(newick, @":([\d.]+)").All(m => double.Parse(m.Groups[1].Value) == 0));
    }

    [Fact]
    public async Task TreeJoinsTheClosestWordsAndKeepsTheDistances()
    {
        // An additive distance for the tree ((a:1,b:2):1,(c:1,d:3)); joining must find it again.
        string[] names = ["a", "b", "c", "d"];
        // Path sums in that tree: a–b 1+2=3, a–c 1+1+1=3, a–d 1+1+3=5, b–c 2+1+1=4, b–d 2+1+3=6,
        // c–d 1+3=4.
        double[][] d = [[0, 3, 3, 5], [3, 0, 4, 6], [3, 4, 0, 4], [5, 6, 4, 0]];
        var nodes = names.Select((name, i) => new TreeNode { Name = name, IsLeaf = true, Id = i }).ToList();
        var layout = new TreeCloudGraphLayout(nodes);
        layout.BuildClusterLines(d.Select(row => row.ToList()).ToList(), names.ToList());
        // The loops below treat laidOut[0] to laidOut[3] as the leaves a to d in input order.
        var laidOut = layout.BuildNodes();
        // With four taxa the joining ties between the two pairs and takes a and b first; c then joins them.
        Assert.Equal(2, new TreeCloudClusterIdentifier().CountMeaningfulClusteredKeywords(laidOut, 4));

        // Maps each child to its parent; the root has no entry, so Up ends there.
        var parent = laidOut.SelectMany(node => node.ChildNodes.Select(child => (child, node))).ToDictionary(p => p.child, p => p.node);
        List<TreeNode> Up(TreeNode node) => parent.TryGetValue(node, out var p) ? [node, .. Up(p)] : [node];
        for (int i = 0; i < 4; i++)
        {
            for (int j = i + 1; j < 4; j++)
            {
                var (left, right) = (Up(laidOut[i]), Up(laidOut[j]));
                var common = left.Intersect(right).ToHashSet();
                // Nodes shared by both ancestor chains lie at or above the lowest common ancestor
                // and are dropped. The remaining lengths sum to the leaf distance: for a and d, 1
                // + 1 + 3 + 0 = 5, to six decimal places.
                double path = left.Concat(right).Where(node => !common.Contains(node)).Sum(node => node.Length);
                Assert.Equal(d[i][j], path, 6);
            }
        }
        Assert.Same(parent[laidOut[0]], parent[laidOut[1]]);

        // Each edge starts where its parent ends, at an angle in [0, 2π), with a length in proportion to its branch.
        var scales = parent.Keys.Where(node => node.Length > 0).Select(node =>
            Math.Sqrt(Math.Pow(node.EndX - node.StartX, 2) + Math.Pow(node.EndY - node.StartY, 2)) / node.Length).ToList();
        Assert.All(scales, scale => Assert.Equal(scales[0], scale, 6));
        Assert.All(parent, p => Assert.Equal((p.Value.EndX, p.Value.EndY), (p.Key.StartX, p.Key.StartY)));
        Assert.All(parent.Keys, node => Assert.InRange(node.Angle, 0, 2 * Math.PI));

        // Through the service: words that share every window join before words that share none.
        var input = Write("pairs.txt", string.Concat(Enumerable.Range(0, 6).Select(i =>
            $"alpha beta {string.Join(" ", Enumerable.Range(0, 12).Select(k => $"f{i}x{k}"))} gamma delta {string.Join(" ", Enumerable.Range(0, 12).Select(k => $"g{i}x{k}"))} ")));
        var result = await new TreeCloudService().GenerateAsync(new TreeCloudRequest(input, NumberOfTaxa: 4, RemoveStopwords: false, OutputDirectory: _dir));
        var newick = File.ReadAllText(result.NewickPath);
        // Alpha and beta must form a cherry with no nesting inside, and gamma and delta likewise.
        Assert.Matches(@"\((alpha|beta):[^,()]+,(alpha|beta):[^,()]+\)", newick);
        Assert.Matches(@"\((gamma|delta):[^,()]+,(gamma|delta):[^,()]+\)", newick);
    }
}
