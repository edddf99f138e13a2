/*
 * Persists two JSON files under a folder in the user's application data directory: a
 * most-recent-first list of corpus paths capped at twelve entries, and the authentication options.
 * AddRecentCorpus and RemoveRecentCorpus reload the list from disk, change it and write it back
 * through SaveRecentCorpora. Every recent-corpus method returns the resulting list so callers can
 * refresh their view directly. Read and write failures are swallowed: loads fall back to an empty
 * list or null, and saves silently do nothing.
 */
using System.IO;
using System.Text.Json;

namespace TextObserver.Wpf;

/// <summary>
/// Gère la persistance locale des paramètres d'authentification et des corpus récents.
/// </summary>
public static class LocalSettings
{
    private static readonly string AppFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ala.axg.dd());

    private static readonly string SettingsFile = Path.Combine(AppFolder, ala.axg.gY());

    private static readonly string RecentCorporaFile = Path.Combine(AppFolder, ala.axg.gy());

    private const int MaxRecentCorpora = 12;

    public static List<string> LoadRecentCorpora()
    {
        try
        {
            if (!File.Exists(RecentCorporaFile))
                return new List<string>();
            var json = File.ReadAllText(RecentCorporaFile);
            var list = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            // Blank entries are dropped before the cap, so a file holding 20 paths yields only its
            // first 12 non-blank ones.
            return list.Where(p => !string.IsNullOrWhiteSpace(p)).Take(MaxRecentCorpora).ToList();
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }

    public static List<string> AddRecentCorpus(string path)
    {
        var list = LoadRecentCorpora();
        // A blank or nonexistent path leaves the file untouched and returns the list as loaded.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return list;
        var updated = new List<string> { path };
        // The case-insensitive match moves an existing entry to the front instead of duplicating
        // it, e.g. adding "C:\A" to ["c:\a","B"] gives ["C:\A","B"].
        updated.AddRange(list.Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)));
        var result = updated.Take(MaxRecentCorpora).ToList();
        SaveRecentCorpora(result);
        return result;
    }

    public static List<string> RemoveRecentCorpus(string path)
    {
        // The file is rewritten even when nothing matched, so it is left holding the loaded,
        // filtered and capped list.
        var list = LoadRecentCorpora().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToList();
        SaveRecentCorpora(list);
        return list;
    }

    public static List<string> ClearRecentCorpora()
    {
        SaveRecentCorpora(new List<string>());
        return new List<string>();
    }

    private static void SaveRecentCorpora(List<string> paths)
    {
        try
        {
            // The folder is created here on save because the load methods never create it.
            if (!Directory.Exists(AppFolder))
                Directory.CreateDirectory(AppFolder);
            var json = JsonSerializer.Serialize(paths, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(RecentCorporaFile, json);
        }
        catch (Exception)
        {
            // ignore persistence errors
        }
    }

    /// <summary>
    /// Charge les paramètres d'authentification depuis le fichier local.
    /// </summary>
    public static Core.Auth.AuthOptions? LoadAuthOptions()
    {
        try
        {
            if (!File.Exists(SettingsFile))
                return null;

            var json = File.ReadAllText(SettingsFile);
            // The result is null for a missing, unreadable or malformed file, and also when the
            // stored JSON is the literal null.
            return JsonSerializer.Deserialize<Core.Auth.AuthOptions>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sauvegarde les paramètres d'authentification dans le fichier local.
    /// </summary>
    public static void SaveAuthOptions(Core.Auth.AuthOptions options)
    {
        try
        {
            if (!Directory.Exists(AppFolder))
                Directory.CreateDirectory(AppFolder);

            var json = JsonSerializer.Serialize(options, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFile, json);
        }
        catch
        {
            // Ignorer les erreurs de sauvegarde
        }
    }
}
