using System.Text.RegularExpressions;
using TextObserver.Core;

namespace TextObserver.R;

/// <summary>
/// Index studies over a folder of .txt files. A text's metadata are its header lines "key: value" up to the
/// first blank line (title, author, part, any other key is a property); an absent value is unknown ("").
/// </summary>
public static class RBridge
{
    private static readonly Regex HeaderLine = new(@"^\s*([\p{L}\p{Nd}_ -]+?)\s*:\s*(.*?)\s*$");

    private static Dictionary<string, string> Header(IndexStudyBundle.TextFile file)
    {
        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in file.Content.Split('\n'))
        {
            if (HeaderLine.Match(line) is not { Success: true } m) break;
            header[m.Groups[1].Value] = m.Groups[2].Value;
        }
        return header;
    }

    public static List<string> ReadTitles(List<IndexStudyBundle.TextFile> files) =>
        files.Select(f => Header(f).GetValueOrDefault("title") is { Length: > 0 } t ? t : Path.GetFileNameWithoutExtension(f.Path)).ToList();

    public static List<string> ReadAuthors(List<IndexStudyBundle.TextFile> files) => files.Select(f => Header(f).GetValueOrDefault("author") ?? "").ToList();

    public static List<string> ReadParts(List<IndexStudyBundle.TextFile> files) => files.Select(f => Header(f).GetValueOrDefault("part") ?? "").ToList();

    /// <summary>Each property key found in some header, with its value in every file.</summary>
    public static Dictionary<string, List<string>> ReadOtherCols(List<IndexStudyBundle.TextFile> files)
    {
        var headers = files.Select(Header).ToList();
        return headers.SelectMany(h => h.Keys).Where(k => !new[] { "title", "author", "part" }.Contains(k, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(k => k, k => headers.Select(h => h.GetValueOrDefault(k) ?? "").ToList());
    }

    /// <summary>
    /// Writes one words × (property value) table per property, "&lt;corpus&gt;_&lt;form&gt;_&lt;property&gt;.re", over the texts
    /// whose value is known; false when the corpus (a folder, or the folder of a file in it) holds no text or no property.
    /// </summary>
    public static bool BuildFullIndexStudy(string corpusPath, string outputDir, bool splitPartition, Enumerations.Form form, bool sortAlphabetically,
        bool reverse, string? corpusId, bool excludePunctuation, bool parallel, string descriptor)
    {
        // The desktop app hands on the file picked in the study corpus (README.tig.xml, a text…): its folder is the corpus.
        if (File.Exists(corpusPath)) corpusPath = Path.GetDirectoryName(Path.GetFullPath(corpusPath))!;
        if (!Directory.Exists(corpusPath)) return false;
        var files = Directory.EnumerateFiles(corpusPath, "*.txt", SearchOption.AllDirectories)
            .Select(p => new IndexStudyBundle.TextFile(p, File.ReadAllText(p))).ToList();
        var properties = ReadOtherCols(files);
        if (files.Count == 0 || properties.Count == 0) return false;
        var words = files.Select(f => Regex.Matches(string.Join('\n', f.Content.Split('\n').SkipWhile(l => HeaderLine.IsMatch(l))),
            excludePunctuation ? @"\w+" : @"\w+|[^\w\s]+").Select(m => m.Value.ToLowerInvariant()).ToList()).ToList();
        var corpus = corpusId ?? IndexStudyBundle.CorpusNameOf(corpusPath);
        Directory.CreateDirectory(outputDir);
        var options = new ParallelOptions { MaxDegreeOfParallelism = parallel ? Environment.ProcessorCount : 1 };
        Parallel.ForEach(properties, options, property =>
        {
            var keep = Enumerable.Range(0, files.Count).Where(i => !IndexStudyBundle.IsUnknown(property.Value[i])).ToList();
            var table = new VocabularyTable { CorpusName = corpus, StructuralUnitName = form.ToString(), PropertiesName = property.Key };
            var names = keep.Select(i => property.Value[i]).Distinct().ToList();
            table.ColumnNames.AddRange(names);
            foreach (var g in keep.SelectMany(i => words[i].Select(w => (w, col: names.IndexOf(property.Value[i])))).GroupBy(x => x.w))
            {
                var counts = new int[names.Count];
                foreach (var (_, col) in g) counts[col]++;
                table.Rows.Add(new VocabularyRow { Signature = g.Key, Counts = counts });
            }
            table.SortLines(sortAlphabetically ? VocabularySortMode.Lexicographic : VocabularySortMode.Frequency, reverse);
            table.ExportToTabFile(Path.Combine(outputDir, $"{corpus}_{form}_{property.Key}.re"));
        });
        return true;
    }
}
