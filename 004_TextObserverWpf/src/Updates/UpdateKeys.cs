using System;

namespace TextObserver.Wpf.Updates;

/// <summary>
/// Where the update service lives and the key its manifests are signed with.
///
/// These are the release endpoints, compiled in as defaults. They are not secrets — the base
/// address is public and the public key is meant to be public — but the address is overridable so
/// a staging or test service can be used without rebuilding.
/// </summary>
public static class UpdateKeys
{
    /// <summary>Shipped default; point <c>TEXTOBSERVER_UPDATE_URL</c> elsewhere to override.</summary>
    public const string DefaultBaseAddress = "https://updates.example";

    /// <summary>Optional environment override, e.g. for a staging server (<c>http://localhost:5099</c>).</summary>
    public const string BaseAddressVariable = "TEXTOBSERVER_UPDATE_URL";

    /// <summary>Release root, or the value of <c>TEXTOBSERVER_UPDATE_URL</c> when set.</summary>
    public static string BaseAddress
    {
        get
        {
            // Read on every access, so a changed environment value is picked up without a restart.
            string? fromEnv = Environment.GetEnvironmentVariable(BaseAddressVariable);
            // A set but blank variable counts as unset. A set value has surrounding whitespace
            // trimmed before use.
            return string.IsNullOrWhiteSpace(fromEnv) ? DefaultBaseAddress : fromEnv.Trim();
        }
    }

    /// <summary>P-256 public key (SPKI, base64) bundled in the desktop app.</summary>
    public const string ManifestPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE8qSzYLLrRg6E+lIWK4yoHENuwRgIoyJd8XyIwgQpG4B3u/x3wFJDKtBRetB6eXi9xvDg2E6ZcKOLa+X8ExXlIg==";

    /// <summary>Update UI is active whenever the release key is bundled.</summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(ManifestPublicKey);
}
