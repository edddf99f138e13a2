/*
 * Runs corpus queries through a batch runner and parses the text it prints, and reads structures,
 * parts and lexicons through service classes. Each query method sends a fixed sequence of command
 * lines that begins with the corpus id, checks the exit code, then scans stdout. The first line
 * that parses as a whole integer is taken as the hit count or corpus size, and the remaining lines
 * become matches or KWIC rows. Free-text queries are first rewritten by NormalizeQuery into a
 * per-attribute pattern.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using d;

namespace TextObserver.Core.Cwb;

public sealed class CwbCorpus
{
    /// <summary>
    /// Matched against each trimmed dump line; groups 1 to 4 are read as start, end, target and
    /// keyword.
    /// </summary>
    private static readonly Regex DumpLineRegex = new(jw.evc(), RegexOptions.Compiled);

    private readonly CwbInstallation _installation;
    private readonly CqpBatchRunner _runner;

    internal CwbCorpus(CwbInstallation installation, CqpBatchRunner runner, CwbRegistryEntry entry)
    {
        _installation = installation;
        _runner = runner;
        Entry = entry;
    }

    public CwbRegistryEntry Entry { get; }

    public string CorpusId => Entry.CorpusId;

    public IReadOnlyList<CwbStructureInfo> GetStructures()
    {
        var service = new CwbStructureService();
        return service.GetStructures(Entry);
    }

    /// <summary>
    /// The work runs synchronously inside Task.FromResult, so cancellation is checked only once,
    /// before the parts are loaded.
    /// </summary>
    public Task<IReadOnlyList<CwbPartInfo>> GetPartsAsync(string structureName, string attributeName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var service = new CwbStructureService();
        return Task.FromResult<IReadOnlyList<CwbPartInfo>>(service.GetParts(Entry, _installation.WorkingDirectory, structureName, attributeName));
    }

    /// <summary>
    /// Both frequency bounds are inclusive: with fmin 2 and fmax 5, entries with frequency 2 and
    /// frequency 5 are kept.
    /// </summary>
    public Task<IReadOnlyList<CwbLexiconEntry>> GetLexiconAsync(string pAttribute, int fmin = 1, int fmax = int.MaxValue, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var service = new CwbLexiconService();
        var rows = service.LoadLexicon(Entry, _installation.WorkingDirectory, pAttribute)
            .Where(x => x.Frequency >= fmin && x.Frequency <= fmax)
            .ToList();
        return Task.FromResult<IReadOnlyList<CwbLexiconEntry>>(rows);
    }

    public async Task<int> GetCorpusSizeAsync(CancellationToken cancellationToken = default)
    {
        var result = await _runner.RunAsync(new[] { CorpusId + jw.flu(), jw.flz(), jw.flw() }, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(result.StdErr);
        }

        // The size is the first output line that parses as an integer; if no such line appears, 0
        // is returned instead of throwing.
        var line = result.StdOut
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .FirstOrDefault(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out _));
        return line == null ? 0 : int.Parse(line, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    public async Task<CwbQueryResult> DumpMatchesAsync(string query, int start = 0, int count = 1000, string pAttribute = "word", CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            throw new ArgumentException(jw.fls(), jw.flt());
        }

        query = NormalizeQuery(query, pAttribute);

        // The end index is inclusive. With start 10 and count 5 it is 14; with count 0 or a
        // negative count it falls back to start, so the range still holds one row.
        var end = Math.Max(start, start + Math.Max(0, count) - 1);
        var ranges = new[]
        {
            CorpusId + jw.flu(),
            jw.flv() + query + jw.flu(),
            jw.flw(),
            jw.flx() + start + jw.dfw() + end + jw.flu(),
        };

        var result = await _runner.RunAsync(ranges, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // Stdout is added to stderr because the output may explain the failure.
            throw new InvalidOperationException(jw.fly() + result.StdErr + Environment.NewLine + result.StdOut);
        }

        var (rawTotalHits, matches) = ParseDumpOutput(result.StdOut);
        return new CwbQueryResult(CorpusId, query, rawTotalHits, matches);
    }

    public async Task<CwbKwicResult> KwicAsync(string query, int maxLines, int contextWidthChars = 80, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            throw new ArgumentException(jw.fls(), jw.flt());
        }

        query = NormalizeQuery(query, jw.djg());
        // At least one line is requested; the command gets maxLines - 1, so 50 lines becomes 49.
        maxLines = Math.Max(1, maxLines);
        contextWidthChars = Math.Clamp(contextWidthChars, 24, 300);

        var ranges = new[]
        {
            CorpusId + jw.flu(),
            jw.flv() + query + jw.flu(),
            jw.flw(),
            jw.fma() + (maxLines - 1) + jw.flu(),
        };

        var result = await _runner.RunAsync(ranges, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(jw.fly() + result.StdErr + Environment.NewLine + result.StdOut);
        }

        var sizeLine = result.StdOut
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .FirstOrDefault(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out _));
        var totalHits = sizeLine == null ? 0 : int.Parse(sizeLine, NumberStyles.Integer, CultureInfo.InvariantCulture);

        // Integer-only lines, such as the hit count, are dropped so that only concordance rows
        // remain, numbered from 1 in output order.
        var lines = result.StdOut
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.TrimEnd())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Where(x => !int.TryParse(x.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .ToList();

        var kwicLines = new List<CwbKwicLine>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            kwicLines.Add(new CwbKwicLine(i + 1, lines[i]));
        }

        // If no integer line was printed, the number of parsed rows is used as the total.
        return new CwbKwicResult(CorpusId, query, totalHits > 0 ? totalHits : lines.Count, kwicLines);
    }

    /// <summary>
    /// Only the query is stored here; nothing is sent to the runner.
    /// </summary>
    public CwbSubcorpus Select(string query)
    {
        return new CwbSubcorpus(this, query);
    }

    private static string NormalizeQuery(string query, string pAttribute)
    {
        var normalized = query.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return jw.euz();
        }

        // A query that contains any of these characters is treated as already written in the query
        // syntax and passed through unchanged.
        if (normalized.Contains('[') || normalized.Contains('=') || normalized.Contains('<') || normalized.Contains('>'))
        {
            return normalized;
        }

        // Plain text is escaped first, then wrapped together with the attribute name.
        var escaped = normalized
            .Replace(jw.eva(), jw.evb(), StringComparison.Ordinal)
            .Replace(jw.dgz(), jw.dmh(), StringComparison.Ordinal);
        // A blank attribute falls back to the same default that KwicAsync always uses.
        var attr = string.IsNullOrWhiteSpace(pAttribute) ? jw.djg() : pAttribute.Trim();
        return jw.dpo() + attr + jw.edr() + escaped + jw.dlw();
    }

    private static (int rawTotalHits, IReadOnlyList<CwbMatch> matches) ParseDumpOutput(string stdout)
    {
        var lines = stdout
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        // The hit count comes from the first integer-only line, in the same way as in
        // GetCorpusSizeAsync.
        var sizeLine = lines.FirstOrDefault(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out _));
        var rawTotalHits = sizeLine == null ? 0 : int.Parse(sizeLine, NumberStyles.Integer, CultureInfo.InvariantCulture);

        var matches = new List<CwbMatch>();
        foreach (var line in lines)
        {
            var match = DumpLineRegex.Match(line);
            // Lines that do not match the dump pattern, such as the size line or other output, are
            // skipped.
            if (!match.Success)
            {
                continue;
            }

            int matchStart = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            int matchEnd = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            int targetValue = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            int keywordValue = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
            // A negative target or keyword value is turned into null, so that a match with no
            // anchor is not reported as position -1.
            int? target = targetValue >= 0 ? targetValue : null;
            int? keyword = keywordValue >= 0 ? keywordValue : null;
            matches.Add(new CwbMatch(matchStart, matchEnd, target, keyword));
        }

        // When the count line is missing or 0, the number of parsed matches is used as the total.
        return (rawTotalHits > 0 ? rawTotalHits : matches.Count, matches);
    }
}
