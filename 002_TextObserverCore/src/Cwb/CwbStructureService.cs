/*
 * Turns a corpus registry entry and its structural-attribute files into structure listings and
 * into per-value part boundaries used for partitioned counts. GetStructures works from the
 * registry's S-attribute names alone. Part boundaries are read from the structure's region file,
 * an attribute value index and a region-to-value mapping, then grouped by value. Results are
 * cached per corpus, structure and attribute for the lifetime of this instance, while LoadRegions
 * rereads the region file on every call.
 */
using System.Collections.Concurrent;
using System.IO;

namespace TextObserver.Core.Cwb;

public sealed class CwbStructureService
{
    /// <summary>
    /// Splits each S-attribute name at its first underscore, so "text_type" adds part "type" under
    /// structure "text". A name with no underscore, or one starting with it, becomes a structure
    /// with no parts. Keys and parts are deduplicated case-insensitively and returned in sorted
    /// order.
    /// </summary>
    public IReadOnlyList<CwbStructureInfo> GetStructures(CwbRegistryEntry entry)
    {
        var dict = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in entry.SAttributes)
        {
            var value = raw.Trim();
            if (string.IsNullOrWhiteSpace(value)) continue;
            var split = value.IndexOf('_');
            if (split > 0)
            {
                var structure = value[..split];
                var part = value[(split + 1)..];
                if (!dict.TryGetValue(structure, out var list))
                {
                    list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    dict[structure] = list;
                }
                list.Add(part);
            }
            else if (!dict.ContainsKey(value))
            {
                dict[value] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        return dict
            .OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
            .Select(k => new CwbStructureInfo(
                k.Key,
                k.Value.OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList()))
            .ToList();
    }

    public IReadOnlyList<CwbPartInfo> GetParts(CwbRegistryEntry entry, string runRoot, string structureName, string attributeName)
    {
        return GetPartBoundaries(entry, runRoot, structureName, attributeName)
            .Select(boundary => new CwbPartInfo(boundary.Name, boundary.SegmentCount, boundary.TokenCount))
            .ToList();
    }

    /// <summary>
    /// The key leaves out runRoot, and a cached entry is never refreshed, so later changes to the
    /// files are not picked up. Under contention ConcurrentDictionary.GetOrAdd may run the loader
    /// more than once, but only one result is stored.
    /// </summary>
    internal IReadOnlyList<CwbPartBoundary> GetPartBoundaries(CwbRegistryEntry entry, string runRoot, string structureName, string attributeName)
    {
        var cacheKey = $"{entry.CorpusId}::{structureName}::{attributeName}";
        return _partBoundaryCache.GetOrAdd(cacheKey, _ => LoadPartBoundaries(entry, runRoot, structureName, attributeName));
    }

    private static IReadOnlyList<CwbPartBoundary> LoadPartBoundaries(CwbRegistryEntry entry, string runRoot, string structureName, string attributeName)
    {
        // Validation runs only when the loader runs, that is on a cache miss.
        if (string.IsNullOrWhiteSpace(structureName)) throw new ArgumentException(Infrastructure.LocalizationCatalog.Current.S9010(), nameof(structureName));
        if (string.IsNullOrWhiteSpace(attributeName)) throw new ArgumentException(Infrastructure.LocalizationCatalog.Current.S9011(), nameof(attributeName));

        var absolute = entry.ResolveHomePath(runRoot);
        // File names are the structure name, or structure and attribute names, joined with
        // suffixes taken from the localization catalog.
        var regPath = Path.Combine(absolute, structureName + Infrastructure.LocalizationCatalog.Current.S9012());
        var idxPath = Path.Combine(absolute, structureName + Infrastructure.LocalizationCatalog.Current.S9013() + attributeName + Infrastructure.LocalizationCatalog.Current.S9014());
        var avxPath = Path.Combine(absolute, structureName + Infrastructure.LocalizationCatalog.Current.S9013() + attributeName + Infrastructure.LocalizationCatalog.Current.S9015());

        if (!File.Exists(regPath)) throw new FileNotFoundException(Infrastructure.LocalizationCatalog.Current.S9016() + structureName + Infrastructure.LocalizationCatalog.Current.S9017(), regPath);
        // When both value files are missing, the exception names the index file, because it is
        // checked first.
        if (!File.Exists(idxPath) || !File.Exists(avxPath)) throw new FileNotFoundException(Infrastructure.LocalizationCatalog.Current.S9018() + structureName + Infrastructure.LocalizationCatalog.Current.S9013() + attributeName + Infrastructure.LocalizationCatalog.Current.S9017(), !File.Exists(idxPath) ? idxPath : avxPath);

        var regions = CwbRegistryParser.ReadRegions(regPath);
        var stringMap = LoadStringsByOffset(idxPath);
        // -1 marks a region with no value mapping; mapping rows outside the region range are
        // ignored.
        var typeByRegion = new int[regions.Count];
        Array.Fill(typeByRegion, -1);

        foreach (var rng in CwbRegistryParser.ReadAvxMappings(avxPath))
        {
            if (rng.Row >= 0 && rng.Row < typeByRegion.Length) typeByRegion[rng.Row] = rng.Type;
        }

        var grouped = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        var displayWordCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Regions whose value is unmapped or whose offset is absent from the string map are
        // skipped. Each kept region adds its index to the group for its value. It also adds its
        // inclusive token span, e.g. Start=100, End=149 adds 50 words, while End<Start adds 0.
        for (int i = 0; i < regions.Count; i++)
        {
            int type = typeByRegion[i];
            if (type >= 0 && stringMap.TryGetValue(type, out var name))
            {
                if (!grouped.TryGetValue(name, out var list)) { list = []; grouped[name] = list; }
                list.Add(i);
                var region = regions[i];
                var partWords = Math.Max(0, region.End - region.Start + 1);
                displayWordCounts[name] = displayWordCounts.TryGetValue(name, out var existing) ? existing + partWords : partWords;
            }
        }

        // Groups come back sorted by value name, with the segment count equal to the number of
        // regions in each group.
        return grouped
            .OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kvp => new CwbPartBoundary(
                kvp.Key,
                kvp.Value,
                kvp.Value.Count,
                displayWordCounts.TryGetValue(kvp.Key, out var displayWords) ? displayWords : 0))
            .ToList();
    }

