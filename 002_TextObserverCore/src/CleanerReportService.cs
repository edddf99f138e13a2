/*
 * Scans the top-level .txt and .xml files of a directory and builds one flat list of issue entries
 * with a running total. Each file first gets a start-marker entry. An XML file is validated, and
 * if it is invalid it gets one error entry and nothing else. Other files go through
 * CorpusCleaner.Before, and each non-empty line list from it becomes one entry. Then
 * CleaningTokenizer's unknown words become entries once some of them are filtered out. One cleaner
 * and one tokenizer instance serve all files in turn.
 */
namespace TextObserver.Core;

public sealed class CleanerReportService
{
    public CleanerReport AnalyzeDirectory(string directoryPath, string encoding = "UTF-8")
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            throw new ArgumentException("Directory path is required.", nameof(directoryPath));

        if (!Directory.Exists(directoryPath))
            throw new DirectoryNotFoundException(directoryPath);

        List<CleanerIssue> issues = new();
        // Directory.GetFiles does not recurse, so only top-level files are seen. The extension
        // test ignores case, so "A.TXT" is included.
        List<string> supportedFiles = Directory.GetFiles(directoryPath)
            .Where(static f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                               f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .ToList();

        CorpusCleaner cleaner = new();
        CleaningTokenizer tokenizer = new();
        int analyzedFiles = 0;
        int totalIssues = 0;

        foreach (string filePath in supportedFiles)
        {
            analyzedFiles++;
            FileInfo fileInfo = new(filePath);
            // The marker entry has count 0 and is never added to totalIssues, so it shows in the
            // list but not in the sum.
            issues.Add(new CleanerIssue(Path.GetFileName(filePath), "# INICIO # " + Path.GetFileName(filePath), string.Empty, 0));

            if (fileInfo.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    FileManager.ValidateXmlFile(fileInfo.FullName);
                }
                catch (Exception ex)
                {
                    issues.Add(new CleanerIssue(Path.GetFileName(filePath), "# XML INVALIDO #", ex.Message, 1));
                    totalIssues++;
                    // Skips the cleaner and the tokenizer for this file; the invalid XML adds
                    // exactly 1 to the total.
                    continue;
                }
            }

            // The Get*List calls below are read after Before has run on this file, using the same
            // cleaner instance that is reused for every file.
            cleaner.Before(fileInfo, encoding);
            AddIssue(issues, ref totalIssues, Path.GetFileName(filePath), "# TAB #", cleaner.GetTabList());
            AddIssue(issues, ref totalIssues, Path.GetFileName(filePath), "# COMILLAS DOBLES #", cleaner.GetQuotationList());
            AddIssue(issues, ref totalIssues, Path.GetFileName(filePath), "# AMPERSAND #", cleaner.GetAmpersandList());
            AddIssue(issues, ref totalIssues, Path.GetFileName(filePath), "# APOSTROFES SIMPLES #", cleaner.GetApostrophesList());
            AddIssue(issues, ref totalIssues, Path.GetFileName(filePath), "# APOSTROFES DOBLES #", cleaner.GetApostrophesDoublesList());
            AddIssue(issues, ref totalIssues, Path.GetFileName(filePath), "# PUNTOS GRANDES SEGUIDOS DE MINUSCULAS #", cleaner.GetSmallBigPointsList());
            AddIssue(issues, ref totalIssues, Path.GetFileName(filePath), "# TRES PUNTOS #", cleaner.GetThreePointsList());

            var tokenizedFile = tokenizer.AnalyzeFile(filePath, encoding);

            foreach (KeyValuePair<string, List<int>> unknownWord in tokenizedFile.UnknownWords)
            {
                string token = unknownWord.Key ?? string.Empty;

                // Bracketed tokens containing at most one space are not reported. For example,
                // "[foo bar]" has 1 space and is skipped, while "[a b c]" has 2 and is reported.
                if (token.StartsWith("[", StringComparison.Ordinal) &&
                    token.EndsWith("]", StringComparison.Ordinal) &&
                    CountTokenWords(token) <= 1)
                    continue;

                if (token.Equals("Nº", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (token.Contains('·') || token.Contains('•'))
                    continue;

                // The label is the token itself, except that a lone lowercase "i" gets its own
                // label.
                string issueType = token.Equals("i", StringComparison.Ordinal)
                    ? $"{token} PUEDE SER UNA l"
                    : token;

                // The count is the number of whitespace-separated pieces, so "foo bar" gives 2. A
                // token made only of whitespace gives 0 and adds nothing to the total.
                int issueCount = token.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
                CleanerIssue issue = new(
                    Path.GetFileName(filePath),
                    issueType,
                    string.Join(" ", unknownWord.Value),
                    issueCount);
                issues.Add(issue);
                totalIssues += issue.Count;
            }
        }

        return new CleanerReport(analyzedFiles, totalIssues, issues);
    }

    /// <summary>
    /// An empty list adds no entry. Otherwise the lines are joined with commas, so [3, 7, 12]
    /// becomes "3,7,12" with count 3, and totalIssues rises by 3.
    /// </summary>
    private static void AddIssue(List<CleanerIssue> issues, ref int totalIssues, string fileName, string issueType, List<int> lines)
    {
        if (lines.Count == 0)
            return;

        string joinedLines = string.Join(',', lines);
        int count = lines.Count;
        issues.Add(new CleanerIssue(fileName, issueType, joinedLines, count));
        totalIssues += count;
    }

    /// <summary>
    /// Counts only ' ' characters, not tabs or other whitespace, so "[a]" gives 0 and "[a b]" gives
    /// 1.
    /// </summary>
    private static int CountTokenWords(string token)
    {
        int words = 0;

        foreach (char character in token)
        {
            if (character == ' ')
                words++;
        }

        return words;
    }
}
