/*
 * Reads a corpus registry file into a record of metadata and two attribute lists. Each trimmed
 * line is split at its first space into a directive and a value, and the value loses any
 * surrounding quotes. The upper-cased directive is then matched against StringTable keys: scalar
 * fields keep the last value seen, while attribute values are collected. ResolveHomePath later
 * turns the stored Home into a full path against a caller-given root.
 */
using Strings;

namespace TextObserver.Core.Cwb;

public sealed record CwbRegistryEntry(
    string CorpusId,
    string Name,
    string Home,
    string Info,
    IReadOnlyList<string> PAttributes,
    IReadOnlyList<string> SAttributes)
{
    /// <summary>
    /// Both slash kinds become the platform separator. A relative Home is combined with runRoot and
    /// made absolute, while a rooted Home is returned unchanged. For example, on Unix, Home
    /// "data/c1" with runRoot "/run" gives "/run/data/c1".
    /// </summary>
    public string ResolveHomePath(string runRoot)
    {
        if (string.IsNullOrWhiteSpace(this.Home))
        {
            throw new InvalidOperationException(StringTable.CachedText1187() + this.CorpusId + StringTable.CachedText1188());
        }

        string homePath = this.Home;
        homePath = homePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

        if (!Path.IsPathRooted(homePath))
        {
            return Path.GetFullPath(Path.Combine(runRoot, homePath));
        }

        return homePath;
    }

    public static CwbRegistryEntry Parse(string registryFilePath)
    {
        if (!File.Exists(registryFilePath))
        {
            throw new FileNotFoundException(StringTable.CachedText1189(), registryFilePath);
        }

        string? corpusId = null;
        string? name = null;
        string? home = null;
        string? info = null;
        List<string> pAttributes = [];
        List<string> sAttributes = [];

        foreach (string rawLine in File.ReadAllLines(registryFilePath))
        {
            string line = rawLine.Trim();
            // Lines are trimmed first, so the two StringTable prefixes also match lines that start
            // with indentation.
            if (string.IsNullOrWhiteSpace(line) ||
                line.StartsWith(StringTable.CommentPrefix(), StringComparison.Ordinal) ||
                line.StartsWith(StringTable.CachedText1190(), StringComparison.Ordinal))
            {
                continue;
            }

            // A line with no space has no value, so it is skipped.
            if (!TryParseDirective(line, out string directive, out string value))
            {
                continue;
            }

            // Upper-casing makes directive matching case-insensitive.
            string upperDirective = directive.ToUpperInvariant();
            if (upperDirective == StringTable.GetString983())
            {
                corpusId = value;
            }
            else if (upperDirective == StringTable.CachedText1191())
            {
                name = value;
            }
            else if (upperDirective == StringTable.CachedText1192())
            {
                home = value;
            }
            else if (upperDirective == StringTable.CachedText1193())
            {
                info = value;
            }
            else if (upperDirective == StringTable.CachedText1194())
            {
                // Empty attribute values are dropped rather than stored.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    pAttributes.Add(value);
                }
            }
            else if (upperDirective == StringTable.CachedText1195())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    sAttributes.Add(value);
                }
            }
        }

        // If no id directive appears, the file name, extension included, becomes the id.
        if (string.IsNullOrWhiteSpace(corpusId))
        {
            corpusId = Path.GetFileName(registryFilePath);
        }

        // Name, Home and Info stay null if their directives are absent. Attribute lists lose
        // case-insensitive duplicates, and the first spelling is kept.
        return new CwbRegistryEntry(
            corpusId.Trim().ToUpperInvariant(),
            name,
            home,
            info,
            pAttributes.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            sAttributes.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// The split happens at the first space only, so "HOME a b" yields directive "HOME" and value
    /// "a b". Callers pass trimmed lines, so split is never 0, and -1 means no space.
    /// </summary>
    private static bool TryParseDirective(string line, out string directive, out string value)
    {
        int split = line.IndexOf(' ');
        if (split <= 0)
        {
            directive = string.Empty;
            value = string.Empty;
            return false;
        }

        directive = line[..split].Trim();
        value = line[(split + 1)..].Trim();

        value = StripQuotes(value);
        return true;
    }

    /// <summary>
    /// Exactly one pair of quotes is removed, and only when both ends have one. A lone '"' is left
    /// as it is.
    /// </summary>
    private static string StripQuotes(string text) => text.Length >= 2 && text[0] == '"' && text[^1] == '"'
        ? text[1..^1]
        : text;
}

public sealed record CwbStructureInfo(
    string Name,
    IReadOnlyList<string> Attributes);

public sealed record CwbPartInfo(
    string Value,
    int SegmentCount,
    int TokenCount);