    /// <summary>
    /// Returns the structure's regions in file order; the region indices held by boundaries point
    /// into this list.
    /// </summary>
    internal static List<(int Start, int End)> LoadRegions(CwbRegistryEntry entry, string runRoot, string structureName)
    {
        var regPath = Path.Combine(entry.ResolveHomePath(runRoot), structureName + Infrastructure.LocalizationCatalog.Current.S9012());
        if (!File.Exists(regPath)) throw new FileNotFoundException(Infrastructure.LocalizationCatalog.Current.S9016() + structureName + Infrastructure.LocalizationCatalog.Current.S9017(), regPath);
        return CwbRegistryParser.ReadRegions(regPath);
    }

    private readonly ConcurrentDictionary<string, IReadOnlyList<CwbPartBoundary>> _partBoundaryCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Splits the file at zero bytes and keys each UTF-8 string by the byte offset where it starts.
    /// For example, bytes "ab\0cd\0" give {0:"ab", 3:"cd"}, and trailing bytes with no terminator
    /// are still stored. The mapping's Type values are looked up against these offsets.
    /// </summary>
    private static Dictionary<int, string> LoadStringsByOffset(string path)
    {
        var data = File.ReadAllBytes(path);
        var dict = new Dictionary<int, string>(); int start = 0;
        for (int i = 0; i < data.Length; i++) { if (data[i] == 0) { string val = System.Text.Encoding.UTF8.GetString(data, start, i - start); dict[start] = val; start = i + 1; } }
        if (start < data.Length) { dict[start] = System.Text.Encoding.UTF8.GetString(data, start, data.Length - start); }
        return dict;
    }
}
