/*
 * Applies cleanup to each top-level .txt and .xml file in a directory, recording per-file failures
 * instead of stopping. For each file, progress is reported first. An XML file is then validated,
 * CorpusCleaner.TreatCorpus runs, and the file is tokenized. Its unknown words are reduced to
 * single tokens and passed to FileManager.CuttingLines. Cancellation is checked before each file,
 * and one cleaner and one tokenizer serve all files.
 */
namespace TextObserver.Core;

public sealed class CleanerTreatmentService
{
    /// <summary>
    /// Convenience overload with no progress reporting and no cancellation.
    /// </summary>
    public CleanerTreatmentResult TreatDirectory(string directoryPath, string encoding = "UTF-8")
    {
        return TreatDirectory(directoryPath, encoding, progress: null, cancellationToken: default);
    }

    public CleanerTreatmentResult TreatDirectory(
        string directoryPath,
        string encoding,
        IProgress<CleanerTreatmentProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            throw new ArgumentException("Directory path is required.", nameof(directoryPath));

        if (!Directory.Exists(directoryPath))
            throw new DirectoryNotFoundException(directoryPath);

        List<string> supportedFiles = Directory.GetFiles(directoryPath)
            .Where(static f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                               f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .ToList();

        CorpusCleaner cleaner = new();
        CleaningTokenizer tokenizer = new();
        List<string> errors = new();
        int filesTreated = 0;
        int filesFailed = 0;
        int total = supportedFiles.Count;
        int index = 0;

        foreach (string filePath in supportedFiles)
        {
            // This check sits outside the try, so cancellation propagates to the caller instead of
            // being counted as a failure, and no result is returned.
            cancellationToken.ThrowIfCancellationRequested();
            index++;

            if (progress is not null)
            {
                // The percent is round(index * 100 / total), so file 2 of 3 gives 66.67 → 67. It
                // is sent before the file is processed, so the last file already reports 100.
                progress.Report(new CleanerTreatmentProgress(
                    Path.GetFileName(filePath),
                    index,
                    total,
                    total == 0 ? 100 : (int)Math.Round(index * 100d / total)));
            }

            // Any exception from validation, treatment, tokenizing or cutting marks the file
            // failed as "name: message" and skips its remaining steps. Invalid XML therefore never
            // reaches TreatCorpus.
            try
            {
                FileInfo fileInfo = new(filePath);
                if (fileInfo.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                    FileManager.ValidateXmlFile(fileInfo.FullName);

                cleaner.TreatCorpus(fileInfo, encoding);

                // Tokenizing happens after TreatCorpus has run on the file.
                var tokenized = tokenizer.AnalyzeFile(fileInfo.FullName, encoding);
                string[] tokensToRemove = ResolveTreatmentTokens(tokenized.UnknownWords.Keys);
                FileManager.CuttingLines(fileInfo, encoding, tokensToRemove);

                filesTreated++;
            }
            catch (Exception ex)
            {
                filesFailed++;
                errors.Add(Path.GetFileName(filePath) + ": " + ex.Message);
            }
        }

        // A final 100 report with an empty name is sent even when no files matched.
        if (progress is not null)
            progress.Report(new CleanerTreatmentProgress(string.Empty, total, total, 100));

        return new CleanerTreatmentResult(filesTreated, filesFailed, errors);
    }

    /// <summary>
    /// Skips blank tokens, drops one leading ']', and keeps only the text before the first space.
    /// For example, "]foo bar" gives "foo". A space at index 0 keeps the whole token, and
    /// duplicates are kept.
    /// </summary>
    private static string[] ResolveTreatmentTokens(IEnumerable<string> tokens)
    {
        List<string> tokensToRemove = new();

        foreach (string token in tokens)
        {
            if (string.IsNullOrWhiteSpace(token))
                continue;

            string candidateToken = token;

            if (candidateToken.StartsWith("]", StringComparison.Ordinal))
                candidateToken = candidateToken[1..];

            int firstSpace = candidateToken.IndexOf(' ');
            if (firstSpace > 0)
                tokensToRemove.Add(candidateToken[..firstSpace]);
            else
                tokensToRemove.Add(candidateToken);
        }

        return tokensToRemove.ToArray();
    }
}
