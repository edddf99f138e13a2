namespace TextObserver.Core.Cwb;

/// <summary>
/// Discovers and loads CWB corpora from a CWB registry directory (any directory of corpus
/// registry files).
/// </summary>
public sealed class CwbRegistry
{
    /// <summary>The registry directory this instance reads.</summary>
    public string RegistryPath { get; }

    public CwbRegistry(string registryPath)
    {
        if (string.IsNullOrWhiteSpace(registryPath))
        {
            throw new ArgumentException(FilterTypeLabels.RegistryPathMustNotBeEmpty_ExpectedDir, nameof(registryPath));
        }

        if (!Directory.Exists(registryPath))
        {
            throw new DirectoryNotFoundException(registryPath);
        }

        RegistryPath = registryPath;
    }

    /// <summary>All parseable registry entries, sorted case-insensitively by corpus id.</summary>
    public IReadOnlyList<CwbRegistryEntry> LoadAllEntries()
    {
        // Files whose names start with a dot are left out before parsing, so they never appear as
        // corpora.
        List<string> files = Directory.GetFiles(RegistryPath)
            .Where(static f => !Path.GetFileName(f).StartsWith(FilterTypeLabels._CodePoint_002E, StringComparison.Ordinal))
            .ToList();

        List<CwbRegistryEntry> entries = new List<CwbRegistryEntry>();
        foreach (string file in files)
        {
            try
            {
                // Parse reads the file here; any exception it throws only drops this one entry.
                entries.Add(CwbRegistryEntry.Parse(file));
            }
            catch
            {
                // An unparseable registry file is skipped rather than failing the whole listing.
            }
        }

        // Ordering ignores case, so ids that differ only in case keep no fixed relative order
        // beyond what a stable sort gives.
        return entries.OrderBy(static e => e.CorpusId, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Looks a corpus up by id, trying the id as given, then lower-cased, then falling back to a
    /// case-insensitive scan of the registry directory.
    /// </summary>
    public CwbRegistryEntry? TryGetEntry(string corpusId)
    {
        // Null, empty and whitespace-only ids return null instead of throwing.
        if (string.IsNullOrWhiteSpace(corpusId))
        {
            return null;
        }

        // The upper-cased form is trimmed, but the given and lower-cased forms are not, so
        // surrounding spaces only succeed in the scan.
        string upper = corpusId.Trim().ToUpperInvariant();
        string asGiven = Path.Combine(RegistryPath, corpusId);
        if (File.Exists(asGiven))
        {
            // Parse errors propagate from here, unlike in LoadAllEntries where they are swallowed.
            return CwbRegistryEntry.Parse(asGiven);
        }

        string asLower = Path.Combine(RegistryPath, corpusId.ToLowerInvariant());
        if (File.Exists(asLower))
        {
            return CwbRegistryEntry.Parse(asLower);
        }

        // The scan compares names without case; with several matches, the first file returned by
        // the directory listing wins.
        string? match = Directory.GetFiles(RegistryPath)
            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), upper, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(Path.GetFileName(f), corpusId, StringComparison.OrdinalIgnoreCase));

        return match is null ? null : CwbRegistryEntry.Parse(match);
    }
}
