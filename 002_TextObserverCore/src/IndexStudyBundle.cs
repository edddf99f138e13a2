using System.IO.Compression;
using System.Xml.Linq;

namespace TextObserver.Core;

/// <summary>Metadata values of an index-study corpus, one per text (null where the corpus lacks that dimension).</summary>
public sealed record Attr(string[] Corpus, List<string>? Titles, List<string>? Authors, List<string>? Collections,
    List<string>? Parts, List<string>? PartsSet, Dictionary<string, List<string>>? OtherCol);

/// <summary>Which metadata dimensions of an index-study corpus vary, the names of its properties, and their values.</summary>
public sealed record Dimensions(bool Corpus, bool Titles, bool Authors, bool Collections, bool Parts, bool PartsSet, bool OtherCol,
    List<string> OtherColValues, string? DateStart, string? DateEnd, Attr Attributes);

/// <summary>Index-study bundles: a README.tig.xml / *.tig.xml file, or a .zip holding one, listing the corpus properties.</summary>
public static class IndexStudyBundle
{
    public sealed record TextFile(string Path, string Content);

    /// <summary>The dimensions a bundle declares (its &lt;PropertyList&gt;/&lt;NomPropriete&gt; names), or null when the path is no bundle.</summary>
    public static Dimensions? Read(string path)
    {
        XDocument? doc = null;
        if (File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".tig.xml", StringComparison.OrdinalIgnoreCase));
            if (entry is not null) { using var s = entry.Open(); doc = XDocument.Load(s); }
        }
        else if (File.Exists(path) && path.EndsWith(".tig.xml", StringComparison.OrdinalIgnoreCase))
            doc = SafeXml.Load(path);
        if (doc is null) return null;
        var properties = doc.Descendants().Where(e => e.Name.LocalName == "PropertyList").Elements()
            .Where(e => e.Name.LocalName == "NomPropriete").Select(e => e.Value.Trim()).Where(v => v.Length > 0).Distinct().ToList();
        var attr = new Attr(["Titles"], null, null, null, null, null, properties.ToDictionary(p => p, _ => new List<string>()));
        return new Dimensions(true, false, false, false, false, false, properties.Count > 1, properties, null, null, attr);
    }

    /// <summary>A metadata value that was not given.</summary>
    public static bool IsUnknown(string value) => string.IsNullOrWhiteSpace(value);

    public static string CorpusNameOf(string path) => LexicalTableSetBuilder.CorpusNameOf(path);
}
