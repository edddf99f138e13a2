using System.Text.RegularExpressions;
using TextObserver.Core.Cwb;

namespace TextObserver.Core;

/// <summary>
/// Folder import into CWB: every .txt file under the root is cleaned and encoded as its own corpus (id = file name);
/// the registry entries stay pending in the manager until <see cref="CwbCorpusManager.SaveChanges"/>.
/// </summary>
public static class V2Ingest
{
    public sealed record BuiltCorpus(string CorpusId, string RelativePath);
    public sealed record FailedFile(string RelativePath, string Message);
    public sealed record Outcome(IReadOnlyList<BuiltCorpus> Built, IReadOnlyList<FailedFile> Failed, CleaningReport CleaningReport);

    public static async Task<Outcome> ImportFolderAsync(CwbCorpusManager manager, CwbInstallation install, string root, CancellationToken cancellationToken)
    {
        var files = Directory.GetFiles(root, "*.txt", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList();
        var indexer = new CwbIndexer(Path.GetDirectoryName(install.CqpPath) ?? string.Empty,
            Path.Combine(install.WorkingDirectory, "corpora"), manager.PendingRegistryPath);
        var built = new List<BuiltCorpus>();
        var failed = new List<FailedFile>();
        var findings = new List<CleaningFinding>();
        var lines = 0;
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(root, file);
            var stem = Regex.Replace(Path.GetFileNameWithoutExtension(file).ToUpperInvariant(), "[^A-Z0-9_]", "_");
            var corpusId = stem[..Math.Min(20, stem.Length)];
            var staging = Directory.CreateTempSubdirectory("textobserver-ingest-").FullName;
            try
            {
                var report = CorpusCleanerService.AnalyzeFile(file);
                findings.AddRange(report.Findings);
                lines += report.LineCount;
                CorpusCleanerService.CleanFile(file, new CleaningOptions(), Path.Combine(staging, Path.GetFileName(file)));
                await indexer.IndexAsync(corpusId, staging, string.Empty, null, cancellationToken);
                built.Add(new BuiltCorpus(corpusId, relative));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed.Add(new FailedFile(relative, ex.Message));
            }
            finally
            {
                try { Directory.Delete(staging, true); } catch { /* ignore */ }
            }
        }
        // Findings of the same rule add up over the files (their line numbers stay per file).
        var merged = findings.GroupBy(f => f.RuleId)
            .Select(g => new CleaningFinding(g.Key, g.Sum(f => f.Count), g.SelectMany(f => f.Lines).ToList()))
            .OrderByDescending(f => f.Count).ToList();
        return new Outcome(built, failed, new CleaningReport(merged, lines));
    }
}
