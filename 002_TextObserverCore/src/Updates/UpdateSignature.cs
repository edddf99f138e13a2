using System.Security.Cryptography;
using System.Text;

namespace TextObserver.Core.Updates;

/// <summary>
/// Checks a manifest's signature: ECDSA P-256 with SHA-256 over the UTF-8 manifest text, the
/// signature DER-encoded in base64, the key a base64 SubjectPublicKeyInfo. No signature, another
/// key or a key that is not a P-256 public key all fail.
/// </summary>
public static class UpdateSignature
{
    public static bool Verify(UpdateManifest manifest, string key)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            return ecdsa.KeySize == 256 && manifest.Signature is { } signature
                && ecdsa.VerifyData(Encoding.UTF8.GetBytes(manifest.SignedText), Convert.FromBase64String(signature),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }
}
