using TextObserver.Core;
using TextObserver.Core.Importing;
using TextObserver.Langs;

public sealed class DesktopAuditTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("desktop-audit-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void TerminalShowsTheLogTextOfTheUiLanguage()
    {
        var id = Guid.NewGuid().ToString("N");
        // The app logs (French, English), e.g. AppLog.Info("Sortie du terminal effacée.", "Terminal output cleared.").
        AppLog.Info("Sortie " + id, "Output " + id, "Finalisation");
        // The unique id picks this test's entry out of the shared log.
        var entry = AppLog.Snapshot().Single(e => e.Primary.EndsWith(id));
        // Text(true) gives the French text and Text(false) the English.
        Assert.Equal(("Sortie " + id, "Output " + id), (entry.Text(true), entry.Text(false)));
    }

    [Fact]
    public void AstartexImportWritesTheTableTheAppOpensNext()
    {
        var lines = new[] { "forme\tn", "chat\t3", "Chien\t5", "chat\t2" };
        var path = Path.Combine(_dir, "lexique.tsv");
        File.WriteAllLines(path, lines);
        Assert.True(new AstartexLexicalTableImporter().LoadDataFromFile(path));
        var copy = VocabularyTable.LoadFromTabFile(path + LanguageStd.TAB_EXT);
        // Forms merge case-insensitively and their counts add up: chat is 3+2=5 and Chien becomes
        // chien with 5; the header line is skipped.
        var expected = lines.Skip(1).Select(l => l.Split('\t')).GroupBy(c => c[0].ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.Sum(c => int.Parse(c[1])));
        Assert.Equal(expected, copy.Rows.ToDictionary(r => r.Signature, r => r.Total));
        // A missing file returns false rather than throwing.
        Assert.False(new AstartexLexicalTableImporter().LoadDataFromFile(Path.Combine(_dir, "missing.tsv")));
    }
}
