using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TextObserver.Core;

/// <summary>
/// Concordance annotations of one scope (a file or a registered corpus), keyed by token span "start-end",
/// kept as JSON under the application data folder.
/// </summary>
public sealed class AnnotationStore
{
    private readonly string _path;

    private AnnotationStore(string path, Dictionary<string, string> annotations)
    {
        _path = path;
        Annotations = annotations;
    }

    public Dictionary<string, string> Annotations { get; }

    /// <summary>Same id for the same file whatever the spelling of its path.</summary>
    public static string ComputeStableScopeIdForFile(string path)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        return "FILE:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..16];
    }

    /// <summary>
    /// Opens the scope's store; a scope never saved starts from <paramref name="legacy"/> when given
    /// (one "key&lt;TAB&gt;text" line per annotation).
    /// </summary>
    public static AnnotationStore OpenForScope(string scopeId, string? legacy)
    {
        var name = string.Concat(scopeId.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_'));
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TextObserver", "annotations", name + ".json");
        var annotations = new Dictionary<string, string>(StringComparer.Ordinal);
        if (File.Exists(path))
            annotations = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? annotations;
        else if (legacy is not null && File.Exists(legacy))
            foreach (var line in File.ReadAllLines(legacy))
                if (line.Split('\t', 2) is [var key, var text] && key.Length > 0)
                    annotations[key] = text;
        return new AnnotationStore(path, annotations);
    }

    public string? TryGet(string key) => Annotations.TryGetValue(key, out var text) ? text : null;

    /// <summary>An empty text removes the annotation.</summary>
    public void Set(string key, string value)
    {
        if (string.IsNullOrEmpty(value)) Annotations.Remove(key);
        else Annotations[key] = value;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(Annotations));
    }
}
