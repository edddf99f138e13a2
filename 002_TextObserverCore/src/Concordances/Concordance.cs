/*
 * Wraps one built concordance result and lets callers page through its lines, sort them or export
 * them as semicolon-separated text. A result comes either from running a search on construction or
 * from a finished result passed in. Sort swaps in a new result object, so later paging and export
 * both see the sorted order.
 */
namespace TextObserver.Core.Concordances;
using TextObserver.Core.Infrastructure;
public sealed class Concordance
{
    private ConcordanceResult _result;
    private readonly object _syncRoot = new();

    /// <summary>
    /// Blocks on the async build through GetAwaiter().GetResult(), so the constructor waits for the
    /// whole search and rethrows the build's exception directly instead of wrapped in an
    /// AggregateException.
    /// </summary>
    public Concordance(string inputPath, string query, int leftContextSize = 5, int rightContextSize = 5, int maxLines = 500, string pAttribute = "word")
    {
        var service = new TextConcordanceService(new List<IConcordanceProvider>
        {
            new CwbConcordanceProvider(),
            new RegexFallbackConcordanceProvider()
        });

        var request = new ConcordanceRequest(
            InputPath: inputPath,
            Query: query,
            LeftContextSize: leftContextSize,
            RightContextSize: rightContextSize,
            MaxLines: maxLines,
            PAttribute: pAttribute);

        _result = service.BuildAsync(request).GetAwaiter().GetResult();
    }

    public Concordance(ConcordanceResult result)
    {
        _result = result ?? throw new ArgumentNullException(nameof(result));
    }

    /// <summary>
    /// Devuelve un trozo del concordance.
    /// El usuario puede elegir cuántos concordances leer a la vez.
    /// </summary>
    public IReadOnlyList<ConcordanceLine> GetLines(int from, int to)
    {
        // Both bounds are inclusive and a negative start is clamped to 0, so from=-3,to=9 returns
        // the first 10 lines; to below from returns an empty list rather than throwing.
        if (from < 0)
            from = 0;

        if (to < from)
            return Array.Empty<ConcordanceLine>();

        lock (_syncRoot)
        {
            if (_result == null)
                throw new InvalidOperationException(LocalizationCatalog.Current.S9023());

            // Skip and Take stop at the end of Lines, so a range past the end yields fewer lines
            // or none.
            return _result.Lines
                .Skip(from)
                .Take(Math.Max(0, to - from + 1))
                .ToList();
        }
    }

    /// <summary>
    /// Número total de concordances.
    /// </summary>
    public int GetNLines()
    {
        // Reports the result's TotalMatches rather than counting Lines, and 0 when there is no
        // result.
        return _result?.TotalMatches ?? 0;
    }

    /// <summary>
    /// Devuelve la query asociada.
    /// </summary>
    public string GetQuery()
    {
        return _result?.Query ?? string.Empty;
    }
    /// <summary>
    /// Overwrites the file in UTF-8 with a header row and then one row per line, in the current
    /// order of Lines; any exception, including a failed open, becomes a false return.
    /// </summary>
    public bool ToTxt(FileInfo outfile)
    {
        try
        {
            using var sw = new StreamWriter(outfile.FullName, false,System.Text.Encoding.UTF8);
            sw.WriteLine("Start_Pos;Left_context;Keyword;Right_context");

            foreach (var line in _result.Lines)
            {
                string startStr = line.StartTokenIndex.ToString();
                sw.WriteLine($"{startStr};{line.LeftContext};{line.Keyword};{line.RightContext}");
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// Sorts a copy of the lines and rebuilds the result with the same Query and TotalMatches, so
    /// only the line order changes.
    /// </summary>
    public void Sort(IComparer<ConcordanceLine> comparer)
    {
        if (comparer == null)
            throw new ArgumentNullException(nameof(comparer));

        var sorted = _result.Lines.ToList();
        sorted.Sort(comparer);

        _result = new ConcordanceResult(
            _result.Query,
            _result.TotalMatches,
            sorted);
    }

    public void SetContextSize(int left, int right)
    {
    }
}
