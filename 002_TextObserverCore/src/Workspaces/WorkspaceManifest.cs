using System.Text.Json.Serialization;

namespace TextObserver.Core.Workspaces;

/// <summary>
/// What is remembered about a corpus between sessions.
/// </summary>
/// <remarks>
/// Serialised as JSON to <c>workspace.json</c>. The schema version exists from day one so that
/// later fields can be added without orphaning every workspace already on disk.
/// </remarks>
public sealed class WorkspaceManifest
{
    /// <summary>
    /// Defaults to the current schema version, so a manifest built in memory is stamped as current;
    /// a file that omits the field keeps this default on deserialisation too.
    /// </summary>
    public string SchemaVersion { get; set; } = Workspace.SchemaVersion;
    public string Name { get; set; } = Workspace.DefaultName;

    /// <summary>Where the source corpus came from, for re-importing under a newer build.</summary>
    public string? SourceCorpusPath { get; set; }

    /// <summary>True when the corpus was copied into the workspace rather than referenced.</summary>
    public bool EmbedsCorpus { get; set; }

    /// <summary>
    /// Column used to partition the table — INT, PT, IS, MIN... A row *is* the vector over this
    /// column's distinct values: SigEval's INT-x-SIGN structural vectors were this partition taken
    /// one step further.
    /// </summary>
    public string? PartitionAttribute { get; set; }

    /// <summary>
    /// A floor of one keeps every term that occurs at all.
    /// </summary>
    public int MinFrequency { get; set; } = 1;
    public int MaxTerms { get; set; } = 2000;

    /// <summary>The most recent serialised table, relative to the workspace root.</summary>
    public string? LastTablePath { get; set; }

    /// <summary>
    /// Both timestamps default to construction time, so a manifest read from a file without them
    /// reports the moment it was loaded.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastOpenedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// A corpus on disk: the folder, its manifest, and the files inside it.
/// </summary>
/// <remarks>
/// A workspace is a directory (<c>.tod</c>). The corpus stays where it is unless explicitly
/// embedded; generated tables, vocabularies, charts and exports live in the workspace so that
/// they are not regenerated and can be compared between runs.
/// </remarks>
public sealed partial class Workspace
{
    public const string ManifestFileName = "workspace.json";

    public string RootPath
    {
        get;
    }

    public WorkspaceManifest Manifest
    {
        get;
    }

    /// <summary>
    /// Internal so that workspaces come from WorkspaceService, which sanitises the folder name and
    /// registers the result.
    /// </summary>
    internal Workspace(string rootPath, WorkspaceManifest manifest)
    {
        RootPath = rootPath;
        Manifest = manifest;
    }

    public string TablesPath => Path.Combine(RootPath, Workspace.TablesFolder);
    public string ExportsPath => Path.Combine(RootPath, Workspace.ExportsFolder);
    public string CleanedPath => Path.Combine(RootPath, Workspace.CleanedFolder);
    public string CorpusPath => Path.Combine(RootPath, "corpus");
    public string ManifestPath => Path.Combine(RootPath, Workspace.ManifestFileName);

    /// <summary>
    /// Resolves the corpus, whether embedded in the workspace or referenced at a path.
    /// Returns null when the source has gone missing — the caller should offer to relocate it.
    /// </summary>
    public string? ResolveSourceCorpus()
    {
        string? source = Manifest.SourceCorpusPath;
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        // A relative source is resolved against the workspace root, which is how an embedded
        // corpus is stored; an absolute one is used as it stands.
        string resolved = Path.IsPathRooted(source)
            ? source
            : Path.GetFullPath(Path.Combine(RootPath, source));

        // Only a file counts: a path that now names a directory also yields null.
        return File.Exists(resolved)
            ? resolved
            : null;
    }

    /// <summary>Path for a generated artefact of the given kind, creating the folder.</summary>
    public string PathFor(WorkspaceFolder folder, string fileName)
    {
        // Any value not listed, including an undefined enum value, falls back to the corpus
        // folder.
        string directory = folder switch
        {
            WorkspaceFolder.Tables => TablesPath,
            WorkspaceFolder.Exports => ExportsPath,
            WorkspaceFolder.Cleaned => CleanedPath,
            _ => CorpusPath
        };

        // Creating the folder here lets callers write straight to the returned path; it is a no-op
        // when the folder exists.
        Directory.CreateDirectory(directory);
        return System.IO.Path.Combine(directory, fileName);
    }

    /// <summary>Writes the manifest, creating the workspace folder if it does not exist yet.</summary>
    public void Save()
    {
        // Written without a byte-order mark, matching the recent list.
        Directory.CreateDirectory(RootPath);
        string json = System.Text.Json.JsonSerializer.Serialize(Manifest, WorkspaceJson.Options);
        File.WriteAllText(ManifestPath, json, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }
}

internal static class WorkspaceJson
{
    /// <summary>
    /// Null optional fields are left out of the file, so they read back as null rather than
    /// appearing as explicit nulls.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
