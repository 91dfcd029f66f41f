/*
 * Checks release metadata against a signature: product, version, URL and SHA-256 hex are joined
 * into canonical bytes and verified as an ECDSA signature over SHA-256 with a PEM public key. Any
 * failure, whether a blank or non-Base64 signature or a missing or unusable key, returns false
 * instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace TalreZo.Shared.Security;

public static class ReleaseSignatureVerifier
{
    /// <summary>
    /// Fields are joined with '|' and only the hash is lowercased, so a signer must build exactly
    /// the same text.
    /// </summary>
    public static byte[] CanonicalBytes(string product, string version, string url, string sha256Hex)
        => Encoding.UTF8.GetBytes($"{product}|{version}|{url}|{sha256Hex.ToLowerInvariant()}");

    public static bool Verify(
        string product,
        string version,
        string url,
        string sha256Hex,
        string? signatureBase64)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64))
            return false;

        byte[] sig;
        try
        {
            sig = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch
        {
            return false;
        }

        var pem = LoadPublicKeyPem();
        if (string.IsNullOrWhiteSpace(pem))
            return false;

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            var canonical = CanonicalBytes(product, version, url, sha256Hex);
            // This overload expects the fixed-width r‖s signature form (IEEE P1363), not DER.
            return ecdsa.VerifyData(canonical, sig, HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    private static string? LoadPublicKeyPem()
    {
        var asm = typeof(ReleaseSignatureVerifier).Assembly;
        using var stream = asm.GetManifestResourceStream("TalreZo.ReleasePublicKey.pem");
        // Without an embedded key, a fixed system path is tried first and then a file in the
        // application directory.
        if (stream is null)
        {
            foreach (var p in new[]
                     {
                         "/opt/talrezo/keys/ReleasePublicKey.pem",
                         Path.Combine(AppContext.BaseDirectory, "ReleasePublicKey.pem")
                     })
            {
                if (File.Exists(p))
                    return File.ReadAllText(p);
            }

            return null;
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
