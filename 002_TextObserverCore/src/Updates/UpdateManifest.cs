using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TextObserver.Core.Updates;

/// <summary>
/// An update offered by the relay, which answers <c>{"manifest": "&lt;manifest JSON as text&gt;",
/// "signature": "&lt;base64&gt;"}</c>; the signature covers the manifest text exactly as sent
/// (<see cref="UpdateSignature"/>). Manifest fields: schemaVersion, latest, artifact {url, sha256,
/// sizeBytes, silentArgs, fileVersion, kind}, notes {language code: text}.
/// </summary>
public sealed class UpdateManifest
{
    public const int KnownSchemaVersion = 1;
    public const string InstallerKind = "exe";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public int SchemaVersion { get; init; }
    public string Latest { get; init; } = "";
    public UpdateArtifact Artifact { get; init; } = new();
    public Dictionary<string, string>? Notes { get; init; }

    /// <summary>The manifest text as sent, which the signature covers.</summary>
    [JsonIgnore] public string SignedText { get; private set; } = "";

    /// <summary>The signature as sent (base64), null when the answer carried none.</summary>
    [JsonIgnore] public string? Signature { get; private set; }

    /// <summary>Whether this build can install it: a schema and an artifact kind it knows.</summary>
    public bool IsUnderstood() =>
        SchemaVersion == KnownSchemaVersion && string.Equals(Artifact.Kind, InstallerKind, StringComparison.OrdinalIgnoreCase);

    /// <summary>The notes in the given language, else the first language the manifest lists.</summary>
    public string? NotesFor(string languageCode) =>
        Notes?.FirstOrDefault(n => string.Equals(n.Key, languageCode, StringComparison.OrdinalIgnoreCase)).Value
        ?? Notes?.Values.FirstOrDefault();

    public static UpdateManifest? TryParse(string json)
    {
        try
        {
            if (JsonSerializer.Deserialize<Envelope>(json, Json) is not { Manifest: { } text } envelope)
                return null;
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(text, Json);
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Latest) || manifest.Artifact is null)
                return null;
            manifest.SignedText = text;
            manifest.Signature = envelope.Signature;
            return manifest;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Lower-case hex SHA-256 of a file.</summary>
    public static string Sha256OfFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    public static bool HashesMatch(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private sealed record Envelope(string? Manifest, string? Signature);
}

public sealed class UpdateArtifact
{
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long SizeBytes { get; init; }
    public string? SilentArgs { get; init; }
    public string? FileVersion { get; init; }
    public string Kind { get; init; } = "";
}
