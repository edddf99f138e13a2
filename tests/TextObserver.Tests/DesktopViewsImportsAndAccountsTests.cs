using System.Text.RegularExpressions;
using System.Xml.Linq;
using d;
using Microsoft.Extensions.DependencyInjection;
using TextObserver.Core;
using TextObserver.Core.Auth;
using TextObserver.Core.Importing;
using TextObserver.Core.Updates;
using TextObserver.Core.Workspaces;
using TextObserver.R;

namespace TextObserver.Tests;

// Desktop jobs run through their Core code as the WPF handlers call it.
public sealed class DesktopViewsImportsAndAccountsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("desktop-jobs-b-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Lower-cases the text and splits on spaces, periods and commas, dropping empties, so "roi."
    /// counts as roi.
    /// </summary>
    private static string[] Words(string text) => text.ToLowerInvariant().Split([' ', '.', ','], StringSplitOptions.RemoveEmptyEntries);

    private static readonly (string Act, string Scene, string Text)[] Play =
    [
        ("I", "1", "Le roi parle. La reine écoute le roi."),
        ("I", "2", "La reine parle au peuple."),
        ("I", "3", string.Join(' ', Enumerable.Repeat("le fou chante la nuit et le roi dort", 8))),
        ("II", "1", "Le peuple attend."),
        ("II", "2", "Le fou rit."),
        ("II", "3", "La nuit tombe sur le roi."),
    ];

    private string PlayXml()
    {
        var path = Path.Combine(_dir, "play.xml");
        // XElement escapes the text. Each text carries act and scene attributes but no token tags,
        // so the corpus is untagged.
        File.WriteAllText(path, new XElement("corpus", Play.Select(p => new XElement("text", new XAttribute("act", p.Act), new XAttribute("scene", p.Scene), p.Text))).ToString());
        return path;
    }

    // MainWindow: EvaluateSemanticZoom -> SemanticZoomController.Update -> DrillInto (LoadDrillFineAsync, FilterFor,
    // AvailableSubVariables, BuildAndMaterialize, R CA on the probe file) -> ConfirmEnter; zooming out -> ExitPartition.
    [Fact]
    public async Task DrillDownIntoAPartAndZoomBackOut()
    {
        var zoom = new SemanticZoomController(new SemanticZoomController.Options { EnterZoom = 12, ExitZoom = 0.55, EnterRadiusPixels = 65 });
        Assert.Equal(SemanticZoomController.Decision.Enter, zoom.Update(12, "I", 40));
        var fine = PartitionDrillDown.LoadFine(PlayXml());
        var path = new List<PartitionDrillDown.Filter> { new("act", zoom.PendingPart!) };
        var available = PartitionDrillDown.AvailableSubVariables(fine.Segments, path);
        Assert.Equal([new PartitionDrillDown.SubVariable("scene", 3)], available);

        var (built, probe) = PartitionDrillDown.BuildAndMaterialize(fine, path, available[0].Attribute);
        var actI = Play.Where(p => p.Act == "I").ToArray();
        Assert.Equal(["1", "2", "3"], built.Table.ColumnNames);
        Assert.Equal(actI.Sum(p => Words(p.Text).Length), built.TokenCount);
        // roi occurs 2, 0 and 8 times in the scenes of act I.
        Assert.Equal(actI.Select(p => Words(p.Text).Count(w => w == "roi")), built.Table.Rows.Single(r => r.Signature == "roi").Counts);
        var ca = await new RScriptAnalysisService().RunCorrespondenceAnalysisAsync(new AnalysisRequest(probe!, 2000, 1));
        // The probe file serves only R and is removed once read.
        File.Delete(probe!);
        Assert.Equal(["1", "2", "3"], ca.ColumnLabels);
        zoom.ConfirmEnter("I");

        // One level down, the scenes have no subvariable left: the piece is cut into slices, or refused when too thin.
        var scene2 = path.Append(new("scene", "2")).ToList();
        Assert.Empty(PartitionDrillDown.AvailableSubVariables(fine.Segments, scene2));
        // Scene 2 has five words: its table is built, but no probe file is written.
        var (thin, none) = PartitionDrillDown.BuildAndMaterialize(fine, scene2, "whole corpus");
        Assert.Null(none);
        Assert.Equal(Words(actI[1].Text).Length, thin.TokenCount);
        // Scene 3's 80 words are cut into three slices labelled "k/3", and its eight roi survive
        // the cut.
        var (slices, sliceFile) = PartitionDrillDown.BuildAndMaterialize(fine, [.. path, new("scene", "3")], "whole corpus");
        File.Delete(sliceFile!);
        Assert.Equal(["1/3", "2/3", "3/3"], slices.Table.ColumnNames);
        Assert.Equal(8, slices.Table.Rows.Single(r => r.Signature == "roi").Counts.Sum());

        // Zooming below ExitZoom asks to leave; confirming returns to level 0.
        Assert.Equal(SemanticZoomController.Decision.Exit, zoom.Update(0.5, "I", 10));
        zoom.ConfirmExit();
        Assert.Equal(0, zoom.Level);
    }

    /// <summary>
    /// Eigenvalues and labels are fixed, so only the coordinates vary between clouds.
    /// </summary>
    private static AnalysisResult Cloud(double[][] rows, double[][] cols) =>
        new([0.5, 0.3, 0.1], rows, cols, ["a", "b", "c", "d"], ["P1", "P2", "P3"]);

    // BuildInterpolatedSequence_Click: one CA per window of the first k columns, then AlignSequenceToNewest;
    // the morph pairs labels (CloudTransitionPlan); the config window unchecks steps; pinned layers realign.
    [Fact]
    public async Task SequenceOfWindowsAlignsOnTheNewestAndLayersRealign()
    {
        var source = new VocabularyTable { PropertiesName = "word" };
        source.ColumnNames.AddRange(["P1", "P2", "P3", "P4"]);
        int[][] counts = [[10, 2, 1, 4], [3, 9, 2, 1], [1, 2, 12, 5], [4, 7, 3, 9], [2, 1, 6, 2], [5, 5, 5, 1]];
        string[] words = ["maison", "chat", "lune", "mer", "ciel", "pont"];
        for (var i = 0; i < words.Length; i++) source.Rows.Add(new VocabularyRow { Signature = words[i], Counts = counts[i], Selected = true });

        var datasets = new List<AnalysisResult>();
        var sequence = new InterpolationSequence();
        // Windows of the first 3 columns and of all 4, oldest first.
        for (var k = 3; k <= 4; k++)
        {
            // Each window works on a clone; the count check after the loop shows the source keeps
            // its four columns.
            var sub = source.CloneTable();
            if (k < 4) sub.RemoveColumns(k, 3);
            var temp = Path.Combine(_dir, $"window{k}.txt");
            sub.ExportToTabFile(temp);
            datasets.Add(await new RScriptAnalysisService().RunCorrespondenceAnalysisAsync(new AnalysisRequest(temp, 2000, 1)));
            sequence.Add(true);
        }
        Assert.Equal(4, source.ColumnNames.Count);

        // Aligning can only bring the common points closer in the displayed xy plane.
        static double Gap(AnalysisResult a, AnalysisResult b) => a.RowLabels.Select((l, i) => (Array.IndexOf(b.RowLabels, l), i))
            .Sum(p => Math.Pow(a.RowCoordinates[p.i][0] - b.RowCoordinates[p.Item1][0], 2) + Math.Pow(a.RowCoordinates[p.i][1] - b.RowCoordinates[p.Item1][1], 2));
        // The common points are the six forms plus P1 to P3; P4 exists only in the newest window.
        var aligned = CloudAlignment.Align(datasets[^1], datasets[0], 0, 1, 2, out var adjustment);
        Assert.Equal(words.Length + 3, adjustment.CommonPoints);
        // The small tolerance absorbs rounding when the clouds already coincide.
        Assert.True(Gap(datasets[^1], aligned) <= Gap(datasets[^1], datasets[0]) + 1e-12);

        var rows = CloudTransitionPlan.Pair(aligned.RowLabels, datasets[^1].RowLabels);
        var cols = CloudTransitionPlan.Pair(aligned.ColumnLabels, datasets[^1].ColumnLabels);
        Assert.Equal(words.Length, rows.StableCount);
        // P4 is the only column entering between the two windows.
        Assert.Equal([Array.IndexOf(datasets[^1].ColumnLabels, "P4")], cols.AppearingTo);

        sequence.Add(cycleNext: true);
        sequence.SetActive(1, false);
        Assert.Equal([0, 2], sequence.ActiveIndices);
        // With step 1 unchecked, moving on from 2 wraps to 0, and the active step before 2 is 0.
        Assert.Equal(0, sequence.NextActive(2));
        Assert.Equal(0, sequence.ActiveBefore(2));

        // A pinned copy realigns on a mirrored current cloud (MirrorCloudLayers / AlignLayer).
        var layer = CloudAlignment.Copy(datasets[^1]);
        var mirrored = CloudAlignment.MirrorDimension(datasets[^1], 0);
        // Checks the first coordinate is nonzero, so the mirror is visible.
        Assert.NotEqual(mirrored.RowCoordinates[0][0], datasets[^1].RowCoordinates[0][0]);
        var realigned = CloudAlignment.Align(mirrored, layer, 0, 1, 2, out var layerAdjustment);
        // Only the x mirror is undone, with no rotation.
        Assert.True(layerAdjustment is { FlipX: true, FlipY: false, FlipZ: false, RotationDegrees: 0 });
        Assert.True(CloudAlignment.SameCloud(mirrored, realigned));
    }

    // AlignLayer's measure: any rotation of the xy plane, with or without an x mirror and a z mirror, is undone.
    [Theory]
    [InlineData(30, false, false)]
    [InlineData(-60, true, false)]
    [InlineData(150, false, true)]
    [InlineData(-170, true, true)]
    public void AlignmentUndoesRotationsAndMirrors(double degrees, bool mirrorX, bool mirrorZ)
    {
        double[][] rows = [[1, 0.2, 0.5], [-0.4, 1.1, -0.3], [0.3, -0.9, 0.7], [-1.2, -0.1, -0.2]];
        double[][] cols = [[0.8, 0.6, 0.1], [-0.7, 0.2, -0.4], [0.1, -0.5, 0.3]];
        var reference = Cloud(rows, cols);
        double t = degrees * Math.PI / 180;
        double[] Move(double[] c)
        {
            double x = mirrorX ? -c[0] : c[0];
            // x is mirrored before the xy rotation; z is mirrored on its own.
            return [x * Math.Cos(t) - c[1] * Math.Sin(t), x * Math.Sin(t) + c[1] * Math.Cos(t), mirrorZ ? -c[2] : c[2]];
        }
        var other = Cloud([.. rows.Select(Move)], [.. cols.Select(Move)]);
        var aligned = CloudAlignment.Align(reference, other, 0, 1, 2, out var adjustment);
        // A half-turn equals mirroring both x and y, so a turn beyond 90° can be reported as a
        // smaller angle plus those flips.
        Assert.True(Math.Abs(adjustment.RotationDegrees) <= 90);
        // z comes out mirrored only when it was mirrored on input.
        Assert.Equal(mirrorZ, adjustment.FlipZ);
        for (var i = 0; i < rows.Length; i++)
            for (var j = 0; j < 3; j++)
                Assert.Equal(rows[i][j], aligned.RowCoordinates[i][j], 9);
    }

    // GraphVizWindow.Render_Click: ToDot(GraphFromLines(pole, WithAncestors(filtered, all), 120, useScore)) -> RenderAsync svg, png.
    [Fact]
    public async Task CooccurrenceGraphIsDrawnByGraphviz()
    {
        CooccurrenceLine[] all =
        [
            new("reine", 5, 9, 2.5, 1.2), new("peuple", 3, 6, 1.5, 2.0),
            new("parle", 2, 4, 1.0, 1.0, 2, "reine"), new("attend", 1, 2, 0.5, 1.5, 3, "parle"),
        ];
        // Ancestors are followed through each line's parent form and listed from the root down.
        var lines = RecursiveCooccurrenceService.WithAncestors([all[3]], all);
        Assert.Equal(["reine", "parle", "attend"], lines.Select(l => l.Token));
        // roi is the pole: the graph starts from it and links to reine.
        var dot = RecursiveCooccurrenceService.ToDot(RecursiveCooccurrenceService.GraphFromLines("roi", lines, 120, false));
        // Graphviz must be installed for this test to pass.
        Assert.True(GraphVizService.IsAvailable());

        var service = new GraphVizService();
        var svg = XDocument.Parse(System.Text.Encoding.UTF8.GetString(await service.RenderAsync(dot, "svg", GraphVizLayout.Sfdp)));
        XNamespace ns = "http://www.w3.org/2000/svg";
        // Graphviz SVG wraps each node and edge in a g element of that class, whose title holds
        // its name; edges read "a->b".
        string[] Titles(string cls) => [.. svg.Descendants(ns + "g").Where(g => (string?)g.Attribute("class") == cls).Select(g => g.Element(ns + "title")!.Value)];
        Assert.Equal(["roi", "reine", "parle", "attend"], Titles("node"));
        Assert.Equal(["roi->reine", "reine->parle", "parle->attend"], Titles("edge"));
        var png = await service.RenderAsync(dot, "png", GraphVizLayout.Sfdp);
        // The first four bytes of the PNG signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);

        // Malformed DOT surfaces as an exception naming dot's exit code.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.RenderAsync("digraph { a -> }", "svg"));
        Assert.Contains("dot exited with code", error.Message);
    }

    // LexicalTableFilesRunner.OfferAsync: detected partition variables, the single property of an untagged corpus,
    // LexicalTableSetBuilder.Build, then the report (written tables and skipped pairs).
    [Fact]
    public void LexicalTableSetWritesOneTablePerPartition()
    {
        var corpus = PlayXml();
        var detected = new CorpusImportService().DetectXmlPartitionVariables(corpus);
        // The variables are detected in this order: scene, then act.
        Assert.Equal(["scene", "act"], detected);
        Assert.False(TreeTaggerPipeline.LooksTagged(corpus));
        var outDir = Path.Combine(_dir, "tables");
        var report = LexicalTableSetBuilder.Build(new LexicalTableSetBuilder.Request(corpus, detected, [TaggedProperty.Word], outDir, null));

        // act, with two values, is reported as skipped; scene, with three, gets the only table.
        var written = Assert.Single(report.Files);
        Assert.Equal(("scene", 3), (written.Partition, written.Columns));
        Assert.Equal(("act", "word"), (report.Skipped.Single().Partition, report.Skipped.Single().Property));
        // The file name joins the upper-cased corpus stem, the text element, the partition and the
        // property.
        Assert.Equal(Path.Combine(outDir, "PLAY_text_scene_word.tab"), written.Path);
        var table = VocabularyTable.LoadFromTabFile(written.Path);
        var expected = new[] { "1", "2", "3" }.Select(s => Play.Where(p => p.Scene == s).Sum(p => Words(p.Text).Count(w => w == "roi")));
        Assert.Equal(expected, table.Rows.Single(r => r.Signature == "roi").Counts);
        // One row per distinct lower-cased word.
        Assert.Equal(Play.SelectMany(p => Words(p.Text)).Distinct().Count(), written.Rows);

        Assert.Equal("Corpus file not found.", Assert.Throws<FileNotFoundException>(() => LexicalTableSetBuilder.Build(new(Path.Combine(_dir, "none.xml"), detected, [], outDir))).Message);
    }

    // ThematicListPanel: the forms picked in the grid are saved as a .lis list, loaded back and sent to the mark regex.
    [Fact]
    public void ThematicListSavesLoadsAndMarks()
    {
        var file = Path.Combine(_dir, "themes");
        // Saving trims entries, drops the empty one and the case-duplicate Roi, and keeps order.
        ThematicList.Save(file, ["roi", " reine ", "", "Roi", "c.-à-d."]);
        var forms = ThematicList.Load(ThematicList.EnsureExtension(file));
        Assert.Equal(["roi", "reine", "c.-à-d."], forms);
        // ToRegex gives one pattern per line.
        var marks = ThematicList.ToRegex(forms).Split(Environment.NewLine).Select(p => new Regex(p)).ToArray();
        Assert.All(forms, f => Assert.Contains(marks, r => r.IsMatch(f)));
        Assert.DoesNotContain(marks, r => r.IsMatch("royaume") || r.IsMatch("cxd-à-d."));
    }

    // ImportLexico_Click: new LexicoLexicalTableImporter().LoadDataFromFile(file); a bad file gives false (the window's warning).
    [Fact]
    public void LexicoTableImportsAndBadFilesAreRefused()
    {
        var file = Path.Combine(_dir, "lexico.txt");
        // The table has columns A, B and C. Maison and MAISON merge into maison, [2, 0, 1] + [1,
        // 1, 0] = [3, 1, 1]; lune counts nothing.
        File.WriteAllLines(file, ["[%GT:FORMES]", "4\t3", "id\tA\tB\tC", "-", "-",
            "1\tf\tMaison\t2\t0\t1", "2\tf\tchat\t1\t3\t0", "3\tf\tMAISON\t1\t1\t0", "4\tf\tlune\t0\t0\t0"]);
        var importer = new LexicoLexicalTableImporter();
        Assert.True(importer.LoadDataFromFile(file));
        Assert.Equal("FORMES", importer.Table!.PropertiesName);
        Assert.Equal(["A", "B", "C"], importer.Table.ColumnNames);
        Assert.Equal([3, 1, 1], importer.Table.Rows.Single(r => r.Signature == "maison").Counts);
        // The zero-count form is left unselected.
        Assert.False(importer.Table.Rows.Single(r => r.Signature == "lune").Selected);
        // Loading also writes a tab copy beside the file, which the next importer reads.
        Assert.True(File.Exists(file + TextObserver.Langs.LanguageStd.TAB_EXT));

        // chat totals 4, maison 5 and lune 0; only chat comes out selected.
        var vocabulary = new TXMVocabularyImporter(2, 4);
        Assert.True(vocabulary.LoadDataFromFile(file + TextObserver.Langs.LanguageStd.TAB_EXT));
        Assert.Equal(["chat"], vocabulary.Table!.Rows.Where(r => r.Selected).Select(r => r.Signature));
    }

    // A Lexico OUT.DON table: the descriptor line sets the row number, word and count widths.
    [Fact]
    public void DonTableIsReadFromItsDescriptor()
    {
        var file = Path.Combine(_dir, "out.don");
        // The widths 5, 30 and 6 match X5, W30 and N3X6 in the descriptor line.
        string Row(int n, string word, params int[] counts) => $"{n,-5}{word,-30}" + string.Concat(counts.Select(c => $"{c,6}"));
        File.WriteAllLines(file, ["Auteur: Chapitre", "X5W30 TW5X1 TH3X10 N3X6", Row(0, "maison", 2, 0, 1), Row(1, "chat", 1, 3, 0)]);
        var table = VocabularyTable.LoadFromTabFile(file);
        Assert.Equal([2, 0, 1], table.Rows.Single(r => r.Signature == "maison").Counts);
        // Columns are numbered from 1.
        Assert.Equal(["1", "2", "3"], table.ColumnNames);
    }

    [Theory]
    [InlineData("[%GT:FORMES]\nx\t3\nid\tA\tB\tC\n")]
    [InlineData("[%GT:FORMES]\n")]
    [InlineData(null)]
    public void ImportersRefuseUnreadableInput(string? content)
    {
        var file = Path.Combine(_dir, "bad.txt");
        if (content != null) File.WriteAllText(file, content);
        var lexico = new LexicoLexicalTableImporter();
        Assert.False(lexico.LoadDataFromFile(file));
        // A failed load leaves Table null.
        Assert.Null(lexico.Table);
        Assert.False(new TXMFCAImporter().LoadDataFromFile(file));
    }

    // Workspace tab: WorkspaceNew (SuggestName, Create with a copy), ActivateWorkspace, RefreshWorkspaces (List, Open),
    // PathFor, Forget; opening a plain folder gives its own message.
    [Fact]
    public void WorkspaceIsCreatedListedOpenedAndForgotten()
    {
        var corpus = PlayXml();
        var parent = Directory.CreateDirectory(Path.Combine(_dir, "ws")).FullName;
        var service = new WorkspaceService(Path.Combine(_dir, "recent.json"));
        // Everything from the first dot on is dropped, so play.PT.txt gives play.
        var name = WorkspaceService.SuggestName(Path.Combine(_dir, "play.PT.txt"));
        var first = service.Create(parent, name, corpus, embedCorpus: true);
        // A taken name gets a _2 suffix; without a corpus, nothing resolves.
        var second = service.Create(parent, name, null);
        Assert.Equal(Path.Combine(parent, "play"), first.RootPath);
        Assert.Equal(Path.Combine(parent, "play_2"), second.RootPath);
        Assert.Equal(File.ReadAllText(corpus), File.ReadAllText(first.ResolveSourceCorpus()!));
        Assert.Null(second.ResolveSourceCorpus());

        first.Manifest.MinFrequency = 3;
        first.Save();
        var listed = service.List();
        // second comes first even though first was saved after it.
        Assert.Equal([second.RootPath, first.RootPath], listed.Select(e => e.Path));
        var reopened = service.Open(listed[1].Path);
        Assert.Equal(3, reopened.Manifest.MinFrequency);
        Assert.Equal(Path.Combine(first.RootPath, Workspace.TablesFolder, "t.tab"), reopened.PathFor(WorkspaceFolder.Tables, "t.tab"));
        Assert.True(Directory.Exists(reopened.TablesPath));

        service.Forget(second.RootPath);
        Assert.Equal([first.RootPath], service.List().Select(e => e.Path));
        // Forget removes only the recent entry; the folder stays a workspace.
        Assert.True(WorkspaceService.IsWorkspace(second.RootPath));
        // A folder without workspace.json is refused.
        Assert.Contains("no workspace.json", Assert.Throws<FileNotFoundException>(() => service.Open(parent)).Message);
        Assert.Throws<ArgumentException>(() => service.Create(" ", name, null));
    }

    // What's new: a release's notes are found by the anchor `title: "v|version|"`, whose title quote lies inside the
    // hidden anchor (JW.dpx); with the placeholder anchor no entry can be read, so only the misses are checked here.
    [Fact]
    public void ReleaseNotesAreFoundByVersion()
    {
        var source = "const notes = [{ " + JW.dpx + "5.4.1" + JW.dpy + ", items: [\"ancien\"] }];";
        Assert.Null(ReleaseNotesSource.Extract(source, "6.0"));
        Assert.Null(ReleaseNotesSource.Extract(source, " "));
        Assert.Empty(ReleaseNotesSource.AsManifestNotes(null));
    }

    private static ServiceProvider AuthServices(bool enabled)
    {
        var services = new ServiceCollection();
        // Minimal hashing cost keeps password hashing fast in tests.
        services.AddSingleton(new AuthOptions { Hashing = new PasswordHashingOptions { MemorySize = 1024, Iterations = 1, DegreeOfParallelism = 1 } });
        services.AddSingleton<IUserStore, InMemoryUserStore>();
        services.AddSingleton<IFriendService, InMemoryFriendStore>();
        services.AddSingleton<ISyncService, InMemorySyncService>();
        services.AddSingleton<IShareService, InMemoryShareStore>();
        services.AddSingleton<ITokenStore, InMemoryTokenStore>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<AuthState>();
        var provider = services.BuildServiceProvider();
        var options = provider.GetRequiredService<AuthOptions>();
        // Set on the singleton before any service is resolved, so every service built from this
        // provider sees it.
        options.AuthEnabled = enabled;
        options.Mode = AppMode.Offline;
        return provider;
    }

    // App.OnStartup forces auth off: no login, every token passes, no account can be created, the admin menu stays
    // hidden, Logout only clears the state, and imports record no shared event.
    [Fact]
    public async Task AccountsWithAuthForcedOff()
    {
        using var provider = AuthServices(enabled: false);
        var auth = provider.GetRequiredService<IAuthService>();
        var state = provider.GetRequiredService<AuthState>();
        var users = provider.GetRequiredService<IUserStore>();
        // Even the admin's own credentials (username as password) give no session.
        Assert.Null(await auth.AuthenticateAsync(TestCredentials.AdminUsername(), TestCredentials.AdminUsername()));
        // Any token passes, even an empty one.
        Assert.True(await auth.ValidateTokenAsync(""));
        Assert.False(await auth.CreateAccountAsync("any", "bob", "Bob", "pw", []));
        // The store holds just the seeded admin.
        var admin = Assert.Single(await users.GetAllAsync());
        Assert.Equal([Roles.Admin()], admin.Roles);
        Assert.False(state.IsAuthenticated);
        await auth.LogoutAsync("");
        Assert.Null(state.CurrentUser);
        Assert.Empty(await provider.GetRequiredService<IShareService>().GetEventsForUserAsync(admin.Id));
    }

    // The rules under the account windows once signed in: sessions, friends and shared events.
    [Fact]
    public async Task SessionsFriendsAndSharesFollowTheirRules()
    {
        using var provider = AuthServices(enabled: true);
        var auth = provider.GetRequiredService<IAuthService>();
        var users = provider.GetRequiredService<IUserStore>();
        var tokens = provider.GetRequiredService<ITokenStore>();
        Assert.Null(await auth.AuthenticateAsync(TestCredentials.AdminUsername(), "wrong"));
        var session = await auth.AuthenticateAsync(TestCredentials.AdminUsername(), TestCredentials.AdminUsername());
        var admin = (await auth.GetUserByUsernameAsync(TestCredentials.AdminUsername()))!;
        // Logging in stores exactly one token for the admin.
        Assert.Equal(admin.Id, Assert.Single(await tokens.GetTokensByUserIdAsync(admin.Id)).UserId);
        Assert.True(await auth.ValidateTokenAsync(session!.Token));
        await tokens.SaveTokenAsync(new SessionToken { Token = "old", UserId = admin.Id, ExpiresAt = DateTime.UtcNow.AddMinutes(-1) });
        Assert.False(await auth.ValidateTokenAsync("old"));
        // Validating an expired token also removes it from the store.
        Assert.Null(await tokens.GetTokenAsync("old"));
        await auth.LogoutAsync(session.Token);
        Assert.False(await auth.ValidateTokenAsync(session.Token));

        Assert.True(await users.CreateUserAsync(new User { Username = "bob", DisplayName = "Bob" }, "pw"));
        // Usernames are unique regardless of case.
        Assert.False(await users.CreateUserAsync(new User { Username = "BOB" }, "pw"));
        var bob = (await users.GetByUsernameAsync("bob"))!;
        var friends = provider.GetRequiredService<IFriendService>();
        await friends.SendFriendRequestAsync(admin.Id, bob.Id);
        // FriendsWindow: bob's pending list holds the request; only he, not its sender, can accept it.
        var request = Assert.Single(await friends.GetFriendsAsync(bob.Id), f => f.Status == FriendStatuses.Pending() && f.UserB == bob.Id);
        // The sender's accept is ignored, so the request stays pending.
        await friends.AcceptFriendAsync(request.Id, admin.Id);
        Assert.Equal(FriendStatuses.Pending(), request.Status);
        await friends.AcceptFriendAsync(request.Id, bob.Id);
        Assert.Equal(bob.Id, Assert.Single(await friends.GetFriendsAsync(admin.Id), f => f.Status == FriendStatuses.Accepted()).UserB);
        // Either side can remove the friendship.
        await friends.RemoveFriendAsync(bob.Id, admin.Id);
        Assert.Empty(await friends.GetFriendsAsync(admin.Id));

        var sync = provider.GetRequiredService<ISyncService>();
        var received = new TaskCompletionSource<SharedEvent>();
        // TrySetResult lets later events, such as bob's note, arrive without throwing. The wait
        // below fails after 5 seconds instead of hanging.
        sync.SharedEventReceived += e => received.TrySetResult(e);
        var shares = provider.GetRequiredService<IShareService>();
        await shares.RecordSharedEventAsync(new SharedEvent { OwnerUserId = admin.Id, Type = "generated-table", Permissions = "read" });
        Assert.Equal("generated-table", (await received.Task.WaitAsync(TimeSpan.FromSeconds(5))).Type);
        await shares.RecordSharedEventAsync(new SharedEvent { OwnerUserId = bob.Id, Type = "note" });
        Assert.Equal(["note"], (await shares.GetEventsForUserAsync(bob.Id)).Select(e => e.Type));
        // The admin sees both events, while bob sees only his own.
        Assert.Equal(2, (await shares.GetEventsForUserAsync(admin.Id)).Count());
    }
}
