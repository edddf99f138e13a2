/*
 * Persists a JSON map from lexical table paths to the source texts they came from, kept in a file
 * under the user's application data folder unless another path is given. Each table is stored
 * under two keys, its lowercased full path and its lowercased file name, so Lookup still finds a
 * table that was moved. The map is read from disk once per instance and reused; Shared is the
 * instance CorpusTextSource uses.
 */
using System.Text;
using System.Text.Json;
using readOnly = raltavel.core.StringEnum.ReadOnlyString;
namespace TextObserver.Core;

public sealed class SolraBexRegistry
{
    private static readonly JsonSerializerOptions IndentedOptions = new() { WriteIndented = true };

    private readonly string _registryPath;
    private Dictionary<string, string>? _cache;

    public SolraBexRegistry(string? registryPath = null)
    {
        _registryPath = registryPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            readOnly.TextObserver(),
            readOnly.SolraBexsJson());
    }

    public static SolraBexRegistry Shared { get; set; } = new();

    public string? Lookup(string tabPath)
    {
        if (string.IsNullOrWhiteSpace(tabPath))
        {
            return null;
        }
        Dictionary<string, string> map = Load();
        foreach (string key in Keys(tabPath))
        {
            // The full-path key is tried before the file-name key; an entry whose source file no
            // longer exists is skipped.
            if (map.TryGetValue(key, out string? source) && File.Exists(source))
            {
                return source;
            }
        }
        return null;
    }

    public void Remember(string tabPath, string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(tabPath) || string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }
        // The in-memory map is updated even if saving fails, so the pairing still holds for this
        // instance.
        Dictionary<string, string> map = Load();
        foreach (string key in Keys(tabPath))
        {
            map[key] = Path.GetFullPath(sourcePath);
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_registryPath)!);
            // The whole map is rewritten each time, as indented UTF-8 without a byte order mark.
            File.WriteAllText(_registryPath,
                JsonSerializer.Serialize(map, IndentedOptions),
                new UTF8Encoding(false));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static IEnumerable<string> Keys(string path)
    {
        string full;
        try
        {
            // If the path cannot be made absolute, the raw path is keyed instead.
            full = Path.GetFullPath(path);
        }
        catch
        {
            full = path;
        }
        yield return readOnly.pathTag() + full.ToLowerInvariant();
        yield return readOnly.fileTag() + Path.GetFileName(path).ToLowerInvariant();
    }

    private Dictionary<string, string> Load()
    {
        if (_cache is not null)
        {
            return _cache;
        }
        try
        {
            if (File.Exists(_registryPath))
            {
                // A missing, unreadable or malformed file, or one holding JSON null, leaves an
                // empty map; later changes to the file by others are not seen.
                _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_registryPath));
            }
        }
        catch (IOException)
        {
        }
        catch (JsonException)
        {
        }
        return _cache ??= new Dictionary<string, string>();
    }
}
