using System.Security.Cryptography;

namespace EvsaLin;

/// <summary>
/// The key update manifests are signed with. Only its public half ships in the app: ECDSA P-256 over
/// SHA-256, the signature DER-encoded (what <c>openssl dgst -sha256 -sign</c> writes). In this tree it is
/// the public half of stubs/ProvisioningServer/update-key.pem, the stand-in update server's key.
/// </summary>
internal static class UpdateKeys
{
    private const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEeZphnX3XZCnlEYmIrPAKOtiYjcOt
        pO6suQWkP5xZQki3YxjQpbmT4eLxxSgb++JFZB8raES8lkOSAkGsQE9gzw==
        -----END PUBLIC KEY-----
        """;

    /// <summary>True only when <paramref name="signature"/> is the trusted key's signature over exactly
    /// <paramref name="body"/>; false for anything else, a malformed signature included.</summary>
    public static bool Verify(byte[] body, byte[] signature)
    {
        try
        {
            using var key = ECDsa.Create();
            // The PEM is parsed again on every call. A failure here ends in false through the
            // catch, like a malformed signature does.
            key.ImportFromPem(PublicKey);
            // Only DER-encoded signatures are accepted; the fixed-length r||s form of the same
            // signature gives false.
            return key.VerifyData(body, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
