using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TextObserver.Core.Updates;

namespace TextObserver.Tests;

public class UpdateTests
{
    [Theory]
    [InlineData("5.4.10", "5.4.9", true, false)]   // parts are numbers, not text
    [InlineData("v5.5", "5.4.9", true, false)]
    [InlineData("5.4.1.0", "5.4.1", false, true)]  // a file version names the same release
    [InlineData("5.4.0", "5.4.1", false, false)]
    [InlineData("5.4.1", null, false, false)]      // no skipped version
    [InlineData("latest", "5.4.1", false, false)]  // unreadable: never offered
    public void VersionsOrderAsTheUpdateCheckNeeds(string candidate, string? current, bool newer, bool same)
    {
        Assert.Equal(newer, VersionOrder.IsNewer(candidate, current));
        Assert.Equal(same, VersionOrder.AreSame(candidate, current));
    }

    [Fact]
    public void ExecutableVersionIsReadAndMatchesTheRunningVersion()
    {
        var assembly = typeof(VersionOrder).Assembly;
        string? read = VersionOrder.ReadExecutableVersion(assembly.Location);
        Assert.Equal(FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion, read);
        // The file version may carry four parts, so equality goes through AreSame.
        Assert.True(VersionOrder.AreSame(read, VersionOrder.Current(assembly)));
        // GetTempFileName creates an empty file, which carries no version resource.
        string notExecutable = Path.GetTempFileName();
        try { Assert.Null(VersionOrder.ReadExecutableVersion(notExecutable)); }
        finally { File.Delete(notExecutable); }
    }

    private const string Text =
        """{"schemaVersion":1,"latest":"9.0.0","artifact":{"url":"a.exe","sha256":"ab","sizeBytes":5,"kind":"exe"},"notes":{"en":"E","fr":"F"}}""";

    /// <summary>
    /// The manifest travels as a string inside the envelope, so the signature covers these exact
    /// UTF-8 bytes; a null signature is written as JSON null.
    /// </summary>
    private static UpdateManifest Parse(string text, byte[]? signature) =>
        UpdateManifest.TryParse(JsonSerializer.Serialize(new
        { manifest = text, signature = signature is null ? null : Convert.ToBase64String(signature) }))!;

    /// <summary>
    /// The signature is DER-encoded (RFC 3279), not the fixed-length IEEE P1363 form, and the
    /// assertions below expect Verify to accept this encoding.
    /// </summary>
    private static byte[] Sign(ECDsa key, string text) =>
        key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    [Fact]
    public void SignedManifestVerifiesUnderItsKeyAndFailsWhenTamperedOrUnsigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        byte[] signature = Sign(key, Text);

        var signed = Parse(Text, signature);
        Assert.True(UpdateSignature.Verify(signed, publicKey));
        Assert.True(signed.IsUnderstood());
        Assert.Equal(("9.0.0", 5L, "F"), (signed.Latest, signed.Artifact.SizeBytes, signed.NotesFor("fr")));

        // The old signature is kept over edited text, so any change to the signed bytes must fail
        // verification.
        Assert.False(UpdateSignature.Verify(Parse(Text.Replace("9.0.0", "9.0.1"), signature), publicKey));
        Assert.False(UpdateSignature.Verify(Parse(Text, null), publicKey));
        Assert.Null(UpdateManifest.TryParse(Text));   // a bare manifest is no signed answer
    }

    [Theory]
    // UpdateKeys.ManifestPublicKey, the key bundled in the WPF app (public by design).
    [InlineData("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE8qSzYLLrRg6E+lIWK4yoHENuwRgIoyJd8XyIwgQpG4B3u/x3wFJDKtBRetB6eXi9xvDg2E6ZcKOLa+X8ExXlIg==")]
    // Placeholder of the hidden key string UpdateService passes (ala.axg.aBY()).
    [InlineData("aBY")]
    public void ManifestSignedByAnotherKeyFailsUnderTheBundledKey(string bundledKey)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A freshly generated key never matches the given key, so this must return false rather
        // than throw.
        Assert.False(UpdateSignature.Verify(Parse(Text, Sign(key, Text)), bundledKey));
    }
}
