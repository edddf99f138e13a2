using System.Text.Json;
using d;

namespace TextObserver.Core.Workspaces;

/// <summary>
/// The recent-workspace record: what "Open" hands back to the renderer.
/// </summary>
public sealed record WorkspaceEntry(string Path, string Name, DateTimeOffset LastOpenedUtc)
{
    /// <summary>
    /// True only when the manifest file is present; a bare folder at the path does not count.
    /// </summary>
    public bool Exists => File.Exists(System.IO.Path.Combine(Path, Workspace.ManifestFileName));
}

/// <summary>
/// Creates, opens and lists workspaces, and remembers them between sessions.
/// </summary>
/// <remarks>
/// The recent list is kept under %APPDATA% rather than in settings so that settings stay small
/// and so that the list survives settings being reset.
/// </remarks>
public sealed class WorkspaceService
{
    private readonly string recentPath;

    public WorkspaceService(string? registryPath = null)
    {
        // A supplied path replaces the per-user location, so a separate file can be used instead
        // of the shared one.
        recentPath = registryPath
            ?? System.IO.Path.Combine(
                          Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                          JW.doc,
                          JW.dop);
    }

    /// <summary>Where a new workspace is created by default.</summary>
    public static string DefaultRoot => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        JW.doc,
        "Workspaces");

    /// <summary>A name derived from a corpus path, with build suffixes removed.</summary>
    public static string SuggestName(string corpusPath)
    {
        string stem = System.IO.Path.GetFileNameWithoutExtension(corpusPath);
        if (string.IsNullOrWhiteSpace(stem))
        {
            return "corpus";
        }

        foreach (string suffix in new[] { ".PT", ".INT", ".IS", ".numbers", ".txt" })
        {
            // The length check keeps a name that is nothing but a suffix, so ".PT" is not reduced
            // to empty. Suffixes are tried in this order, one pass each: "a.txt.PT" loses ".PT"
            // and then ".txt", but "a.PT.txt" loses only ".txt".
            if (stem.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && stem.Length > suffix.Length)
            {
                stem = stem[..^suffix.Length];
            }
        }

        return Sanitise(stem);
    }

    /// <summary>
    /// Strips characters a Windows folder name cannot contain.
    /// </summary>
    public static string Sanitise(string name)
    {
        char[] invalid = System.IO.Path.GetInvalidFileNameChars();
        System.Text.StringBuilder builder = new(name.Length);

        // Each invalid character becomes one underscore, so "a:b" becomes "a_b" and the length
        // stays the same.
        foreach (char character in name.Trim())
        {
            builder.Append(Array.IndexOf(invalid, character) >= 0 ? '_' : character);
        }

        // Leading and trailing dots and spaces are trimmed after replacement; a name left empty,
        // such as "..", becomes "corpus".
        string cleaned = builder.ToString().Trim('.', ' ');
        return cleaned.Length == 0 ? "corpus" : cleaned;
    }

    /// <summary>
    /// Creates a workspace folder. The corpus is referenced, not copied, unless
    /// <paramref name="embedCorpus"/> is set.
    /// </summary>
    public Workspace Create(string parentDirectory, string name, string? corpusPath, bool embedCorpus = false)
    {
        if (string.IsNullOrWhiteSpace(parentDirectory))
        {
            throw new ArgumentException("A parent directory is required.", nameof(parentDirectory));
        }

        string folderName = Sanitise(name);
        string rootPath = System.IO.Path.Combine(parentDirectory, folderName);

        // Never collide with an existing workspace; add a numeric suffix instead.
        int suffix = 1;
        // A folder without a manifest is reused rather than skipped. The first retry is "_2",
        // because suffix is pre-incremented from one.
        while (Directory.Exists(rootPath) && File.Exists(System.IO.Path.Combine(rootPath, Workspace.ManifestFileName)))
        {
            rootPath = System.IO.Path.Combine(parentDirectory, $"{folderName}_{++suffix}");
        }

        Directory.CreateDirectory(rootPath);

        WorkspaceManifest manifest = new() { Name = System.IO.Path.GetFileName(rootPath) };
        Workspace workspace = new(rootPath, manifest);

        // A corpus path that is blank or names no file is left unrecorded, and the workspace is
        // still created.
        if (!string.IsNullOrWhiteSpace(corpusPath) && File.Exists(corpusPath))
        {
            if (embedCorpus)
            {
                Directory.CreateDirectory(workspace.CorpusPath);
                string destination = System.IO.Path.Combine(workspace.CorpusPath, System.IO.Path.GetFileName(corpusPath));
                // The copy overwrites any file of the same name already in the corpus folder.
                File.Copy(corpusPath, destination, overwrite: true);
                // Stored relative to the root, so the workspace can be moved with its corpus;
                // ResolveSourceCorpus resolves it back.
                manifest.SourceCorpusPath = System.IO.Path.GetRelativePath(rootPath, destination);
                manifest.EmbedsCorpus     = true;
            }
            else
            {
                manifest.SourceCorpusPath = System.IO.Path.GetFullPath(corpusPath);
                manifest.EmbedsCorpus     = false;
            }
        }

        workspace.Save();
        Register(workspace);
        AppLog.Success(JW.doq + rootPath, JW.dps + rootPath, JW.dpt);
        return workspace;
    }

    /// <summary>Opens an existing workspace.</summary>
    public Workspace Open(string rootPath)
    {
        string manifestPath = System.IO.Path.Combine(rootPath, Workspace.ManifestFileName);

        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("Not a TEXT OBSERVER workspace — no workspace.json found.", manifestPath);
        }

        string json = File.ReadAllText(manifestPath);
        // A file holding the JSON literal null yields a fresh manifest named after the folder.
        // Malformed JSON throws and is not caught here.
        WorkspaceManifest manifest = System.Text.Json.JsonSerializer.Deserialize<WorkspaceManifest>(json, WorkspaceJson.Options)
            ?? new WorkspaceManifest { Name = System.IO.Path.GetFileName(rootPath) };

        manifest.LastOpenedUtc = DateTimeOffset.UtcNow;

        Workspace workspace = new(rootPath, manifest);
        // Opening rewrites the manifest to record the new LastOpenedUtc, so opening needs write
        // access to the folder.
        workspace.Save();
        Register(workspace);
        return workspace;
    }

    /// <summary>True when the folder already holds a workspace.</summary>
    public static bool IsWorkspace(string directory)
    {
        return !string.IsNullOrWhiteSpace(directory)
            && File.Exists(System.IO.Path.Combine(directory, Workspace.ManifestFileName));
    }

    /// <summary>
    /// Recent workspaces, most recently opened first. Entries that no longer point at a workspace
    /// are dropped — a corpus can be moved between sessions.
    /// </summary>
    public IReadOnlyList<WorkspaceEntry> List(bool pruneMissing = true)
    {
        List<WorkspaceEntry> entries = ReadRecent();
        List<WorkspaceEntry> live    = pruneMissing
            ? entries.Where(e => e.Exists).ToList()
            : entries;

        // The file is rewritten only when something was pruned, so plain listing leaves it
        // untouched.
        if (pruneMissing && live.Count != entries.Count)
        {
            WriteRecent(live);
        }

        // Registration appends to the end of the file, so the order is restored here by timestamp
        // rather than by file position.
        return live.OrderByDescending(e => e.LastOpenedUtc).ToList();
    }

    /// <summary>Remembers a workspace at the head of the recent list.</summary>
    public void Register(Workspace workspace)
    {
        // Paths are compared ignoring case, so the same folder typed in different case leaves a
        // single entry.
        List<WorkspaceEntry> entries = ReadRecent()
            .Where(e => !string.Equals(e.Path, workspace.RootPath, StringComparison.OrdinalIgnoreCase))
            .ToList();

        entries.Add(new WorkspaceEntry(workspace.RootPath, workspace.Manifest.Name, DateTimeOffset.UtcNow));
        WriteRecent(entries);
    }

    /// <summary>Forgets a workspace without touching its files.</summary>
    public void Forget(string rootPath)
    {
        List<WorkspaceEntry> entries = ReadRecent()
            .Where(e => !string.Equals(e.Path, rootPath, StringComparison.OrdinalIgnoreCase))
            .ToList();

        WriteRecent(entries);
    }

    // ------------------------------------------------------------------

    private List<WorkspaceEntry> ReadRecent()
    {
        try
        {
            if (!File.Exists(recentPath))
            {
                return new List<WorkspaceEntry>();
            }

            string json = File.ReadAllText(recentPath);
            return System.Text.Json.JsonSerializer.Deserialize<List<WorkspaceEntry>>(json, WorkspaceJson.Options)
                ?? new List<WorkspaceEntry>();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            // The recent list is a convenience; an unreadable one is simply empty.
            return new List<WorkspaceEntry>();
        }
    }

    private void WriteRecent(List<WorkspaceEntry> entries)
    {
        try
        {
            // The folder is created first so the first write on a new machine succeeds.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(recentPath)!);
            string json = System.Text.Json.JsonSerializer.Serialize(entries, WorkspaceJson.Options);
            File.WriteAllText(recentPath, json, new System.Text.UTF8Encoding(false));
        }
        catch (IOException ex)
        {
            AppLog.Exception(ex, "Could not save the recent workspaces.", "The list of recent workspaces was not updated.", JW.dpt);
        }
    }
}
